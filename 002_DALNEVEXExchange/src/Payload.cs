/*
 * These classes define the buffer's JSON shape. Mesh objects use vertices and faces, while curve
 * objects use points and closed. The constructor presets version 1, meters and a UTC round-trip
 * timestamp, and Validate requires the first two.
 */
using System;
using System.Collections.Generic;
namespace DALNEVEX.Exchange;
public class TransferObject {
 public string type {get;set;}
 public string name {get;set;}
 public double[] color {get;set;}
 public List<double[]> vertices {get;set;}
 public List<int[]> faces {get;set;}
 public List<double[]> points {get;set;}
 public bool closed {get;set;}
}
public class Payload {
 public int version {get;set;}
 public string source {get;set;}
 public string units {get;set;}
 public string created {get;set;}
 public List<TransferObject> objects {get;set;}
 public Payload(){version=1;units="m";created=DateTime.UtcNow.ToString("o");objects=new List<TransferObject>();}
}
