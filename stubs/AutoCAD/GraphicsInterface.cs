// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): drawables and a recording WorldDraw.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract partial class Drawable
    {
    }

    public partial class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }

    // Records what a jig draws.
    public partial class WorldGeometry
    {
        public List<Point3d[]> Polylines { get; } = new List<Point3d[]>();
        public List<(Point3d Position, double Height, double Width, string Message)> Texts { get; } = new List<(Point3d, double, double, string)>();
        public List<Drawable> Drawn { get; } = new List<Drawable>();

        /// <summary>
        /// Always returns true, a value that AutoCAD's geometry calls give only when the
        /// regeneration was aborted.
        /// </summary>
        public bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarkers)
        {
            Polylines.Add(points.ToArray());
            return true;
        }

        public bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            Texts.Add((position, height, width, message));
            return true;
        }

        public bool Draw(Drawable value)
        {
            Drawn.Add(value);
            return true;
        }
    }
}
