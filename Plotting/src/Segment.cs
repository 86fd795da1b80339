namespace Plotting
{
    using Autodesk.AutoCAD.Geometry;
    /// <summary>
    /// A line segment with two endpoints. The getter and setter pairs are methods named Start and
    /// End.
    /// </summary>
    public class Segment
    {
        private Vector32 start;
        private Vector32 end;

        public Vector32 Start() { return this.start; }
        public void Start(Vector32 value) { this.start = value; }
        public Vector32 End() { return this.end; }
        public void End(Vector32 value) { this.end = value; }
    }
}
