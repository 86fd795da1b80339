/*
 * Writes plot progress into the progress dialog's sheet caption as the current task number over
 * the total.
 */
using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;

namespace Plotting;

/// <summary>
/// 更新绘制进度 更新策略
/// </summary>
public class PlotProgressUpdater : IUpdatePlotProgressStrategy
{
    public void UpdatePlotProgress(object plotDlg, int count, int currentProgress)
    {
        var progressDialog = (PlotProgressDialog)plotDlg;
        if (progressDialog != null)
        {
            // currentProgress is zero-based, so index 2 of 5 shows 3/5.
            progressDialog.set_PlotMsgString(PlotMessageIndex.SheetProgressCaption, "任务进度:" + (currentProgress + 1) + "/" + count);
        }
    }
}
