// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): geometry (points, vectors, matrices, scales, boxes).
using System.Collections;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    internal static partial class Num
    {
        public const double Tol = 1e-10;
        public static string Format(double v) => v.ToString(CultureInfo.InvariantCulture);
    }

    public partial struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double DistanceTo(Point2d p) => (p - this).Length;
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d v) => new Point2d(a.X + v.X, a.Y + v.Y);
        public override bool Equals(object obj) => obj is Point2d p && p.X == X && p.Y == Y;
        public override int GetHashCode() => X.GetHashCode() * 31 + Y.GetHashCode();
        public override string ToString() => "(" + Num.Format(X) + "," + Num.Format(Y) + ")";
    }

    public partial struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y);
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
        public override bool Equals(object obj) => obj is Vector2d v && v.X == X && v.Y == Y;
        public override int GetHashCode() => X.GetHashCode() * 31 + Y.GetHashCode();
        public override string ToString() => "(" + Num.Format(X) + "," + Num.Format(Y) + ")";
    }

    public partial struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public bool IsEqualTo(Point3d p, double tolerance = Num.Tol) => DistanceTo(p) <= tolerance;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d TransformBy(Matrix3d m) => new Point3d(
            m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
            m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
            m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => (X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode();
        public override string ToString() => "(" + Num.Format(X) + "," + Num.Format(Y) + "," + Num.Format(Z) + ")";
    }

    public partial struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d MultiplyBy(double s) => this * s;
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3d v && v == this;
        public override int GetHashCode() => (X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode();
        public override string ToString() => "(" + Num.Format(X) + "," + Num.Format(Y) + "," + Num.Format(Z) + ")";
    }

    public partial struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override bool Equals(object obj) => obj is Scale3d s && s.X == X && s.Y == Y && s.Z == Z;
        public override int GetHashCode() => (X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode();
        public override string ToString() => "(" + Num.Format(X) + "," + Num.Format(Y) + "," + Num.Format(Z) + ")";
    }

    public partial struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin; Xaxis = xAxis; Yaxis = yAxis;
        }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
    }

    // 4x4 matrix, row-major, acting on column vectors. The default value is the zero matrix.
    public partial struct Matrix3d
    {
        private readonly double[] m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("16 values are needed", nameof(data));
            m = (double[])data.Clone();
        }

        public double this[int row, int column] => m == null ? 0 : m[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>
        /// AutoCAD's public Scaling takes one factor and a centre point; this internal helper
        /// instead scales each axis by its own factor about the origin.
        /// </summary>
        internal static Matrix3d Scaling(double sx, double sy, double sz) =>
            new Matrix3d(new double[] { sx, 0, 0, 0, 0, sy, 0, 0, 0, 0, sz, 0, 0, 0, 0, 1 });

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1
            });
            Vector3d cv = center.GetAsVector();
            return Displacement(cv) * r * Displacement(-cv);
        }

        public Vector3d Translation => new Vector3d(this[0, 3], this[1, 3], this[2, 3]);

        public CoordinateSystem3d CoordinateSystem3d =>
            new CoordinateSystem3d(new Point3d(this[0, 3], this[1, 3], this[2, 3]),
                new Vector3d(this[0, 0], this[1, 0], this[2, 0]), new Vector3d(this[0, 1], this[1, 1], this[2, 1]));

        public bool IsEqualTo(Matrix3d other, double tolerance = Num.Tol)
        {
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (Math.Abs(this[r, c] - other[r, c]) > tolerance) return false;
            return true;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var p = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[r, k] * b[k, c];
                    p[r * 4 + c] = s;
                }
            return new Matrix3d(p);
        }

        public static bool operator ==(Matrix3d a, Matrix3d b) => a.IsEqualTo(b);
        public static bool operator !=(Matrix3d a, Matrix3d b) => !a.IsEqualTo(b);
        public override bool Equals(object obj) => obj is Matrix3d o && o == this;
        public override int GetHashCode() => Math.Round(this[0, 0] + this[1, 1] * 3 + this[2, 2] * 7, 6).GetHashCode();
        public override string ToString()
        {
            Matrix3d me = this;
            return "(" + string.Join(",", Enumerable.Range(0, 4).Select(r => "(" + string.Join(",", Enumerable.Range(0, 4).Select(c => Num.Format(me[r, c]))) + ")")) + ")";
        }
    }

    public partial class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> items = new List<Point3d>();
        public Point3dCollection() { }
        public int Add(Point3d p) { items.Add(p); return items.Count - 1; }
        public IEnumerator<Point3d> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BoundBlock2d
    {
        private Point2d min, max;
        public BoundBlock2d(Point2d point1, Point2d point2) { Set(point1, point2); }
        public BoundBlock2d Set(Point2d point1, Point2d point2)
        {
            min = new Point2d(Math.Min(point1.X, point2.X), Math.Min(point1.Y, point2.Y));
            max = new Point2d(Math.Max(point1.X, point2.X), Math.Max(point1.Y, point2.Y));
            return this;
        }
        public Point2d GetMinimumPoint() => min;
        public Point2d GetMaximumPoint() => max;
    }
}
