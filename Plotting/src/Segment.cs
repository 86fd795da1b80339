/*
 * Holds a start and an end Point3 by reference, with no checks; both stay null until set.
 */
namespace Plotting
{
    using Autodesk.AutoCAD.Geometry;
    public class Segment
    {
        private Point3 start;
        private Point3 end;

        public Point3 Start() { return this.start; }
        public void Start(Point3 value) { this.start = value; }
        public Point3 End() { return this.end; }
        public void End(Point3 value) { this.end = value; }
    }
}
