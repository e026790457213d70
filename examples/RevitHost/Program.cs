// Does Revit's part for the Exchange add-in through the Revit stand-in: reads the .addin manifest,
// creates the application it names and calls OnStartup, lists the ribbon, then runs the button named
// on the command line from its PushButtonData class name. KILL COPY gets a small model with
// everything preselected; KILL PASTE a new empty project, whose DirectShapes are listed afterwards.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class RevitHost {
    static int Main(string[] args) {
        if (args.Length != 2) { Console.Error.WriteLine("usage: mono RevitHost.exe EVRENO.Exchange.addin \"KILL COPY\"|\"KILL PASTE\""); return 2; }
        var addIn = XDocument.Load(args[0]).Root.Element("AddIn");
        var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), (string)addIn.Element("Assembly")));
        var ribbon = new UIControlledApplication();
        ((IExternalApplication)assembly.CreateInstance((string)addIn.Element("FullClassName"))).OnStartup(ribbon);
        var buttons = ribbon.Tabs.SelectMany(tab => ribbon.GetRibbonPanels(tab).SelectMany(panel => panel.GetItems().OfType<PushButton>().Select(button => {
            Console.WriteLine(tab + " / " + panel.Name + " / " + button.ItemText.Replace('\n', ' ') + " -> " + button.ClassName);
            return button;
        }))).ToList();
        var run = buttons.Single(b => b.ItemText.Replace('\n', ' ') == args[1].ToUpperInvariant());

        var doc = new Document();
        var ui = new UIDocument(doc);
        if (run.ClassName.EndsWith("Copy")) {
            var material = (Material)doc.GetElement(Material.Create(doc, "Glass"));
            material.Color = new Color(40, 120, 200);
            material.Transparency = 40;
            var box = new Element { Name = "Box" };
            box.Geometry.Add(Solid.CreateBox(new XYZ(0, 0, 0), new XYZ(10, 10, 10), material.Id));
            var line = new Element { Name = "Edge" };
            line.Geometry.Add(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)));
            ui.Selection.SetElementIds(new[] { doc.AddElement(box), doc.AddElement(line) });
        }
        var message = "";
        var command = (IExternalCommand)Assembly.LoadFrom(run.AssemblyName).CreateInstance(run.ClassName);
        Console.WriteLine(args[1] + ": " + command.Execute(new ExternalCommandData(new UIApplication(ui)), ref message, new ElementSet()) + " " + message);
        foreach (var shape in doc.Elements.OfType<DirectShape>()) {
            var mesh = shape.Geometry.OfType<Mesh>().FirstOrDefault();
            var material = mesh == null ? null : doc.GetElement(mesh.MaterialElementId) as Material;
            Console.WriteLine(shape.Name + ": " + (mesh != null ? mesh.NumTriangles + " triangles, material " + material.Color.Red + "," + material.Color.Green + "," + material.Color.Blue + " transparency " + material.Transparency : shape.Geometry.Count + " segments"));
        }
        return 0;
    }
}
