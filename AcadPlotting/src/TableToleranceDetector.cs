/*
 * Converts between Excel sheets and tables drawn in AutoCAD. LoadXlsxFileToCad reads the first
 * sheet into a CoreTableModel, builds a Table from it and lets the user drag it into place before
 * appending it. CadEntitiesToTableCellContents works the other way. After a window pick, it
 * collects horizontal and vertical segments and text from the current space and merges line
 * positions within _tolerance into column and row edges. It then flood-fills grid cells that no
 * line separates into merged groups and assigns each text to the group containing its centre. It
 * returns one TableCellContent per group, with the group's edges and joined text.
 */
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
            // The absolute value is kept because _tolerance is used as a distance on both sides of
            // every comparison.
            _tolerance = Math.Abs(tolerance);
        }

        public override bool LoadXlsxFileToCad(string excelPath)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            CoreTableModel model = ExcelTableReader.ReadFirstSheet(excelPath);
            // An empty first sheet ends the command before any lock or transaction is taken.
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
                // Returning here without Commit aborts the transaction, which discards the built
                // table along with anything created while building it.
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
            if (p1.Status != PromptStatus.OK)
            {
                return result;
            }
            PromptPointResult p2 = ed.GetCorner(new PromptCornerOptions("\n指定对角点：", p1.Value));
            if (p2.Status != PromptStatus.OK)
            {
                return result;
            }
            // The picked points are in UCS and are transformed to world coordinates so they
            // compare directly with entity geometry.
            Point3d a = p1.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            Point3d b = p2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // The window is normalised to min and max corners and widened by _tolerance, so lines
            // lying exactly on the picked border still count; Inside ignores Z.
            var window = new Extents3d(
                new Point3d(Math.Min(a.X, b.X) - _tolerance, Math.Min(a.Y, b.Y) - _tolerance, 0),
                new Point3d(Math.Max(a.X, b.X) + _tolerance, Math.Max(a.Y, b.Y) + _tolerance, 0));

            var hs = new List<GridLine>();
            var vs = new List<GridLine>();
            var texts = new List<PlacedText>();
            ReadEntities(doc.Database, window, hs, vs, texts);

            // Vertical lines give column edges and horizontal lines give row edges; with tolerance
            // 0.5, line x values 0, 0.3, 10 and 20.2 become edges 0.15, 10 and 20.2.
            List<double> xs = ExcelTableExporter.GroupPositions(vs.Select(v => v.At), _tolerance);
            List<double> ys = ExcelTableExporter.GroupPositions(hs.Select(h => h.At), _tolerance);
            // ys becomes descending, so row 0 is the top row, matching the order
            // ExcelTableExporter uses.
            ys.Reverse();
            int cols = xs.Count - 1;
            int rows = ys.Count - 1;
            // Fewer than two distinct positions on either axis means no closed cell exists, so the
            // result stays empty.
            if (cols < 1 || rows < 1)
            {
                return result;
            }
            List<(int r1, int c1, int r2, int c2)> groups = MergeCells(xs, ys, hs, vs, out int[,] owner);

            // 文字归入其中心所在的单元格，不在任何单元格内的忽略
            var cellTexts = groups.Select(_ => new List<PlacedText>()).ToList();
            foreach (PlacedText piece in texts)
            {
                // FindIndex finds the first edge at or beyond the centre, and subtracting one
                // gives the column to its left: with xs 0, 10, 20, a centre at 12 falls in column
                // 1. A centre past the last edge gives -2 and one at or before the first edge
                // gives -1, and both are dropped.
                int c = xs.FindIndex(x => x >= piece.Center.X) - 1;
                // Rows work the same way against the descending ys: with ys 30, 20, 10, a centre Y
                // of 25 gives index 1, so row 0.
                int r = ys.FindIndex(y => y <= piece.Center.Y) - 1;
                if (c >= 0 && c < cols && r >= 0 && r < rows)
                {
                    // owner maps the grid cell to its group, so text anywhere inside a merged
                    // region ends up in that region's list.
                    cellTexts[owner[r, c]].Add(piece);
                }
            }
            for (int g = 0; g < groups.Count; g++)
            {
                var (r1, c1, r2, c2) = groups[g];
                // The edges come from the group's bounding box: from the left edge of c1 to the
                // right edge of c2, and from the top of r1 to the bottom of r2.
                result.Add(new TableCellContent { Left = xs[c1], Right = xs[c2 + 1], Top = ys[r1], Bottom = ys[r2 + 1], Text = JoinTexts(cellTexts[g]) });
            }
            return result;
        }

        // 水平线 (At = y, From..To = x1..x2)、竖线 (At = x, From..To = y1..y2)
        private struct GridLine
        {
            public double At, From, To;
        }

        // 文字 (中心, 内容)
        private struct PlacedText
        {
            public Point3d Center;
            public string Text;
        }

        private static bool Inside(Extents3d window, Point3d p)
        {
            return p.X >= window.MinPoint.X && p.X <= window.MaxPoint.X && p.Y >= window.MinPoint.Y && p.Y <= window.MaxPoint.Y;
        }

        // 收集当前空间中 window 内的水平线、竖线（直线与多段线的直线段）和文字
        private void ReadEntities(Database db, Extents3d window, List<GridLine> hs, List<GridLine> vs, List<PlacedText> texts)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Only entities directly in the current space are examined; the contents of block
                // references are not.
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    switch (tr.GetObject(id, OpenMode.ForRead))
                    {
                        case Line line:
                            AddSegment(line.StartPoint, line.EndPoint, window, hs, vs);
                            break;
                        case Polyline pl:
                            int n = pl.NumberOfVertices;
                            // A closed polyline has one extra segment from the last vertex back to
                            // the first, which the modulo in (i + 1) % n provides.
                            int segs = pl.Closed ? n : n - 1;
                            for (int i = 0; i < segs; i++)
                            {
                                // Only straight segments with zero bulge can be grid lines; arc
                                // segments are skipped.
                                if (pl.GetBulgeAt(i) == 0)
                                {
                                    AddSegment(pl.GetPoint3dAt(i), pl.GetPoint3dAt((i + 1) % n), window, hs, vs);
                                }
                            }
                            break;
                        case DBText t:
                            // Position for DBText and Location for MText serve as the centre when
                            // bounds are unavailable; MText.Text supplies the text without
                            // formatting codes.
                            AddText(t, t.Position, t.TextString, window, texts);
                            break;
                        case MText m:
                            AddText(m, m.Location, m.Text, window, texts);
                            break;
                    }
                }
                tr.Commit();
            }
        }

        private void AddSegment(Point3d s, Point3d e, Extents3d window, List<GridLine> hs, List<GridLine> vs)
        {
            // A segment must lie wholly inside the widened window; one crossing the border is
            // ignored completely.
            if (!Inside(window, s) || !Inside(window, e))
            {
                return;
            }
            // A segment is horizontal when its end Ys differ by at most _tolerance and its X
            // extent exceeds _tolerance; diagonal and very short segments go into neither list. At
            // is the mean of the two ends.
            if (Math.Abs(s.Y - e.Y) <= _tolerance && Math.Abs(s.X - e.X) > _tolerance)
            {
                hs.Add(new GridLine { At = (s.Y + e.Y) / 2, From = Math.Min(s.X, e.X), To = Math.Max(s.X, e.X) });
            }
            else if (Math.Abs(s.X - e.X) <= _tolerance && Math.Abs(s.Y - e.Y) > _tolerance)
            {
                vs.Add(new GridLine { At = (s.X + e.X) / 2, From = Math.Min(s.Y, e.Y), To = Math.Max(s.Y, e.Y) });
            }
        }

        private static void AddText(Entity e, Point3d fallback, string text, Extents3d window, List<PlacedText> texts)
        {
            // Bounds may be null, in which case the insertion point given by the caller is used as
            // the centre.
            Extents3d? ext = e.Bounds;
            Point3d center = fallback;
            if (ext.HasValue)
            {
                center = new Point3d((ext.Value.MinPoint.X + ext.Value.MaxPoint.X) / 2, (ext.Value.MinPoint.Y + ext.Value.MaxPoint.Y) / 2, 0);
            }
            if (Inside(window, center) && !string.IsNullOrEmpty(text))
            {
                texts.Add(new PlacedText { Center = center, Text = text });
            }
        }

        // 两格之间缺少网格线（线段不经过边的中点）则并为一格；owner 记下每格所属的组
        private List<(int r1, int c1, int r2, int c2)> MergeCells(List<double> xs, List<double> ys, List<GridLine> hs, List<GridLine> vs, out int[,] owner)
        {
            int cols = xs.Count - 1;
            int rows = ys.Count - 1;
            // Every cell starts at -1 so the scan can tell which cells have not yet been visited.
            owner = new int[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    owner[r, c] = -1;
                }
            }
            var groups = new List<(int r1, int c1, int r2, int c2)>();
            // The scan runs row by row, and each unvisited cell starts a new group, so group
            // indices follow top-left scan order.
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (owner[r, c] >= 0)
                    {
                        continue;
                    }
                    int g = groups.Count;
                    int r1 = r, c1 = c, r2 = r, c2 = c;
                    // This is a depth-first flood fill over open neighbours; a cell is marked when
                    // pushed, so it is never pushed twice.
                    var stack = new Stack<(int Row, int Col)>();
                    stack.Push((r, c));
                    owner[r, c] = g;
                    while (stack.Count > 0)
                    {
                        (int cr, int cc) = stack.Pop();
                        // The group's extent grows to the bounding rectangle of every cell
                        // reached.
                        r1 = Math.Min(r1, cr);
                        r2 = Math.Max(r2, cr);
                        c1 = Math.Min(c1, cc);
                        c2 = Math.Max(c2, cc);
                        foreach ((int nr, int nc) in OpenNeighbours(cr, cc, xs, ys, hs, vs))
                        {
                            if (owner[nr, nc] < 0)
                            {
                                owner[nr, nc] = g;
                                stack.Push((nr, nc));
                            }
                        }
                    }
                    groups.Add((r1, c1, r2, c2));
                }
            }
            return groups;
        }

        // 与 (row, col) 之间没有网格线的相邻格：右、左、下、上
        private List<(int Row, int Col)> OpenNeighbours(int row, int col, List<double> xs, List<double> ys, List<GridLine> hs, List<GridLine> vs)
        {
            // The midpoints of the cell's sides are the test points: a line counts as separating
            // only if it covers the midpoint of the shared edge.
            double xm = (xs[col] + xs[col + 1]) / 2;
            double ym = (ys[row] + ys[row + 1]) / 2;
            var next = new List<(int Row, int Col)>();
            // The bounds checks keep neighbours within the cols by rows grid: col + 1 must stay
            // below xs.Count - 1, and likewise for rows.
            if (col + 1 < xs.Count - 1 && !HasLine(vs, xs[col + 1], ym))
            {
                next.Add((row, col + 1));
            }
            if (col > 0 && !HasLine(vs, xs[col], ym))
            {
                next.Add((row, col - 1));
            }
            if (row + 1 < ys.Count - 1 && !HasLine(hs, ys[row + 1], xm))
            {
                next.Add((row + 1, col));
            }
            if (row > 0 && !HasLine(hs, ys[row], xm))
            {
                next.Add((row - 1, col));
            }
            return next;
        }

        // lines 中有位于 at 处、且经过 mid 的线段
        private bool HasLine(List<GridLine> lines, double at, double mid)
        {
            // Both position and span allow _tolerance: with tolerance 0.5, a vertical line at x
            // 9.6 spanning y 0 to 4.7 still separates cells at edge 10 whose shared-edge midpoint
            // is y 5.
            return lines.Any(l => Math.Abs(l.At - at) <= _tolerance && l.From - _tolerance <= mid && mid <= l.To + _tolerance);
        }

        // 同一格内按行从上到下、行内从左到右；同一行以空格相连，换行处以 \n 相连
        private string JoinTexts(List<PlacedText> texts)
        {
            string text = "";
            double? lastY = null;
            // Sorting by descending Y, then X, puts the top line first; each piece is compared
            // with the previous piece's Y, so with tolerance 0.5, pieces "a" and "b" at Y 10 and
            // "c" at Y 7 join as "a b\nc".
            foreach (PlacedText piece in texts.OrderByDescending(t => t.Center.Y).ThenBy(t => t.Center.X))
            {
                if (lastY != null)
                {
                    text += Math.Abs(lastY.Value - piece.Center.Y) <= _tolerance ? " " : "\n";
                }
                text += piece.Text;
                lastY = piece.Center.Y;
            }
            return text;
        }
    }
}
