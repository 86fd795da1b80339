/*
 * Builds a new PlotInfo that points at the given Layout's ObjectId, in the form that
 * PlotInfoValidatorStrategy later validates.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;


namespace Plotting
{
    public class PlotInfoStrategy: IGetPlotInfoStragtegy
    {
        public object GetPlotInfo(object layoutObj)
        {
            Layout layout = layoutObj as Layout ;
            PlotInfo plotInfo = new PlotInfo();
            plotInfo.Layout = layout.ObjectId;
            return plotInfo;
        }
    }
}
