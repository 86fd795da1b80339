/*
 * Enumerations used by settings and plotting. Config saves them with Json.NET, which writes enums
 * as numbers by default, so changing the explicit values changes the meaning of saved files.
 */
namespace EplotPlugin_Cad_Core.Enum
{
    /// <summary>出图设备类型</summary>
    public enum Enum_Type_PlotterType
    {
        /// <summary>
        /// Maps to the PlotterType default in Config.
        /// </summary>
        SystemPrinter = 0,
        PlotterJPG = 1,
        PlotterDWF = 2,
    }

    /// <summary>着色打印方式，none 表示不设置</summary>
    public enum Enum_Type_ShadePlotType
    {
        /// <summary>
        /// Value 0, which means shade plot is left unchanged.
        /// </summary>
        none = 0,
        AsDisplayed = 1,
        Wireframe = 2,
        Hide = 3,
        Rendered = 4,
        Custom = 5,
    }

    /// <summary>图框打印旋转</summary>
    public enum Enum_Type_Rotation
    {
        Angle0 = 0,
        /// <summary>
        /// Only 0 and 90 degrees are defined.
        /// </summary>
        Angle90 = 1,
    }

    /// <summary>上报使用的功能模块</summary>
    public enum Enum_Type_ModuleName
    {
        ExcelToCad,
        ExcelToTable,
        CadToExcel,
    }

    /// <summary>出图入口</summary>
    public enum PrintEntrySource
    {
        /// <summary>
        /// The only entry source defined so far.
        /// </summary>
        Normal,
    }
}
