/*
 * Two AutoCAD commands copy selected entities into the exchange buffer and paste them back.
 * KILLCOPY takes the pick-first set or a new selection and converts each entity with Gather inside
 * one transaction. Gather descends into block references while accumulating transforms. It emits
 * lines and curves as point lists, and faces, subdivision meshes, solids, surfaces and bodies as
 * triangle meshes, all in meters. KILLPASTE reads the buffer and adds Polyline3d and SubDMesh
 * entities to the current space on the current layer. Both commands need INSUNITS set and print
 * any error on the command line.
 */
using System; using System.Collections.Generic; using System.Linq;
using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.Runtime;
using AcColor=Autodesk.AutoCAD.Colors.Color; using Application=Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace DALNEVEX.Exchange;
public class CadCommands {
 /// <summary>
 /// The result converts drawing units to meters, so in a millimeter drawing 2500 units become 2.5.
 /// </summary>
 static double Scale(Database db){if(db.Insunits==UnitsValue.Undefined)throw new InvalidOperationException("Set INSUNITS first (1 = inches, 4 = mm, 6 = meters).");return UnitsConverter.GetConversionFactor(db.Insunits,UnitsValue.Meters);}
 /// <summary>
 /// ByLayer and ByBlock both take the entity's own layer color. Alpha is always 1.
 /// </summary>
 static double[] ColorOf(Entity e,Transaction t){var c=e.Color;if(c.IsByLayer||c.IsByBlock)c=((LayerTableRecord)t.GetObject(e.LayerId,OpenMode.ForRead)).Color;var rgb=c.ColorValue;return new[]{rgb.R/255.0,rgb.G/255.0,rgb.B/255.0,1.0};}
 /// <summary>
 /// The block transform is applied before scaling, which places nested geometry in the outer
 /// coordinates.
 /// </summary>
 static double[] Point(Point3d p,Matrix3d transform,double scale){p=p.TransformBy(transform);return new[]{p.X*scale,p.Y*scale,p.Z*scale};}
 static void Gather(Entity e,Transaction t,Matrix3d transform,double scale,List<TransferObject> output,int depth){
  // Top-level entities start at depth 0, and each block reference adds one level.
  if(depth>16)throw new InvalidOperationException("Block nesting exceeds 16 levels.");
  // Children get the parent transform composed with this reference's BlockTransform. The reference
  // itself adds no object.
  if(e is BlockReference block){foreach(ObjectId id in (BlockTableRecord)t.GetObject(block.BlockTableRecord,OpenMode.ForRead)){if(t.GetObject(id,OpenMode.ForRead) is Entity child)Gather(child,t,transform*block.BlockTransform,scale,output,depth+1);}return;}
  double[] color=ColorOf(e,t);
  // Lines need only their two ends. Other curves get 65 points evenly spaced by parameter, which
  // is not always even spacing by length. A curve whose parameter range is a whole number, such
  // as a polyline's one per segment, takes a multiple of that many steps, so each vertex is kept.
  if(e is Curve curve){var points=new List<double[]>();double span=curve.EndParam-curve.StartParam;int n=e is Line?1:span>=1&&span%1==0?(int)(span*Math.Ceiling(64/span)):64;for(int i=0;i<=n;i++)points.Add(Point(curve.GetPointAtParameter(curve.StartParam+span*i/n),transform,scale));output.Add(new TransferObject{type="curve",name=e.GetType().Name,color=color,points=points,closed=curve.Closed});return;}
  // When the third and fourth corners coincide, the face becomes a triangle, and the fourth vertex
  // stays in the list unused.
  if(e is Face face){var vertices=Enumerable.Range(0,4).Select(i=>Point(face.GetVertexAt((short)i),transform,scale)).ToList();output.Add(new TransferObject{type="mesh",name="AutoCAD face",color=color,vertices=vertices,faces=new List<int[]>{face.GetVertexAt(2).IsEqualTo(face.GetVertexAt(3))?new[]{0,1,2}:new[]{0,1,2,3}}});return;}
  Point3dCollection vertexCollection;Int32Collection faceCollection;
  // Subdivision meshes give their control vertices and faces directly. Solids, surfaces and bodies
  // are faceted with fixed settings. Any other entity type is skipped.
  if(e is SubDMesh sub){vertexCollection=sub.Vertices;faceCollection=sub.FaceArray;}
  else if(e is Solid3d||e is Autodesk.AutoCAD.DatabaseServices.Surface||e is Body){var facet=new MeshFaceterData{FaceterMeshType=2,FaceterDevNormal=0.5,FaceterMaxGrid=256};var data=SubDMesh.GetObjectMesh(e,facet);vertexCollection=data.VertexArray;faceCollection=data.FaceArray;}
  else return;
  var converted=new TransferObject{type="mesh",name=e.GetType().Name,color=color,vertices=vertexCollection.Cast<Point3d>().Select(p=>Point(p,transform,scale)).ToList(),faces=new List<int[]>()};
  // The face array holds a count followed by that many indices. Each polygon is fan-triangulated
  // from its first vertex, so a quad a,b,c,d becomes (a,b,c) and (a,c,d). A count below 3, or one
  // that overruns the array, aborts the whole copy.
  int offset=0;while(offset<faceCollection.Count){int count=faceCollection[offset++];if(count<3||offset+count>faceCollection.Count)throw new InvalidOperationException("Invalid tessellation.");int[] polygon=new int[count];for(int i=0;i<count;i++)polygon[i]=faceCollection[offset++];for(int i=1;i<count-1;i++)converted.faces.Add(new[]{polygon[0],polygon[i],polygon[i+1]});}
  // Faceting that yields no faces adds nothing.
  if(converted.faces.Count>0)output.Add(converted);
 }
 /// <summary>
 /// Scale is computed before the transaction, so a drawing without units fails before anything is
 /// read. If nothing usable is selected, Buffer.Write's validation rejects the empty payload and
 /// its message is printed.
 /// </summary>
 [CommandMethod("KILLCOPY",CommandFlags.UsePickSet)] public void Copy(){var doc=Application.DocumentManager.MdiActiveDocument;try{var result=doc.Editor.SelectImplied();if(result.Status!=PromptStatus.OK)result=doc.Editor.GetSelection();if(result.Status!=PromptStatus.OK)return;var payload=new Payload{source="AutoCAD"};double scale=Scale(doc.Database);using(var trans=doc.Database.TransactionManager.StartTransaction()){foreach(ObjectId id in result.Value.GetObjectIds())if(trans.GetObject(id,OpenMode.ForRead) is Entity e)Gather(e,trans,Matrix3d.Identity,scale,payload.objects,0);trans.Commit();}Buffer.Write(payload);doc.Editor.WriteMessage("\nEVRENO: {0} objects copied.",payload.objects.Count);}catch(System.Exception ex){doc.Editor.WriteMessage("\nEVRENO COPY: "+ex.Message);}}
 /// <summary>
 /// Dividing by the meter factor converts back to drawing units. A closed curve drops a repeated
 /// end point because Polyline3d closes itself. Color channels are rounded, so 0.5 becomes 128.
 /// </summary>
 [CommandMethod("KILLPASTE",CommandFlags.Modal)] public void Paste(){var doc=Application.DocumentManager.MdiActiveDocument;try{var payload=Buffer.Read();double factor=1/Scale(doc.Database);using(var trans=doc.Database.TransactionManager.StartTransaction()){var space=(BlockTableRecord)trans.GetObject(doc.Database.CurrentSpaceId,OpenMode.ForWrite);foreach(var obj in payload.objects){Entity e;if(obj.type=="mesh"){var vertices=new Point3dCollection(obj.vertices.Select(p=>new Point3d(p[0]*factor,p[1]*factor,p[2]*factor)).ToArray());var faces=new List<int>();foreach(var f in obj.faces){faces.Add(f.Length);faces.AddRange(f);}var mesh=new SubDMesh();mesh.SetSubDMesh(vertices,new Int32Collection(faces.ToArray()),0);e=mesh;}else{var points=obj.points.Select(p=>new Point3d(p[0]*factor,p[1]*factor,p[2]*factor)).ToList();if(points.Count<2)continue;if(obj.closed&&points[0].IsEqualTo(points[points.Count-1]))points.RemoveAt(points.Count-1);e=new Polyline3d(Poly3dType.SimplePoly,new Point3dCollection(points.ToArray()),obj.closed);}e.SetDatabaseDefaults(doc.Database);e.LayerId=doc.Database.Clayer;e.Color=AcColor.FromRgb((byte)Math.Round(obj.color[0]*255),(byte)Math.Round(obj.color[1]*255),(byte)Math.Round(obj.color[2]*255));space.AppendEntity(e);trans.AddNewlyCreatedDBObject(e,true);}trans.Commit();}doc.Editor.WriteMessage("\nEVRENO: {0} objects pasted.",payload.objects.Count);}catch(System.Exception ex){doc.Editor.WriteMessage("\nEVRENO PASTE: "+ex.Message);}}
}
