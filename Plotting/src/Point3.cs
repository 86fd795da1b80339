/*
 * Mutable 3D point with getter and setter methods, a component-wise + operator and Euclidean
 * DistanceTo. It is a class, so a Point3 is shared by reference: calling a setter changes it for
 * every holder, such as the Segments in GetLargestBlockExtents.
 */
using System;

namespace Plotting
{
    public class Point3
    {
        private double x;
        private double y;
        private double z;

        public double X() { return this.x; }
        public void X(double value) { this.x = value; }
        public double Y() { return this.y; }
        public void Y(double value) { this.y = value; }
        /// <summary>点高</summary>
        public double Z() { return this.z; }
        /// <summary>点高</summary>
        public void Z(double value) { this.z = value; }
        public Point3()
            : this(0.0, 0.0, 0.0)
        {
        }
        public Point3(double x, double y, double z)
        {
            this.X(x);
            this.Y(y);
            this.Z(z);
        }
        public double DistanceTo(Point3 to)
        {
            return Math.Sqrt((this.X() - to.X()) * (this.X() - to.X()) + (this.Y() - to.Y()) * (this.Y() - to.Y()) + (this.Z() - to.Z()) * (this.Z() - to.Z()));
        }
        public static Point3 operator +(Point3 left, Point3 right)
        {
            return new Point3(left.X() + right.X(), left.Y() + right.Y(), left.Z() + right.Z());
        }

        public override string ToString()
        {
            // Prints only X and Y, so (1,2,3) appears as (1,2).
            return string.Format("({0},{1})", this.X(), this.Y());
        }
    }
}
