/*
 * Finds the largest axis-aligned rectangle drawn inside a block reference's definition and returns
 * it as flat extents in the reference's placed coordinates. GetLargestBlockExtents scans the
 * definition once and considers three kinds of candidate: rectangular polylines, a box framed by
 * the longest outermost horizontal and vertical lines, and the best result of nested references up
 * to a fixed depth. The largest area wins. Candidate points go through TransformPoint, which
 * applies the reference's scale factors, an origin taken from its position or compound transform,
 * and a quarter turn from GetRotation. TransformExtents does this for a whole box, and the
 * Point3/Point3d conversions bridge the AutoCAD and local point types.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;


namespace Plotting
{
    public static class BlockExtents
    {
        public static Point3d ToPoint3d(this Point3 point)
        {

            return new Point3d(point.X(), point.Y(), point.Z());
        }

        public static Point3 ToPoint3(this Point3d point)
        {
            return new Point3(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Transforms both corners and then rebuilds the min and max per axis, because a turn can
        /// swap them. For example, with origin (10,20) and a 180° turn, min (0,0) and max (4,2) map
        /// to (10,20) and (6,18), which become extents (6,18)-(10,20). Z is flattened to 0.
        /// </summary>
        public static Extents3d TransformExtents(this Extents3d ext, BlockReference block)
        {
            var pMin = ext.MinPoint.ToPoint3().TransformPoint(block).ToPoint3d();
            var pMax = ext.MaxPoint.ToPoint3().TransformPoint(block).ToPoint3d();
            var minPoints = new Point3d(Math.Min(pMin.X, pMax.X), Math.Min(pMin.Y, pMax.Y), 0);
            var MaxPoints = new Point3d(Math.Max(pMin.X, pMax.X), Math.Max(pMin.Y, pMax.Y), 0);
            return new Extents3d(minPoints, MaxPoints);
        }

        public static Point3 TransformPoint(this Point3 point, BlockReference block)
        {
            Scale3d scale = block.ScaleFactors;

            var position = block.Position.ToPoint3();


            // The default origin is the insertion position multiplied component-wise by the scale
            // factors; for example, position (5,5,0) with scale 2 gives (10,10,0).
            Point3 origin = new Point3(position.X() * scale.X, position.Y() * scale.Y, position.Z() * scale.Z);

            QuarterTurn turn = block.GetRotation();
            // If the compound transform differs from a default Matrix3d, its translation part is
            // read. If that translation is non-zero, it replaces the scaled position as the
            // origin.
            Vector3d translation = block.CompoundObjectTransform == new Matrix3d() ? new Matrix3d().Translation : block.CompoundObjectTransform.Translation;

            if (translation != new Vector3d())
            {
                origin = new Point3(translation.X, translation.Y, translation.Z);
            }
            // The point is scaled about the definition's own origin before any turn, so the
            // rotation formulas below act on scaled coordinates.
            Point3 scaled = new Point3(point.X() * scale.X, point.Y() * scale.Y, point.Z() * scale.Z);

            // With rotation Rotate0 (0°) or any other value, the result is just scaled point plus
            // origin.
            Point3 result = scaled + origin;
            // Under a quarter turn Z is the scaled Z alone, while the unrotated path also adds the
            // origin's Z. With origin (10,20) and scaled (2,1): 90° gives (9,22), 180° gives
            // (8,19), 270° gives (11,18), and otherwise (12,21).
            if (turn == QuarterTurn.Rotate90)
            {
                result = new Point3(origin.X() - scaled.Y(), origin.Y() + scaled.X(), scaled.Z());
            }
            else if (turn == QuarterTurn.Rotate180)
            {
                result = new Point3(origin.X() - scaled.X(), origin.Y() - scaled.Y(), scaled.Z());
            }
            else if (turn == QuarterTurn.Rotate270)
            {
                result = new Point3(origin.X() + scaled.Y(), origin.Y() - scaled.X(), scaled.Z());
            }
            return result;
        }

        /// <summary>
        /// Returns null if the reference has no definition or no candidate with positive area is
        /// found; otherwise it returns the largest-area extents with Z set to 0. A candidate
        /// replaces the best only when its area is strictly larger, so among equal areas the first
        /// seen is kept. depth limits recursion into nested references.
        /// </summary>
        public static Extents3d? GetLargestBlockExtents(BlockReference br, Transaction transaction, int depth)
        {
            double iArea = 0.0;
            double hi = 0;
            double vi = 0;
            Extents3d? extMax = null;
            Extents3d ext = new Extents3d();
            // h and v hold the longest horizontal and vertical line lengths seen so far, and hi
            // and vi hold the current line's length. sides holds left, top, right and bottom at
            // indexes 0 to 3.
            double h = 0;
            double v = 0;
            Segment[] sides = new Segment[4];
            if (br.BlockTableRecord == ObjectId.Null)
            {
                return null;
            }
            BlockTableRecord btr = transaction.GetObject(br.BlockTableRecord,
            OpenMode.ForRead) as BlockTableRecord;

            foreach (ObjectId id in btr)
            {
                // Entities are opened for read even when they sit on locked layers.
                DBObject dbObject = transaction.GetObject(id,
            OpenMode.ForRead, false, true);
                if (dbObject is Polyline)
                {
                    Polyline polyline = dbObject as Polyline;
                    // A closed rectangle has 4 vertices, or 5 when the first vertex is repeated as
                    // the last, and exactly two X and two Y levels, so a stair step is not taken.
                    if (polyline is not null && polyline.Visible && !polyline.IsErased && polyline.NumberOfVertices >= 4 && polyline.NumberOfVertices <= 5 && ExtentsHelper.IsAxisAlignedRectangle(polyline))
                    {
                        bool isRectangle = false;
                        int index = 0;

                        Point3d[] corners = new Point3d[] { Point3d.Origin, Point3d.Origin, Point3d.Origin, Point3d.Origin };
                        corners[0] = polyline.GetPoint3dAt(0);
                        Point3d point = Point3d.Origin;
                        // Walks the vertices and stores a new corner at each axis-aligned move.
                        // For (0,0),(10,0),(10,5),(0,5), the vertices at i=1, 2 and 3 each move
                        // along one axis, which fills corners 1 to 3 and marks the shape as a
                        // rectangle.
                        for (int i = 1; i < polyline.NumberOfVertices; i++)
                        {
                            point = polyline.GetPoint3dAt(i);

                            // A move under 1 unit in both X and Y, measured from the last stored
                            // corner, is treated as a repeated vertex, so it adds no corner.
                            if (Math.Abs(point.X - corners[index].X) < 1 && Math.Abs(point.Y - corners[index].Y) < 1)
                            {
                                continue;
                            }
                            else if (Math.Abs(point.X - corners[index].X) >= 1 && Math.Abs(point.Y - corners[index].Y) >= 1)
                            {
                                // A move of at least 1 unit in both axes is a diagonal edge, so
                                // the shape is rejected even if four corners were already found.
                                isRectangle = false;
                                break;
                            }
                            else
                            {
                                // A fifth vertex that closes back on the first wraps the index to
                                // 0 and overwrites corners[0] with the same point, so the corner
                                // set is unchanged.
                                index++;
                                if (index == corners.Length)
                                {
                                    index = 0;
                                }
                                corners[index] = point;
                                // isRectangle becomes true once the fourth corner is stored, and a
                                // later wrap back to index 0 leaves it true.
                                if (index == corners.Length - 1)
                                {
                                    isRectangle = true;
                                }
                            }

                        }
                        if (!isRectangle)
                        {
                            continue;
                        }

                        // The min and max of the four corners are taken per axis in definition
                        // coordinates, and only these two points are transformed.
                        var pMin = new Point3d(Math.Min(Math.Min(Math.Min(corners[0].X, corners[1].X), corners[2].X), corners[3].X),
                            Math.Min(Math.Min(Math.Min(corners[0].Y, corners[1].Y), corners[2].Y), corners[3].Y),
                            Math.Min(Math.Min(Math.Min(corners[0].Z, corners[1].Z), corners[2].Z), corners[3].Z));
                        var pMax = new Point3d(Math.Max(Math.Max(Math.Max(corners[0].X, corners[1].X), corners[2].X), corners[3].X),
                            Math.Max(Math.Max(Math.Max(corners[0].Y, corners[1].Y), corners[2].Y), corners[3].Y),
                            Math.Max(Math.Max(Math.Max(corners[0].Z, corners[1].Z), corners[2].Z), corners[3].Z));

                        Point3 p1 = pMin.ToPoint3();
                        Point3 p2 = pMax.ToPoint3();
                        var pMin3 = p1.TransformPoint(br);
                        var pMax3 = p2.TransformPoint(br);
                        // After transformation, the two points are reordered per axis with Z set
                        // to 0, as TransformExtents does.
                        ext = new Extents3d(new Point3d(Math.Min(pMin3.X(), pMax3.X()), Math.Min(pMin3.Y(), pMax3.Y()), 0), new Point3d(Math.Max(pMin3.X(), pMax3.X()), Math.Max(pMin3.Y(), pMax3.Y()), 0));
                        double area = (ext.MaxPoint.X - ext.MinPoint.X) * (ext.MaxPoint.Y - ext.MinPoint.Y);
                        // Because iArea starts at 0, a box of zero area can never be chosen.
                        if (area > iArea)
                        {
                            iArea = area;
                            extMax = ext;
                        }
                    }

                }
                else if (dbObject is Autodesk.AutoCAD.DatabaseServices.Line)
                {

                    Autodesk.AutoCAD.DatabaseServices.Line li = dbObject as Autodesk.AutoCAD.DatabaseServices.Line;
                    if (li.Visible && !li.IsErased)
                    {
                        Segment segment = new Segment();
                        // Both ends are transformed before the vertical and horizontal tests, so
                        // every side and length below is in the reference's placed coordinates.
                        segment.Start(li.StartPoint.ToPoint3().TransformPoint(br));
                        segment.End(li.EndPoint.ToPoint3().TransformPoint(br));
                        // Exact equality on X means a vertical line. sides[0] keeps the leftmost and
                        // sides[2] the rightmost of the longest vertical lines seen so far.
                        if (segment.Start().X() == segment.End().X())
                        {
                            vi = Math.Abs(segment.Start().Y() - segment.End().Y());
                            v = ((vi > v) ? vi : v);
                            // The first vertical line seeds both left and right with separate
                            // Segment objects, so a later update to one side does not move the
                            // other. A zero-length line has equal X and lands here with length 0.
                            if (sides[0] == null)
                            {

                                Segment left = new Segment();
                                left.Start(segment.Start());
                                left.End(segment.End());
                                sides[0] = left;
                                Segment right = new Segment();
                                right.Start(segment.Start());
                                right.End(segment.End());
                                sides[2] = right;
                            }
                            else
                            {
                                var leftLength = Math.Abs(sides[0].Start().Y() - sides[0].End().Y());
                                var rightLength = Math.Abs(sides[2].Start().Y() - sides[2].End().Y());
                                // A line replaces the left side only when it is at least as long
                                // and lies at the same X or further left. For example, with left
                                // at X=5 and length 10, a line at X=3 with length 12 takes over,
                                // but one at X=3 with length 8 does not. Left and right are tested
                                // independently.
                                if (vi >= leftLength)
                                {
                                    if (segment.Start().X() <= sides[0].Start().X())
                                    {
                                        sides[0].Start(segment.Start());
                                        sides[0].End(segment.End());
                                    }

                                }
                                if (vi >= rightLength)
                                {
                                    if (segment.Start().X() >= sides[2].Start().X())
                                    {
                                        sides[2].Start(segment.Start());
                                        sides[2].End(segment.End());
                                    }
                                }
                            }

                        }

                        else if (segment.Start().Y() == segment.End().Y())
                        {
                            // A line whose ends share exactly the same Y is horizontal. A line
                            // that is neither vertical nor horizontal is ignored.
                            hi = Math.Abs(segment.Start().X() - segment.End().X());
                            h = ((hi > h) ? hi : h);
                            if (sides[1] == null)
                            {
                                Segment top = new Segment();

                                top.Start(segment.Start());
                                top.End(segment.End());
                                sides[1] = top;
                                Segment bottom = new Segment();

                                bottom.Start(segment.Start());
                                bottom.End(segment.End());
                                sides[3] = bottom;
                            }
                            else
                            {
                                var topLength = Math.Abs(sides[1].Start().X() - sides[1].End().X());
                                var bottomLength = Math.Abs(sides[3].Start().X() - sides[3].End().X());
                                // This follows the vertical rule along Y: the top is replaced by a
                                // line at least as long at or above it, and the bottom by one at
                                // least as long at or below it.
                                if (hi >= topLength)
                                {
                                    if (segment.Start().Y() >= sides[1].Start().Y())
                                    {
                                        sides[1].Start(segment.Start());
                                        sides[1].End(segment.End());
                                    }

                                }
                                if (hi >= bottomLength)
                                {
                                    if (segment.Start().Y() <= sides[3].Start().Y())
                                    {
                                        sides[3].Start(segment.Start());
                                        sides[3].End(segment.End());
                                    }
                                }
                            }

                        }

                    }
                }



                // Nested references are searched only while depth is between 0 and 2, and each
                // level passes depth + 1. Starting from 0, this reaches three levels below the
                // outer reference, and a negative depth searches none.
                if (depth >= 0 && depth < 3 && dbObject is BlockReference)
                {

                    BlockReference bRef = dbObject as BlockReference;

                    //check that the block reference is visible
                    if (bRef.Visible && !bRef.IsErased)
                    {

                        //get the extents of the block reference
                        Extents3d? blkExt = GetLargestBlockExtents(bRef, transaction, depth + 1);
                        if (blkExt != null)
                        {
                            // The recursive call returns its box already placed by bRef's
                            // transform. TransformExtents then applies br's transform, which puts
                            // the nested box in the same coordinates as the lines and polylines
                            // above.
                            blkExt = BlockExtents.TransformExtents(blkExt.Value, br);
                            double area = (blkExt.Value.MaxPoint.X - blkExt.Value.MinPoint.X) * (blkExt.Value.MaxPoint.Y - blkExt.Value.MinPoint.Y);

                            if (area > iArea)
                            {
                                iArea = area;
                                extMax = blkExt;

                            }
                        }

                    }
                }
            }
            // h and v being greater than zero guarantees that sides holds all four. The line
            // box is tried only if it is at least as wide and tall as the current best.
            if (h > 0 && v > 0)
            {

                if (extMax == null || (h >= Math.Abs(extMax.Value.MaxPoint.X - extMax.Value.MinPoint.X) && v >= Math.Abs(extMax.Value.MaxPoint.Y - extMax.Value.MinPoint.Y)))
                {
                    // point3ds holds the ends of each side, going clockwise from the bottom of the
                    // left side: 0–1 is the left side bottom to top, 2–3 the top left to right,
                    // 4–5 the right side top to bottom, and 6–7 the bottom right to left.
                    var point3ds = new[] {
                    new Point3d(sides[0].Start().X(), Math.Min(sides[0].Start().Y(), sides[0].End().Y()), 0), new Point3d(sides[0].Start().X(), Math.Max(sides[0].Start().Y(), sides[0].End().Y()), 0),
                    new Point3d(Math.Min(sides[1].Start().X(), sides[1].End().X()), sides[1].Start().Y(), 0), new Point3d(Math.Max(sides[1].Start().X(), sides[1].End().X()), sides[1].Start().Y(), 0),
                    new Point3d(sides[2].Start().X(), Math.Max(sides[2].Start().Y(), sides[2].End().Y()), 0), new Point3d(sides[2].Start().X(), Math.Min(sides[2].Start().Y(), sides[2].End().Y()), 0),
                    new Point3d(Math.Max(sides[3].Start().X(), sides[3].End().X()), sides[3].Start().Y(), 0), new Point3d(Math.Min(sides[3].Start().X(), sides[3].End().X()), sides[3].Start().Y(), 0) };
                    // Each pair of checks requires two neighbouring sides to reach their shared
                    // corner within 1 unit. For example, a top at Y=50 running from X=0 and a left
                    // side at X=0 rising to Y=49.5 pass at that corner, but a left side that stops
                    // at Y=48 fails.
                    if (point3ds[2].X <= point3ds[1].X + 1d
                        && point3ds[1].Y >= point3ds[2].Y - 1d
                        && point3ds[3].X >= point3ds[4].X - 1d
                        && point3ds[4].Y >= point3ds[3].Y - 1d
                        && point3ds[6].X >= point3ds[5].X - 1d
                        && point3ds[5].Y <= point3ds[6].Y + 1d
                        && point3ds[7].X <= point3ds[0].X + 1d
                        && point3ds[0].Y <= point3ds[7].Y + 1d
                        )
                    {
                        // The box runs from the left X and bottom Y to the right X and top Y. The
                        // line points were transformed already, so no further transform is
                        // applied; for example, sides at X=0 and 100 and at Y=0 and 50 give an
                        // area of 5000.
                        var ext1 = new Extents3d(new Point3d(point3ds[0].X, point3ds[7].Y, 0), new Point3d(point3ds[4].X, point3ds[3].Y, 0));


                        double area = (ext1.MaxPoint.X - ext1.MinPoint.X) * (ext1.MaxPoint.Y - ext1.MinPoint.Y);
                        if (area > iArea)
                        {
                            iArea = area;
                            extMax = ext1;
                        }
                    }
                }
            }
            return extMax;
        }

        /// <summary>
        /// Repeats the steps of TransformPoint as a plain static call, reading the position
        /// directly as a Point3d, so it gives the same result for the same point and reference.
        /// </summary>
        public static Point3 TransformOffset(Point3 point, BlockReference block)
        {
            Scale3d scale = block.ScaleFactors;

            var position = block.Position;
            QuarterTurn turn = block.GetRotation();


            Point3 origin = new Point3(position.X * scale.X, position.Y * scale.Y, position.Z * scale.Z);

            Vector3d translation = block.CompoundObjectTransform == new Matrix3d() ? new Matrix3d().Translation : block.CompoundObjectTransform.Translation;

            if (translation != new Vector3d()) origin = new Point3(translation.X, translation.Y, translation.Z);
            Point3 scaled = new Point3(point.X() * scale.X, point.Y() * scale.Y, point.Z() * scale.Z);

            Point3 result = scaled + origin;
            if (turn == QuarterTurn.Rotate90)
            {
                result = new Point3(origin.X() - scaled.Y(), origin.Y() + scaled.X(), scaled.Z());
            }
            else if (turn == QuarterTurn.Rotate180)
            {
                result = new Point3(origin.X() - scaled.X(), origin.Y() - scaled.Y(), scaled.Z());
            }
            else if (turn == QuarterTurn.Rotate270)
            {
                result = new Point3(origin.X() + scaled.Y(), origin.Y() - scaled.X(), scaled.Z());

            }
            return result;
        }
    }
}
