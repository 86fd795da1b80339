using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Common.CadToExcel;
using Plotting;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadPlotting
{
    /// <summary>
    /// Excel 与图形表格互转；网格线位置相差不超过 tolerance 视为同一条
    /// </summary>
    public class TableToleranceDetector : AbstractCadTableToXlsxDetector
    {
        private readonly double _tolerance;

        public TableToleranceDetector(double tolerance)
        {
            _tolerance = Math.Abs(tolerance);
        }

        public override bool LoadXlsxFileToCad(string excelPath)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            CoreTableModel model = ExcelTableReader.ReadFirstSheet(excelPath);
            if (model.Rows == 0 || model.Cols == 0)
            {
                ed.WriteMessage("\n工作表为空。");
                return false;
            }
            Database db = doc.Database;
            // 外层事务：放置取消时连同新建的表格样式一并撤销
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = (Table)CoreServiceLocator.TableBuilder.BuildFromCoreModel(model);
                if (ed.Drag(new TablePlacementJig(table)).Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\n已取消。");
                    return false;
                }
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                space.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
                tr.Commit();
            }
            return true;
        }

        public override List<TableCellContent> CadEntitiesToTableCellContents()
        {
            var result = new List<TableCellContent>();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptPointResult p1 = ed.GetPoint(new PromptPointOptions("\n指定表格区域的第一个角点："));
            if (p1.Status != PromptStatus.OK) return result;
            PromptPointResult p2 = ed.GetCorner(new PromptCornerOptions("\n指定对角点：", p1.Value));
            if (p2.Status != PromptStatus.OK) return result;
            Point3d a = p1.Value.TransformBy(ed.CurrentUserCoordinateSystem), b = p2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            double minX = Math.Min(a.X, b.X) - _tolerance, maxX = Math.Max(a.X, b.X) + _tolerance;
            double minY = Math.Min(a.Y, b.Y) - _tolerance, maxY = Math.Max(a.Y, b.Y) + _tolerance;
            bool Inside(Point3d p) => p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY;

            // 水平线 (y, x1, x2)、竖线 (x, y1, y2)、文字 (中心, 内容)
            var hs = new List<(double, double, double)>();
            var vs = new List<(double, double, double)>();
            var texts = new List<(Point3d, string)>();
            void AddSegment(Point3d s, Point3d e)
            {
                if (!Inside(s) || !Inside(e)) return;
                if (Math.Abs(s.Y - e.Y) <= _tolerance && Math.Abs(s.X - e.X) > _tolerance) hs.Add(((s.Y + e.Y) / 2, Math.Min(s.X, e.X), Math.Max(s.X, e.X)));
                else if (Math.Abs(s.X - e.X) <= _tolerance && Math.Abs(s.Y - e.Y) > _tolerance) vs.Add(((s.X + e.X) / 2, Math.Min(s.Y, e.Y), Math.Max(s.Y, e.Y)));
            }
            void AddText(Entity e, Point3d fallback, string text)
            {
                Extents3d? ext = e.Bounds;
                Point3d c = ext.HasValue ? new Point3d((ext.Value.MinPoint.X + ext.Value.MaxPoint.X) / 2, (ext.Value.MinPoint.Y + ext.Value.MaxPoint.Y) / 2, 0) : fallback;
                if (Inside(c) && !string.IsNullOrEmpty(text)) texts.Add((c, text));
            }

            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    switch (tr.GetObject(id, OpenMode.ForRead))
                    {
                        case Line line:
                            AddSegment(line.StartPoint, line.EndPoint);
                            break;
                        case Polyline pl:
                            int n = pl.NumberOfVertices, segs = pl.Closed ? n : n - 1;
                            for (int i = 0; i < segs; i++)
                                if (pl.GetBulgeAt(i) == 0) AddSegment(pl.GetPoint3dAt(i), pl.GetPoint3dAt((i + 1) % n));
                            break;
                        case DBText t:
                            AddText(t, t.Position, t.TextString);
                            break;
                        case MText m:
                            AddText(m, m.Location, m.Text);
                            break;
                    }
                }
                tr.Commit();
            }

            List<double> xs = ExcelTableExporter.GroupPositions(vs.Select(v => v.Item1), _tolerance);
            List<double> ys = ExcelTableExporter.GroupPositions(hs.Select(h => h.Item1), _tolerance);
            ys.Reverse();
            int cols = xs.Count - 1, rows = ys.Count - 1;
            if (cols < 1 || rows < 1) return result;

            // 两格之间缺少网格线（线段不经过边的中点）则并为一格
            bool HasV(double x, double yMid) => vs.Any(v => Math.Abs(v.Item1 - x) <= _tolerance && v.Item2 - _tolerance <= yMid && yMid <= v.Item3 + _tolerance);
            bool HasH(double y, double xMid) => hs.Any(h => Math.Abs(h.Item1 - y) <= _tolerance && h.Item2 - _tolerance <= xMid && xMid <= h.Item3 + _tolerance);
            var owner = new int[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    owner[r, c] = -1;
            var groups = new List<(int r1, int c1, int r2, int c2)>();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    if (owner[r, c] >= 0) continue;
                    int g = groups.Count, r1 = r, c1 = c, r2 = r, c2 = c;
                    var stack = new Stack<(int, int)>();
                    stack.Push((r, c));
                    owner[r, c] = g;
                    while (stack.Count > 0)
                    {
                        (int cr, int cc) = stack.Pop();
                        r1 = Math.Min(r1, cr); r2 = Math.Max(r2, cr); c1 = Math.Min(c1, cc); c2 = Math.Max(c2, cc);
                        double xm = (xs[cc] + xs[cc + 1]) / 2, ym = (ys[cr] + ys[cr + 1]) / 2;
                        var next = new List<(int, int)>();
                        if (cc + 1 < cols && !HasV(xs[cc + 1], ym)) next.Add((cr, cc + 1));
                        if (cc > 0 && !HasV(xs[cc], ym)) next.Add((cr, cc - 1));
                        if (cr + 1 < rows && !HasH(ys[cr + 1], xm)) next.Add((cr + 1, cc));
                        if (cr > 0 && !HasH(ys[cr], xm)) next.Add((cr - 1, cc));
                        foreach ((int nr, int nc) in next)
                            if (owner[nr, nc] < 0) { owner[nr, nc] = g; stack.Push((nr, nc)); }
                    }
                    groups.Add((r1, c1, r2, c2));
                }

            // 文字归入其中心所在的单元格，不在任何单元格内的忽略；同一格内按行从上到下、行内从左到右
            var cellTexts = groups.Select(_ => new List<(Point3d, string)>()).ToList();
            foreach ((Point3d p, string s) in texts)
            {
                int c = xs.FindIndex(x => x >= p.X) - 1, r = ys.FindIndex(y => y <= p.Y) - 1;
                if (c >= 0 && c < cols && r >= 0 && r < rows) cellTexts[owner[r, c]].Add((p, s));
            }
            for (int g = 0; g < groups.Count; g++)
            {
                var (r1, c1, r2, c2) = groups[g];
                string text = "";
                double? lastY = null;
                foreach ((Point3d p, string s) in cellTexts[g].OrderByDescending(t => t.Item1.Y).ThenBy(t => t.Item1.X))
                {
                    if (lastY != null) text += Math.Abs(lastY.Value - p.Y) <= _tolerance ? " " : "\n";
                    text += s;
                    lastY = p.Y;
                }
                result.Add(new TableCellContent { Left = xs[c1], Right = xs[c2 + 1], Top = ys[r1], Bottom = ys[r2 + 1], Text = text });
            }
            return result;
        }
    }
}
