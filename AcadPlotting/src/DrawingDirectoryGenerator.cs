/*
 * Draws a drawing-index table into the current space from a TemplateDefinition and a list of row
 * dictionaries. Generate lets the user position the table through TableGridJig, then splits the
 * rows into pages of template.RowCount rows laid side by side to the right. WritePage builds each
 * page's grid of Lines, plus header and data DBText for every cell. AddText turns a cell's
 * alignment string into an AttachmentPoint and two points so the text lands where the preview
 * showed it. All entities are added in one transaction under a document lock.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Interface;
using Plotting;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadPlotting
{
    /// <summary>
    /// 图纸目录生成：TableGridJig 预览放置，再按预览的网格与文字写入直线和单行文字
    /// </summary>
    public class DrawingDirectoryGenerator : IDrawingDirectoryGenerator
    {
        // 多页时后续页放在第一页右侧，页与页之间留 20 个图形单位
        private const double PageGap = 20.0;

        public bool Generate(TemplateDefinition template, List<Dictionary<string, string>> rows)
        {
            Document doc = CoreApp.DocumentManager.MdiActiveDocument;
            // With no columns, or fewer than one row per page, there is no grid to draw; a null
            // row list is allowed and produces one empty page.
            if (doc == null || template?.Columns == null || template.Columns.Count == 0 || template.RowCount < 1)
            {
                return false;
            }
            rows = rows ?? new List<Dictionary<string, string>>();
            // LASTPOINT seeds the jig's start position when it holds a Point3d; otherwise the
            // preview starts at the world origin.
            Point3d start = CoreApp.GetSystemVariable("LASTPOINT") is Point3d last ? last : Point3d.Origin;
            TableGridJig jig = new TableGridJig(template, rows, start);
            if (doc.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                return false;
            }
            // After an accepted drag, the jig's current point becomes the lower-left corner of the
            // first page, since WritePage builds upward and rightward from it.
            Point3d origin = jig.GetCurrentPoint();
            double width = 0;
            template.Columns.ForEach(c => width += c.Width);
            // Ceiling division: with RowCount 10, 25 rows give (25 + 9) / 10 = 3 pages, and zero
            // rows still give one page with the grid and header only.
            int pages = Math.Max(1, (rows.Count + template.RowCount - 1) / template.RowCount);

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                Action<Entity> add = e => { space.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); };
                for (int p = 0; p < pages; p++)
                {
                    // Each page shifts right by the full table width plus PageGap; with columns
                    // totalling 100, page index 1 starts at origin.X + 120.
                    Point3d o = origin + new Vector3d(p * (width + PageGap), 0, 0);
                    // The last page takes only the remaining rows: 25 rows at 10 per page give
                    // ranges of 10, 10 and 5, and zero rows give an empty range.
                    WritePage(template, rows.GetRange(p * template.RowCount, Math.Min(template.RowCount, rows.Count - p * template.RowCount)), o, add);
                }
                tr.Commit();
            }
            return true;
        }

        // 与 TableGridJig.WorldDraw 相同的网格：自下而上 RowCount 行数据 + 表头，第一行数据紧贴表头
        private static void WritePage(TemplateDefinition t, List<Dictionary<string, string>> rows, Point3d o, Action<Entity> add)
        {
            // xs collects Columns.Count + 1 vertical line positions by adding up the column widths
            // from the page origin.
            List<double> xs = new List<double> { o.X };
            t.Columns.ForEach(c => xs.Add(xs[xs.Count - 1] + c.Width));
            // ys runs bottom-up: boundaries for RowCount data rows from o.Y, then one header
            // boundary on top, so ys[RowCount] is the header's bottom edge and the last entry is
            // the top.
            List<double> ys = new List<double> { o.Y };
            for (int r = 0; r < t.RowCount; r++)
            {
                ys.Add(ys[r] + t.CellHeight);
            }
            ys.Add(ys[t.RowCount] + t.HeaderHeight);
            double top = ys[ys.Count - 1];
            // Every x gets a full-height line and every y a full-width line, so unused rows on a
            // short page still show their grid.
            xs.ForEach(x => add(new Line(new Point3d(x, o.Y, o.Z), new Point3d(x, top, o.Z))));
            ys.ForEach(y => add(new Line(new Point3d(xs[0], y, o.Z), new Point3d(xs[xs.Count - 1], y, o.Z))));

            for (int c = 0; c < t.Columns.Count; c++)
            {
                ColumnTemplate col = t.Columns[c];
                // Text heights are raised to at least 0.1 so that a zero or negative template
                // height still yields valid text.
                AddText(add, new CellText
                {
                    Text = col.ColumnText, Align = col.HeaderAlign, Height = Math.Max(0.1, col.HeaderTextHeight), Ratio = col.HeaderWidthRatio,
                    Left = xs[c], Right = xs[c + 1], Bottom = ys[t.RowCount], Top = top, Z = o.Z
                });
                for (int r = 0; r < rows.Count; r++)
                {
                    // A cell's text is looked up with the column header text as the dictionary
                    // key; a null header, null row or missing key leaves the cell empty.
                    string text = col.ColumnText != null && rows[r] != null && rows[r].TryGetValue(col.ColumnText, out string v) ? v : null;
                    // Data row r occupies ys[RowCount-1-r] to ys[RowCount-r], so row 0 sits
                    // directly under the header and later rows go downward.
                    AddText(add, new CellText
                    {
                        Text = text, Align = col.CellAlign, Height = Math.Max(0.1, col.CellTextHeight), Ratio = col.CellWidthRatio,
                        Left = xs[c], Right = xs[c + 1], Bottom = ys[t.RowCount - 1 - r], Top = ys[t.RowCount - r], Z = o.Z
                    });
                }
            }
        }

        // 一格要写入的文字：格子四边 Left/Right/Bottom/Top、标高 Z，字高 Height、宽度因子 Ratio
        private class CellText
        {
            public string Text, Align;
            public double Left, Right, Bottom, Top, Z, Height, Ratio;
        }

        // 对齐解析同 TableGridJig.ResolveAlignment（边距 1.0）；Position 取预览文字的插入点（含预览的偏移，右对齐时按字宽左移），
        // AlignmentPoint 为对齐点。空文字不写。
        private static void AddText(Action<Entity> add, CellText cell)
        {
            if (string.IsNullOrEmpty(cell.Text))
            {
                return;
            }
            // Matching ignores case, and the Chinese direction characters become English words, so
            // "右下" becomes "rightbottom"; a null Align means centred.
            string n = (cell.Align == null ? "Center" : cell.Align.Trim().ToLower())
                .Replace("左", "left").Replace("中", "middle").Replace("右", "right").Replace("上", "top").Replace("下", "bottom");
            string h = "Center";
            // Horizontally, "center" wins first, then right before left; "中" maps to "middle", not
            // "center", so it is centred only through the default.
            if (!n.Contains("center"))
            {
                if (n.Contains("right"))
                {
                    h = "Right";
                }
                else if (n.Contains("left"))
                {
                    h = "Left";
                }
            }
            string v = "Middle";
            // Vertically, bottom is tested before top, and the default is Middle; "左中" therefore
            // gives Left and Middle.
            if (n.Contains("bottom"))
            {
                v = "Bottom";
            }
            else if (n.Contains("top"))
            {
                v = "Top";
            }
            // Worked example: a centred cell from x 0 to 30 gives an alignment x of 15 and an
            // insertion x of 10.5.
            double x = (cell.Left + cell.Right) * 0.5;
            double px = x - 4.5;
            if (h == "Left")
            {
                x = cell.Left + 1.0;
                px = x + 1.0;
            }
            else if (h == "Right")
            {
                x = cell.Right - 1.0;
                // The right-aligned insertion point subtracts an estimated text width of length ×
                // height × width factor: 4 characters at height 2.5 and ratio 0.8 give 8, so with
                // Right 50, x is 49 and px is 40.
                px = x - 1.0 - cell.Text.Length * cell.Height * (cell.Ratio > 0.0 ? cell.Ratio : 1.0);
            }
            double y = (cell.Bottom + cell.Top) * 0.5;
            // For a band from 10 to 18: Middle gives y 14 and py 13, Top gives y 17 and py 16, and
            // Bottom gives y 11 and py 12.
            double py = y - 1.0;
            if (v == "Top")
            {
                y = cell.Top - 1.0;
                py = y - 1.0;
            }
            else if (v == "Bottom")
            {
                y = cell.Bottom + 1.0;
                py = y + 1.0;
            }
            // Justify is parsed from the vertical name followed by the horizontal one, for example
            // "Bottom" + "Left" gives BottomLeft; each of the nine pairs names an AttachmentPoint
            // member.
            add(new DBText
            {
                TextString = cell.Text,
                Height = cell.Height,
                WidthFactor = cell.Ratio > 0.0 ? cell.Ratio : 1.0,
                Position = new Point3d(px, py, cell.Z),
                Justify = (AttachmentPoint)Enum.Parse(typeof(AttachmentPoint), v + h),
                AlignmentPoint = new Point3d(x, y, cell.Z)
            });
        }
    }
}
