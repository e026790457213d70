/*
 * Drives the Revit ribbon startup and the copy and paste commands through the Revit API types in
 * scope. Every payload passes through the shared exchange Buffer, whose folder the static
 * constructor moves to a fresh temp path. Copy tests preselect or pick an element, run the command
 * through Run and read back what Buffer.Read returns. The paste test writes a Payload first and
 * inspects the DirectShapes and materials the command leaves in the document. Lengths cross the
 * buffer in metres while Revit geometry stays in feet, so 10 ft appears as 3.048.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DALNEVEX.Exchange;
using Xunit;
using Buffer = DALNEVEX.Exchange.Buffer;

public class RevitProtocolTests {
    /// <summary>
    /// Each test run gets its own buffer folder named by a new GUID, so copies and pastes here
    /// never read a payload left by another run.
    /// </summary>
    static RevitProtocolTests() { Buffer.Root = Path.Combine(Path.GetTempPath(), "evreno-revit-" + Guid.NewGuid().ToString("N")); }

    /// <summary>
    /// Runs an external command against the given UIDocument and returns its Result together with
    /// whatever message the command set through the ref parameter, which starts empty.
    /// </summary>
    static (Result, string) Run(IExternalCommand command, UIDocument ui) {
        var message = "";
        return (command.Execute(new ExternalCommandData(new UIApplication(ui)), ref message, new ElementSet()), message);
    }

    // A model element: a 10 ft box of a blue material, 40 % transparent.
    static ElementId Box(Document doc) {
        var material = (Material)doc.GetElement(Material.Create(doc, "Glass"));
        // Green 51 of 255 becomes 0.2 in the copied colour, and transparency 40 becomes alpha 0.6.
        material.Color = new Color(0, 51, 255);
        material.Transparency = 40;
        var box = new Element { Name = "Box" };
        box.Geometry.Add(Solid.CreateBox(new XYZ(0, 0, 0), new XYZ(10, 10, 10), material.Id));
        return doc.AddElement(box);
    }

    [Fact]
    public void OnStartupAddsTheExchangeButtonsAndReusesTheTab() {
        var ribbon = new UIControlledApplication();
        ribbon.CreateRibbonTab("EVRENO TOOLBAR");
        // The tab exists before startup, so finding exactly one panel under it shows startup added
        // its panel to the existing tab.
        Assert.Equal(Result.Succeeded, new RevitApp().OnStartup(ribbon));
        var panel = Assert.Single(ribbon.GetRibbonPanels("EVRENO TOOLBAR"));
        Assert.Equal("EXHANGE", panel.Name);
        var buttons = panel.GetItems().Cast<PushButton>().ToList();
        Assert.Equal(new[] { "KILL\nCOPY", "KILL\nPASTE" }, buttons.Select(b => b.ItemText));
        Assert.Equal(new[] { typeof(RevitCopy).FullName, typeof(RevitPaste).FullName }, buttons.Select(b => b.ClassName));
        // The buttons name the assembly that holds RevitApp, so both commands load from the same
        // file as the application.
        Assert.Equal(typeof(RevitApp).Assembly.Location, buttons[0].AssemblyName);
    }

    [Fact]
    public void CopyWritesPreselectedSolidInMetresWithMaterialColour() {
        var doc = new Document();
        var ui = new UIDocument(doc);
        ui.Selection.SetElementIds(new[] { Box(doc) });
        Assert.Equal(Result.Succeeded, Run(new RevitCopy(), ui).Item1);
        var payload = Buffer.Read();
        Assert.StartsWith("Revit ", payload.source);
        // Each of the box's six faces arrives as its own object, and each face's four corners form
        // two triangles sharing vertex 0.
        Assert.Equal(6, payload.objects.Count);
        var side = payload.objects[0];
        Assert.Equal("Box", side.name);
        Assert.Equal(4, side.vertices.Count);
        Assert.Equal(new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } }, side.faces);
        // A 10 ft corner converts to 10 × 0.3048 = 3.048 m.
        Assert.Contains(side.vertices, v => v.SequenceEqual(new[] { 3.048, 3.048, 0 }));
        // Colour is RGBA in 0 to 1: 0/255 = 0, 51/255 = 0.2, 255/255 = 1, and alpha 1 − 40/100 =
        // 0.6.
        Assert.Equal(new[] { 0, 0.2, 1, 0.6 }, side.color);
    }

    [Fact]
    public void CopyPicksWhenNothingIsPreselectedAndCancelsOnEsc() {
        var doc = new Document();
        var ui = new UIDocument(doc);
        var line = new Element { Name = "Edge" };
        line.Geometry.Add(PolyLine.Create(new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 10, 0), new XYZ(0, 0, 0) }));
        // With no preselection and no picked element set, the pick ends as on Esc and the command
        // returns Cancelled without writing.
        Assert.Equal(Result.Cancelled, Run(new RevitCopy(), ui).Item1);
        ui.Selection.Picked = new[] { doc.AddElement(line) };
        Assert.Equal(Result.Succeeded, Run(new RevitCopy(), ui).Item1);
        var curve = Assert.Single(Buffer.Read().objects);
        Assert.Equal("curve", curve.type);
        // The polyline returns to its first point, so it is reported as closed; its third point
        // (10, 10, 0) ft comes out as 3.048, 3.048, 0.
        Assert.True(curve.closed);
        Assert.Equal(new[] { 3.048, 3.048, 0 }, curve.points[2]);
    }

    [Fact]
    public void PasteMakesOneDirectShapePerObjectAndOneMaterialPerColour() {
        // A 3.048 m square, which is 10 ft on a side once pasted.
        var quad = new List<double[]> { new[] { 0.0, 0, 0 }, new[] { 3.048, 0, 0 }, new[] { 3.048, 3.048, 0 }, new[] { 0, 3.048, 0 } };
        Buffer.Write(new Payload { objects = {
            new TransferObject { type = "mesh", name = "Slab", color = new[] { 1, 0.5, 0, 0.5 }, vertices = quad, faces = new List<int[]> { new[] { 0, 1, 2, 3 } } },
            new TransferObject { type = "mesh", color = new[] { 1, 0.5, 0, 0.5 }, vertices = quad, faces = new List<int[]> { new[] { 0, 1, 2 }, new[] { 0, 1, 1 } } },
            new TransferObject { type = "curve", name = "Loop", closed = true, points = new List<double[]> { quad[0], quad[1], new[] { 3.048, 0.0001, 0 }, quad[2] } } } });
        var doc = new Document();
        // Paste reads the payload just written to the buffer, so this test depends on that Write
        // having completed.
        Assert.Equal(Result.Succeeded, Run(new RevitPaste(), new UIDocument(doc)).Item1);
        var shapes = doc.Elements.OfType<DirectShape>().ToList();
        // The mesh without a name gets the default name Exchange, and shapes keep the payload's
        // order.
        Assert.Equal(new[] { "Slab", "Exchange", "Loop" }, shapes.Select(s => s.Name));
        Assert.All(shapes, s => Assert.Equal(new ElementId(BuiltInCategory.OST_GenericModel), s.Category));
        // Both meshes share colour (1, 0.5, 0, 0.5), so only one material is created for them.
        var material = Assert.Single(doc.Elements.OfType<Material>());
        // Green 0.5 × 255 = 127.5 rounds to 128, and alpha 0.5 gives transparency 50.
        Assert.Equal(new[] { 255, 128, 0, 50 }, new[] { material.Color.Red, material.Color.Green, material.Color.Blue, material.Transparency });
        var slab = (Mesh)Assert.Single(shapes[0].Geometry);
        // The quad face 0-1-2-3 is split into two triangles; the second holds corner (10, 10, 0)
        // ft, converted back from 3.048 m.
        Assert.Equal(2, slab.NumTriangles);
        Assert.Equal(10, slab.get_Triangle(1).get_Vertex(2).Y, 9);
        Assert.Equal(material.Id, slab.MaterialElementId);
        // The face 0-1-1 repeats a vertex and is dropped, leaving one triangle.
        Assert.Equal(1, ((Mesh)shapes[1].Geometry[0]).NumTriangles);
        // The short step to (3.048, 0.0001) is skipped, and the closing segment back to the start is added.
        Assert.Equal(3, shapes[2].Geometry.Count);
        // The third piece is the closing segment, and its end point is the loop's start at the
        // origin.
        Assert.True(((Curve)shapes[2].Geometry[2]).Tessellate()[1].IsAlmostEqualTo(new XYZ(0, 0, 0)));
    }

    [Fact]
    public void FamilyDocumentsAndDeepInstancesFail() {
        // A family document is refused with this message before any geometry is made.
        var (result, message) = Run(new RevitPaste(), new UIDocument(new Document(isFamilyDocument: true)));
        Assert.Equal(Result.Failed, result);
        Assert.Equal("EVRENO PASTE: Open a Revit project document.", message);

        var doc = new Document();
        GeometryObject nested = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(1, 0, 0));
        // Seventeen wrapping instances put the line one level past the 16-level limit that copy
        // enforces.
        for (var i = 0; i < 17; i++) nested = new GeometryInstance(new[] { nested });
        var deep = new Element { Name = "Deep" };
        deep.Geometry.Add(nested);
        var ui = new UIDocument(doc);
        ui.Selection.SetElementIds(new[] { doc.AddElement(deep) });
        (result, message) = Run(new RevitCopy(), ui);
        Assert.Equal(Result.Failed, result);
        Assert.Equal("EVRENO COPY: Instance nesting exceeds 16 levels.", message);
    }
}
