/*
 * Describes the drawing directory table: a list of columns, each with its width, header and cell
 * alignment, text height and width ratio, plus the number of rows per page and the row and header
 * heights.
 */
using System.Collections.Generic;

namespace EplotPlugin_Cad_Core.DataClass
{
    /// <summary>
    /// 图纸目录模板
    /// </summary>
    public class TemplateDefinition
    {
        /// <summary>
        /// Starts empty; the table has as many columns as entries in this list.
        /// </summary>
        public List<ColumnTemplate> Columns { get; set; } = new List<ColumnTemplate>();
        /// <summary>每页数据行数</summary>
        public int RowCount { get; set; } = 20;
        public double CellHeight { get; set; } = 8;
        public double HeaderHeight { get; set; } = 10;
    }

    /// <summary>
    /// 目录的一列：表头文字即数据键
    /// </summary>
    public class ColumnTemplate
    {
        public string ColumnText { get; set; }
        public double Width { get; set; } = 40;
        /// <summary>
        /// Alignment is stored as text, for example "MiddleCenter".
        /// </summary>
        public string HeaderAlign { get; set; } = "MiddleCenter";
        public double HeaderTextHeight { get; set; } = 3.5;
        /// <summary>
        /// A ratio of 1.0 keeps the text at its normal width.
        /// </summary>
        public double HeaderWidthRatio { get; set; } = 1.0;
        public string CellAlign { get; set; } = "MiddleCenter";
        public double CellTextHeight { get; set; } = 3.0;
        public double CellWidthRatio { get; set; } = 1.0;
    }
}
