/*
 * Finds rectangular drawing frames in the current space of the active AutoCAD document and returns
 * them as 2D PlotFrame boxes. Extract or ExtractAsync locks the document and opens a transaction,
 * then calls EntitiesEnclosureOnLayout(Async). That method finds the layout record whose name
 * matches the current space, collects candidate entities if none were passed in, and hands them to
 * EntitiesEnclosure(Async). There, ProcessEntity walks each entity and descends into block
 * references, turning short polylines into boxes and sorting axis-aligned lines into horizontal
 * and vertical lists, which ChainBuilder joins into more boxes. The boxes are then merged or
 * dropped when they nearly coincide, contain one another or are too narrow, while the callback
 * fields report start, end and progress.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections;
using System.Collections.Generic;
using EplotPlugin_Cad_Core.DataClass;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Design;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Plotting
{
    public class PlotFrameExtractor
    {
        /// <summary>
        /// Invoked before the document is locked; AfterExtract is invoked after the transaction has
        /// committed and the lock is released.
        /// </summary>
        public Action? BeforeExtract;
        public Action? AfterExtract;
        /// <summary>
        /// Receives whole percentages from the synchronous entity scan, and is also attached to
        /// ChainBuilder's Progress event in both the sync and async scans.
        /// </summary>
        public Action<int>? Progress;
        public Func<Task>? ScanStartingAsync;
        /// <summary>
        /// Awaited after ChainBuilder has produced its boxes, and only when both line lists are
        /// non-empty; the synchronous path blocks on it with GetAwaiter().GetResult().
        /// </summary>
        public Func<Task>? MergeCompleted;
        /// <summary>
        /// Awaited once for each whole-percent increase in the async entity scan; the sync scan
        /// uses Progress instead.
        /// </summary>
        public Func<int, Task>? ProgressAsync;

        /// <summary>
        /// 返回当前图纸范围（图框）
        /// </summary>
        /// <param name="entityIds"></param>
        public List<PlotFrame> Extract(List<ObjectId>? entityIds = null)
        {

            // Always works on the active MDI document, whose Database is read directly, so a null
            // active document would throw here.
            Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
            List<ExtentsHolder> enclosureObjectInfos = [];
            Database db = doc.Database;
            BeforeExtract?.Invoke();
            using (doc.LockDocument())  // 锁定当前文档（防止跨文档读取）
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // EntitiesEnclosureOnLayout starts its own transaction, which nests inside
                    // this one, and reads the active document again itself.
                    enclosureObjectInfos = EntitiesEnclosureOnLayout(entityIds);
                    tr.Commit();
                }
            }
            AfterExtract?.Invoke();
            //转换
            var pframe = new List<PlotFrame>();
            foreach (ExtentsHolder i in enclosureObjectInfos)
            {
                // Only X and Y are kept; the Z of the extents is dropped when building the 2D
                // frame.
                Autodesk.AutoCAD.Geometry.Point3d minp = i.Extents.Value.MinPoint;
                Autodesk.AutoCAD.Geometry.Point3d maxp = i.Extents.Value.MaxPoint;

                //将AUTOCAD框架转换为CAD内存框架
                pframe.Add(new PlotFrame(new Core_Point2d(minp.X, minp.Y), new Core_Point2d(maxp.X, maxp.Y)));
            }

            GetActiveLayoutName(doc);
            // The sync path returns frames in the order EntitiesEnclosureOnLayout sorted them (top
            // edge descending, then left edge ascending), without the row grouping that
            // ExtractAsync applies.
            return pframe;
        }
        //
        //异步支持

        public async Task<List<PlotFrame>> ExtractAsync(List<ObjectId>? entityIds = null)
        {
            Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
            List<ExtentsHolder> enclosureObjectInfos = [];
            Database db = doc.Database;
            BeforeExtract?.Invoke();
            // The lock and the transaction stay held across the await below, until the whole async
            // scan has finished.
            using (doc.LockDocument())  // 锁定当前文档（防止跨文档读取）
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    enclosureObjectInfos = await EntitiesEnclosureOnLayoutAsync(entityIds);
                    tr.Commit();
                }
            }
            AfterExtract?.Invoke();
            //转换
            var pframe = new List<PlotFrame>();
            foreach (ExtentsHolder i in enclosureObjectInfos)
            {
                Autodesk.AutoCAD.Geometry.Point3d minp = i.Extents.Value.MinPoint;
                Autodesk.AutoCAD.Geometry.Point3d maxp = i.Extents.Value.MaxPoint;

                //将AUTOCAD框架转换为CAD内存框架
                pframe.Add(new PlotFrame(new Core_Point2d(minp.X, minp.Y), new Core_Point2d(maxp.X, maxp.Y)));
            }
            GetActiveLayoutName(doc);
            // Unlike Extract, the async result is regrouped into visual rows, top row first, each
            // row left to right.
            return OrderFramesByMedianRows(pframe);
        }

        /// <summary>
        /// 按行对图框排序：先按行分组（行间距≈中位高度、≤中位高度×0.4），行内按X从小到大。
        /// </summary>
        private static List<PlotFrame> OrderFramesByMedianRows(List<PlotFrame> frames)
        {
            // A null or empty input yields an empty list, so the median code below never indexes
            // an empty list.
            if (frames == null || frames.Count == 0) return [];

            // 1. 计算中位高度
            var heights = (from f in frames select f.Height).OrderBy(h => h).ToList();
            double medianHeight;
            int n = heights.Count;
            // Odd count takes the middle height: heights 100, 200, 300 give 200; even count
            // averages the two middle ones: 100, 200, 300, 400 give 250.
            if (n % 2 == 1) medianHeight = heights[n / 2];
            else medianHeight = 0.5 * (heights[(n / 2) - 1] + heights[n / 2]);
            // Used when the median is zero or negative; if the average is also not positive, the
            // threshold is at most zero and frames share a row only when their centre Y values are
            // equal, or never when it is negative.
            if (medianHeight <= 0) medianHeight = frames.Average(f => f.Height); // 兜底

            // 2. 行分组阈值 = 中位高度×0.4
            double thr = medianHeight * 0.4;

            // 3. 先按 Y 降序，再分组
            var byY = frames.OrderByDescending(f => f.CenterY).ToList();

            // Each inner list is one row; rows are built top to bottom because frames are visited
            // in descending centre Y.
            var rows = new List<List<PlotFrame>>();

            foreach (var f in byY)
            {
                // The first frame always starts the first row.
                if (rows.Count == 0) { rows.Add([f]); continue; }
                var last = rows.Last();
                // A frame is compared only with the most recent row, using the running mean of
                // that row's centre Y values, so the reference drifts as frames join. Example with
                // thr 100: centres 1000, 960, 700 give one row of 1000 and 960 (mean 980), then
                // 700 differs by 280 and starts a new row.
                double rowCy = last.Average(x => x.CenterY);
                if (Math.Abs(f.CenterY - rowCy) <= thr) last.Add(f);
                else rows.Add([f]);
            }

            // 4. 行内按 X 升序
            foreach (var row in rows) row.Sort((a, b) => a.CenterX.CompareTo(b.CenterX));

            // 5. 展开返回
            return [.. rows.SelectMany(r => r)];
        }

        //方法集
        //读取图纸空间视口范围
        private List<PlotFrame> ViewportsEnclosure(Database db)
        {
            List<PlotFrame> enclosureObjectInfos = [];

            // Reads the paper space record named by BlockTableRecord.PaperSpace in its own
            // transaction and returns one box per viewport found there.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord blockTableRecord = tr.GetObject(blockTable[BlockTableRecord.PaperSpace], OpenMode.ForRead) as BlockTableRecord;

                //输出范围
                int i = 0;
                foreach (ObjectId objectId in blockTableRecord)
                {
                    // The first object in the record is skipped whatever its type; only the
                    // objects after it are tested for being a Viewport.
                    if (i == 0)
                    {
                        i++;
                        continue;
                    }                    //获取实体
                    Entity entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;

                    //过滤视口
                    if (entity is Viewport)
                    {
                        // GeometricExtents gives the viewport's outline in paper space
                        // coordinates; only X and Y are kept below.
                        Autodesk.AutoCAD.Geometry.Point3d minPoint3d = entity.GeometricExtents.MinPoint;
                        Autodesk.AutoCAD.Geometry.Point3d maxPoint3d = entity.GeometricExtents.MaxPoint;
                        //转换
                        Core_Point2d minp = new(minPoint3d.X, minPoint3d.Y);
                        Core_Point2d maxp = new(maxPoint3d.X, maxPoint3d.Y);
                        enclosureObjectInfos.Add(new(minp, maxp));
                    }
                }
                tr.Commit();
            }
            return enclosureObjectInfos;
        }

        /// <summary>
        /// 获取图纸布局
        /// </summary>
        /// <param name="entityIds"></param>
        /// <returns></returns>
        private List<ExtentsHolder> EntitiesEnclosureOnLayout(List<ObjectId>? entityIds = null)
        {
            List<ExtentsHolder> ret = [];
            Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // 1. 获取布局ID
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                // Holds the Layout object of the record currently being tested; only records that
                // pass the name check below are processed.
                Autodesk.AutoCAD.DatabaseServices.Layout currentLayout = null;

                //获取当前空间名
                string activeLayoutName = GetActiveLayoutName(doc);
                // Walks every block table record, keeping only layout records (model space and
                // paper layouts) whose owning record name matches the current space, so in
                // practice only the space the user is working in is scanned.
                foreach (ObjectId layoutId in bt)
                {
                    // Null or erased records are skipped before they are opened.
                    if (layoutId.IsNull || layoutId.IsErased) continue;

                    BlockTableRecord layoutBtr = tr.GetObject(layoutId, OpenMode.ForRead) as BlockTableRecord;
                    if (layoutBtr == null || !layoutBtr.IsLayout) continue;

                    // 直接通过LayoutId获取
                    currentLayout = tr.GetObject(layoutBtr.LayoutId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
                    if (currentLayout == null) continue;

                    // 获取布局名称（与当前活动布局判断）
                    BlockTableRecord owningBtr = tr.GetObject(currentLayout.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
                    if (owningBtr == null) continue;
                    // The current-space name arrives upper-cased, so the record name is
                    // upper-cased too before the comparison.
                    if (owningBtr.Name.ToUpper() != activeLayoutName)
                    {
                        continue;
                    }

                    // When the caller gives no list, every visible line, polyline and block
                    // reference of the matching layout becomes a candidate; a caller-supplied list
                    // is used as it is.
                    if (entityIds == null)
                    {
                        entityIds = CollectCandidateEntities(layoutBtr);
                    }

                    // Each returned box is wrapped in an ExtentsHolder; EntitiesEnclosure has
                    // already removed null entries.
                    foreach (Extents3d? i in EntitiesEnclosure(entityIds, tr))
                    {
                        ret.Add(new(i));
                    }
                }
                // Orders boxes by top edge, highest first, and breaks ties by left edge, smallest
                // first.
                ret = ret.OrderByDescending(a => a.Extents.Value.MaxPoint.Y).ThenBy(a => a.Extents.Value.MinPoint.X).ToList();
                tr.Commit();
            }
            return ret;
        }




        //
        //异步支持

        private async Task<List<ExtentsHolder>> EntitiesEnclosureOnLayoutAsync(List<ObjectId>? entityIds = null)
        {
            // Follows the same steps as EntitiesEnclosureOnLayout; the only difference is that the
            // box search is awaited so ProgressAsync and MergeCompleted can run asynchronously.
            List<ExtentsHolder> ret = [];
            Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // 1. 获取布局ID
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                Autodesk.AutoCAD.DatabaseServices.Layout currentLayout = null;

                //获取当前空间名
                string activeLayoutName = GetActiveLayoutName(doc);
                foreach (ObjectId layoutId in bt)
                {
                    if (layoutId.IsNull || layoutId.IsErased) continue;

                    BlockTableRecord layoutBtr = tr.GetObject(layoutId, OpenMode.ForRead) as BlockTableRecord;
                    if (layoutBtr == null || !layoutBtr.IsLayout) continue;

                    // 直接通过LayoutId获取
                    currentLayout = tr.GetObject(layoutBtr.LayoutId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
                    if (currentLayout == null) continue;

                    // 获取布局名称（与当前活动布局判断）
                    BlockTableRecord owningBtr = tr.GetObject(currentLayout.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
                    if (owningBtr == null) continue;
                    if (owningBtr.Name.ToUpper() != activeLayoutName)
                    {
                        continue;
                    }

                    if (entityIds == null)
                    {
                        entityIds = CollectCandidateEntities(layoutBtr);
                    }

                    // The await happens inside this transaction, which stays open until the
                    // awaited search completes.
                    foreach (Extents3d? i in await EntitiesEnclosureAsync(entityIds, tr))
                    {
                        ret.Add(new(i));
                    }
                }
                // Same top-edge-then-left-edge order as the sync path; ExtractAsync later regroups
                // it into rows.
                ret = ret.OrderByDescending(a => a.Extents.Value.MaxPoint.Y).ThenBy(a => a.Extents.Value.MinPoint.X).ToList();
                tr.Commit();
            }
            return ret;
        }

        /// <summary>
        /// 获取当前空间名称（大写）
        /// </summary>
        private static string GetActiveLayoutName(Document doc)
        {
            // A missing document or database yields an empty name instead of an exception.
            if (doc == null) return "";
            Database db = doc.Database;
            if (db == null) return "";
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // CurrentSpaceId is the record of the current space (model space, or the
                    // active layout's paper space); a null result from the cast becomes an empty
                    // name.
                    string name = (tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord)?.Name;
                    if (name == null) name = "";
                    tr.Commit();
                    // The name is upper-cased so callers can compare it case-insensitively.
                    return name.ToUpperInvariant();
                }
            }
            catch
            {
                // Any failure while opening the record also yields an empty name, so the layout
                // search then finds no matching record.
                return "";
            }
        }

        /// <summary>
        /// 收集布局中可见图层上的直线、多段线和块参照
        /// </summary>
        private List<ObjectId> CollectCandidateEntities(BlockTableRecord btr)
        {
            // The layer table of the active document is opened through ObjectId.GetObject, which
            // needs an open top transaction, so this must run inside the caller's transaction.
            ObjectId layerTableId = AcCore.Application.DocumentManager.MdiActiveDocument.Database.LayerTableId;
            LayerTable layerTable = layerTableId.GetObject(OpenMode.ForRead) as LayerTable;
            List<ObjectId> ids = [];
            foreach (ObjectId id in btr)
            {
                try
                {
                    Entity entity = id.GetObject(OpenMode.ForRead) as Entity;
                    // Entities that cannot be cast or that lack an ObjectId are skipped.
                    if (entity == null || entity.ObjectId == ObjectId.Null) continue;
                    if (entity.Layer == null || entity.LayerId.IsNull) continue;
                    // An entity whose layer name is not in the layer table is skipped, so the
                    // indexer below never sees an unknown name.
                    if (!layerTable.Has(entity.Layer)) continue;

                    LayerTableRecord layer = layerTable[entity.Layer].GetObject(OpenMode.ForRead) as LayerTableRecord;
                    if (!entity.IsErased && entity.Visible)
                    {
                        // Only these three types are candidates; ProcessEntity expands block
                        // references and keeps only lines and polylines from them.
                        if (entity is Line || entity is Polyline || entity is BlockReference)
                        {
                            // The layer must be neither hidden, off nor frozen; ProcessEntity
                            // checks layer state again for nested entities.
                            if (!layer.IsHidden && !layer.IsOff && !layer.IsFrozen)
                            {
                                ids.Add(id);
                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                    // An entity that fails to read is skipped; the others stay candidates.
                    continue;
                }
            }
            return ids;
        }

        /// <summary>
        /// Recursively sorts one entity into the shared accumulators: polyline bounds go to
        /// rectList, near-vertical and near-horizontal lines go to vLines and hLines. The matrix
        /// maps the entity's own coordinates into those of the scanned space, and depth counts
        /// block nesting starting at 0.
        /// </summary>
        private void ProcessEntity(ObjectId entityId, Transaction tr, Autodesk.AutoCAD.Geometry.Matrix3d matrix, List<Extents3d?> rectList, ArrayList hLines, ArrayList vLines, float ignore, int depth)
        {
            //限制块嵌套层级
            if (depth > 3) return;

            Entity entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity;
            if (entity == null || !entity.Visible || entity.IsErased) return;
            // Entities that ExtentsHelper reports as on an ignored layer or not visible on screen
            // are dropped before any type test.
            if (ExtentsHelper.IsIgnoredLayer(entityId, tr) || !ExtentsHelper.IsVisibleOnScreen(entityId, tr)) return;

            BlockReference blockReference = entity as BlockReference;

            if (blockReference != null)
            {
                //检查块所在的图层是否被关闭
                var layer = tr.GetObject(blockReference.LayerId, OpenMode.ForRead) as LayerTableRecord;
                if (layer != null)
                {

                    // Only off or frozen layers stop a block reference here; a block on a hidden
                    // layer is still expanded.
                    if (layer.IsOff || layer.IsFrozen)
                    {
                        return;
                    }
                }

                // 如果块是过滤出来的隐藏块或非直角旋转也跳过
                if (GetBlockFilteredState(blockReference, tr) || !ExtentsHelper.IsRightAngleRotated(blockReference, 1e-06)) return;

                // Composes the parent's transform with this block's, so a child point is mapped by
                // the block transform first and then by the outer matrix; for two nested blocks
                // this gives outer × inner.
                var worldmatrix = matrix * blockReference.BlockTransform;

                // 需要进一步解析子块
                if (tr.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord subBlockRecord)
                {
                    foreach (ObjectId subEntityId in subBlockRecord)
                    {
                        ProcessEntity(subEntityId, tr, worldmatrix, rectList, hLines, vLines, ignore, depth + 1);
                    }
                }
                // A block reference adds no geometry of its own; only its contents reach the
                // accumulators.
                return;
            }

            if (entity is Line line)
            {

                // Lines shorter than the configured ignore length are discarded in their own block
                // coordinates, before any scaling by the matrix.
                if (line.Length < ignore) return;

                Autodesk.AutoCAD.Geometry.Point3d startPoint = line.StartPoint.TransformBy(matrix);
                Autodesk.AutoCAD.Geometry.Point3d endPoint = line.EndPoint.TransformBy(matrix);

                // After the transform, endpoints within 1 unit in X count as vertical, e.g.
                // (0,0)-(0.5,300); otherwise endpoints within 1 unit in Y count as horizontal; any
                // other line is dropped.
                if (Math.Abs(startPoint.X - endPoint.X) <= 1.0)
                {
                    // New, non-database Line objects are stored so the lists hold coordinates
                    // already transformed into the scanned space.
                    vLines.Add(new Autodesk.AutoCAD.DatabaseServices.Line(startPoint, endPoint));
                    return;
                }
                if (Math.Abs(startPoint.Y - endPoint.Y) <= 1.0)
                    hLines.Add(new Autodesk.AutoCAD.DatabaseServices.Line(startPoint, endPoint));
                return;
            }

            if (entity is Polyline polyline)
            {
                // Polylines with 4 to 6 vertices and total length at least the ignore length are
                // treated as candidate frames; only their bounding box is kept, whatever their
                // actual shape.
                if (polyline.NumberOfVertices >= 4 && polyline.NumberOfVertices <= 6 && polyline.Length >= ignore)
                {
                    if (polyline.Bounds.HasValue)
                    {
                        var extents3d = polyline.Bounds.Value;
                        // Extents3d is a struct, so this transforms the local copy of the
                        // polyline's bounds from block coordinates into the scanned space before
                        // storing it.
                        extents3d.TransformBy(matrix);
                        rectList.Add(extents3d);
                    }
                }
                return;
            }
        }

        private List<Extents3d?> EntitiesEnclosure(List<ObjectId> entityIds, Transaction tr)
        {
            // The ignore length from the configuration is used both to drop short geometry during
            // the scan and to drop narrow boxes at the end.
            float ignore = Singleton<Config>.Instance.IgnoreLengthThreshold;
            List<Extents3d?> rectList = [];
            ArrayList hLines = new ArrayList();
            ArrayList vLines = new ArrayList();

            int j = 0;
            int total = entityIds.Count;
            int percent = 0;
            int LastProgressPercent = 0;
            foreach (ObjectId objectId in entityIds)
            {
                ProcessEntity(objectId, tr, Autodesk.AutoCAD.Geometry.Matrix3d.Identity, rectList, hLines, vLines, ignore, 0);
                j++;
                // Integer percent of entities done: with 250 entities, the 3rd gives 1.2,
                // truncated to 1; Progress fires only when the value rises, so at most once per
                // whole percent.
                percent = (int)((double)j / total * 100); // 计算百分比
                if (percent > LastProgressPercent)
                {
                    LastProgressPercent = percent;
                    Progress?.Invoke(percent);
                }
            }

            // Line chaining runs only when there is at least one horizontal and one vertical line;
            // otherwise only polyline boxes remain.
            if (vLines != null && hLines != null && vLines.Count > 0 && hLines.Count > 0)
            {
                var chainBuilder = new ChainBuilder(hLines, vLines);
                chainBuilder.Progress += Progress;
                foreach (BoundBlock2d rect in chainBuilder.BuildChains())
                {
                    // Each chained 2D block becomes an Extents3d at Z 0 and joins the polyline
                    // boxes for the deduplication below.
                    var st = new Point3d(rect.GetMinimumPoint().X, rect.GetMinimumPoint().Y, 0);
                    var ed = new Point3d(rect.GetMaximumPoint().X, rect.GetMaximumPoint().Y, 0);
                    rectList.Add(new Extents3d(st, ed));
                }
                MergeCompleted?.Invoke().GetAwaiter().GetResult();
            }

            rectList.RemoveAll((x) => x == null);

            //清空重合区域
            for (int i = 0; i < rectList.Count - 1; i++)
            {
                // Each pair is compared once; rectList[i] is reread on every inner step, so a box
                // merged into slot i is used for the remaining comparisons.
                for (int j2 = i + 1; j2 < rectList.Count; j2++)
                {
                    var r1 = rectList[i];
                    var r2 = rectList[j2];

                    // Slot i may have been cleared earlier as an inner partner, in which case it
                    // has nothing to compare and the inner loop stops.
                    if (!r1.HasValue) break;
                    if (!r2.HasValue) continue;

                    // 计算左下角和右上角的偏移
                    var dxMin = r1.Value.MinPoint.X - r2.Value.MinPoint.X;
                    var dyMin = r1.Value.MinPoint.Y - r2.Value.MinPoint.Y;
                    var dxMax = r1.Value.MaxPoint.X - r2.Value.MaxPoint.X;
                    var dyMax = r1.Value.MaxPoint.Y - r2.Value.MaxPoint.Y;

                    // 计算公差值
                    var tolerance = Math.Max(r1.Value.MaxPoint.X - r1.Value.MinPoint.X, r2.Value.MaxPoint.X - r2.Value.MinPoint.X) * 0.1;
                    var toleranceY = Math.Max(r1.Value.MaxPoint.Y - r1.Value.MinPoint.Y, r2.Value.MaxPoint.Y - r2.Value.MinPoint.Y) * 0.1;

                    // 判断两个框是否大体一致
                    if (Math.Abs(dxMin) < tolerance && Math.Abs(dxMax) < tolerance && Math.Abs(dyMin) < toleranceY && Math.Abs(dyMax) < toleranceY)
                    {
                        // 合并为包围性最好的，即取最小的左下角和最大的右上角，共同组成新的大框
                        var newMinPoint = new Point3d(Math.Min(r1.Value.MinPoint.X, r2.Value.MinPoint.X), Math.Min(r1.Value.MinPoint.Y, r2.Value.MinPoint.Y), 0);
                        var newMaxPoint = new Point3d(Math.Max(r1.Value.MaxPoint.X, r2.Value.MaxPoint.X), Math.Max(r1.Value.MaxPoint.Y, r2.Value.MaxPoint.Y), 0);
                        // Nearly equal boxes are replaced by their union in slot i and the partner
                        // slot is cleared.
                        rectList[i] = new Extents3d(newMinPoint, newMaxPoint);
                        rectList[j2] = null;
                        continue;
                    }

                    // A box wholly inside box i is removed.
                    if (r1.Value.MinPoint.X <= r2.Value.MinPoint.X &&
                       r1.Value.MinPoint.Y <= r2.Value.MinPoint.Y &&
                       r1.Value.MaxPoint.X >= r2.Value.MaxPoint.X &&
                       r1.Value.MaxPoint.Y >= r2.Value.MaxPoint.Y)
                    {
                        rectList[j2] = null;
                        continue;
                    }

                    // When box i is wholly inside the other box, slot i is cleared and the inner
                    // loop stops, since slot i has nothing left to compare.
                    if (r1.Value.MinPoint.X >= r2.Value.MinPoint.X &&
                     r1.Value.MinPoint.Y >= r2.Value.MinPoint.Y &&
                     r1.Value.MaxPoint.X <= r2.Value.MaxPoint.X &&
                     r1.Value.MaxPoint.Y <= r2.Value.MaxPoint.Y)
                    {
                        rectList[i] = null;
                        break;
                    }
                }
            }

            //清除宽度不足的框
            for (int i = 0; i < rectList.Count; i++)
            {
                // A box whose shorter side is under the ignore length is removed; with ignore 50,
                // a 1000 × 30 box goes.
                var r = rectList[i];
                if (r.HasValue)
                {
                    var axisX = r.Value.MaxPoint.X - r.Value.MinPoint.X;
                    var axisY = r.Value.MaxPoint.Y - r.Value.MinPoint.Y;
                    if (Math.Min(axisX, axisY) < ignore)
                    {
                        rectList[i] = null;
                    }
                }
            }

            // Cleared slots are removed only now, so indexes stayed stable during both passes
            // above.
            rectList.RemoveAll((x) => x == null);
            return rectList;
        }

        //
        //异步支持
        private async Task<List<Extents3d?>> EntitiesEnclosureAsync(List<ObjectId> entityIds, Transaction tr)
        {
            // Same pipeline as EntitiesEnclosure; progress and merge notifications are awaited
            // instead of invoked synchronously.
            float ignore = Singleton<Config>.Instance.IgnoreLengthThreshold;
            List<Extents3d?> rectList = [];
            ArrayList hLines = new ArrayList();
            ArrayList vLines = new ArrayList();
            int j = 0;
            int total = entityIds.Count;
            int lastProgress = 0;

            foreach (ObjectId entityId in entityIds)
            {
                ProcessEntity(entityId, tr, Autodesk.AutoCAD.Geometry.Matrix3d.Identity, rectList, hLines, vLines, ignore, 0);
                j++;
                int percent = (int)((double)j / total * 100);
                if (percent > lastProgress)
                {
                    lastProgress = percent;
                    // ProgressAsync is awaited once per whole-percent increase, so the scan pauses
                    // until the handler completes.
                    if (ProgressAsync != null) await ProgressAsync.Invoke(percent);
                }
            }

            if (vLines != null && hLines != null && vLines.Count > 0 && hLines.Count > 0)
            {
                ChainBuilder chainBuilder = new ChainBuilder(hLines, vLines);
                // ChainBuilder still reports through the synchronous Progress delegate, not
                // through ProgressAsync.
                chainBuilder.Progress += Progress;
                foreach (BoundBlock2d rect in chainBuilder.BuildChains())
                {
                    var st = new Autodesk.AutoCAD.Geometry.Point3d(rect.GetMinimumPoint().X, rect.GetMinimumPoint().Y, 0);
                    var ed = new Autodesk.AutoCAD.Geometry.Point3d(rect.GetMaximumPoint().X, rect.GetMaximumPoint().Y, 0);
                    rectList.Add(new Extents3d(st, ed));
                }
                // Awaited only when line chaining actually ran.
                if (MergeCompleted != null) await MergeCompleted.Invoke();
            }

            rectList.RemoveAll(x => x == null);

            // 去除重叠
            for (int i = 0; i < rectList.Count - 1; i++)
            {
                for (int j2 = i + 1; j2 < rectList.Count; j2++)
                {
                    var r1 = rectList[i];
                    var r2 = rectList[j2];
                    if (!r1.HasValue) break;
                    if (!r2.HasValue) continue;

                    var dxMin = r1.Value.MinPoint.X - r2.Value.MinPoint.X;
                    var dyMin = r1.Value.MinPoint.Y - r2.Value.MinPoint.Y;
                    var dxMax = r1.Value.MaxPoint.X - r2.Value.MaxPoint.X;
                    var dyMax = r1.Value.MaxPoint.Y - r2.Value.MaxPoint.Y;

                    var tolerance = Math.Max(r1.Value.MaxPoint.X - r1.Value.MinPoint.X, r2.Value.MaxPoint.X - r2.Value.MinPoint.X) * 0.1;
                    var toleranceY = Math.Max(r1.Value.MaxPoint.Y - r1.Value.MinPoint.Y, r2.Value.MaxPoint.Y - r2.Value.MinPoint.Y) * 0.1;

                    if (Math.Abs(dxMin) < tolerance && Math.Abs(dxMax) < tolerance && Math.Abs(dyMin) < toleranceY && Math.Abs(dyMax) < toleranceY)
                    {
                        var newMinPoint = new Autodesk.AutoCAD.Geometry.Point3d(Math.Min(r1.Value.MinPoint.X, r2.Value.MinPoint.X), Math.Min(r1.Value.MinPoint.Y, r2.Value.MinPoint.Y), 0);
                        var newMaxPoint = new Autodesk.AutoCAD.Geometry.Point3d(Math.Max(r1.Value.MaxPoint.X, r2.Value.MaxPoint.X), Math.Max(r1.Value.MaxPoint.Y, r2.Value.MaxPoint.Y), 0);
                        rectList[i] = new Extents3d(newMinPoint, newMaxPoint);
                        rectList[j2] = null;
                        continue;
                    }

                    if (r1.Value.MinPoint.X <= r2.Value.MinPoint.X && r1.Value.MinPoint.Y <= r2.Value.MinPoint.Y &&
                        r1.Value.MaxPoint.X >= r2.Value.MaxPoint.X && r1.Value.MaxPoint.Y >= r2.Value.MaxPoint.Y)
                    {
                        rectList[j2] = null;
                        continue;
                    }
                    if (r1.Value.MinPoint.X >= r2.Value.MinPoint.X && r1.Value.MinPoint.Y >= r2.Value.MinPoint.Y &&
                        r1.Value.MaxPoint.X <= r2.Value.MaxPoint.X && r1.Value.MaxPoint.Y <= r2.Value.MaxPoint.Y)
                    {
                        rectList[i] = null;
                        break;
                    }
                }
            }

            // 清除宽度不足的框
            for (int i = 0; i < rectList.Count; i++)
            {
                var r = rectList[i];
                if (r.HasValue)
                {
                    var axisX = r.Value.MaxPoint.X - r.Value.MinPoint.X;
                    var axisY = r.Value.MaxPoint.Y - r.Value.MinPoint.Y;
                    // Same narrow-box rule as the sync path: the shorter side must reach the
                    // ignore length.
                    if (Math.Min(axisX, axisY) < ignore)
                    {
                        rectList[i] = null;
                    }
                }
            }

            rectList.RemoveAll(x => x == null);
            return rectList;
        }

        /// <summary>
        /// Returns true when the block reference has an extension dictionary containing an
        /// "ACAD_FILTER" entry; a reference without an extension dictionary returns false without
        /// opening anything.
        /// </summary>
        private static bool GetBlockFilteredState(BlockReference br, Transaction tr)
        {
            if (br == null || br.ExtensionDictionary.IsNull) return false;

            DBDictionary extDict = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (extDict == null) return false;
            return extDict.Contains("ACAD_FILTER");
        }

        /// <summary>
        /// 判断短边是否接近标准纸张尺寸
        /// </summary>
        public static bool IsStandardPaperSize(double width, double height, double tolerance = 1d)
        {
            // Only the shorter side is tested, so orientation does not matter: 297 × 420 matches
            // on 297, while a 300 × 420 box fails with the default tolerance of 1.
            double shortSide = Math.Min(width, height);
            return new double[] { 210d, 297d, 420d, 594d, 841d }.Any(size => Math.Abs(shortSide - size) <= tolerance);
        }
    }
}
