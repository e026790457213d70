/*
 * Moves geometry between Revit sessions through JSON files on disk. The copy command walks the
 * geometry of the selected elements, converts it from Revit's internal feet to meters and writes
 * it as a Payload. The paste command reads the newest Payload and rebuilds each object as a
 * DirectShape inside one transaction. Buffer owns the folder and a latest.txt pointer that names
 * the current data file, and it runs Validate on both write and read. RevitGeometry holds the unit
 * conversions in both directions, and RevitApp registers both commands as ribbon buttons at
 * startup.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DALNEVEX.Exchange
{
    /// <summary>
    /// One exchanged object. type chooses the coordinate list: "mesh" uses vertices, with faces as
    /// indices into it, and "curve" uses points, with closed telling whether the path returns to
    /// its start. Coordinates are x, y, z in meters, and color is RGBA with each channel from 0 to
    /// 1.
    /// </summary>
    public class TransferObject
    {
        public string type { get; set; }
        public string name { get; set; }
        public double[] color { get; set; }
        public List<double[]> vertices { get; set; }
        public List<int[]> faces { get; set; }
        public List<double[]> points { get; set; }
        public bool closed { get; set; }
    }

    public class Payload
    {
        public int version { get; set; }
        public string source { get; set; }
        public string units { get; set; }
        public string created { get; set; }
        public List<TransferObject> objects { get; set; }

        /// <summary>
        /// Sets the only version and units that Validate accepts, and stamps created as a UTC
        /// round-trip ("o") timestamp.
        /// </summary>
        public Payload()
        {
            version = 1; units = "m"; created = DateTime.UtcNow.ToString("o");
            objects = new List<TransferObject>();
        }
    }

    public static class Buffer
    {
        /// <summary>
        /// Both commands share this folder under local application data.
        /// </summary>
        public static string Root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRENO", "Exchange");

        /// <summary>
        /// Throws InvalidDataException at the first broken rule. The payload must hold 1 to 10,000
        /// objects. Each coordinate must be three finite numbers within ±1e12, and each face must
        /// be 3 or 4 in-range indices. Validate also fills a missing color with opaque gray, so
        /// every object it passes has four color channels that paste can index.
        /// </summary>
        public static void Validate(Payload data)
        {
            if (data == null || data.version != 1 || data.units != "m" || data.objects == null || data.objects.Count == 0 || data.objects.Count > 10000)
                throw new System.IO.InvalidDataException("Invalid or empty EVRENO Exchange buffer.");
            long total = 0;
            foreach (var o in data.objects)
            {
                if (o.type != "mesh" && o.type != "curve") throw new System.IO.InvalidDataException("Unsupported object.");
                var pts = o.type == "mesh" ? o.vertices : o.points;
                if (pts == null) throw new System.IO.InvalidDataException("Missing coordinates.");
                // The total runs across all objects, so 10,000 objects of 300 vertices each
                // (3,000,000 in all) fail here even though each object alone is small.
                total += pts.Count; if (total > 2000000) throw new System.IO.InvalidDataException("Buffer exceeds 2,000,000 vertices.");
                foreach (var v in pts) if (v == null || v.Length != 3 || v.Any(n => double.IsNaN(n) || double.IsInfinity(n) || Math.Abs(n) > 1e12)) throw new System.IO.InvalidDataException("Invalid coordinates.");
                if (o.type == "mesh")
                {
                    if (o.faces == null || o.faces.Count > 2000000) throw new System.IO.InvalidDataException("Invalid face count.");
                    // Indices are checked only against this object's own vertices. With 4
                    // vertices, the face {0,1,4} fails.
                    foreach (var f in o.faces) if (f == null || (f.Length != 3 && f.Length != 4) || f.Any(i => i < 0 || i >= pts.Count)) throw new System.IO.InvalidDataException("Invalid face indices.");
                }
                if (o.color == null) o.color = new[] { 0.7, 0.7, 0.7, 1.0 };
                if (o.color.Length != 4 || o.color.Any(v => double.IsNaN(v) || v < 0 || v > 1)) throw new System.IO.InvalidDataException("Invalid color.");
            }
        }
        // A data file name must be bare and end in .json, so latest.txt cannot point outside Root.
        static bool IsDataName(string name) => System.IO.Path.GetFileName(name) == name && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Follows latest.txt to the data file. If nothing has been copied yet, the pointer file is
        /// missing, the read throws and paste reports the failure.
        /// </summary>
        public static Payload Read()
        {
            var name = System.IO.File.ReadAllText(System.IO.Path.Combine(Root, "latest.txt"), Encoding.UTF8).Trim();
            if (!IsDataName(name)) throw new System.IO.InvalidDataException("Invalid buffer path.");
            var path = System.IO.Path.Combine(Root, name);
            // The file size is checked before the whole file is loaded into memory as one string.
            if (new System.IO.FileInfo(path).Length > 256L * 1024 * 1024) throw new System.IO.InvalidDataException("Buffer exceeds 256 MB.");
            var data = JsonSerializer.Deserialize<Payload>(System.IO.File.ReadAllText(path, Encoding.UTF8));
            Validate(data);
            return data;
        }
        /// <summary>
        /// Steps run in order: validate, write the data file, switch the pointer, then delete the
        /// old data file. latest.txt therefore only names a data file that was fully written before
        /// the pointer changed.
        /// </summary>
        public static void Write(Payload data)
        {
            Validate(data);
            System.IO.Directory.CreateDirectory(Root);
            var name = Guid.NewGuid().ToString("N") + ".json";
            var json = JsonSerializer.Serialize(data);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Root, name), json, new UTF8Encoding(false));
            var temp = System.IO.Path.Combine(Root, Guid.NewGuid().ToString("N") + ".tmp");
            System.IO.File.WriteAllText(temp, name, new UTF8Encoding(false));
            var latest = System.IO.Path.Combine(Root, "latest.txt");
            // The old name must be read before the replace, because afterwards latest.txt names
            // the new file.
            var previous = System.IO.File.Exists(latest) ? System.IO.File.ReadAllText(latest, Encoding.UTF8).Trim() : null;
            // File.Replace needs an existing destination, so the first write moves the temp file
            // into place instead.
            if (System.IO.File.Exists(latest)) System.IO.File.Replace(temp, latest, null); else System.IO.File.Move(temp, latest);
            // The data file that the old pointer named is then deleted, so earlier copies don't pile up.
            if (previous != null && IsDataName(previous)) System.IO.File.Delete(System.IO.Path.Combine(Root, previous));
        }
    }

    public class RevitApp : Autodesk.Revit.UI.IExternalApplication
    {
        public Autodesk.Revit.UI.Result OnStartup(Autodesk.Revit.UI.UIControlledApplication application)
        {
            // CreateRibbonTab throws ArgumentException when a tab with that name already exists,
            // and ignoring it lets the panel be added to that tab.
            try { application.CreateRibbonTab("EVRENO TOOLBAR"); } catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            // An existing panel with this name is reused rather than created a second time.
            var panel = application.GetRibbonPanels("EVRENO TOOLBAR").FirstOrDefault(p => p.Name == "EXHANGE") ?? application.CreateRibbonPanel("EVRENO TOOLBAR", "EXHANGE");
            var assembly = typeof(RevitApp).Assembly.Location;
            // The assembly path and full class name tell Revit which IExternalCommand to create
            // when the button is clicked.
            panel.AddItem(new Autodesk.Revit.UI.PushButtonData("EVRENO_COPY", "KILL\nCOPY", assembly, typeof(RevitCopy).FullName));
            panel.AddItem(new Autodesk.Revit.UI.PushButtonData("EVRENO_PASTE", "KILL\nPASTE", assembly, typeof(RevitPaste).FullName));
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        public Autodesk.Revit.UI.Result OnShutdown(Autodesk.Revit.UI.UIControlledApplication application) => Autodesk.Revit.UI.Result.Succeeded;
    }

    public static class RevitGeometry
    {
        /// <summary>
        /// Color bytes become 0 to 1, and Revit's 0–100 transparency becomes alpha. For example,
        /// transparency 25 gives alpha 0.75. An id that does not resolve to a Material gives opaque
        /// gray.
        /// </summary>
        public static double[] ColorOf(Document doc, ElementId id)
        {
            var material = doc.GetElement(id) as Material;
            if (material == null) return new[] { 0.7, .7, .7, 1.0 };
            var c = material.Color; return new[] { c.Red / 255.0, c.Green / 255.0, c.Blue / 255.0, 1.0 - material.Transparency / 100.0 };
        }
        /// <summary>
        /// Converts internal feet to meters at 0.3048 meters per foot. Native below divides by the
        /// same factor.
        /// </summary>
        public static double[] Point(XYZ p) => new[] { p.X * 0.3048, p.Y * 0.3048, p.Z * 0.3048 };
        /// <summary>
        /// Vertices are merged by the exact round-trip text of their feet coordinates, so only
        /// bit-identical corners are shared. A quad split into two triangles yields 4 vertices, not
        /// 6. A mesh with no triangles adds nothing to output.
        /// </summary>
        public static void Mesh(Mesh mesh, string name, double[] color, List<TransferObject> output)
        {
            var o = new TransferObject { type = "mesh", name = name, color = color, vertices = new List<double[]>(), faces = new List<int[]>() };
            var index = new Dictionary<string, int>();
            for (int t = 0; t < mesh.NumTriangles; t++)
            {
                var tri = mesh.get_Triangle(t);
                int[] face = new int[3];
                for (int i = 0; i < 3; i++)
                {
                    var p = tri.get_Vertex(i);
                    var key = p.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" + p.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" + p.Z.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    if (!index.TryGetValue(key, out int j)) { j = o.vertices.Count; index.Add(key, j); o.vertices.Add(Point(p)); }
                    face[i] = j;
                }
                o.faces.Add(face);
            }
            if (o.faces.Count > 0) output.Add(o);
        }
        /// <summary>
        /// Recurses into instance geometry, and depth counts nesting from 0. Going past 16 throws
        /// and aborts the whole copy. Each solid face becomes its own mesh, colored by that face's
        /// material and triangulated at level of detail 0.2. Loose meshes and curves get gray, and
        /// any other kind of geometry object is skipped.
        /// </summary>
        public static void Gather(GeometryElement geometry, Document doc, string name, List<TransferObject> output, int depth)
        {
            if (depth > 16) throw new System.InvalidOperationException("Instance nesting exceeds 16 levels.");
            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance) { using (var sub = instance.GetInstanceGeometry()) Gather(sub, doc, name, output, depth + 1); }
                else if (obj is Solid solid) { foreach (Face face in solid.Faces) using (var m = face.Triangulate(0.2)) Mesh(m, name, ColorOf(doc, face.MaterialElementId), output); }
                else if (obj is Autodesk.Revit.DB.Mesh m) Mesh(m, name, new[] { .7, .7, .7, 1.0 }, output);
                else if (obj is Curve || obj is PolyLine)
                {
                    // A curve counts as closed only if it has more than two points and its ends
                    // coincide within Revit's tolerance. A two-point line is never closed.
                    var pts = obj is Curve c ? c.Tessellate() : ((PolyLine)obj).GetCoordinates();
                    output.Add(new TransferObject { type = "curve", name = name, color = new[] { .7, .7, .7, 1.0 }, points = pts.Select(Point).ToList(), closed = pts.Count > 2 && pts[0].IsAlmostEqualTo(pts[pts.Count - 1]) });
                }
            }
        }
        public static XYZ Native(double[] p) => new XYZ(p[0] / 0.3048, p[1] / 0.3048, p[2] / 0.3048);
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.ReadOnly)]
    public class RevitCopy : Autodesk.Revit.UI.IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                // With no active document, the command ends as Cancelled rather than Failed.
                var ui = data.Application.ActiveUIDocument; if (ui == null) return Autodesk.Revit.UI.Result.Cancelled;
                // The current selection is used if there is one. Otherwise the user is prompted,
                // and pressing Escape throws OperationCanceledException, which is returned as
                // Cancelled.
                var selected = ui.Selection.GetElementIds(); if (selected.Count == 0) selected = ui.Selection.PickObjects(ObjectType.Element, "EVRENO: select geometry").Select(r => r.ElementId).ToList();
                var payload = new Payload { source = "Revit " + data.Application.Application.VersionNumber };
                // Coarse detail with hidden objects left out keeps the exported geometry small.
                var opts = new Options { DetailLevel = ViewDetailLevel.Coarse, IncludeNonVisibleObjects = false };
                foreach (var id in selected)
                {
                    // Elements without geometry return null and are passed over. Each object is
                    // named after its source element.
                    var element = ui.Document.GetElement(id); using (var geom = element.get_Geometry(opts)) if (geom != null) RevitGeometry.Gather(geom, ui.Document, element.Name, payload.objects, 0);
                }
                // If nothing was gathered, Validate inside Write throws, and the command fails
                // with that message.
                Buffer.Write(payload); return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Autodesk.Revit.UI.Result.Cancelled; }
            catch (Exception e) { message = "EVRENO COPY: " + e.Message; return Autodesk.Revit.UI.Result.Failed; }
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class RevitPaste : Autodesk.Revit.UI.IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                var ui = data.Application.ActiveUIDocument; if (ui == null || ui.Document.IsFamilyDocument) throw new System.InvalidOperationException("Open a Revit project document.");
                // The buffer is read and validated before the transaction opens, so a missing or
                // bad buffer changes nothing.
                var payload = Buffer.Read();
                // If anything throws inside, the using disposes the transaction without Commit.
                // That rolls back every shape this paste already created, so a paste succeeds
                // completely or not at all.
                using (var t = new Transaction(ui.Document, "EVRENO Exchange Paste"))
                {
                    t.Start();
                    // Caches materials by color within this paste only. The key is the four
                    // channels rounded to 0–255, so {1,0,0,1} gives "255,0,0,255" and every mesh
                    // with that color shares one material.
                    var materials = new Dictionary<string, ElementId>();
                    foreach (var o in payload.objects)
                    {
                        var ds = DirectShape.CreateElement(ui.Document, new ElementId(BuiltInCategory.OST_GenericModel));
                        ds.ApplicationId = "DALNEVEX.EVRENO.Exchange"; ds.ApplicationDataId = Guid.NewGuid().ToString(); ds.Name = string.IsNullOrWhiteSpace(o.name) ? "Exchange" : o.name;
                        if (o.type == "mesh")
                        {
                            var key = string.Join(",", o.color.Select(v => Math.Round(v * 255).ToString()));
                            if (!materials.TryGetValue(key, out ElementId materialId))
                            {
                                // A random 8-hex-digit suffix gives each new material a distinct
                                // name.
                                materialId = Material.Create(ui.Document, "EVRENO " + Guid.NewGuid().ToString("N").Substring(0, 8));
                                var material = (Material)ui.Document.GetElement(materialId); material.Color = new Autodesk.Revit.DB.Color((byte)Math.Round(o.color[0] * 255), (byte)Math.Round(o.color[1] * 255), (byte)Math.Round(o.color[2] * 255));
                                material.Transparency = (int)Math.Round((1 - o.color[3]) * 100); materials.Add(key, materialId);
                            }
                            using (var builder = new TessellatedShapeBuilder())
                            {
                                builder.OpenConnectedFaceSet(false);
                                foreach (var f in o.faces)
                                {
                                    // Fan-triangulates each face. A triangle takes one pass, and a
                                    // quad {a,b,c,d} becomes (a,b,c) and (a,c,d).
                                    for (int i = 1; i < f.Length - 1; i++)
                                    {
                                        var vertices = new List<XYZ> { RevitGeometry.Native(o.vertices[f[0]]), RevitGeometry.Native(o.vertices[f[i]]), RevitGeometry.Native(o.vertices[f[i + 1]]) };
                                        // Faces that fail IsValidObject are dropped silently
                                        // instead of stopping the build.
                                        var face = new TessellatedFace(vertices, materialId); if (face.IsValidObject) builder.AddFace(face);
                                    }
                                }
                                builder.CloseConnectedFaceSet();
                                // AnyGeometry tries to build a solid or shell first, and the Mesh
                                // fallback still yields geometry when that fails.
                                builder.Target = TessellatedShapeBuilderTarget.AnyGeometry;
                                builder.Fallback = TessellatedShapeBuilderFallback.Mesh;
                                builder.Build(); ds.SetShape(builder.GetBuildResult().GetGeometricalObjects());
                            }
                        }
                        else
                        {
                            using (var wire = new WireframeBuilder())
                            {
                                var points = o.points.Select(RevitGeometry.Native).ToList();
                                // The closing segment is added only when the last point does not
                                // already repeat the first.
                                if (o.closed && points.Count > 2 && !points[0].IsAlmostEqualTo(points[points.Count - 1])) points.Add(points[0]);
                                // Segments no longer than Revit's short-curve tolerance are
                                // skipped, because Line.CreateBound rejects them. Repeated points
                                // therefore drop out.
                                for (int i = 1; i < points.Count; i++)
                                    if (points[i].DistanceTo(points[i - 1]) > data.Application.Application.ShortCurveTolerance)
                                        wire.AddCurve(Line.CreateBound(points[i - 1], points[i]));
                                ds.SetShape(wire);
                            }
                        }
                    }
                    t.Commit();
                }
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception e) { message = "EVRENO PASTE: " + e.Message; return Autodesk.Revit.UI.Result.Failed; }
        }
    }
}
