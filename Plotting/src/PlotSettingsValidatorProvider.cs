/*
 * Prepares the current plot settings validator for a window plot of the given extents. It applies
 * the configured style sheet and a custom scale parsed from the frame info, then either centers
 * the plot or uses the frame's offset, and returns the validator.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;

namespace Plotting;

/// <summary>
///    CAD 获取 PlotSettingValidator 策略
/// </summary>
public class PlotSettingsValidatorProvider : IGetPlotSettingValidatorStragtegy
{
    public object GetPlotSettingValidator(object plotSettingsObj, object extentsObj, PlotFrameInfo plotFrameInfo)
    {
        var plotSetting = plotSettingsObj as PlotSettings;
        var extents = (Extents2d)extentsObj;
        var psv = PlotSettingsValidator.Current;
        var plotCtb = Singleton<Config>.Instance.PlotStyleSheet;
        psv.SetCurrentStyleSheet(plotSetting, plotCtb);
        psv.SetPlotWindowArea(plotSetting, extents);
        psv.SetPlotType(plotSetting, Autodesk.AutoCAD.DatabaseServices.PlotType.Window);
        psv.SetUseStandardScale(plotSetting, false);
        var scale = 1.0;
        // TryParse sets scale to 0 when it fails, so an empty or non-numeric Scale is reset here
        // to give a 1:1 plot.
        if (!double.TryParse(plotFrameInfo.Scale, out scale))
        {
            scale = 1.0;
        }
        // 1 paper unit per scale drawing units. For example, Scale "100" gives 1:100.
        psv.SetCustomPrintScale(plotSetting, new CustomScale(1.0, scale));
        if (plotFrameInfo.PlotCenter)
        {
            psv.SetPlotCentered(plotSetting, true);
        }
        else
        {
            // When the plot is not centered, the frame's Offset X and Y become the plot origin.
            psv.SetPlotCentered(plotSetting, false);
            psv.SetPlotOrigin(plotSetting, new Point2d(plotFrameInfo.Offset.X, plotFrameInfo.Offset.Y));
        }

        return psv;
    }

}
