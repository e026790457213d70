/*
 * Tests the AutoCAD exchange commands inside an in-memory AutoCAD. Copy turns the selected
 * entities into a Payload stored through Buffer in metres. Paste reads a Payload back into the
 * current space in the drawing's units. Drawing makes a database the active document and
 * pre-selects the given entities in one committed transaction. It then runs the command while
 * capturing Console.Out. Nested builds block chains for the transform and depth tests. Every test
 * shares Buffer.Root, a temp folder set once per class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DALNEVEX.Exchange;
using Xunit;
using Buffer = DALNEVEX.Exchange.Buffer;

public class CadCommandsTests {
    /// <summary>
    /// Tests share this root, so a latest.txt pointer left by one test can still be present in
    /// another.
    /// </summary>
    static CadCommandsTests() { Buffer.Root = Path.Combine(Path.GetTempPath(), "evreno-autocad-" + Guid.NewGuid().ToString("N")); }

    // Makes a drawing the active document, with the given entities in model space and selected.
    static (Database, string) Drawing(UnitsValue units, Func<Transaction, Entity[]> build, Action<Database> command) {
        // Insunits is what Copy converts from and Paste converts to. Undefined is refused.
        var db = new Database { Insunits = units };
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = new Document(db);
        using (var tr = db.TransactionManager.StartTransaction()) {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // Each entity is appended and registered with the transaction before its ObjectId is
            // taken, so the implied selection holds real ids.
            doc.Editor.SetImpliedSelection(build(tr).Select(e => { space.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); return e.ObjectId; }).ToArray());
            tr.Commit();
        }
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // Restoring in finally keeps a failed command from redirecting later output.
        try { command(db); } finally { Console.SetOut(console); }
        return (db, output.ToString());
    }

    // A block holding a line from (0,0,0) to (0,0,1), nested depth times inside blocks moved by (1,0,0) each.
    static BlockReference Nested(Transaction tr, int depth) {
        var inner = new BlockTableRecord();
        tr.AddNewlyCreatedDBObject(inner, true);
        inner.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(0, 0, 1)));
        // Depth 1 is the bare line block, and each further level wraps the previous one at
        // (1,0,0). Nested(tr, 17) is therefore 17 levels deep.
        for (var i = 1; i < depth; i++) {
            var outer = new BlockTableRecord();
            tr.AddNewlyCreatedDBObject(outer, true);
            outer.AppendEntity(new BlockReference(new Point3d(1, 0, 0), inner.ObjectId));
            inner = outer;
        }
        // For depth 2, line start (0,0,0) is moved to (1,0,0) and scaled by 2 to (2,0,0). It is
        // turned 90° to (0,2,0) and placed at (1000,2,0) mm, which is (1, 0.002, 0) m.
        return new BlockReference(new Point3d(1000, 0, 0), inner.ObjectId) { Rotation = Math.PI / 2, Scale = 2 };
    }

    [Fact]
    public void KillCopyWritesMillimetreDrawingInMetres() {
        var (_, output) = Drawing(UnitsValue.Millimeters, tr => {
            var box = new Solid3d();
            box.CreateBox(2000, 2000, 2000);
            return new Entity[] {
                new Line(new Point3d(0, 0, 0), new Point3d(1000, 0, 0)) { Color = Autodesk.AutoCAD.Colors.Color.FromRgb(255, 0, 0) },
                new Circle(new Point3d(0, 0, 0), new Vector3d(0, 0, 1), 500),
                new Face(new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(0, 1000, 0), new Point3d(0, 1000, 0), true, true, true, true),
                box,
                Nested(tr, 2),
                new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[] { new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(1000, 1000, 0), new Point3d(0, 1000, 0) }), false) };
        }, db => new CadCommands().Copy());
        Assert.Contains("EVRENO: 6 objects copied.", output);
        var objects = Buffer.Read().objects;
        // The line's 1000 mm end becomes 1 m.
        Assert.Equal(new[] { new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 } }, objects[0].points);
        // Colours are RGBA from 0 to 1, so red 255 becomes 1.
        Assert.Equal(new[] { 1.0, 0, 0, 1 }, objects[0].color);
        Assert.Equal(new[] { 1.0, 1, 1, 1 }, objects[1].color);
        // The circle is sampled as 65 closed points. Point 16 lies a quarter turn around (16 of
        // 64), at y = 500 mm = 0.5 m.
        Assert.Equal(65, objects[1].points.Count);
        Assert.True(objects[1].closed);
        Assert.Equal(0.5, objects[1].points[16][1], 9);
        // The fourth corner of the Face repeats the third, so it becomes one triangle.
        Assert.Equal(new[] { new[] { 0, 1, 2 } }, objects[2].faces);
        // The box's six sides are stored as two triangles each.
        Assert.Equal(12, objects[3].faces.Count);
        // A 2000 mm box centred on the origin has its corner at -1 m.
        Assert.Equal(new[] { -1.0, -1, -1 }, objects[3].vertices[0]);
        // The inner line, moved by (1,0,0) inside the block, scaled 2, turned 90° and placed at 1000 mm.
        Assert.Equal(new[] { 1.0, 0.002, 0 }, objects[4].points[0].Select(v => Math.Round(v, 9)));
        Assert.Equal(new[] { 1.0, 0.002, 0.002 }, objects[4].points[1].Select(v => Math.Round(v, 9)));
        // Three straight segments keep their corners, which 64 even steps would cut off.
        foreach (var corner in new[] { new[] { 1.0, 0, 0 }, new[] { 1.0, 1, 0 } }) Assert.Contains(objects[5].points, p => p.SequenceEqual(corner));
    }

    [Fact]
    public void KillPasteMakesMeshesAndPolylinesInInches() {
        // Payload coordinates are in metres: 0.0254 m is one inch, and 0.254 m is ten.
        Buffer.Write(new Payload { objects = {
            new TransferObject { type = "mesh", vertices = new List<double[]> { new[] { 0.0254, 0, 0 }, new[] { 0.0, 0.0254, 0 }, new[] { 0.0, 0, 0 } }, faces = new List<int[]> { new[] { 0, 1, 2 } } },
            new TransferObject { type = "curve", color = new[] { 0.0, 0.5, 1, 1 }, closed = true, points = new List<double[]> { new[] { 0.0, 0, 0 }, new[] { 0.254, 0, 0 }, new[] { 0.254, 0.254, 0 }, new[] { 0.0, 0, 0 } } } } });
        var (db, output) = Drawing(UnitsValue.Inches, tr => new Entity[0], d => new CadCommands().Paste());
        Assert.Contains("EVRENO: 2 objects pasted.", output);
        using (var tr = db.TransactionManager.StartTransaction()) {
            var pasted = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            var mesh = Assert.IsType<SubDMesh>(pasted[0]);
            Assert.Equal(1, mesh.Vertices[0].X, 9);
            // FaceArray begins each face with its vertex count, here 3.
            Assert.Equal(new[] { 3, 0, 1, 2 }, mesh.FaceArray);
            // The mesh has no colour, and 178 matches the 0.7 grey Validate fills in (0.7 × 255 =
            // 178.5).
            Assert.Equal(178, mesh.Color.ColorValue.R);
            Assert.Equal(db.Clayer, mesh.LayerId);
            var curve = Assert.IsType<Polyline3d>(pasted[1]);
            Assert.True(curve.Closed);
            // The curve's last point repeats its first, so the closed polyline keeps three
            // vertices and its parameter ends at 3.
            Assert.Equal(3, curve.EndParam);
            Assert.Equal(10, curve.GetPointAtParameter(2).Y, 9);
            // A colour of 0.5 gives 128 and 1 gives 255.
            Assert.Equal(new[] { 0, 128, 255 }, new int[] { curve.Color.ColorValue.R, curve.Color.ColorValue.G, curve.Color.ColorValue.B });
        }
    }

    [Fact]
    public void KillCopyPromptsWhenNothingIsPickedFirst() {
        var output = Drawing(UnitsValue.Meters, tr => new Entity[] { new Line(new Point3d(0, 0, 0), new Point3d(2, 0, 0)) }, db => {
            var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            var picked = editor.SelectImplied().Value.GetObjectIds();
            // The first Copy runs with no pre-selection and nothing to pick, so it writes nothing.
            // The second gets the ids through the pick prompt.
            editor.SetImpliedSelection(null);
            new CadCommands().Copy();
            editor.Picked = picked;
            new CadCommands().Copy();
        }).Item2;
        Assert.Equal("\nEVRENO: 1 objects copied.", output);
        Assert.Equal(new[] { 2.0, 0, 0 }, Buffer.Read().objects[0].points[1]);
    }

    [Fact]
    public void CopyRefusesUndefinedUnitsAndDeepBlocks() {
        // Removing the pointer lets the test prove that a refused copy writes no buffer.
        File.Delete(Path.Combine(Buffer.Root, "latest.txt"));
        var (_, output) = Drawing(UnitsValue.Undefined, tr => new Entity[] { new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0)) }, db => new CadCommands().Copy());
        Assert.Contains("EVRENO COPY: Set INSUNITS first", output);
        Assert.False(File.Exists(Path.Combine(Buffer.Root, "latest.txt")));
        // Sixteen levels of nesting are accepted, and seventeen are refused.
        Assert.Contains("2 objects copied", Drawing(UnitsValue.Meters, tr => new Entity[] { Nested(tr, 16), Nested(tr, 1) }, db => new CadCommands().Copy()).Item2);
        Assert.Contains("EVRENO COPY: Block nesting exceeds 16 levels.", Drawing(UnitsValue.Meters, tr => new Entity[] { Nested(tr, 17) }, db => new CadCommands().Copy()).Item2);
    }

    [Fact]
    public void BufferRefusesInvalidDataAndPointers() {
        Func<Payload> valid = () => new Payload { objects = { new TransferObject { type = "mesh", vertices = new List<double[]> { new[] { 0.0, 0, 0 } }, faces = new List<int[]>() } } };
        var payload = valid();
        Buffer.Validate(payload);
        // Validate fills a missing colour with opaque 0.7 grey.
        Assert.Equal(new[] { 0.7, 0.7, 0.7, 1 }, payload.objects[0].color);
        // Each entry introduces exactly one defect. These are a wrong unit or version, no objects,
        // an unknown type, missing or non-finite or huge coordinates, missing faces, a two-index
        // face, a repeated index, and a colour above 1.
        foreach (var broken in new Action<Payload, TransferObject>[] {
            (p, o) => p.units = "mm", (p, o) => p.version = 2, (p, o) => p.objects.Clear(), (p, o) => o.type = "brep",
            (p, o) => o.vertices = null, (p, o) => o.vertices[0] = new[] { double.NaN, 0, 0 }, (p, o) => o.vertices[0] = new[] { 1e13, 0, 0 },
            (p, o) => o.faces = null, (p, o) => o.faces.Add(new[] { 0, 0 }), (p, o) => o.faces.Add(new[] { 0, 0, 1 }), (p, o) => o.color = new[] { 1.5, 0, 0, 1 } }) {
            // A fresh payload each time keeps the defects from adding up.
            payload = valid();
            broken(payload, payload.objects[0]);
            Assert.Throws<InvalidDataException>(() => Buffer.Validate(payload));
        }
        Directory.CreateDirectory(Buffer.Root);
        // A pointer that escapes the root, names a subfolder, or lacks the .json extension is
        // refused with the same message.
        foreach (var pointer in new[] { "../outside.json", "sub/buffer.json", "buffer.txt" }) {
            File.WriteAllText(Path.Combine(Buffer.Root, "latest.txt"), pointer);
            Assert.Equal("Invalid buffer path.", Assert.Throws<InvalidDataException>(() => Buffer.Read()).Message);
        }
    }
}
