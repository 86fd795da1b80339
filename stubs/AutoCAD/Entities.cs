// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): entities (line, polyline, texts, block reference, viewport).
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.ByLayer;
        public bool Visible { get; set; } = true;
        public abstract string DxfName { get; }

        public ObjectId LayerId
        {
            get
            {
                var table = Database?.Get<LayerTable>(Database.LayerTableId);
                return table != null && table.Has(Layer) ? table[Layer] : ObjectId.Null;
            }
            set
            {
                if (value.GetObject(OpenMode.ForRead) is LayerTableRecord r) Layer = r.Name;
            }
        }

        // The geometry's box, or null when there is no geometry.
        public virtual Extents3d? Bounds => null;

        /// <summary>
        /// Throws InvalidOperationException when there is no geometry, whereas AutoCAD throws its
        /// own Autodesk.AutoCAD.Runtime.Exception carrying eNullExtents.
        /// </summary>
        public Extents3d GeometricExtents => Bounds ?? throw new InvalidOperationException("eNullExtents: the entity has no geometry.");

        public void SetDatabaseDefaults() => SetDatabaseDefaults(Database ?? HostApplicationServices.WorkingDatabase);

        /// <summary>
        /// The database argument is ignored, and layer 0, ByLayer colour and visible are always
        /// set; AutoCAD instead takes the given database's current layer, colour, linetype and
        /// other entity defaults.
        /// </summary>
        public void SetDatabaseDefaults(Database database)
        {
            Layer = "0";
            Color = Color.ByLayer;
            Visible = true;
        }

        // The box around the points, or null when there are none.
        internal static Extents3d? Box(IEnumerable<Point3d> points)
        {
            Extents3d? e = null;
            foreach (Point3d p in points)
            {
                if (e == null) e = new Extents3d(p, p);
                else { var v = e.Value; v.AddPoint(p); e = v; }
            }
            return e;
        }

        // The box around the entities' boxes, or null when none has one.
        internal static Extents3d? Union(IEnumerable<Entity> entities) =>
            Box(entities.Select(e => e.Bounds).Where(b => b != null).SelectMany(b => new[] { b.Value.MinPoint, b.Value.MaxPoint }));
    }

    public abstract partial class Curve : Entity
    {
        public abstract double Length { get; }
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
        public virtual bool Closed { get; set; }
    }

    public partial class Line : Curve
    {
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        public override string DxfName => "LINE";
        public override double Length => StartPoint.DistanceTo(EndPoint);
        public override Extents3d? Bounds => new Extents3d(StartPoint, EndPoint);
    }

    public partial class Polyline : Curve
    {
        private struct Vertex { public Point2d P; public double Bulge, StartWidth, EndWidth; }
        private List<Vertex> vertices = new List<Vertex>();

        public Polyline() { }
        public override string DxfName => "LWPOLYLINE";
        public double Elevation { get; set; }
        public int NumberOfVertices => vertices.Count;
        public override bool Closed { get; set; }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            vertices.Insert(index, new Vertex { P = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });

        public Point2d GetPoint2dAt(int index) => vertices[index].P;
        public Point3d GetPoint3dAt(int index) => new Point3d(vertices[index].P.X, vertices[index].P.Y, Elevation);
        public double GetBulgeAt(int index) => vertices[index].Bulge;
        public double GetStartWidthAt(int index) => vertices[index].StartWidth;
        public double GetEndWidthAt(int index) => vertices[index].EndWidth;
        public void SetPointAt(int index, Point2d pt) { var v = vertices[index]; v.P = pt; vertices[index] = v; }

        public override Point3d StartPoint { get => vertices.Count == 0 ? Point3d.Origin : GetPoint3dAt(0); set => SetPointAt(0, new Point2d(value.X, value.Y)); }
        public override Point3d EndPoint { get => vertices.Count == 0 ? Point3d.Origin : GetPoint3dAt(vertices.Count - 1); set => SetPointAt(vertices.Count - 1, new Point2d(value.X, value.Y)); }

        private int SegmentCount => vertices.Count < 2 ? 0 : (Closed ? vertices.Count : vertices.Count - 1);

        public override double Length
        {
            get
            {
                double sum = 0;
                for (int i = 0; i < SegmentCount; i++)
                {
                    Point2d a = vertices[i].P, b = vertices[(i + 1) % vertices.Count].P;
                    double c = a.DistanceTo(b), bulge = vertices[i].Bulge;
                    if (Math.Abs(bulge) < 1e-12 || c == 0) { sum += c; continue; }
                    double theta = 4 * Math.Atan(Math.Abs(bulge));
                    sum += theta * c / (2 * Math.Sin(theta / 2));
                }
                return sum;
            }
        }

        public override Extents3d? Bounds
        {
            get
            {
                if (vertices.Count == 0) return null;
                var pts = new List<Point3d>();
                for (int i = 0; i < vertices.Count; i++) pts.Add(GetPoint3dAt(i));
                for (int i = 0; i < SegmentCount; i++) pts.AddRange(ArcExtremes(i));
                return Box(pts);
            }
        }

        // The quadrant points that an arc segment (by its bulge) passes through.
        private IEnumerable<Point3d> ArcExtremes(int i)
        {
            Point2d a = vertices[i].P, b = vertices[(i + 1) % vertices.Count].P;
            double bulge = vertices[i].Bulge;
            Vector2d d = b - a;
            double c = d.Length;
            if (Math.Abs(bulge) < 1e-12 || c == 0) yield break;
            double theta = 4 * Math.Atan(bulge);
            double r = c / (2 * Math.Sin(Math.Abs(theta) / 2));
            var perp = new Vector2d(-d.Y, d.X) * (1 / c);
            Point2d center = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2) + perp * (c / 2 * (1 - bulge * bulge) / (2 * bulge));
            double start = Math.Atan2(a.Y - center.Y, a.X - center.X);
            for (int k = 0; k < 4; k++)
            {
                double ang = k * Math.PI / 2;
                double delta = theta > 0 ? ang - start : start - ang;
                delta = ((delta % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
                if (delta <= Math.Abs(theta)) yield return new Point3d(center.X + r * Math.Cos(ang), center.Y + r * Math.Sin(ang), Elevation);
            }
        }
    }

    public partial class DBText : Entity
    {
        public DBText() { }
        public override string DxfName => "TEXT";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double WidthFactor { get; set; } = 1;
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => TextStyleNames.Of(TextStyleId, Database);
        public TextHorizontalMode HorizontalMode { get; set; } = TextHorizontalMode.TextLeft;
        public TextVerticalMode VerticalMode { get; set; } = TextVerticalMode.TextBase;

        public AttachmentPoint Justify
        {
            get
            {
                if (HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase) return AttachmentPoint.BaseLeft;
                int h = HorizontalMode == TextHorizontalMode.TextRight ? 2 : HorizontalMode == TextHorizontalMode.TextLeft ? 0 : 1;
                switch (VerticalMode)
                {
                    case TextVerticalMode.TextTop: return AttachmentPoint.TopLeft + h;
                    case TextVerticalMode.TextVerticalMid: return AttachmentPoint.MiddleLeft + h;
                    case TextVerticalMode.TextBottom: return AttachmentPoint.BottomLeft + h;
                    default: return AttachmentPoint.BaseLeft + h;
                }
            }
            set
            {
                int v = (int)value;
                int h = (v - 1) % 3;
                HorizontalMode = h == 0 ? TextHorizontalMode.TextLeft : h == 1 ? TextHorizontalMode.TextCenter : TextHorizontalMode.TextRight;
                VerticalMode = v <= 3 ? TextVerticalMode.TextTop : v <= 6 ? TextVerticalMode.TextVerticalMid : v <= 9 ? TextVerticalMode.TextBottom : TextVerticalMode.TextBase;
            }
        }

        public override Extents3d? Bounds
        {
            get
            {
                // Estimates the width from the character count, height and width factor, and
                // places the box from Position alone without justification or the alignment point,
                // while AutoCAD measures the glyphs of the text style's font.
                double w = (TextString ?? "").Length * Height * WidthFactor * 0.7;
                Matrix3d m = Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
                return Box(new[] { new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(0, Height, 0), new Point3d(w, Height, 0) }.Select(p => p.TransformBy(m)));
            }
        }
    }

    public partial class MText : Entity
    {
        public MText() { }
        public override string DxfName => "MTEXT";
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => TextStyleNames.Of(TextStyleId, Database);

        // The contents without the \P paragraph codes and the {} format groups.
        public string Text => (Contents ?? "").Replace("\\P", "\n").Replace("{", "").Replace("}", "");

        public override Extents3d? Bounds
        {
            get
            {
                string[] lines = Text.Split('\n');
                // Estimates the box from character counts, text height and a fixed gap between
                // lines when Width is zero, rather than measuring the font as AutoCAD does.
                double w = Width > 0 ? Width : lines.Max(l => l.Length) * TextHeight * 0.7;
                double h = lines.Length * TextHeight + (lines.Length - 1) * TextHeight * 2.0 / 3.0;
                int a = (int)Attachment;
                int col = (a - 1) % 3, row = Math.Min(2, (a - 1) / 3);
                double left = -w * col / 2.0, top = h * row / 2.0;
                Matrix3d m = Matrix3d.Displacement(Location.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
                return Box(new[] { new Point3d(left, top, 0), new Point3d(left + w, top, 0), new Point3d(left, top - h, 0), new Point3d(left + w, top - h, 0) }.Select(p => p.TransformBy(m)));
            }
        }
    }

    internal static partial class TextStyleNames
    {
        public static string Of(ObjectId id, Database db)
        {
            if (!id.IsNull && id.Database.Find(id.Handle) is SymbolTableRecord r) return r.Name;
            return "Standard";
        }
    }

    public partial class BlockReference : Entity
    {
        protected BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public override string DxfName => "INSERT";
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public ObjectId BlockTableRecord { get; set; }

        internal BlockTableRecord Definition => BlockTableRecord.IsNull ? null : BlockTableRecord.Database.Find(BlockTableRecord.Handle) as BlockTableRecord;

        public string Name => Definition?.Name ?? "";

        // Position x Rotation(about Z) x Scaling, moved so that the definition's origin lands on Position.
        public Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = Definition?.Origin ?? Point3d.Origin;
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z) * Matrix3d.Displacement(-origin.GetAsVector());
            }
        }

        public Matrix3d CompoundObjectTransform => BlockTransform;

        public override Extents3d? Bounds
        {
            get
            {
                BlockTableRecord def = Definition;
                if (def == null) return null;
                Extents3d? all = null;
                foreach (ObjectId id in def)
                {
                    if (!(id.Database.Find(id.Handle) is Entity e) || !e.Visible) continue;
                    Extents3d? b = e.Bounds;
                    if (b == null) continue;
                    Extents3d t = b.Value;
                    t.TransformBy(BlockTransform);
                    if (all == null) all = t;
                    else { var v = all.Value; v.AddExtents(t); all = v; }
                }
                return all;
            }
        }
    }

    public partial class Viewport : Entity
    {
        public Viewport() { }
        public override string DxfName => "VIEWPORT";
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// Always returns an empty collection, whereas AutoCAD returns the ids of the layers frozen
        /// in this viewport.
        /// </summary>
        public ObjectIdCollection GetFrozenLayers() => new ObjectIdCollection();

        public override Extents3d? Bounds =>
            new Extents3d(CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0));
    }
}
