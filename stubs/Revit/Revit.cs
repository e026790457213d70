// Stand-in for the Revit API, RevitAPI and RevitAPIUI in one assembly (Revit is a host program that
// no registry serves). It keeps a model and the ribbon in memory and does the host's own work with
// only the members that the Exchange add-in, its example host and its tests use. It is not Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes {
    public enum TransactionMode { Manual, ReadOnly }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute {
        public TransactionMode Mode { get; }
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
    }
}

namespace Autodesk.Revit.Exceptions {
    public class ArgumentException : System.ArgumentException { public ArgumentException(string message) : base(message) { } }
    public class OperationCanceledException : System.OperationCanceledException { public OperationCanceledException(string message) : base(message) { } }
}

namespace Autodesk.Revit.ApplicationServices {
    public class Application {
        /// <summary>
        /// A fixed value in this stub; Revit reports the version that is running.
        /// </summary>
        public string VersionNumber { get { return "2025"; } }
        /// <summary>Revit's shortest curve, about 0.78 mm, in feet.</summary>
        public double ShortCurveTolerance { get { return 0.00256; } }
    }
}

namespace Autodesk.Revit.UI {
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public interface IExternalApplication {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }
    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }

    public class UIControlledApplication {
        readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();
        /// <summary>The ribbon's tabs, in the order they were made.</summary>
        public IEnumerable<string> Tabs { get { return tabs.Keys; } }
        public void CreateRibbonTab(string tabName) {
            if (tabs.ContainsKey(tabName)) throw new Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            tabs[tabName] = new List<RibbonPanel>();
        }
        public List<RibbonPanel> GetRibbonPanels(string tabName) {
            if (!tabs.TryGetValue(tabName, out var panels)) throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");
            return panels.ToList();
        }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) {
            var panel = new RibbonPanel(panelName);
            // Panel names are not checked here, whereas Revit throws when the tab already has a
            // panel of that name.
            GetRibbonPanels(tabName);
            tabs[tabName].Add(panel);
            return panel;
        }
    }
    public class RibbonPanel {
        readonly List<RibbonItem> items = new List<RibbonItem>();
        public string Name { get; }
        internal RibbonPanel(string name) { Name = name; }
        /// <summary>
        /// Button names are not checked here, whereas Revit throws when the panel already has an
        /// item of that name.
        /// </summary>
        public RibbonItem AddItem(PushButtonData data) { var button = new PushButton(data); items.Add(button); return button; }
        public IList<RibbonItem> GetItems() { return items.ToList(); }
    }
    public abstract class RibbonItem {
        public string Name { get; protected set; }
        public string ItemText { get; protected set; }
    }
    public class PushButton : RibbonItem {
        public string AssemblyName { get; }
        public string ClassName { get; }
        internal PushButton(PushButtonData data) { Name = data.Name; ItemText = data.Text; AssemblyName = data.AssemblyName; ClassName = data.ClassName; }
    }
    public class PushButtonData {
        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public PushButtonData(string name, string text, string assemblyName, string className) { Name = name; Text = text; AssemblyName = assemblyName; ClassName = className; }
    }

    public class ExternalCommandData {
        public UIApplication Application { get; }
        public ExternalCommandData(UIApplication application) { Application = application; }
    }
    public class UIApplication {
        public UIDocument ActiveUIDocument { get; }
        public ApplicationServices.Application Application { get; } = new ApplicationServices.Application();
        public UIApplication(UIDocument active) { ActiveUIDocument = active; }
    }
    public class UIDocument {
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        public UIDocument(Document document) { Document = document; }
    }
}

namespace Autodesk.Revit.UI.Selection {
    public enum ObjectType { Nothing, Element, Face, Edge }
    public class Selection {
        ICollection<ElementId> preselected = new List<ElementId>();
        /// <summary>What the user picks when prompted; null stands for Esc.</summary>
        public IList<ElementId> Picked { get; set; }
        public ICollection<ElementId> GetElementIds() { return preselected.ToList(); }
        public void SetElementIds(ICollection<ElementId> ids) { preselected = ids.ToList(); }
        /// <summary>
        /// The object type and prompt are ignored; Picked is returned as it stands, with none of
        /// Revit's prompting or filtering by type.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType type, string prompt) {
            if (Picked == null) throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return Picked.Select(id => new Reference(id)).ToList();
        }
    }
}

namespace Autodesk.Revit.DB {
    public enum BuiltInCategory { OST_GenericModel = -2000151 }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }

    public class ElementId : IEquatable<ElementId> {
        public long Value { get; }
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId other) { return other != null && other.Value == Value; }
        public override bool Equals(object obj) { return Equals(obj as ElementId); }
        public override int GetHashCode() { return Value.GetHashCode(); }
    }
    public class ElementSet { }
    public class Reference {
        public ElementId ElementId { get; }
        public Reference(ElementId id) { ElementId = id; }
    }
    public class Options {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public class Document {
        readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        long last;
        public bool IsFamilyDocument { get; }
        public Document(bool isFamilyDocument = false) { IsFamilyDocument = isFamilyDocument; }
        public Element GetElement(ElementId id) { return id != null && elements.TryGetValue(id.Value, out var element) ? element : null; }
        /// <summary>Every element of the model, in the order they were made.</summary>
        public IEnumerable<Element> Elements { get { return elements.Values; } }
        /// <summary>Puts a model element into the document, as the user drawing it would.</summary>
        public ElementId AddElement(Element element) { element.Id = new ElementId(++last); elements.Add(last, element); return element.Id; }
        internal long Last { get { return last; } }
        internal void RemoveAfter(long id) { foreach (var key in elements.Keys.Where(k => k > id).ToList()) elements.Remove(key); }
    }

    /// <summary>Elements made between Start and a Dispose without Commit are removed again.</summary>
    public class Transaction : IDisposable {
        readonly Document document;
        long start = -1;
        public Transaction(Document document, string name) { this.document = document; }
        /// <summary>
        /// Nothing in this stub requires a started transaction, so elements can be added outside
        /// one, where Revit throws for any change made outside a transaction.
        /// </summary>
        public void Start() { start = document.Last; }
        public void Commit() { start = -1; }
        /// <summary>
        /// Rolling back removes only elements created since Start; changes to elements that already
        /// existed, such as a SetShape, stay, whereas Revit undoes every change.
        /// </summary>
        public void Dispose() { if (start >= 0) document.RemoveAfter(start); }
    }

    public class Element {
        public ElementId Id { get; internal set; }
        public virtual string Name { get; set; }
        /// <summary>The element's geometry, in model coordinates.</summary>
        public List<GeometryObject> Geometry { get; } = new List<GeometryObject>();
        /// <summary>
        /// The options are ignored, so detail level and non-visible objects make no difference here
        /// as they do in Revit.
        /// </summary>
        public GeometryElement get_Geometry(Options options) { return Geometry.Count == 0 ? null : new GeometryElement(Geometry); }
    }
    public class Color {
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    }
    public class Material : Element {
        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
        public static ElementId Create(Document document, string name) { return document.AddElement(new Material { Name = name }); }
    }
    public class DirectShape : Element {
        public ElementId Category { get; private set; }
        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }
        public static DirectShape CreateElement(Document document, ElementId categoryId) { var shape = new DirectShape { Category = categoryId }; document.AddElement(shape); return shape; }
        public void SetShape(IList<GeometryObject> shape) { Geometry.Clear(); Geometry.AddRange(shape); }
        public void SetShape(WireframeBuilder builder) { SetShape(builder.Curves); }
    }

    public class XYZ {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double DistanceTo(XYZ p) { return Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z)); }
        public bool IsAlmostEqualTo(XYZ p) { return DistanceTo(p) < 1e-9; }
        internal XYZ Minus(XYZ p) { return new XYZ(X - p.X, Y - p.Y, Z - p.Z); }
        internal XYZ Cross(XYZ p) { return new XYZ(Y * p.Z - Z * p.Y, Z * p.X - X * p.Z, X * p.Y - Y * p.X); }
    }

    public abstract class GeometryObject : IDisposable { public void Dispose() { } }
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject> {
        readonly List<GeometryObject> objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() { return objects.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
    /// <summary>An instance whose geometry is given already placed in model coordinates.</summary>
    public class GeometryInstance : GeometryObject {
        readonly List<GeometryObject> placed;
        public GeometryInstance(IEnumerable<GeometryObject> placed) { this.placed = placed.ToList(); }
        public GeometryElement GetInstanceGeometry() { return new GeometryElement(placed); }
    }
    public class MeshTriangle {
        readonly XYZ[] corners;
        internal MeshTriangle(XYZ[] corners) { this.corners = corners; }
        public XYZ get_Vertex(int index) { return corners[index]; }
    }
    public class Mesh : GeometryObject {
        readonly List<XYZ[]> triangles;
        public ElementId MaterialElementId { get; }
        public Mesh(IEnumerable<XYZ[]> triangles, ElementId materialId) { this.triangles = triangles.ToList(); MaterialElementId = materialId; }
        public int NumTriangles { get { return triangles.Count; } }
        public MeshTriangle get_Triangle(int index) { return new MeshTriangle(triangles[index]); }
    }
    /// <summary>A planar, convex face given by its corners in order.</summary>
    public class Face : GeometryObject {
        readonly List<XYZ> corners;
        public ElementId MaterialElementId { get; }
        public Face(IEnumerable<XYZ> corners, ElementId materialId) { this.corners = corners.ToList(); MaterialElementId = materialId; }
        /// <summary>
        /// The level of detail is ignored; a face of n corners always gives a fan of n-2 triangles
        /// from its first corner, such as 2 for a box side.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) { return new Mesh(Enumerable.Range(1, corners.Count - 2).Select(i => new[] { corners[0], corners[i], corners[i + 1] }), MaterialElementId); }
    }
    public class Solid : GeometryObject {
        public List<Face> Faces { get; } = new List<Face>();
        /// <summary>An axis-aligned box between two corners, each side of one material.</summary>
        public static Solid CreateBox(XYZ min, XYZ max, ElementId materialId) {
            var c = Enumerable.Range(0, 8).Select(i => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z)).ToArray();
            var solid = new Solid();
            foreach (var side in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } })
                solid.Faces.Add(new Face(side.Select(i => c[i]), materialId));
            return solid;
        }
    }
    public abstract class Curve : GeometryObject { public abstract IList<XYZ> Tessellate(); }
    public class Line : Curve {
        readonly XYZ start, end;
        Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
        public static Line CreateBound(XYZ start, XYZ end) {
            if (start.DistanceTo(end) <= new ApplicationServices.Application().ShortCurveTolerance) throw new Exceptions.ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(start, end);
        }
        public override IList<XYZ> Tessellate() { return new List<XYZ> { start, end }; }
    }
    public class PolyLine : GeometryObject {
        readonly List<XYZ> points;
        PolyLine(IEnumerable<XYZ> points) { this.points = points.ToList(); }
        public static PolyLine Create(IList<XYZ> coordinates) { return new PolyLine(coordinates); }
        public IList<XYZ> GetCoordinates() { return points.ToList(); }
    }

    public class TessellatedFace {
        internal readonly List<XYZ> Corners;
        internal readonly ElementId MaterialId;
        public TessellatedFace(IList<XYZ> vertices, ElementId materialId) { Corners = vertices.ToList(); MaterialId = materialId; }
        /// <summary>Revit rejects a face whose corners are coincident or in one line.</summary>
        public bool IsValidObject { get { return Corners.Count >= 3 && Enumerable.Range(1, Corners.Count - 2).Any(i => Corners[i].Minus(Corners[0]).Cross(Corners[i + 1].Minus(Corners[0])).DistanceTo(new XYZ(0, 0, 0)) > 1e-9); } }
    }
    public class TessellatedShapeBuilderResult {
        readonly IList<GeometryObject> objects;
        internal TessellatedShapeBuilderResult(IList<GeometryObject> objects) { this.objects = objects; }
        public IList<GeometryObject> GetGeometricalObjects() { return objects; }
    }
    /// <summary>Builds the faces it is given into one mesh, the fallback for a shape that is not closed.</summary>
    public class TessellatedShapeBuilder : IDisposable {
        readonly List<TessellatedFace> faces = new List<TessellatedFace>();
        TessellatedShapeBuilderResult result;
        bool open;
        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }
        public void OpenConnectedFaceSet(bool isSolid) { open = true; }
        public void AddFace(TessellatedFace face) { if (!open) throw new InvalidOperationException("No face set is open."); faces.Add(face); }
        public void CloseConnectedFaceSet() { open = false; }
        /// <summary>
        /// Target, Fallback and the isSolid flag are ignored here: the result is always one mesh
        /// carrying the first face's material, where Revit can build a solid when the faces close
        /// one.
        /// </summary>
        public void Build() {
            var triangles = faces.SelectMany(f => Enumerable.Range(1, f.Corners.Count - 2).Select(i => new[] { f.Corners[0], f.Corners[i], f.Corners[i + 1] }));
            result = new TessellatedShapeBuilderResult(new List<GeometryObject> { new Mesh(triangles, faces.Select(f => f.MaterialId).FirstOrDefault() ?? ElementId.InvalidElementId) });
        }
        public TessellatedShapeBuilderResult GetBuildResult() { return result; }
        public void Dispose() { }
    }
    public class WireframeBuilder : IDisposable {
        internal readonly List<GeometryObject> Curves = new List<GeometryObject>();
        public void AddCurve(Curve curve) { Curves.Add(curve); }
        public void Dispose() { }
    }
}
