using EplotPlugin_Cad_Core.Common.CadToExcel;

namespace EplotPlugin_Cad_Core.AbstractClass
{
    /// <summary>
    /// CAD 表格与 CoreTableModel 互转；CAD 对象以 object 传递
    /// </summary>
    public abstract class AbstractCadTableBuilder
    {
        public abstract object BuildFromCoreModel(CoreTableModel model);

        public abstract object MapCoreAlign(CoreHAlign h, CoreVAlign v);

        public abstract CoreTableModel ToCoreModel(object tableObject);

        /// <summary>用户选取一个表格，取消时为 null</summary>
        public abstract CoreTableModel SelectCadTableToModel();
    }
}
