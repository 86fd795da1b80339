/*
 * Creates and shows a progress dialog for a single sheet with the given title and cancel messages.
 * It starts both the plot and the sheet, and returns the dialog for PlotEndStrategy to close.
 */
using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;


namespace Plotting
{
    public class PlotProgressDialogStrategy : IGetPlotProgressDialogStrategy
    {
        public object GetPlotProgressDialog(string progressMessage, int sheetNum)
        {
            // The arguments mean not a preview, one sheet, and the cancel-sheet button shown.
            PlotProgressDialog plotProgressDialog = new PlotProgressDialog(false, 1, true);
            plotProgressDialog.set_PlotMsgString(PlotMessageIndex.MessageCancelingCurrentSheet, "取消任务");
            plotProgressDialog.set_PlotMsgString(PlotMessageIndex.MessageCanceling, "取消任务");
            plotProgressDialog.set_PlotMsgString(PlotMessageIndex.DialogTitle, progressMessage);
            plotProgressDialog.LowerPlotProgressRange = 0;
            plotProgressDialog.UpperPlotProgressRange = 100;
            // The plot begins before the dialog is shown and the sheet begins; both progress
            // ranges run from 0 to 100.
            plotProgressDialog.OnBeginPlot();
            plotProgressDialog.IsVisible = true;
            plotProgressDialog.OnBeginSheet();
            plotProgressDialog.LowerSheetProgressRange = 0;
            plotProgressDialog.UpperSheetProgressRange = 100;
            plotProgressDialog.SheetProgressPos = 0;
            return plotProgressDialog;
        }
    }
}
