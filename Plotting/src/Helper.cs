/*
 * Finds the rectangular frame of an AutoCAD block reference by scanning its block definition and
 * returning the largest candidate extents it finds, or null. Each entity passes layer, visibility
 * and viewport-freeze checks before it is used. Candidates come from three sources: polylines that
 * form axis-aligned rectangles, nested block references (recursing through a level counter), and a
 * frame assembled from the outermost long vertical and horizontal lines. Every local point is
 * mapped into the containing space by TransformPoint, which handles only scale, offset and quarter
 * turns, so nested blocks at other angles are skipped. ExtentsHolder is a small mutable wrapper
 * around a nullable Extents3d.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Design;

namespace Plotting
{
    /// <summary>
    /// Holds a nullable Extents3d in a reference type; the property reads and writes the single
    /// field with no checks, and null means no extents were set.
    /// </summary>
    public class ExtentsHolder
    {
        private Extents3d? extents;
        public Extents3d? Extents
        {
            get
            {
                return extents;
            }
            set
            {
                extents = value;
            }
        }
        public ExtentsHolder(Extents3d? extents)
        {
            this.extents = extents;
        }
    }
    /// <summary>
    /// Geometry and visibility helpers; CalculateBlockExtents is the entry point and calls the
    /// other members while it walks a block definition.
    /// </summary>
    internal static class ExtentsHelper
    {

        /// <summary>
        /// 判断是否是规则的矩形
        /// </summary>
        /// <returns>是否为与坐标轴对齐的矩形</returns>
        internal static bool IsAxisAlignedRectangle(Polyline poly)
        {
            // The test runs in stages, from cheapest to most specific: null, vertex count, bulges,
            // the count of distinct X and Y levels, then edge directions. A null polyline is
            // simply not a rectangle.
            if (poly == null)
            {
                return false;
            }
            // cos(1°) is about 0.99985, so an edge passes only when its unit direction lies within
            // one degree of the X or Y axis.
            double cosTolerance = Math.Cos(1 * Math.PI / 180); // 1度的余弦值
            int n = poly.NumberOfVertices;

            // 检查是否有足够的顶点形成一个矩形
            if (n < 4)
            {
                return false;
            }

            // 检查每段是否为直线（无凸度）
            for (int i = 0; i < n; i++)
            {
                // Any bulge larger than 1e-8 means an arc segment, and one arc rejects the whole
                // polyline.
                if (Math.Abs(poly.GetBulgeAt(i)) > 0.00000001)
                {
                    return false;
                }
            }

            // 检查边是否平行于坐标轴
            List<double> xpos = new List<double>();
            List<double> ypos = new List<double>();
            for (int i = 0; i < n; i++)
            {
                Point2d point = poly.GetPoint2dAt(i);
                xpos.Add(point.X);
                ypos.Add(point.Y);
            }
            // 检查x数组
            List<double> xs = GetDistinctLevels(xpos);
            List<double> ys = GetDistinctLevels(ypos);
            // Exactly two X levels and two Y levels are required; an L-shaped six-vertex outline
            // has three of each and is rejected here.
            if (xs.Count != 2)
            {
                return false;
            }
            if (ys.Count != 2)
            {
                return false;
            }


            for (int i = 0; i < n - 1; i++)
            {
                Point2d p1 = poly.GetPoint2dAt(i);
                Point2d p2 = poly.GetPoint2dAt(i + 1);

                // Only consecutive vertex pairs are compared in this loop.
                Vector2d edge = p2 - p1;

                // 跳过长度为0的边（重合的点）
                if (edge.Length < 0.1)
                    continue;

                Vector2d normal = edge.GetNormal();

                // 检查与X轴或Y轴的夹角（忽略180度旋转）
                bool isXParallel = Math.Abs(normal.DotProduct(Vector2d.XAxis)) > cosTolerance;
                bool isYParallel = Math.Abs(normal.DotProduct(Vector2d.YAxis)) > cosTolerance;
                if (!isXParallel && !isYParallel)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Returns true only when the block reference has an extension dictionary containing an
        /// ACAD_FILTER entry, the key AutoCAD uses for block clipping filters. A null reference, no
        /// dictionary, or an object that is not a DBDictionary all give false.
        /// </summary>
        private static bool IsFilteredBlock(BlockReference blockReference, Transaction tr)
        {
            if (blockReference == null)
            {
                return false;
            }
            if (blockReference.ExtensionDictionary.IsNull)
            {
                return false;
            }
            DBDictionary? dict = tr.GetObject(blockReference.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (dict == null)
            {
                return false;
            }
            return dict.Contains("ACAD_FILTER");
        }
        /// <summary>
        /// Sorts the caller's list in place and returns one value per cluster. A new level starts
        /// when a value is more than error away from the first value of the current level, not from
        /// its neighbour; with error 0.1 the values 0, 0.08 and 0.16 give levels 0 and 0.16. An
        /// empty list gives an empty result.
        /// </summary>
        static List<double> GetDistinctLevels(List<double> xpos, double error = 0.1)
        {
            List<double> result = new List<double>();
            if (xpos.Count == 0)
            {
                // 处理空列表情况
                return result;
            }

            // 排序列表以确保有序
            xpos.Sort();

            // 初始化结果列表
            double currentX = xpos[0];
            result.Add(currentX);

            // 遍历列表中的每个元素
            for (int i = 1; i < xpos.Count; i++)
            {
                if (Math.Abs(xpos[i] - currentX) > error)
                {
                    currentX = xpos[i];
                    result.Add(currentX);
                }
            }

            return result;
        }

        /// <summary>
        /// 是否是个图块垂直或是横向
        /// </summary>
        /// <param name="blockReference"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static bool IsRightAngleRotated(BlockReference blockReference, double tolerance = 1E-06)
        {
            // Normalisation maps negative and multi-turn angles into 0 to 360. Example: -90
            // degrees becomes 270. An angle just below 360, such as 359.9999999, counts as 0.
            double angleInDegrees = blockReference.Rotation * (180.0 / Math.PI);

            // 规范化角度到 0-360 度
            angleInDegrees = (angleInDegrees % 360 + 360) % 360;

            // 检查角度是否接近 0, 90, 180, 270 度
            return Math.Abs(angleInDegrees - 0) < tolerance ||
                   Math.Abs(angleInDegrees - 360) < tolerance ||
                   Math.Abs(angleInDegrees - 90) < tolerance ||
                   Math.Abs(angleInDegrees - 180) < tolerance ||
                   Math.Abs(angleInDegrees - 270) < tolerance;
        }
        /// <summary>
        /// 检查实体是否在当前视图中可见（未关闭、未冻结）
        /// </summary>
        /// <param name="objId"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public static bool IsVisibleOnScreen(ObjectId objId, Transaction tr)
        {
            // Any exception while checking is caught and the entity is treated as visible, so a
            // failed lookup never hides geometry.
            try
            {
                // Null or erased ids count as not visible.
                if (objId.IsNull || objId.IsErased)
                {
                    return false;
                }
                // Objects that are not entities, and entities whose own Visible flag is off, count
                // as not visible.
                Entity entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                if (entity == null || entity.Visible == false)
                {
                    return false;
                }

                // 获取实体所在的图层
                LayerTableRecord? layer = tr.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;
                // A layer that is off or frozen in all viewports hides the entity.
                if (layer.IsOff || layer.IsFrozen)
                {
                    return false;
                }

                // 检查当前视口中被冻结的图层
                Database db = objId.Database;
                // The active viewport is taken from the editor of the document that owns the
                // entity's database, so the per-viewport check applies to whichever viewport is
                // current.
                ObjectId viewportId = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.GetDocument(db).Editor.ActiveViewportId;
                if (!viewportId.IsNull)
                {
                    // A layer listed in this viewport's frozen layers hides the entity even when
                    // it is thawed globally.
                    using (Viewport? viewport = tr.GetObject(viewportId, OpenMode.ForRead) as Viewport)
                    {
                        if (viewport != null)
                        {
                            ObjectIdCollection frozenLayers = viewport.GetFrozenLayers();
                            if (frozenLayers != null)
                            {
                                foreach (object? frozenLayerId in frozenLayers)
                                {
                                    if ((ObjectId)frozenLayerId == entity.LayerId)
                                    {
                                        return false;
                                    }
                                }

                            }
                        }
                    }
                }



                // Only an entity that passes every check above returns true here.
                return true;
            }
            catch
            {
                return true;

            }

        }


        /// <summary>
        /// 检查是否位于忽略的图层
        /// </summary>
        /// <param name="objId"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public static bool IsIgnoredLayer(ObjectId objId, Transaction tr)
        {
            // Null or erased ids are reported as ignored, so callers skip them; this is the
            // opposite polarity to IsVisibleOnScreen, but both lead to the object being left out.
            if (objId.IsNull || objId.IsErased)
            {
                return true;
            }
            Entity entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
            if (entity == null)
            {
                return true;
            }
            // The entity's layer name is looked up in the configured IgnoreLayerNames; when that
            // list is null, no layer is ignored.
            string layerName = entity.Layer;

            // Check if the layer name is in the ignore list
            if (Singleton<Config>.Instance.IgnoreLayerNames != null && Singleton<Config>.Instance.IgnoreLayerNames.Contains(layerName))
            {
                return true;
            }
            return false;
        }

        internal static Extents3d? CalculateBlockExtents(BlockReference block, Transaction tr, int level)
        {

            // maxArea is shared by all three candidate sources (rectangular polylines, nested
            // blocks and the line frame), and result always holds the largest so far. Starting at
            // 0 means a zero-area candidate never becomes the result.
            double maxArea = 0;
            Extents3d? result = null;
            Extents3d extents = new Extents3d();
            // 用于存储每个方向上的最长线段
            double maxX = 0;
            double maxY = 0;
            // After the scan, sides[0] holds the leftmost long vertical line, sides[1] the topmost
            // long horizontal, sides[2] the rightmost vertical and sides[3] the bottommost
            // horizontal, all in transformed coordinates.
            Vector3Segment[] sides = new Vector3Segment[4];


            // 遍历图块定义
            if (block.BlockTableRecord == ObjectId.Null)
            {
                // A reference with no block definition has no extents.
                return null;
            }

            // The definition is opened even if erased or on a locked layer; erased members are
            // filtered out per object below.
            using (BlockTableRecord blockDef = tr.GetObject(block.BlockTableRecord, OpenMode.ForRead, true, true) as BlockTableRecord)
            {
                foreach (ObjectId objId in blockDef)
                {
                    // Opened with openErased so the loop does not throw on erased members; erased
                    // entities are then skipped by the checks below.
                    DBObject obj = tr.GetObject(objId, OpenMode.ForRead, true, true);
                    //是否是实体
                    if (obj != null && obj is Entity)
                    {
                        // An entity that is hidden, erased, on an ignored layer or frozen in the
                        // current viewport is skipped entirely, including the nested-block
                        // handling further down. Non-entity objects match none of the later type
                        // tests and contribute nothing.
                        Entity entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                        //检查可见性 是否删除 是否在忽略图层 是否被冻结
                        if (entity == null || entity.Visible == false || entity.IsErased == true || IsIgnoredLayer(objId, tr) || !IsVisibleOnScreen(objId, tr))
                        {
                            continue;
                        }

                    }
                    // The rectangle test here is the one defined above, and it only gates the
                    // corner walk that follows.
                    if (obj is Polyline)
                    {
                        Polyline? polyline = obj as Polyline;
                        if (polyline.Visible && polyline.IsErased == false && IsAxisAlignedRectangle(polyline) == true)
                        {
                            // The walk keeps the first vertex as corner 0. Later vertices within 1
                            // unit of the current corner on both axes are merged into it, and a
                            // vertex that moves along only one axis becomes the next corner.
                            // Reaching corner 3 marks the outline as connected. Example: (0,0),
                            // (10,0), (10,5), (0,5), (0,0) gives corners 1 to 3 from the middle
                            // vertices, and the final vertex wraps back to index 0.
                            bool isConnected = false;
                            int index = 0;
                            Point3d[] points = new Point3d[] { Point3d.Origin, 
                                                               Point3d.Origin, 
                                                                Point3d.Origin, 
                                                                Point3d.Origin};
                            points[0] = polyline.GetPoint3dAt(0);
                            Point3d endPoint = Point3d.Origin;
                            for (int i = 1; i < polyline.NumberOfVertices; i++)
                            {
                                endPoint = polyline.GetPoint3dAt(i);
                                //与当前角点距离小于1个单位的点视为同一点
                                if (Math.Abs(endPoint.X - points[index].X) < 1 && Math.Abs(endPoint.Y - points[index].Y) < 1)
                                {
                                    continue;
                                }
                                //相邻角点只能在X轴或者Y轴一个方向上偏移
                                else if (Math.Abs(endPoint.X - points[index].X) < 1 || Math.Abs(endPoint.Y - points[index].Y) < 1)
                                {
                                    index++;
                                    // After corner 3, the index wraps to 0 and overwrites the
                                    // first corner, so a repeated closing vertex does not overflow
                                    // the four-slot array.
                                    if (index == points.Length)
                                    {
                                        index = 0;
                                    }
                                    points[index] = endPoint;
                                    if (index == points.Length - 1)
                                    {
                                        isConnected = true;
                                    }
                                }
                                //只要不满足连接线的条件直接退出
                                else
                                {
                                    isConnected = false;
                                    break;
                                }
                            }
                            //检查是否为连线的情况
                            if (!isConnected)
                            {
                                continue;
                            }
                            //找到最小值 
                            Point3d minPoint = new Point3d(Math.Min(Math.Min(Math.Min(points[0].X, points[1].X), points[2].X), points[3].X), Math.Min(Math.Min(Math.Min(points[0].Y, points[1].Y), points[2].Y), points[3].Y), Math.Min(Math.Min(Math.Min(points[0].Z, points[1].Z), points[2].Z), points[3].Z));
                            //找到最大值
                            Point3d maxPoint = new Point3d(Math.Max(Math.Max(Math.Max(points[0].X, points[1].X), points[2].X), points[3].X), Math.Max(Math.Max(Math.Max(points[0].Y, points[1].Y), points[2].Y), points[3].Y), Math.Max(Math.Max(Math.Max(points[0].Z, points[1].Z), points[2].Z), points[3].Z));
                            //通过图块坐标点换算实际坐标点
                            Vector3 realMinPoint = GeometryExtensions.ToVector(minPoint);
                            Vector3 realMaxPoint = GeometryExtensions.ToVector(maxPoint);
                            //计算出实际图块的偏移量
                            Vector3 minPointTransform = TransformPoint(realMinPoint, block);
                            // Only the two opposite corners are transformed; the bounding box
                            // built from them is re-ordered by Min and Max on the next line.
                            Vector3 maxPointTransform = TransformPoint(realMaxPoint, block);
                            //记录新的坐标
                            extents = new Extents3d(new Point3d(Math.Min(minPointTransform.X, maxPointTransform.X), Math.Min(minPointTransform.Y, maxPointTransform.Y), 0), new Point3d(Math.Max(minPointTransform.X, maxPointTransform.X), Math.Max(minPointTransform.Y, maxPointTransform.Y), 0));
                            // The Min and Max re-ordering is needed because a quarter turn can
                            // swap the corners. With unit scale, an offset of (100,50) and
                            // Rotate180, local (0,0) and (10,5) map to (100,50) and (90,45), so
                            // the box becomes (90,45) to (100,50). Z is flattened to 0.
                            double area = (extents.MaxPoint.X - extents.MinPoint.X) * (extents.MaxPoint.Y - extents.MinPoint.Y);
                            // A strict comparison means that among equal areas the first one found
                            // is kept.
                            if (area > maxArea)
                            {
                                maxArea = area;
                                result = extents;
                            }
                        }
                    }
                    else if (obj is Line)
                    {

                        Line? line = obj as Line;
                        if (line.Visible && line.IsErased == false)
                        {
                            Vector3Segment segment = new Vector3Segment();
                            segment.Start = TransformPoint(GeometryExtensions.ToVector(line.StartPoint), block);
                            // Both ends are mapped into the containing space before
                            // classification, so a vertical line inside a block turned 90 degrees
                            // is tested as horizontal.
                            segment.End = TransformPoint(GeometryExtensions.ToVector(line.EndPoint), block);
                            // 检查是否是垂直线
                            if (segment.Start.X == segment.End.X)
                            {
                                // maxY tracks the longest vertical line seen, independent of which
                                // lines end up as the left and right sides. Verticality is tested
                                // by exact equality of the transformed X values.
                                double length = Math.Abs(segment.Start.Y - segment.End.Y);
                                maxY = length > maxY ? length : maxY;

                                // The first vertical line seeds both the left and right sides, and
                                // later lines replace them.
                                if (sides[0] == null)
                                {
                                    sides[0] = new Vector3Segment() { Start = segment.Start, End = segment.End };
                                    sides[2] = new Vector3Segment() { Start = segment.Start, End = segment.End };
                                }
                                else
                                {
                                 
                                    double leftLength = Math.Abs(sides[0].Start.Y - sides[0].End.Y);
                                    double rightLength = Math.Abs(sides[2].Start.Y - sides[2].End.Y);
                                    // A line replaces the left side only when it is at least as
                                    // long as the current left side and not to its right. With the
                                    // left side at x=0 and length 100, a line at x=-5 with length
                                    // 100 replaces it, but one with length 50 does not.
                                    if (length >= leftLength)
                                    {
                                        if (segment.Start.X <= sides[0].Start.X)
                                        {
                                            sides[0].Start = segment.Start;
                                            sides[0].End = segment.End;
                                        }
                                    }
                                  
                                     // The same rule applies to the right side using X >=, and a
                                     // single line may update both sides.
                                     if (length >= rightLength)
                                    {
                                        if (segment.Start.X >= sides[2].Start.X)
                                        {
                                            sides[2].Start = segment.Start;
                                            sides[2].End = segment.End;
                                        }
                                    }
                                
                                }
                            }
                            // 检查是否是水平线
                            else if (segment.Start.Y == segment.End.Y)
                            {
                                // maxX tracks the longest horizontal line seen; as with verticals,
                                // horizontality is tested by exact equality.
                                double length = Math.Abs(segment.Start.X - segment.End.X);
                                maxX = length > maxX ? length : maxX;


                                // The first horizontal line seeds both the top and bottom sides.
                                if (sides[1] == null)
                                {
                                    sides[1] = new Vector3Segment() { Start = segment.Start, End = segment.End };
                                    sides[3] = new Vector3Segment() { Start = segment.Start, End = segment.End };
                                }
                                else
                                {
                                    double top = Math.Abs(sides[1].Start.X - sides[1].End.X);
                                    double bottom = Math.Abs(sides[3].Start.X - sides[3].End.X);
                                    // The top side is replaced by a line that is at least as long
                                    // and at the same height or higher.
                                    if (length >= top)
                                    {
                                        if (segment.Start.Y >= sides[1].Start.Y)
                                        {
                                            sides[1].Start = segment.Start;
                                            sides[1].End = segment.End;
                                        }

                                    }
                                   
                                      // The bottom side is replaced by a line that is at least as
                                      // long and at the same height or lower.
                                      if (length >= bottom)
                                    {
                                        if (segment.Start.Y <= sides[3].Start.Y)
                                        {
                                            sides[3].Start = segment.Start;
                                            sides[3].End = segment.End;
                                        }
                                    }
                                
                                }
                            }
                        }
                    }
                    //嵌套图块的情况下，最大支持3层
                    if (level >= 0 && level < 3 && obj is BlockReference)
                    {
                        //获取图块类
                        BlockReference? nestedBlock = obj as BlockReference;
                        //检查图块的可见性、过滤器和旋转角度
                        if (nestedBlock.Visible == false || nestedBlock.IsErased || IsFilteredBlock(nestedBlock, tr) == true || IsRightAngleRotated(nestedBlock) == false)
                        {
                            // Nested references that are hidden, erased, clip-filtered, or rotated
                            // by anything other than a multiple of 90 degrees are skipped,
                            // matching TransformPoint, which handles only quarter turns.
                            continue;
                        }
                        // Recursion happens only while level is 0, 1 or 2. Starting from 0, this
                        // reaches blocks nested three deep; a negative level disables nesting.
                        Extents3d? nestedExtents = CalculateBlockExtents(nestedBlock, tr, level + 1);
                        //获取图块内图块的坐标
                       
                        if (nestedExtents.HasValue)
                        {
                            // The nested result is already in this definition's space and is
                            // mapped once more through this block before its area is compared.
                            nestedExtents = GeometryExtensions.TransformExtents(nestedExtents.Value, block);
                            //计算面积
                            double areas = (nestedExtents.Value.MaxPoint.X - nestedExtents.Value.MinPoint.X) * (nestedExtents.Value.MaxPoint.Y - nestedExtents.Value.MinPoint.Y);
                            //和最大面积对比
                            if (areas > maxArea)
                            {
                                maxArea = areas;
                                result = nestedExtents.Value;
                            }
                        }

                    }
                }
            }


            // The line frame is tried only when at least one vertical and one horizontal line of
            // positive length were found.
            if (maxX > 0 && maxY > 0)
            {
                // By operator precedence this reads as: no result yet, OR the longest lines are at
                // least as wide AND as tall as the current result.
                if (result == null || maxX >= Math.Abs(result.Value.MaxPoint.X - result.Value.MinPoint.X) &&
                    maxY >= Math.Abs(result.Value.MaxPoint.Y - result.Value.MinPoint.Y))
                {
                    // The eight points trace the frame clockwise from the bottom of the left side:
                    // left bottom and top, top left and right, right top and bottom, bottom right
                    // and left. The condition below requires each pair of adjacent side ends to
                    // meet within 1 unit, so four lines that do not join are not used as a frame.
                    Vector3[] points = new Vector3[]{
                                            new Vector3(sides[0].Start.X, Math.Min(sides[0].Start.Y, sides[0].End.Y),0),
                                            new Vector3(sides[0].Start.X, Math.Max(sides[0].Start.Y, sides[0].End.Y),0),
                                            new Vector3(Math.Min(sides[1].Start.X, sides[1].End.X), sides[1].Start.Y,0),
                                            new Vector3(Math.Max(sides[1].Start.X, sides[1].End.X), sides[1].Start.Y,0),
                                            new Vector3(sides[2].Start.X, Math.Max(sides[2].Start.Y, sides[2].End.Y),0),
                                            new Vector3(sides[2].Start.X, Math.Min(sides[2].Start.Y, sides[2].End.Y),0),  
                                            new Vector3(Math.Max(sides[3].Start.X, sides[3].End.X), sides[3].Start.Y,0),  
                                            new Vector3(Math.Min(sides[3].Start.X, sides[3].End.X), sides[3].Start.Y ,0)  
                                            };
                    //比较每条线的连通性
                    if (points[2].X <= points[1].X + 1 && points[1].Y >= points[2].Y - 1 &&
                        points[3].X >= points[4].X - 1 && points[4].Y >= points[3].Y - 1
                       && points[6].X >= points[5].X - 1 && points[5].Y <= points[6].Y + 1
                       && points[7].X <= points[0].X + 1 && points[0].Y <= points[7].Y + 1)
                    {
                        // The box runs from the left side's X and the bottom side's Y to the right
                        // side's X and the top side's Y.
                        extents = new Extents3d(new Point3d(points[0].X, points[7].Y, 0), new Point3d(points[4].X, points[3].Y, 0));
                        double areas = (extents.MaxPoint.X - extents.MinPoint.X) * (extents.MaxPoint.Y - extents.MinPoint.Y);
                        // The frame competes with the other candidates using the same strict area
                        // rule.
                        if (areas > maxArea)
                        {
                            maxArea = areas;
                            result = extents;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Scales a block-local point per axis, then adds an offset and applies a quarter-turn
        /// rotation about that offset; the input point is not modified.
        /// </summary>
        public static Vector3 TransformPoint(Vector3 point, BlockReference blockReference)
        {
            Scale3d BlockScale = blockReference.ScaleFactors;

            // Get block's insertion point
            Vector3 insertionPoint = GeometryExtensions.ToVector(blockReference.Position);
            // The default offset is the insertion point multiplied by the scale factors. For
            // example, position (100,50) with scale 2 gives (200,100).
            Vector3 BlockOffset = new Vector3(insertionPoint.X * BlockScale.X,
            insertionPoint.Y * BlockScale.Y,
            insertionPoint.Z * BlockScale.Z);

            // The quarter-turn classification comes from BlockRotation.GetQuarterTurn; only the
            // three turn values below change the result.
            QuarterTurn rotation = BlockRotation.GetQuarterTurn(blockReference);
            Matrix3d blockTransform = blockReference.CompoundObjectTransform;
            Vector3d offset;
            // The translation of CompoundObjectTransform is read only when that matrix differs
            // from a default-constructed one.
            if (blockTransform != new Matrix3d())
            {
                offset = blockTransform.Translation;
            }
            else
            {
                offset = new Vector3d();
            }

            // A non-zero translation replaces the scaled insertion point; a zero translation keeps
            // the default offset.
            if (offset != new Vector3d())
            {
                BlockOffset = new Vector3(offset.X,
                                           offset.Y,
                                           offset.Z);

            }

            Vector3 scaledPoint = new Vector3(point.X * BlockScale.X,
            point.Y * BlockScale.Y,
            point.Z * BlockScale.Z);
            Vector3 transformPoint = scaledPoint + BlockOffset;
            if (rotation == QuarterTurn.Rotate90)
            {
                // A quarter turn of Rotate90 maps the scaled local point (x, y) to (ox - y, oy
                // + x). Example: the offset is (100, 50) and the scaled point is (10, 20), so the
                // result is (80, 60). Rotate180 maps it to (ox - x, oy - y) and Rotate270 to (ox +
                // y, oy - x). Any other value keeps the plain sum.
                transformPoint = new Vector3(BlockOffset.X - scaledPoint.Y, BlockOffset.Y + scaledPoint.X, scaledPoint.Z);
            }
            else if (rotation == QuarterTurn.Rotate180)
            {
                transformPoint = new Vector3(BlockOffset.X - scaledPoint.X, BlockOffset.Y - scaledPoint.Y, scaledPoint.Z);
            }
            else if (rotation == QuarterTurn.Rotate270)
            {
                // Example for Rotate270: the offset is (100,50) and the scaled point is (10,20),
                // so the result is (120,40).
                transformPoint = new Vector3(BlockOffset.X + scaledPoint.Y, BlockOffset.Y - scaledPoint.X, scaledPoint.Z);
            }

            return transformPoint;
        }
    }
}
