/*
 * Applies one frame's plot options to a PlotSettings through the current PlotSettingsValidator.
 * The options are shaded plotting and its resolution from the shared Config, the style sheet, a
 * window plot area scaled to fit, centring or a fixed origin, and the rotation. The settings
 * object is changed in place, and the validator itself is returned. extentsObj is unboxed
 * directly, so it must hold an Extents2d.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Enum;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;
using System;
using ShadePlotResLevel = Autodesk.AutoCAD.DatabaseServices.ShadePlotResLevel;
using Acap = Autodesk.AutoCAD.ApplicationServices.Application;


namespace Plotting
{
    public class PlotSettingValidatorStrategy : IGetPlotSettingValidatorStragtegy
    {
        public object GetPlotSettingValidator(object plotSettingsObj, object extentsObj,PlotFrameInfo plotFrameInfo)
        {
            var plotSetting  = plotSettingsObj as  PlotSettings;
            var extents2d = (Extents2d)extentsObj ;
            //传递普通打印管理器
            PlotSettingsValidator psv = PlotSettingsValidator.Current;
            if(Singleton<Config>.Instance.ShadePlotType!=Enum_Type_ShadePlotType.none)
            {
                // The converter's result is taken with as, so if it is null or another type the
                // shade type is skipped, but the resolution level below is still applied.
                var shadePlotSettings = new ShadePlotTypeConverter().Convert(
                    Singleton<Config>.Instance.ShadePlotType, Singleton<Config>.Instance.VisualStyleName) as ShadePlotSettings;
                if (shadePlotSettings is not null)
                {
                    // A visual style is applied together with its style id only when that id is
                    // set; otherwise only the shade type is assigned.
                    if (shadePlotSettings.GetShadePlotType()== PlotSettingsShadePlotType.VisualStyle&& shadePlotSettings.GetStyleId() != ObjectId.Null)
                    {
                        plotSetting.SetShadePlot(shadePlotSettings.GetShadePlotType(), shadePlotSettings.GetStyleId());
                    }
                    else
                    {
                        plotSetting.ShadePlot = shadePlotSettings.GetShadePlotType();
                    }
                }
                plotSetting.ShadePlotResLevel = Singleton<Config>.Instance.PlotQualityType;

                if (plotSetting.ShadePlotResLevel == ShadePlotResLevel.Custom)
                {
                    int customDpi = Singleton<Config>.Instance.CustomDPI;
                    // Custom DPI is clamped to the range 100 to 32767 so that it fits a short. For
                    // example, 50 becomes 100, 40000 becomes 32767, and 300 stays 300.
                    if (customDpi < 100) customDpi = 100;
                    else if (customDpi > short.MaxValue) customDpi = short.MaxValue;
                    plotSetting.ShadePlotCustomDpi = (short)customDpi;
                }
            }
            string styleSheet = "";
            // The frame's own plot style takes priority, and the configured style sheet is used
            // only when the frame's style is null or empty.
            if (string.IsNullOrEmpty(plotFrameInfo.PlotStyle))
            {
                styleSheet = Singleton<Config>.Instance.PlotStyleSheet;
            }
            else styleSheet = plotFrameInfo.PlotStyle;

            psv.SetCurrentStyleSheet(plotSetting, styleSheet);

                //图样可见区域作为打印范围 
                psv.SetPlotWindowArea(plotSetting, extents2d);
            // The window area is set before the plot type is switched to Window, and scale-to-fit
            // then sizes that window to the paper.
            psv.SetPlotType(plotSetting, Autodesk.AutoCAD.DatabaseServices.PlotType.Window);
            psv.SetStdScaleType(plotSetting, StdScaleType.ScaleToFit);
            if (plotFrameInfo.PlotCenter) psv.SetPlotCentered(plotSetting, true);
            else
            {
                psv.SetPlotCentered(plotSetting, false);
                // Without centring, the frame's offset becomes the plot origin.
                psv.SetPlotOrigin(plotSetting, new Point2d(plotFrameInfo.Offset.X, plotFrameInfo.Offset.Y));
            }
            // When the paper frame's width and height are reversed, 0° and 90° swap. Any other
            // rotation value leaves the rotation copied from the layout unchanged.
            if(!plotFrameInfo.PlotFrame.PaperFrame.IsWidthHightReverse)
            {
                if (plotFrameInfo.Rotation == Enum_Type_Rotation.Angle0)
                {
                    psv.SetPlotRotation(plotSetting, PlotRotation.Degrees000);
                }
                else if (plotFrameInfo.Rotation == Enum_Type_Rotation.Angle90)
                {
                    psv.SetPlotRotation(plotSetting, PlotRotation.Degrees090);
                }
            }
            else
            {
                if (plotFrameInfo.Rotation == Enum_Type_Rotation.Angle0)
                {
                    psv.SetPlotRotation(plotSetting, PlotRotation.Degrees090);
                }
                else if (plotFrameInfo.Rotation == Enum_Type_Rotation.Angle90)
                {
                    psv.SetPlotRotation(plotSetting, PlotRotation.Degrees000);
                }
            }
            return psv;
        }

    }
}
