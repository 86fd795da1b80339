/*
 * Writes a CoreTableModel to a single-sheet xlsx file and holds the two-way conversions between
 * drawing units and Excel column widths and row heights, which ExcelTableReader also uses. Saving
 * first sets column and row sizes, then writes each top-left cell with a style shared by cells of
 * the same alignment pair. Next it applies merges, giving each cell inside a merge the anchor's
 * style. Last, it creates the target folder and writes the workbook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace EplotPlugin_Cad_Core.Common.CadToExcel
{
    /// <summary>
    /// CoreTableModel 写为 xlsx；图形单位与 Excel 列宽/行高的换算只在这里
    /// </summary>
    public class ExcelTableWriter
    {
        // 图形单位按毫米：1 英寸 = 25.4；列宽按 96 dpi、每字符 7 像素（1/256 字符），行高为磅
        public const double CadUnitsPerInch = 25.4;
        private const double Dpi = 96, CharPixels = 7, PointsPerInch = 72;
        /// <summary>
        /// These caps are Excel's limits: 255 characters of column width in 1/256 units, and 409
        /// points of row height.
        /// </summary>
        public const double MaxColumnWidth = 255 * 256, MaxRowHeight = 409;

        /// <summary>
        /// Negative input is clamped to 0 before converting. Example: 25.4 units is 1 inch, which
        /// is 96 pixels, or 96/7 ≈ 13.71 characters, or about 3510.9 width units.
        /// </summary>
        public static double CadToColumnWidth(double cad) => Math.Min(MaxColumnWidth, Math.Max(0, cad) / CadUnitsPerInch * Dpi / CharPixels * 256);
        /// <summary>
        /// This is the inverse of CadToColumnWidth, without clamping. For example, 2048 (8
        /// characters) is 56 pixels, which gives about 14.82 units.
        /// </summary>
        public static double ColumnWidthToCad(double width) => width / 256 * CharPixels / Dpi * CadUnitsPerInch;
        /// <summary>
        /// For example, 10 units is 10/25.4 inch, or about 28.35 points. Results are capped at 409.
        /// </summary>
        public static double CadToRowHeight(double cad) => Math.Min(MaxRowHeight, Math.Max(0, cad) / CadUnitsPerInch * PointsPerInch);
        /// <summary>
        /// This is the unclamped inverse: 72 points gives 25.4 units.
        /// </summary>
        public static double RowHeightToCad(double points) => points / PointsPerInch * CadUnitsPerInch;

        public void SaveModelToPath(CoreTableModel model, string path)
        {
            using (var wb = new XSSFWorkbook())
            {
                ISheet sheet = wb.CreateSheet("Sheet1");
                // The model count and the array length both bound the loop, so a short width array
                // leaves later columns at Excel's default width.
                for (int c = 0; c < model.Cols && c < model.ColWidthsCad.Length; c++)
                {
                    sheet.SetColumnWidth(c, CadToColumnWidth(model.ColWidthsCad[c]));
                }
                // Heights are rounded to twentieths of a point. For example, 28.346 × 20 = 566.9,
                // which rounds to 567, and 567 / 20 = 28.35.
                for (int r = 0; r < model.Rows && r < model.RowHeightsCad.Length; r++)
                {
                    // 行高按 1/20 磅保存，取最近值
                    Row(sheet, r).HeightInPoints = (float)(Math.Round(CadToRowHeight(model.RowHeightsCad[r]) * 20) / 20);
                }

                // One style per (horizontal, vertical) pair keeps the number of created styles
                // tied to alignment combinations instead of to cells.
                var styles = new Dictionary<(CoreHAlign, CoreVAlign), ICellStyle>();
                // Remembers the style written at each position, so a merge can copy its anchor's
                // style to the other cells.
                var written = new Dictionary<(int, int), ICellStyle>();
                foreach (CoreCell cell in model.CellsTopLeft)
                {
                    if (!styles.TryGetValue((cell.HAlign, cell.VAlign), out ICellStyle style))
                    {
                        styles[(cell.HAlign, cell.VAlign)] = style = CreateStyle(wb, cell.HAlign, cell.VAlign);
                    }
                    // Row() reuses a row already created while heights were set.
                    ICell xc = Row(sheet, cell.Row).CreateCell(cell.Col);
                    xc.SetCellValue(cell.Text ?? string.Empty);
                    xc.CellStyle = style;
                    written[(cell.Row, cell.Col)] = style;
                }

                var used = new bool[Math.Max(model.Rows, 1), Math.Max(model.Cols, 1)];
                foreach (CoreMergeRegion m in model.Merges)
                {
                    // Corners are normalised, so a region given as R1=3, R2=1 covers rows 1 to 3.
                    int r1 = Math.Min(m.R1, m.R2), r2 = Math.Max(m.R1, m.R2), c1 = Math.Min(m.C1, m.C2), c2 = Math.Max(m.C1, m.C2);
                    // 超出表格、单格或与已合并区域重叠的区域不写
                    if (r1 < 0 || c1 < 0 || r2 >= model.Rows || c2 >= model.Cols || (r1 == r2 && c1 == c2)) continue;
                    // An overlapping region is dropped whole, so of two overlapping merges, the
                    // one listed first wins.
                    bool overlap = false;
                    for (int r = r1; r <= r2; r++)
                        for (int c = c1; c <= c2; c++)
                            overlap |= used[r, c];
                    if (overlap) continue;
                    // style is null when no CoreCell was written at the anchor. The covered cells
                    // are then still created but keep the default style.
                    written.TryGetValue((r1, c1), out ICellStyle style);
                    for (int r = r1; r <= r2; r++)
                        for (int c = c1; c <= c2; c++)
                        {
                            used[r, c] = true;
                            // 合并区域内其余格补上同样式（边框）
                            IRow row = Row(sheet, r);
                            ICell xc = row.GetCell(c) ?? row.CreateCell(c);
                            if (style != null) xc.CellStyle = style;
                        }
                    sheet.AddMergedRegion(new CellRangeAddress(r1, r2, c1, c2));
                }

                // GetFullPath comes first so that a bare file name resolves to the current folder
                // instead of yielding an empty directory name.
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(dir);
                // FileMode.Create overwrites any existing file at the path.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    wb.Write(fs, false);
                }
            }
        }

        /// <summary>
        /// Returns the existing row or creates it, so a row index is never created twice.
        /// </summary>
        private static IRow Row(ISheet sheet, int r) => sheet.GetRow(r) ?? sheet.CreateRow(r);

        /// <summary>
        /// Every style wraps text and has thin borders on all four sides. Horizontal values other
        /// than Left and Right map to Center, and vertical values other than Top and Bottom map to
        /// Center.
        /// </summary>
        private static ICellStyle CreateStyle(IWorkbook wb, CoreHAlign h, CoreVAlign v)
        {
            ICellStyle s = wb.CreateCellStyle();
            s.Alignment = h == CoreHAlign.Left ? HorizontalAlignment.Left : h == CoreHAlign.Right ? HorizontalAlignment.Right : HorizontalAlignment.Center;
            s.VerticalAlignment = v == CoreVAlign.Top ? VerticalAlignment.Top : v == CoreVAlign.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Center;
            s.WrapText = true;
            s.BorderLeft = s.BorderRight = s.BorderTop = s.BorderBottom = BorderStyle.Thin;
            return s;
        }
    }
}
