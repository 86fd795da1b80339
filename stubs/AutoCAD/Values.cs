// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): database value types (ids, extents, typed values) and enums.
using System.Collections;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Database value types and enums for this stub. An ObjectId is a database plus a long handle,
    /// resolved through Database.Find. Extents keep their corners sorted per axis. Result buffers
    /// are plain lists.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { Current = 33 }
    public enum PlotType { Display = 0, Window = 4, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotPaperUnit { Millimeters = 1 }
    public enum ShadePlotResLevel { Draft = 0, Preview = 1, Normal = 2, Presentation = 3, Maximum = 4, Custom = 5 }
    public enum PlotSettingsShadePlotType { AsDisplayed = 0, Wireframe = 1, Hidden = 2, Rendered = 3, VisualStyle = 4, RenderPreset = 5 }
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12
    }
    public enum CellAlignment
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9
    }
    [Flags] public enum RowType { Unknown = 0, TitleRow = 1, HeaderRow = 2, DataRow = 4 }
    [Flags]
    public enum GridLineType
    {
        InvalidGridLine = 0, HorizontalTop = 1, HorizontalInside = 2, HorizontalBottom = 4,
        VerticalLeft = 8, VerticalInside = 16, VerticalRight = 32, InnerGridLines = 18, OuterGridLines = 45, AllGridLines = 63
    }
    public enum LineWeight { LineWeight018 = 18, LineWeight050 = 50 }
    public enum CellMargins { Top = 1, Left = 2, Bottom = 4, Right = 8, HorizontalSpacing = 16, VerticalSpacing = 32 }
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    // A reference to an object of a Database: the database plus the object's handle.
    public partial struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle) { Database = database; Handle = handle; }
        public static ObjectId Null => default;
        public Database Database { get; }
        /// <summary>
        /// Handle is a long here. In AutoCAD, ObjectId.Handle is a Handle struct.
        /// </summary>
        public long Handle { get; }
        public bool IsNull => Database == null || Handle == 0;
        public bool IsValid => !IsNull && Database.Find(Handle) != null;
        public bool IsErased => !IsNull && (Database.Find(Handle)?.IsErased ?? false);
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);
        /// <summary>
        /// The object is found by handle with no transaction here, while AutoCAD's GetObject opens
        /// the object through the database's top transaction.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            DBObject obj = IsNull ? null : Database.Find(Handle);
            if (obj == null) throw new InvalidOperationException("eNullObjectId: no object with id " + this + ".");
            if (obj.IsErased && !openErased) throw new InvalidOperationException("eWasErased: object " + this + " was erased.");
            if (mode == OpenMode.ForWrite) obj.UpgradeOpen();
            return obj;
        }
        public bool Equals(ObjectId other) => ReferenceEquals(Database, other.Database) && Handle == other.Handle || (IsNull && other.IsNull);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => IsNull ? 0 : Handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + (IsNull ? 0 : Handle) + ")";
    }

    public partial class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> items = new List<ObjectId>();
        public ObjectIdCollection() { }
        public int Add(ObjectId id) { items.Add(id); return items.Count - 1; }
        public IEnumerator<ObjectId> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = new Point3d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            MaxPoint = new Point3d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
        }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        public void TransformBy(Matrix3d m)
        {
            Point3d a = MinPoint, b = MaxPoint;
            Extents3d r = new Extents3d(a.TransformBy(m), a.TransformBy(m));
            foreach (double x in new[] { a.X, b.X })
                foreach (double y in new[] { a.Y, b.Y })
                    foreach (double z in new[] { a.Z, b.Z })
                        r.AddPoint(new Point3d(x, y, z).TransformBy(m));
            this = r;
        }
        internal bool Contains2d(Point3d p, double tol) =>
            p.X >= MinPoint.X - tol && p.X <= MaxPoint.X + tol && p.Y >= MinPoint.Y - tol && p.Y <= MaxPoint.Y + tol;
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public partial struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max)
        {
            MinPoint = new Point2d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y));
            MaxPoint = new Point2d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y));
        }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public partial struct CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; }
        public double Denominator { get; }
    }

    public partial struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public partial class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values ?? new TypedValue[0]); }
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Dispose does nothing in this stub. AutoCAD's ResultBuffer frees its native result buffer
        /// when disposed.
        /// </summary>
        public void Dispose() { }
        public override string ToString() => "(" + string.Join(",", values) + ")";
    }
}
