// Does AutoCAD's part for the Exchange plug-in through the AutoCAD stand-in: loads the plug-in,
// finds its [CommandMethod] commands and runs the one named on the command line on the active
// document. KILLCOPY gets a small drawing, all selected; KILLPASTE a new empty drawing, whose
// contents are listed afterwards.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

static class AutoCadHost {
    static int Main(string[] args) {
        if (args.Length < 2) { Console.Error.WriteLine("usage: mono AutoCadHost.exe DALNEVEX.Exchange.AutoCAD.dll KILLCOPY|KILLPASTE [INSUNITS, 4 = mm]"); return 2; }
        // Single throws unless exactly one exported method carries a CommandMethod whose
        // GlobalName equals the upper-cased second argument, so "killcopy" finds KILLCOPY; methods
        // without the attribute give null there and never match.
        var command = Assembly.LoadFrom(args[0]).GetExportedTypes().SelectMany(t => t.GetMethods())
            .Single(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == args[1].ToUpperInvariant());
        // Without a third argument the drawing is in UnitsValue 4, Millimeters; int.Parse throws
        // on text that is not a number, and any integer is cast even where UnitsValue has no such
        // member.
        var db = new Database { Insunits = (UnitsValue)(args.Length > 2 ? int.Parse(args[2]) : 4) };
        // The command reaches the drawing only through MdiActiveDocument, so this must be set
        // before the Invoke further down.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = new Document(db);
        using (var tr = db.TransactionManager.StartTransaction()) {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            if (command.GetCustomAttribute<CommandMethodAttribute>().GlobalName == "KILLCOPY") {
                var block = new BlockTableRecord();
                // The block is registered before anything is appended to it, because AppendEntity
                // passes the record's Database to SetDatabaseDefaults, and that Database is null
                // until Register sets it.
                tr.AddNewlyCreatedDBObject(block, true);
                block.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(0, 0, 1000)));
                var box = new Solid3d { Color = Autodesk.AutoCAD.Colors.Color.FromRgb(200, 40, 40) };
                box.CreateBox(1000, 1000, 1000);
                foreach (var entity in new Entity[] {
                    new Line(new Point3d(0, 0, 0), new Point3d(1000, 0, 0)),
                    new Circle(new Point3d(0, 0, 0), new Vector3d(0, 0, 1), 500),
                    new Face(new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(0, 1000, 0), new Point3d(0, 1000, 0), true, true, true, true),
                    box,
                    new BlockReference(new Point3d(2000, 0, 0), block.ObjectId) { Rotation = Math.PI / 2 } }) {
                    // AppendEntity gives each entity layer 0 and an id; AddNewlyCreatedDBObject
                    // then finds the id already set and only records the entity for this
                    // transaction.
                    space.AppendEntity(entity);
                    tr.AddNewlyCreatedDBObject(entity, true);
                }
                // Model space holds the five entities just added, so all five become the pickfirst
                // set that SelectImplied returns.
                doc.Editor.SetImpliedSelection(space.ToArray());
            }
            // Without Commit, Dispose would remove every object added here, the block and its line
            // included.
            tr.Commit();
        }
        // The class is built with its parameterless constructor and the method is called with no
        // arguments; anything the command throws arrives wrapped in a TargetInvocationException.
        command.Invoke(Activator.CreateInstance(command.DeclaringType), null);
        // WriteMessage writes with no line break, so this ends the command's last line before the
        // listing.
        Console.WriteLine();
        using (var tr = db.TransactionManager.StartTransaction())
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)) {
                var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                var rgb = entity.Color.ColorValue;
                // Entities other than SubDMesh and Polyline3d are skipped. Adding 1 only to an
                // open polyline's EndParam gives its vertex count: open with 3 vertices has
                // EndParam 2 and prints 3, and closed with 4 has EndParam 4 and prints 4.
                if (entity is SubDMesh mesh) Console.WriteLine("SubDMesh, " + mesh.Vertices.Count + " vertices, first " + mesh.Vertices[0] + ", colour " + rgb.R + "," + rgb.G + "," + rgb.B);
                else if (entity is Polyline3d line) Console.WriteLine("Polyline3d, " + (line.EndParam + (line.Closed ? 0 : 1)) + " vertices, first " + line.GetPointAtParameter(0) + ", colour " + rgb.R + "," + rgb.G + "," + rgb.B);
            }
        return 0;
    }
}
