/*
 * Turns cell rectangles from a drawn table into a CoreTableModel and saves it through
 * CoreServiceLocator.ExcelTableWriter. GroupPositions merges cell edges within the tolerance into
 * column and row boundaries, and Nearest snaps each cell to those boundaries. Cells spanning more
 * than one grid step become merge regions, anchored at their top-left cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EplotPlugin_Cad_Core.Common.CadToExcel
{
    /// <summary>
    /// 图形表格单元格导出为 xlsx
    /// </summary>
    public static class ExcelTableExporter
    {
        public static void Export(List<TableCellContent> data, string filePath, double emptyAbsTolInch = 1e-4, bool useMoveImport = true, double? tableStartX = null, double? tableStartY = null)
        {
            // 相距小于 emptyAbsTolInch（英寸，换算为图形单位）的网格边合为一条
            double tol = Math.Max(0, emptyAbsTolInch) * ExcelTableWriter.CadUnitsPerInch;
            // A null list or null items are dropped instead of causing a failure.
            List<TableCellContent> cells = (data ?? new List<TableCellContent>()).Where(d => d != null).ToList();
            List<double> xs = GroupPositions(cells.SelectMany(d => new[] { d.Left, d.Right }), tol);
            List<double> ys = GroupPositions(cells.SelectMany(d => new[] { d.Top, d.Bottom }), tol);
            ys.Reverse();
            var model = new CoreTableModel();
            // With fewer than two edges on either axis, an empty model is saved, so a file is
            // still written.
            if (xs.Count < 2 || ys.Count < 2)
            {
                CoreServiceLocator.ExcelTableWriter.SaveModelToPath(model, filePath);
                return;
            }

            // 表格左上角为 A1
            var widths = new List<double>();
            var heights = new List<double>();
            for (int i = 1; i < xs.Count; i++) widths.Add(xs[i] - xs[i - 1]);
            for (int i = 1; i < ys.Count; i++) heights.Add(ys[i - 1] - ys[i]);
            model.Cols = widths.Count;
            model.Rows = heights.Count;
            model.ColWidthsCad = widths.ToArray();
            model.RowHeightsCad = heights.ToArray();

            var seen = new HashSet<(int, int)>();
            foreach (TableCellContent d in cells)
            {
                // Edges snap to the nearest boundary, and the end index is that boundary minus
                // one: with xs 0, 10, 20, a cell from 0 to 20 gives c1 0 and c2 1, a two-column
                // merge.
                int c1 = Nearest(xs, Math.Min(d.Left, d.Right)), c2 = Nearest(xs, Math.Max(d.Left, d.Right)) - 1;
                // Rows take the higher Y as the top, because ys is descending.
                int r1 = Nearest(ys, Math.Max(d.Top, d.Bottom)), r2 = Nearest(ys, Math.Min(d.Top, d.Bottom)) - 1;
                // 收缩为零宽/零高的单元格不导出
                if (c2 < c1 || r2 < r1 || !seen.Add((r1, c1))) continue;
                // Cells whose top-left slot was already taken were skipped just above, so each
                // slot is written once.
                model.CellsTopLeft.Add(new CoreCell { Row = r1, Col = c1, Text = d.Text ?? string.Empty });
                if (r2 > r1 || c2 > c1)
                {
                    model.Merges.Add(new CoreMergeRegion { R1 = r1, C1 = c1, R2 = r2, C2 = c2 });
                }
            }
            CoreServiceLocator.ExcelTableWriter.SaveModelToPath(model, filePath);
        }

        /// <summary>升序排列，相距不超过 tol 的位置合为一个（取平均）</summary>
        public static List<double> GroupPositions(IEnumerable<double> values, double tol)
        {
            List<double> sorted = values.OrderBy(v => v).ToList();
            var result = new List<double>();
            // Each run is measured from its first value, not the previous one: with tol 0.5, the
            // values 0, 0.4 and 0.8 give the groups 0.2 and 0.8.
            for (int i = 0; i < sorted.Count;)
            {
                int j = i;
                while (j + 1 < sorted.Count && sorted[j + 1] - sorted[i] <= tol) j++;
                result.Add(sorted.Skip(i).Take(j - i + 1).Average());
                i = j + 1;
            }
            return result;
        }

        private static int Nearest(List<double> edges, double v)
        {
            // On a tie the lower index is kept, since only a strictly closer edge replaces best.
            int best = 0;
            for (int i = 1; i < edges.Count; i++)
                if (Math.Abs(edges[i] - v) < Math.Abs(edges[best] - v)) best = i;
            return best;
        }
    }
}
