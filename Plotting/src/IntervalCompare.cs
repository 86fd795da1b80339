/*
 * Finds rectangular frames in a drawing made of separate horizontal and vertical AutoCAD lines,
 * and maps points through a block reference's scale, quarter-turn rotation and translation.
 * Coordinates are compared with a fixed tolerance of one drawing unit, and horizontal lines are
 * sorted bottom to top, then left to right. ChainBuilder indexes vertical lines by their lower
 * corner and horizontal lines by their extents. It then walks the sorted horizontals, checks for a
 * vertical at each end and a horizontal joining their tops, and records each match as a
 * BoundBlock2d.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections;

namespace Plotting
{
    class IntervalCompare
    {
        static double tolerance = 1;

        /// <summary>
        /// Returns 0 when the two values differ by at most the tolerance, 1 when first is larger by
        /// more than that, and -1 otherwise. Examples: 5.0 and 5.8 give 0, 7 and 5 give 1, 3 and 5
        /// give -1. A NaN argument fails every comparison and gives -1.
        /// </summary>
        public static int ClassifyRange(double first, double second)
        {
            int result = 0;
            if (first >= second && first <= second + tolerance)
            {
                result = 0;
            }
            else if (second >= first && second <= first + tolerance)
            {
                result = 0;
            }
            else if (first > second + tolerance)
            {
                result = 1;
            }
            else
            {
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Same classification with a caller-chosen width instead of the fixed tolerance; the
        /// second test is the first one with the arguments swapped. Example with range 0.5: 2.0 and
        /// 2.4 give 0, while 2.0 and 2.6 give -1.
        /// </summary>
        public static int ClassifyRange(double first, double second, double range)
        {
            int result = 0;
            if (first >= second && first <= second + range)
            {
                result = 0;
            }
            else if (second >= first && second - range <= first)
            {
                result = 0;
            }
            else if (first > second + range)
            {
                result = 1;
            }
            else
            {
                result = -1;
            }
            return result;
        }
    }

    class LineOrderComparer : IComparer
    {
        /// <summary>
        /// Lines whose left and right points all match within tolerance compare equal. Otherwise
        /// the line with the lower left Y comes first, and when the Y values match within tolerance
        /// the lower left X decides. Non-horizontal lines get the origin from LeftPoint and
        /// RightPoint, so they sort as if they lay at (0,0).
        /// </summary>
        public int Compare(object x, object y)
        {
            Line line = x as Line;
            Point3d left = SegmentEndpoints.LeftPoint(line);
            Point3d right = SegmentEndpoints.RightPoint(line);
            Line otherLine = y as Line;
            Point3d otherLeft = SegmentEndpoints.LeftPoint(otherLine);
            Point3d otherRight = SegmentEndpoints.RightPoint(otherLine);
            if (IntervalCompare.ClassifyRange(left.X, otherLeft.X) == 0 && IntervalCompare.ClassifyRange(left.Y, otherLeft.Y) == 0 && IntervalCompare.ClassifyRange(right.X, otherRight.X) == 0 && IntervalCompare.ClassifyRange(right.Y, otherRight.Y) == 0)
            {
                return 0;
            }
            if (IntervalCompare.ClassifyRange(left.Y, otherLeft.Y) < 0 || (IntervalCompare.ClassifyRange(left.Y, otherLeft.Y) == 0 && IntervalCompare.ClassifyRange(left.X, otherLeft.X) < 0))
            {
                return -1;
            }
            return 1;
        }
    }

    class SegmentEndpoints
    {
        /// <summary>
        /// Returns the origin unless the line is vertical within tolerance, meaning its X extents
        /// differ by at most 1. Otherwise it returns the extents corner with the smaller Y, or the
        /// max corner when the Y values are equal. The result is an extents corner, which need not
        /// be an actual endpoint of a slightly slanted line.
        /// </summary>
        public static Point3d BottomPoint(Line line)
        {
            if (IntervalCompare.ClassifyRange(line.GeometricExtents.MinPoint.X, line.GeometricExtents.MaxPoint.X) != 0)
            {
                return new Point3d(0.0, 0.0, 0.0);
            }
            if (line.GeometricExtents.MinPoint.Y < line.GeometricExtents.MaxPoint.Y)
            {
                return line.GeometricExtents.MinPoint;
            }
            return line.GeometricExtents.MaxPoint;
        }

        /// <summary>
        /// Mirror of BottomPoint: returns the extents corner with the larger Y, or the origin for a
        /// line that is not vertical.
        /// </summary>
        public static Point3d TopPoint(Line line)
        {
            if (IntervalCompare.ClassifyRange(line.GeometricExtents.MinPoint.X, line.GeometricExtents.MaxPoint.X) != 0)
            {
                return new Point3d(0.0, 0.0, 0.0);
            }
            if (line.GeometricExtents.MinPoint.Y > line.GeometricExtents.MaxPoint.Y)
            {
                return line.GeometricExtents.MinPoint;
            }
            return line.GeometricExtents.MaxPoint;
        }

        /// <summary>
        /// Horizontal counterpart of BottomPoint: the line must have Y extents within tolerance,
        /// and the corner with the smaller X is returned.
        /// </summary>
        public static Point3d LeftPoint(Line line)
        {
            if (IntervalCompare.ClassifyRange(line.GeometricExtents.MinPoint.Y, line.GeometricExtents.MaxPoint.Y) != 0)
            {
                return new Point3d(0.0, 0.0, 0.0);
            }
            if (line.GeometricExtents.MinPoint.X < line.GeometricExtents.MaxPoint.X)
            {
                return line.GeometricExtents.MinPoint;
            }
            return line.GeometricExtents.MaxPoint;
        }

        public static Point3d RightPoint(Line line)
        {
            if (IntervalCompare.ClassifyRange(line.GeometricExtents.MinPoint.Y, line.GeometricExtents.MaxPoint.Y) != 0)
            {
                return new Point3d(0.0, 0.0, 0.0);
            }
            if (line.GeometricExtents.MinPoint.X > line.GeometricExtents.MaxPoint.X)
            {
                return line.GeometricExtents.MinPoint;
            }
            return line.GeometricExtents.MaxPoint;
        }

        /// <summary>
        /// ArrayList.Sort works in place, so the returned list is the same instance that was passed
        /// in.
        /// </summary>
        public static ArrayList SortLines(ArrayList lines)
        {
            LineOrderComparer comparer = new LineOrderComparer();
            lines.Sort(comparer);
            return lines;
        }
    }

    class ChainBuilder
    {
        /// <summary>
        /// Every line in the two lists is cast to Line when the indices are built.
        /// </summary>
        private System.Collections.ArrayList horizontalLines;
        private System.Collections.ArrayList pendingLines;
        private System.Collections.ArrayList verticalLines;
        private System.Collections.ArrayList frames;
        /// <summary>
        /// Maps the PointKey of a vertical line's min extents corner to the first vertical with
        /// that key; later duplicates are ignored.
        /// </summary>
        private System.Collections.Hashtable startPoints = new System.Collections.Hashtable();
        /// <summary>
        /// Maps the SegmentKey of each horizontal line to that line; these are the candidate top
        /// edges.
        /// </summary>
        private System.Collections.Hashtable segments = new System.Collections.Hashtable();

        public Action<int> Progress;

        /// <summary>
        /// Both indices are built before sorting. pendingLines is the caller's horizontal list
        /// itself, so BuildChains empties that list as it works.
        /// </summary>
        public ChainBuilder(System.Collections.ArrayList horizontal, System.Collections.ArrayList vertical)
        {
            horizontalLines = horizontal;
            verticalLines = vertical;
            IndexStartPoints();
            IndexEndPoints();
            pendingLines = SegmentEndpoints.SortLines(horizontal);
        }

        /// <summary>
        /// Formats X and Y to at most four decimals and ignores Z, so points that round alike share
        /// a key. For example, (10.00004, 5) gives "x_10_y_5".
        /// </summary>
        public string PointKey(Point3d point)
        {
            return "x_" + string.Format("{0:0.####}", point.X) + "_y_" + string.Format("{0:0.####}", point.Y);
        }

        public string MinPointKey(Line line)
        {
            Point3d minPoint = line.GeometricExtents.MinPoint;
            return PointKey(minPoint);
        }

        /// <summary>
        /// Two lines share a key only when both extents corners round to the same four-decimal
        /// values, whichever direction each line was drawn.
        /// </summary>
        public string SegmentKey(Line line)
        {
            Point3d minPoint = line.GeometricExtents.MinPoint;
            Point3d maxPoint = line.GeometricExtents.MaxPoint;
            return "minPoint_" + PointKey(minPoint) + "_maxpoint_" + PointKey(maxPoint);
        }

        public void IndexStartPoints()
        {
            foreach (Line line in verticalLines)
            {
                string key = MinPointKey(line);
                if (!startPoints.ContainsKey(key))
                {
                    startPoints.Add(key, line);
                }
            }
        }

        public void IndexEndPoints()
        {
            foreach (Line line in horizontalLines)
            {
                string key = SegmentKey(line);
                if (!segments.ContainsKey(key))
                {
                    segments.Add(key, line);
                }
            }
        }

        /// <summary>
        /// Runs once: later calls return the cached list, because the pending lines have already
        /// been used up. Each horizontal in sorted order is tried as a bottom edge. A Hashtable
        /// lookup of a missing key gives null, which skips the line.
        /// </summary>
        public ArrayList BuildChains()
        {
            if (frames != null)
            {
                return frames;
            }
            frames = new ArrayList(); int percent = 40;
            while (pendingLines.Count > 0)
            {
                Line line = (Line)pendingLines[0];
                Point3d minPoint = line.GeometricExtents.MinPoint;
                Point3d maxPoint = line.GeometricExtents.MaxPoint;
                pendingLines.RemoveAt(0);
                string leftKey = PointKey(minPoint);
                Line leftSide = (Line)startPoints[leftKey];
                if (!(leftSide == null))
                {
                    string rightKey = PointKey(maxPoint);
                    Line rightSide = (Line)startPoints[rightKey];
                    if (!(rightSide == null))
                    {
                        // Expected top edge, from the upper corner of the left vertical to that of
                        // the right vertical. It matches only if an indexed horizontal has the
                        // same rounded extents.
                        Line top = new Line(leftSide.GeometricExtents.MaxPoint, rightSide.GeometricExtents.MaxPoint);
                        string topKey = SegmentKey(top);
                        if (segments.ContainsKey(topKey))
                        {
                            // Removing the matched verticals and top edge stops them from forming
                            // a second frame. The top line stays in pendingLines, so it can still
                            // act as the bottom of a frame stacked above. Example: bottom
                            // (0,0)-(100,0), verticals from (0,0) and (100,0) up to Y 50, and top
                            // (0,50)-(100,50) give a frame from (0,0) to (100,50).
                            startPoints.Remove(leftKey);
                            startPoints.Remove(rightKey);
                            segments.Remove(topKey);
                            BoundBlock2d boundBlock2d = new BoundBlock2d(new Point2d(line.GeometricExtents.MinPoint.X, line.GeometricExtents.MinPoint.Y), new Point2d(top.GeometricExtents.MaxPoint.X, top.GeometricExtents.MaxPoint.Y));
                            frames.Add(boundBlock2d); percent++;
                            // Progress starts at 41 for the first frame, rises by one per frame
                            // and is capped at 90.
                            Progress?.Invoke((percent < 90) ? percent : 90);
                        }
                    }
                }
            }
            return frames;
        }
    }

    static partial class BlockRotation
    {
        /// <summary>
        /// Divides the rotation in radians by a quarter turn, rounds, and wraps modulo 4. For
        /// example, 1.58 rad gives 1.006, which rounds to 1, and the integer is converted to
        /// QuarterTurn by its numeric value. If that throws, each quarter turn is checked within
        /// 0.1 rad instead, with Rotate0 as the fallback.
        /// </summary>
        public static QuarterTurn GetQuarterTurn(this BlockReference blockReference)
        {
            try
            {
                return (QuarterTurn)(int)(Math.Round(blockReference.Rotation / Math.PI * 2.0) % 4.0);
            }
            catch (Exception)
            {
                if (Math.Abs(blockReference.Rotation) < 0.1)
                {
                    return QuarterTurn.Rotate0;
                }
                if (Math.Abs(blockReference.Rotation - Math.PI / 2.0) < 0.1)
                {
                    return QuarterTurn.Rotate90;
                }
                if (Math.Abs(blockReference.Rotation - Math.PI) < 0.1)
                {
                    return QuarterTurn.Rotate180;
                }
                if (Math.Abs(blockReference.Rotation - 3.0 * Math.PI / 2.0) < 0.1)
                {
                    return QuarterTurn.Rotate270;
                }
                return QuarterTurn.Rotate0;
            }
        }
    }

    class Vector3
    {
        private double x = 0.0;
        private double y = 0.0;
        private double z = 0.0;

        public double X { get { return x; } set { x = value; } }
        public double Y { get { return y; } set { y = value; } }
        public double Z { get { return z; } set { z = value; } }

        public Vector3() : this(0.0, 0.0, 0.0)
        {
        }

        public Vector3(double xValue, double yValue, double zValue)
        {
            X = xValue;
            Y = yValue;
            Z = zValue;
        }

        public double DistanceTo(Vector3 other)
        {
            return Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
        }

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        }

        /// <summary>
        /// Only X and Y are printed; Z is omitted.
        /// </summary>
        public override string ToString()
        {
            return string.Format("({0},{1})", X, Y);
        }
    }

    class Vector3Segment
    {
        private Vector3 start;
        private Vector3 end;

        public Vector3 Start { get { return start; } set { start = value; } }
        public Vector3 End { get { return end; } set { end = value; } }
    }

    static class GeometryExtensions
    {
        public static Vector3 ToVector(this Point3d point)
        {
            return new Vector3(point.X, point.Y, point.Z);
        }

        public static Point3d ToPoint3d(this Vector3 vector)
        {
            return new Point3d(vector.X, vector.Y, vector.Z);
        }

        /// <summary>
        /// Subtracts the origin, then divides by the scale on each axis; a zero scale component
        /// gives an infinite or NaN coordinate. Example: point (12,8,0), origin (2,3,0) and scale
        /// (5,5,1) give (2,1,0).
        /// </summary>
        public static Point3d ToUnitSpace(this Point3d point, Point3d origin, Scale3d scale)
        {
            return new Point3d((point.X - origin.X) / scale.X, (point.Y - origin.Y) / scale.Y, (point.Z - origin.Z) / scale.Z);
        }

        /// <summary>
        /// Both corners are transformed and then re-sorted per axis, because a rotation can swap
        /// them. With unit scale and no translation, a 90-degree turn maps (0,0) and (10,5) to
        /// (0,0) and (-5,10), giving extents (-5,0)-(0,10). Z is set to 0 in the result.
        /// </summary>
        public static Extents3d TransformExtents(this Extents3d extents, BlockReference blockReference)
        {
            Point3d transformedMin = extents.MinPoint.ToVector().TransformPoint(blockReference).ToPoint3d();
            Point3d transformedMax = extents.MaxPoint.ToVector().TransformPoint(blockReference).ToPoint3d();
            Point3d minPoint = new Point3d(Math.Min(transformedMin.X, transformedMax.X), Math.Min(transformedMin.Y, transformedMax.Y), 0.0);
            Point3d maxPoint = new Point3d(Math.Max(transformedMin.X, transformedMax.X), Math.Max(transformedMin.Y, transformedMax.Y), 0.0);
            return new Extents3d(minPoint, maxPoint);
        }

        public static Vector3 TransformPoint(this Vector3 point, BlockReference blockReference)
        {
            Scale3d scaleFactors = blockReference.ScaleFactors;
            Vector3 position = blockReference.Position.ToVector();
            Vector3 origin = new Vector3(position.X * scaleFactors.X, position.Y * scaleFactors.Y, position.Z * scaleFactors.Z);
            QuarterTurn turn = blockReference.GetQuarterTurn();
            // The origin used below is the translation of the reference's compound object
            // transform.
            origin = new Vector3(blockReference.CompoundObjectTransform.Translation.X, blockReference.CompoundObjectTransform.Translation.Y, blockReference.CompoundObjectTransform.Translation.Z);
            // Scaling is applied before rotation, and Z is only scaled and translated, never
            // rotated.
            Vector3 scaled = new Vector3(point.X * scaleFactors.X, point.Y * scaleFactors.Y, point.Z * scaleFactors.Z);
            switch (turn)
            {
                case QuarterTurn.Rotate0:
                    return new Vector3(origin.X + scaled.X, origin.Y + scaled.Y, origin.Z + scaled.Z);
                case QuarterTurn.Rotate90:
                    // A quarter turn counterclockwise maps (x, y) to (-y, x); the Rotate270 case
                    // maps it to (y, -x).
                    return new Vector3(origin.X - scaled.Y, origin.Y + scaled.X, origin.Z + scaled.Z);
                case QuarterTurn.Rotate180:
                    return new Vector3(origin.X - scaled.X, origin.Y - scaled.Y, origin.Z + scaled.Z);
                case QuarterTurn.Rotate270:
                    return new Vector3(origin.X + scaled.Y, origin.Y - scaled.X, origin.Z + scaled.Z);
                // Any QuarterTurn value other than the four named turns throws an
                // ArgumentOutOfRangeException.
                default:
                    throw new ArgumentOutOfRangeException("Invalid rotation.");
            }
        }
    }
}
