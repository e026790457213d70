// Stand-in for the AutoCAD .NET API (AutoCAD is a host program that no registry serves). It keeps a
// drawing in memory and does the host's own work with only the members that the Exchange plug-in,
// its example host and its tests use. It is not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime {
    [Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2 }
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute {
        public string GlobalName { get; }
        /// <summary>
        /// The flags argument is dropped here, while AutoCAD keeps it on the attribute as Flags.
        /// </summary>
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices {
    public class Document {
        public Database Database { get; }
        public Editor Editor { get; } = new Editor();
        public Document(Database database) { Database = database; }
    }
    public class DocumentCollection { public Document MdiActiveDocument { get; set; } }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core {
    public static class Application { public static ApplicationServices.DocumentCollection DocumentManager { get; } = new ApplicationServices.DocumentCollection(); }
}

namespace Autodesk.AutoCAD.Colors {
    public enum ColorMethod { ByLayer, ByBlock, ByColor }
    public class Color {
        readonly ColorMethod method;
        public System.Drawing.Color ColorValue { get; }
        Color(ColorMethod method, System.Drawing.Color value) { this.method = method; ColorValue = value; }
        public bool IsByLayer { get { return method == ColorMethod.ByLayer; } }
        public bool IsByBlock { get { return method == ColorMethod.ByBlock; } }
        public static Color FromRgb(byte red, byte green, byte blue) { return new Color(ColorMethod.ByColor, System.Drawing.Color.FromArgb(red, green, blue)); }
        /// <summary>ByLayer and ByBlock only; this stand-in has no colour index table.</summary>
        public static Color FromColorIndex(ColorMethod method, short index) {
            if (method == ColorMethod.ByColor) throw new NotSupportedException("Indexed colours are not part of this stand-in.");
            return new Color(method, System.Drawing.Color.Black);
        }
    }
}

namespace Autodesk.AutoCAD.Geometry {
    public struct Vector3d {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d CrossProduct(Vector3d v) { return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }
        public Vector3d GetNormal() { var length = Math.Sqrt(X * X + Y * Y + Z * Z); return new Vector3d(X / length, Y / length, Z / length); }
    }
    public struct Point3d {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d TransformBy(Matrix3d m) {
            var a = m.Elements;
            return new Point3d(a[0, 0] * X + a[0, 1] * Y + a[0, 2] * Z + a[0, 3], a[1, 0] * X + a[1, 1] * Y + a[1, 2] * Z + a[1, 3], a[2, 0] * X + a[2, 1] * Y + a[2, 2] * Z + a[2, 3]);
        }
        public bool IsEqualTo(Point3d p) { return Math.Abs(X - p.X) < 1e-10 && Math.Abs(Y - p.Y) < 1e-10 && Math.Abs(Z - p.Z) < 1e-10; }
        public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z); }
        public override string ToString() { return "(" + X + "," + Y + "," + Z + ")"; }
    }
    /// <summary>A 4x4 transform applied to column points.</summary>
    public struct Matrix3d {
        double[,] elements;
        internal double[,] Elements { get { return elements ?? (elements = new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } }); } }
        public static Matrix3d Identity { get { return new Matrix3d(); } }
        public static Matrix3d operator *(Matrix3d a, Matrix3d b) {
            var product = new double[4, 4];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) product[i, j] += a.Elements[i, k] * b.Elements[k, j];
            return new Matrix3d { elements = product };
        }
        public static Matrix3d Displacement(Vector3d v) { var m = new Matrix3d(); m.Elements[0, 3] = v.X; m.Elements[1, 3] = v.Y; m.Elements[2, 3] = v.Z; return m; }
        public static Matrix3d Scaling(double x, double y, double z) { var m = new Matrix3d(); m.Elements[0, 0] = x; m.Elements[1, 1] = y; m.Elements[2, 2] = z; return m; }
        /// <summary>Rotation by angle (radians) about the Z axis through the origin.</summary>
        public static Matrix3d RotationAboutZ(double angle) { var m = new Matrix3d(); m.Elements[0, 0] = m.Elements[1, 1] = Math.Cos(angle); m.Elements[1, 0] = Math.Sin(angle); m.Elements[0, 1] = -Math.Sin(angle); return m; }
    }
    public class Point3dCollection : Collection<Point3d> {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points.ToList()) { }
    }
    public class Int32Collection : Collection<int> {
        public Int32Collection() { }
        public Int32Collection(int[] values) : base(values.ToList()) { }
    }
}

namespace Autodesk.AutoCAD.EditorInput {
    public enum PromptStatus { OK, Cancel, Error }
    public class SelectionSet {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() { return ids; }
    }
    public class PromptSelectionResult {
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
        internal PromptSelectionResult(ObjectId[] ids) { Status = ids != null && ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error; Value = Status == PromptStatus.OK ? new SelectionSet(ids) : null; }
    }
    public class Editor {
        ObjectId[] pickfirst;
        /// <summary>What the user picks when prompted; none cancels the prompt.</summary>
        public ObjectId[] Picked { get; set; }
        public void SetImpliedSelection(ObjectId[] ids) { pickfirst = ids; }
        public PromptSelectionResult SelectImplied() { return new PromptSelectionResult(pickfirst); }
        public PromptSelectionResult GetSelection() { return new PromptSelectionResult(Picked); }
        /// <summary>
        /// Writes to standard output rather than to AutoCAD's command line, and formats the message
        /// only when parameters are given.
        /// </summary>
        public void WriteMessage(string message, params object[] parameter) { Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter)); }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices {
    public enum OpenMode { ForRead, ForWrite, ForNotify }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }
    public enum Poly3dType { SimplePoly, QuadSplinePoly, CubicSplinePoly }

    public static class UnitsConverter {
        static double Metres(UnitsValue units) {
            switch (units) {
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                default: return 1;
            }
        }
        public static double GetConversionFactor(UnitsValue from, UnitsValue to) { return Metres(from) / Metres(to); }
    }

    public struct ObjectId {
        internal long Handle;
        public static ObjectId Null { get { return new ObjectId(); } }
        public bool IsNull { get { return Handle == 0; } }
    }

    public class Database {
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        public UnitsValue Insunits { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId CurrentSpaceId { get; }
        public TransactionManager TransactionManager { get; }
        /// <summary>A new drawing: model space and layer 0, white.</summary>
        public Database() {
            TransactionManager = new TransactionManager(this);
            CurrentSpaceId = Register(new BlockTableRecord());
            Clayer = Register(new LayerTableRecord { Name = "0", Color = Colors.Color.FromRgb(255, 255, 255) });
        }
        internal ObjectId Register(DBObject obj) {
            if (obj.ObjectId.IsNull) { obj.ObjectId = new ObjectId { Handle = Objects.Count + 1 }; obj.Database = this; Objects[obj.ObjectId.Handle] = obj; }
            return obj.ObjectId;
        }
    }

    public class TransactionManager {
        readonly Database database;
        internal TransactionManager(Database database) { this.database = database; }
        public Transaction StartTransaction() { return new Transaction(database); }
    }

    /// <summary>Objects added in a transaction that is disposed uncommitted are removed again.</summary>
    public class Transaction : IDisposable {
        readonly Database database;
        readonly List<DBObject> added = new List<DBObject>();
        bool committed;
        internal Transaction(Database database) { this.database = database; }
        /// <summary>
        /// The open mode is ignored and the stored object itself is returned, so writing to an
        /// object opened ForRead does not throw as it does in AutoCAD.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) {
            if (!database.Objects.TryGetValue(id.Handle, out var obj)) throw new InvalidOperationException("eInvalidObjectId");
            return obj;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) { database.Register(obj); added.Add(obj); } }
        public void Commit() { committed = true; }
        /// <summary>
        /// Rolling back only removes the objects this transaction added; changes made to objects
        /// that already existed stay, whereas AutoCAD undoes those too.
        /// </summary>
        public void Dispose() {
            if (committed) return;
            foreach (var obj in added) { database.Objects.Remove(obj.ObjectId.Handle); foreach (var record in database.Objects.Values.OfType<BlockTableRecord>()) record.Entities.Remove(obj.ObjectId); }
        }
    }

    public abstract class DBObject {
        public ObjectId ObjectId { get; internal set; }
        public Database Database { get; internal set; }
    }

    public class LayerTableRecord : DBObject {
        public string Name { get; set; }
        public Colors.Color Color { get; set; }
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId> {
        internal readonly List<ObjectId> Entities = new List<ObjectId>();
        /// <summary>Adds the entity to this record, with the drawing's defaults where it has none.</summary>
        public ObjectId AppendEntity(Entity entity) {
            if (entity.LayerId.IsNull) entity.SetDatabaseDefaults(Database);
            Entities.Add(Database.Register(entity));
            return entity.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() { return Entities.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class Entity : DBObject {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256);
        public ObjectId LayerId { get; set; }
        public void SetDatabaseDefaults(Database database) { LayerId = database.Clayer; }
    }

    public abstract class Curve : Entity {
        public virtual double StartParam { get { return 0; } }
        public abstract double EndParam { get; }
        public virtual bool Closed { get { return false; } }
        public abstract Point3d GetPointAtParameter(double value);
    }

    /// <summary>Parameter 0 at the start point, the length at the end point.</summary>
    public class Line : Curve {
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public override double EndParam { get { return Math.Sqrt(Math.Pow(EndPoint.X - StartPoint.X, 2) + Math.Pow(EndPoint.Y - StartPoint.Y, 2) + Math.Pow(EndPoint.Z - StartPoint.Z, 2)); } }
        public override Point3d GetPointAtParameter(double value) {
            var t = EndParam == 0 ? 0 : value / EndParam;
            return new Point3d(StartPoint.X + (EndPoint.X - StartPoint.X) * t, StartPoint.Y + (EndPoint.Y - StartPoint.Y) * t, StartPoint.Z + (EndPoint.Z - StartPoint.Z) * t);
        }
    }

    /// <summary>Parameter is the angle from the circle's X axis, 0 to 2π.</summary>
    public class Circle : Curve {
        readonly Point3d center;
        readonly Vector3d xAxis, yAxis;
        readonly double radius;
        public Circle(Point3d center, Vector3d normal, double radius) {
            this.center = center; this.radius = radius;
            var n = normal.GetNormal();
            // The arbitrary axis rule of the drawing format gives the circle's X axis.
            xAxis = (Math.Abs(n.X) < 1 / 64.0 && Math.Abs(n.Y) < 1 / 64.0 ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1)).CrossProduct(n).GetNormal();
            yAxis = n.CrossProduct(xAxis);
        }
        public override double EndParam { get { return 2 * Math.PI; } }
        public override bool Closed { get { return true; } }
        public override Point3d GetPointAtParameter(double value) {
            double c = radius * Math.Cos(value), s = radius * Math.Sin(value);
            return center + new Vector3d(xAxis.X * c + yAxis.X * s, xAxis.Y * c + yAxis.Y * s, xAxis.Z * c + yAxis.Z * s);
        }
    }

    /// <summary>Parameter i at vertex i; a closed polyline ends back at vertex 0.</summary>
    public class Polyline3d : Curve {
        readonly List<Point3d> vertices;
        readonly bool closed;
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { this.vertices = vertices.ToList(); this.closed = closed; }
        public override double EndParam { get { return closed ? vertices.Count : vertices.Count - 1; } }
        public override bool Closed { get { return closed; } }
        public override Point3d GetPointAtParameter(double value) {
            int i = Math.Min((int)Math.Floor(value), vertices.Count - 1);
            double t = value - i;
            Point3d a = vertices[i], b = vertices[(i + 1) % vertices.Count];
            return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        }
    }

    public class Face : Entity {
        readonly Point3d[] corners;
        /// <summary>
        /// The four edge-visibility flags are dropped here; AutoCAD keeps one for each edge of the
        /// face.
        /// </summary>
        public Face(Point3d pointA, Point3d pointB, Point3d pointC, Point3d pointD, bool edge1Visible, bool edge2Visible, bool edge3Visible, bool edge4Visible) { corners = new[] { pointA, pointB, pointC, pointD }; }
        public Point3d GetVertexAt(short index) { return corners[index]; }
    }

    public class MeshFaceterData {
        public int FaceterMeshType { get; set; }
        public double FaceterDevNormal { get; set; }
        public int FaceterMaxGrid { get; set; }
    }
    public class MeshDataCollection {
        public Point3dCollection VertexArray { get; internal set; }
        public Int32Collection FaceArray { get; internal set; }
    }

    /// <summary>A mesh: its face array holds each face's corner count followed by its corners.</summary>
    public class SubDMesh : Entity {
        public Point3dCollection Vertices { get; private set; } = new Point3dCollection();
        public Int32Collection FaceArray { get; private set; } = new Int32Collection();
        /// <summary>
        /// The smooth level is ignored and the arrays are kept as given, while AutoCAD stores the
        /// level on the mesh as its SmoothLevel.
        /// </summary>
        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel) { Vertices = vertexArray; FaceArray = indexArray; }
        /// <summary>A solid's own facets; FaceterMeshType 2 asks for triangles.</summary>
        public static MeshDataCollection GetObjectMesh(Entity entity, MeshFaceterData faceter) {
            var solid = entity as Solid3d ?? throw new NotSupportedException("This stand-in facets solids only.");
            var faces = new Int32Collection();
            // Only FaceterMeshType is read here; the normal deviation and grid limits that AutoCAD
            // uses to refine the facets have no effect.
            foreach (var quad in solid.Quads) {
                if (faceter.FaceterMeshType == 2) foreach (var i in new[] { 3, quad[0], quad[1], quad[2], 3, quad[0], quad[2], quad[3] }) faces.Add(i);
                else foreach (var i in new[] { 4 }.Concat(quad)) faces.Add(i);
            }
            return new MeshDataCollection { VertexArray = new Point3dCollection(solid.Corners.ToArray()), FaceArray = faces };
        }
    }

    public class Solid3d : Entity {
        internal List<Point3d> Corners = new List<Point3d>();
        internal List<int[]> Quads = new List<int[]>();
        /// <summary>A box centred on the origin, its six sides facing outwards.</summary>
        public void CreateBox(double lengthAlongX, double lengthAlongY, double lengthAlongZ) {
            Corners = Enumerable.Range(0, 8).Select(i => new Point3d((i & 1) == 0 ? -lengthAlongX / 2 : lengthAlongX / 2, (i & 2) == 0 ? -lengthAlongY / 2 : lengthAlongY / 2, (i & 4) == 0 ? -lengthAlongZ / 2 : lengthAlongZ / 2)).ToList();
            Quads = new List<int[]> { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        }
    }
    public class Surface : Entity { }
    public class Body : Entity { }

    /// <summary>An insert of a block definition: scaled, rotated about Z, then moved to Position.</summary>
    public class BlockReference : Entity {
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public double Rotation { get; set; }
        public double Scale { get; set; } = 1;
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Matrix3d BlockTransform { get { return Matrix3d.Displacement(new Vector3d(Position.X, Position.Y, Position.Z)) * Matrix3d.RotationAboutZ(Rotation) * Matrix3d.Scaling(Scale, Scale, Scale); } }
    }
}
