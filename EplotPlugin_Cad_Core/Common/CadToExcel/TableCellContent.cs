/*
 * Carries one cell of a drawn table: its rectangle edges in drawing units and its text. The type
 * only holds data.
 */
namespace EplotPlugin_Cad_Core.Common.CadToExcel
{
    /// <summary>
    /// 图形表格中的一个单元格：矩形（图形单位）与文字
    /// </summary>
    public class TableCellContent
    {
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public string Text { get; set; }
    }
}
