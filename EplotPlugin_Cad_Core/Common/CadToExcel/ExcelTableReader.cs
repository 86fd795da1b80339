/*
 * Reads the first worksheet of an Excel workbook into a CoreTableModel. The grid is sized from the
 * last row that has cells and from any merged regions, and column widths and row heights are
 * converted to drawing units through ExcelTableWriter's helpers. Merges are recorded, and each
 * grid position not hidden inside a merge becomes one CoreCell with its displayed text and mapped
 * alignment. The stream and workbook are closed before the model is returned.
 */
using System;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace EplotPlugin_Cad_Core.Common.CadToExcel
{
    /// <summary>
    /// 读取 .xlsx / .xls 的第一张表为 CoreTableModel（宽高换算见 ExcelTableWriter）
    /// </summary>
    public static class ExcelTableReader
    {
        public static CoreTableModel ReadFirstSheet(string path)
        {
            // FileShare.ReadWrite lets the file be read while another program still has it open
            // for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IWorkbook wb = WorkbookFactory.Create(fs))
            {
                var model = new CoreTableModel();
                // A workbook without sheets yields an empty model with zero rows and columns.
                if (wb.NumberOfSheets == 0) return model;
                ISheet sheet = wb.GetSheetAt(0);
                int rows = 0, cols = 0;
                // rows ends one past the last row that has cells, so empty rows count only when a
                // later row has cells. LastCellNum is one past the last cell index and is already
                // a column count: cells in A to C give 3.
                for (int r = 0; r <= sheet.LastRowNum; r++)
                {
                    IRow row = sheet.GetRow(r);
                    if (row == null || row.LastCellNum <= 0) continue;
                    rows = r + 1;
                    cols = Math.Max(cols, row.LastCellNum);
                }
                // Merged regions can reach past the last written cell, so they widen the grid too.
                // For example, a merge over rows 0 to 4 makes rows at least 5.
                foreach (CellRangeAddress a in sheet.MergedRegions)
                {
                    rows = Math.Max(rows, a.LastRow + 1);
                    cols = Math.Max(cols, a.LastColumn + 1);
                }
                model.Rows = rows;
                model.Cols = cols;
                model.ColWidthsCad = new double[cols];
                model.RowHeightsCad = new double[rows];
                for (int c = 0; c < cols; c++) model.ColWidthsCad[c] = ExcelTableWriter.ColumnWidthToCad(sheet.GetColumnWidth(c));
                for (int r = 0; r < rows; r++)
                {
                    IRow row = sheet.GetRow(r);
                    // Rows that were never created take the sheet's default height.
                    model.RowHeightsCad[r] = ExcelTableWriter.RowHeightToCad(row != null ? row.HeightInPoints : sheet.DefaultRowHeightInPoints);
                }

                // 合并区域内只保留左上格
                var covered = new bool[rows, cols];
                foreach (CellRangeAddress a in sheet.MergedRegions)
                {
                    // Single-cell regions are not recorded as merges.
                    if (a.NumberOfCells < 2) continue;
                    model.Merges.Add(new CoreMergeRegion { R1 = a.FirstRow, C1 = a.FirstColumn, R2 = a.LastRow, C2 = a.LastColumn });
                    for (int r = a.FirstRow; r <= a.LastRow; r++)
                        for (int c = a.FirstColumn; c <= a.LastColumn; c++)
                            covered[r, c] |= r != a.FirstRow || c != a.FirstColumn;
                }

                var formatter = new DataFormatter();
                // The evaluator lets formula cells show their computed value instead of the
                // formula text.
                IFormulaEvaluator evaluator = wb.GetCreationHelper().CreateFormulaEvaluator();
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        // Covered cells get no CoreCell, so CellsTopLeft holds only free cells and
                        // merge anchors, in row-major order.
                        if (covered[r, c]) continue;
                        ICell cell = sheet.GetRow(r)?.GetCell(c);
                        // Absent cells still get an entry, with empty text and default alignment,
                        // so every uncovered grid position is present.
                        var cc = new CoreCell { Row = r, Col = c, Text = string.Empty };
                        if (cell != null)
                        {
                            cc.Text = Format(formatter, evaluator, cell);
                            cc.HAlign = MapH(cell.CellStyle.Alignment);
                            cc.VAlign = MapV(cell.CellStyle.VerticalAlignment);
                        }
                        model.CellsTopLeft.Add(cc);
                    }
                return model;
            }
        }

        private static string Format(DataFormatter formatter, IFormulaEvaluator evaluator, ICell cell)
        {
            // If formatting throws, for example on a formula the evaluator cannot compute, the
            // cell's ToString is used instead.
            try { return formatter.FormatCellValue(cell, evaluator) ?? string.Empty; }
            catch { return cell.ToString() ?? string.Empty; }
        }

        /// <summary>
        /// Right maps to Right. Center, CenterSelection and Distributed map to Center. Everything
        /// else, including General and Justify, falls to Left.
        /// </summary>
        private static CoreHAlign MapH(HorizontalAlignment a) =>
            a == HorizontalAlignment.Right ? CoreHAlign.Right
            : a == HorizontalAlignment.Center || a == HorizontalAlignment.CenterSelection || a == HorizontalAlignment.Distributed ? CoreHAlign.Center
            : CoreHAlign.Left;

        // Excel 默认垂直对齐为底端
        private static CoreVAlign MapV(VerticalAlignment a) =>
            a == VerticalAlignment.Top ? CoreVAlign.Top
            : a == VerticalAlignment.Center || a == VerticalAlignment.Justify || a == VerticalAlignment.Distributed ? CoreVAlign.Middle
            : CoreVAlign.Bottom;
    }
}
