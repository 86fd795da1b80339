/*
 * Neutral table data passed between CAD and Excel code. Rows and Cols give the grid size, and the
 * size arrays hold one entry per column or per row. Cells and merges use zero-based indices
 * counted from the top-left, as ExcelTableExporter produces them.
 */
using System.Collections.Generic;

namespace EplotPlugin_Cad_Core.Common.CadToExcel
{
    public enum CoreHAlign
    {
        Left,
        Center,
        Right,
    }

    public enum CoreVAlign
    {
        Top,
        Middle,
        Bottom,
    }

    /// <summary>单元格（合并区域只记左上格）</summary>
    public class CoreCell
    {
        public int Row { get; set; }
        public int Col { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Alignment defaults to centred both horizontally and vertically when not set.
        /// </summary>
        public CoreHAlign HAlign { get; set; } = CoreHAlign.Center;
        public CoreVAlign VAlign { get; set; } = CoreVAlign.Middle;
    }

    /// <summary>合并区域，行列均含端点</summary>
    public class CoreMergeRegion
    {
        public int R1 { get; set; }
        public int C1 { get; set; }
        public int R2 { get; set; }
        public int C2 { get; set; }
    }

    /// <summary>
    /// CAD 与 Excel 之间的中性表格模型，宽高为图形单位
    /// </summary>
    public class CoreTableModel
    {
        public int Rows { get; set; }
        public int Cols { get; set; }
        /// <summary>
        /// The arrays and lists start empty, so an unfilled model has no null collections.
        /// </summary>
        public double[] ColWidthsCad { get; set; } = new double[0];
        public double[] RowHeightsCad { get; set; } = new double[0];
        public List<CoreCell> CellsTopLeft { get; set; } = new List<CoreCell>();
        public List<CoreMergeRegion> Merges { get; set; } = new List<CoreMergeRegion>();
    }
}
