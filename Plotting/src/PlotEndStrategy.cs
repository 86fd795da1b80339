/*
 * Closes a plot progress dialog: it ends the sheet, sets the final overall progress, ends the
 * plot, then hides and disposes the dialog.
 */
using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;


namespace Plotting
{
    public class PlotEndStrategy : IEndPlotStrategy
    {

        public void EndPlot(object plotProgressDialog, object plotEngine, int progressPos)
        {
            var progressDialog = (PlotProgressDialog)plotProgressDialog;
            // The sheet ends before the plot, which reverses the begin order used in
            // GetPlotProgressDialog.
            progressDialog.OnEndSheet();
            progressDialog.PlotProgressPos = progressPos;
            progressDialog.OnEndPlot();
            progressDialog.IsVisible = false;
            progressDialog.Dispose();
        }
    }
}
