/*
 * Each step of plotting is a separate interface that passes CAD objects as object, so core code
 * needs no CAD API types and each implementation casts to its own. The parameters show the data
 * flow: a layout from an open transaction, plot info and settings from that layout, validators
 * built from them, then a progress dialog, file generation through the plot engine, and end plot.
 */
using EplotPlugin_Cad_Core.DataClass;

namespace EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy
{
    /// <summary>进度对话框</summary>
    public interface IGetPlotProgressDialogStrategy
    {
        /// <summary>
        /// sheetNum is the number of sheets the dialog tracks.
        /// </summary>
        object GetPlotProgressDialog(string progressMessage, int sheetNum);
    }

    /// <summary>当前布局（参数为打开的事务）</summary>
    public interface IGetLayoutStrategy
    {
        /// <summary>
        /// The argument is the transaction that is already open; the returned object is the layout
        /// read through it.
        /// </summary>
        object GetLayout(object transactionObj);
    }

    public interface IGetPlotInfoStragtegy
    {
        object GetPlotInfo(object layoutObj);
    }

    public interface IGetPlotSettingStragtegy
    {
        object GetPlotSetting(object layoutObj);
    }

    public interface IGetPlotSettingValidatorStragtegy
    {
        /// <summary>
        /// Combines the plot settings, the extents and one frame's PlotFrameInfo, which supplies
        /// paper, style, rotation, centring, offset and scale.
        /// </summary>
        object GetPlotSettingValidator(object plotSettingsObj, object extentsObj, PlotFrameInfo plotFrameInfo);
    }

    public interface IGetPlotInfoValidatorStragtgy
    {
        object GetPlotInfoValidator(object plotInfo);
    }

    public interface IUpdatePlotProgressStrategy
    {
        /// <summary>
        /// count and currentProgress give the total and the position.
        /// </summary>
        void UpdatePlotProgress(object plotDlg, int count, int currentProgress);
    }

    public interface IFileGenerationStrategy
    {
        /// <summary>
        /// documentName and fileName are passed separately from the plot objects.
        /// </summary>
        void FileGeneration(object plotEngine, object plotInfo, object pageInfo, string documentName, string fileName);
    }

    public interface IEndPlotStrategy
    {
        /// <summary>
        /// progressPos is the final progress position.
        /// </summary>
        void EndPlot(object plotProgressDialog, object plotEngine, int progressPos);
    }
}
