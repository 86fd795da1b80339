using System.Collections.Generic;
using EplotPlugin_Cad_Core.Common.CadToExcel;

namespace EplotPlugin_Cad_Core.AbstractClass
{
    /// <summary>
    /// 图形表格与 Excel 之间的导入导出
    /// </summary>
    public abstract class AbstractCadTableToXlsxDetector
    {
        /// <summary>把 Excel 第一张表导入为 CAD 表格，由用户放置；放置取消时返回 false</summary>
        public abstract bool LoadXlsxFileToCad(string excelPath);

        /// <summary>用户框选区域内由直线与文字组成的表格，每个单元格一项</summary>
        public abstract List<TableCellContent> CadEntitiesToTableCellContents();
    }
}
