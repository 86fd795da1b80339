/*
 * Creates a fresh PlotSettings of the layout's model or paper type and copies the layout's
 * settings into it, so later changes go to this separate object.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;


namespace Plotting
{
    public class PlotSettingStrategy : IGetPlotSettingStragtegy
    {
        public object GetPlotSetting(object layoutObj)
        {
            Layout layout = (Layout)layoutObj;
            PlotSettings plotSettings = new PlotSettings(layout.ModelType);
            plotSettings.CopyFrom(layout);
            return plotSettings;
        }
    }
}
