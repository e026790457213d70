/*
 * Geometry is exchanged through a folder under the user's local application data. Write validates
 * a payload, saves it as a JSON file with a new unique name, and then points latest.txt at that
 * file. Read follows the same pointer, checks the file size, deserializes and validates. Validate
 * is shared by both paths and fills in a missing color, so it changes the payload it checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
namespace DALNEVEX.Exchange;
public static class Buffer {
 public static string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EVRENO","Exchange");
 public static void Validate(Payload data){
  if(data==null||data.version!=1||data.units!="m"||data.objects==null||data.objects.Count==0||data.objects.Count>10000)throw new InvalidDataException("Invalid or empty EVRENO Exchange buffer.");
  // The total is summed across all objects, so the 2,000,000 limit applies to the whole buffer. It
  // is checked as each object is added, before that object's coordinates are scanned.
  long total=0;
  foreach(var o in data.objects){
   if(o.type!="mesh"&&o.type!="curve")throw new InvalidDataException("Unsupported object.");
   var pts=o.type=="mesh"?o.vertices:o.points;
   if(pts==null)throw new InvalidDataException("Missing coordinates.");
   total+=pts.Count;
   if(total>2000000)throw new InvalidDataException("Buffer exceeds 2,000,000 vertices.");
   // Every point must have exactly three finite components, each no larger than 1e12 in magnitude.
   foreach(var p in pts)if(p==null||p.Length!=3||p.Any(v=>double.IsNaN(v)||double.IsInfinity(v)||Math.Abs(v)>1e12))throw new InvalidDataException("Invalid coordinates.");
   if(o.type=="mesh"){
    if(o.faces==null||o.faces.Count>2000000)throw new InvalidDataException("Invalid face count.");
    // Faces are triangles or quads whose indices point into this object's own vertex list.
    foreach(var f in o.faces)if(f==null||(f.Length!=3&&f.Length!=4)||f.Any(i=>i<0||i>=pts.Count))throw new InvalidDataException("Invalid face indices.");
   }
   // A missing color becomes opaque gray (0.7, 0.7, 0.7, 1), so colors read back through Read are
   // always set.
   if(o.color==null)o.color=new[]{0.7,0.7,0.7,1};
   if(o.color.Length!=4||o.color.Any(v=>double.IsNaN(v)||v<0||v>1))throw new InvalidDataException("Invalid color.");
  }
 }
 // A data file name must be bare and end in .json, so the pointer cannot lead outside Root.
 static bool IsDataName(string name)=>Path.GetFileName(name)==name&&name.EndsWith(".json",StringComparison.OrdinalIgnoreCase);
 public static Payload Read(){
  var name=File.ReadAllText(Path.Combine(Root,"latest.txt"),Encoding.UTF8).Trim();
  if(!IsDataName(name))throw new InvalidDataException("Invalid buffer path.");
  string file=Path.Combine(Root,name);
  if(new FileInfo(file).Length>268435456)throw new InvalidDataException("Buffer exceeds 256 MB.");
  var data=JsonSerializer.Deserialize<Payload>(File.ReadAllText(file,Encoding.UTF8));
  Validate(data); return data;
 }
 public static void Write(Payload data){
  Validate(data);
  Directory.CreateDirectory(Root);
  // The fresh name means the data file never overwrites the file that the current pointer still
  // names.
  string name=Guid.NewGuid().ToString("N")+".json";
  string json=JsonSerializer.Serialize(data);
  File.WriteAllText(Path.Combine(Root,name),json,new UTF8Encoding(false));
  // The data file is fully written before the pointer is swapped, so latest.txt only ever names a
  // file that already exists.
  string temp=Path.Combine(Root,Guid.NewGuid().ToString("N")+".tmp");
  File.WriteAllText(temp,name,new UTF8Encoding(false));
  string latest=Path.Combine(Root,"latest.txt");
  // The old name is captured before the swap, so its file can be removed afterwards.
  string previous=File.Exists(latest)?File.ReadAllText(latest,Encoding.UTF8).Trim():null;
  if(File.Exists(latest))File.Replace(temp,latest,null);else File.Move(temp,latest);
  // The data file that the old pointer named is then deleted, so earlier copies don't pile up.
  if(previous!=null&&IsDataName(previous))File.Delete(Path.Combine(Root,previous));
 }
}
