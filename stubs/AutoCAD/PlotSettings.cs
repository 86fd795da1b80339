// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): plot settings and the plot settings validator.
using System.Collections.Specialized;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType)
        {
            ModelType = modelType;
            PlotType = modelType ? PlotType.Display : PlotType.Layout;
        }

        public bool ModelType { get; private set; }
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "";
        public Extents2d PlotWindowArea { get; internal set; }
        public PlotType PlotType { get; internal set; }
        public bool UseStandardScale { get; internal set; } = true;
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.ScaleToFit;
        public CustomScale CustomPrintScale { get; internal set; } = new CustomScale(1, 1);
        public bool PlotCentered { get; internal set; }
        public Point2d PlotOrigin { get; internal set; }
        public PlotRotation PlotRotation { get; internal set; } = PlotRotation.Degrees000;
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public string CurrentStyleSheet { get; internal set; } = "";
        public PlotSettingsShadePlotType ShadePlot { get; set; } = PlotSettingsShadePlotType.AsDisplayed;
        public ShadePlotResLevel ShadePlotResLevel { get; set; } = ShadePlotResLevel.Normal;
        public short ShadePlotCustomDpi { get; set; } = 300;
        public ObjectId ShadePlotId { get; set; }

        public void SetShadePlot(PlotSettingsShadePlotType type, ObjectId shadePlotId)
        {
            ShadePlot = type;
            ShadePlotId = shadePlotId;
        }

        public void CopyFrom(DBObject other)
        {
            if (!(other is PlotSettings s)) throw new ArgumentException("eWrongObjectType: only plot settings can be copied.");
            ModelType = s.ModelType; PlotConfigurationName = s.PlotConfigurationName;
            CanonicalMediaName = s.CanonicalMediaName; PlotWindowArea = s.PlotWindowArea; PlotType = s.PlotType;
            UseStandardScale = s.UseStandardScale; StdScaleType = s.StdScaleType; CustomPrintScale = s.CustomPrintScale;
            PlotCentered = s.PlotCentered; PlotOrigin = s.PlotOrigin; PlotRotation = s.PlotRotation; PlotPaperUnits = s.PlotPaperUnits;
            CurrentStyleSheet = s.CurrentStyleSheet; ShadePlot = s.ShadePlot; ShadePlotResLevel = s.ShadePlotResLevel;
            ShadePlotCustomDpi = s.ShadePlotCustomDpi; ShadePlotId = s.ShadePlotId;
        }
    }

    public partial class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public static List<string> Devices { get; } = new List<string>();

        static PlotSettingsValidator() => ResetDevices();

        internal static void ResetDevices()
        {
            Devices.Clear();
            Devices.AddRange(new[] { "None", "DWG To PDF.pc3", "Acad_Eplot.pc3", "Acad_DWF_Eplot.pc3", "Printer A" });
        }

        private static readonly (string Name, double W, double H)[] IsoSheets =
            { ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297) };

        internal static IEnumerable<string> IsoMedia()
        {
            string F(double v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            foreach (var s in IsoSheets) yield return "ISO_full_bleed_" + s.Name + "_(" + F(s.W) + "_x_" + F(s.H) + "_MM)";
            foreach (var s in IsoSheets) yield return "ISO_full_bleed_" + s.Name + "_(" + F(s.H) + "_x_" + F(s.W) + "_MM)";
        }

        public int RefreshCount { get; internal set; }

        /// <summary>
        /// Only counts calls, while AutoCAD rereads the device's media and style lists for these
        /// settings.
        /// </summary>
        public void RefreshLists(PlotSettings plotSettings) => RefreshCount++;

        private static PlotSettings Check(PlotSettings ps) => ps ?? throw new ArgumentNullException("plotSettings");

        public void SetCurrentStyleSheet(PlotSettings plotSettings, string styleSheetName) => Check(plotSettings).CurrentStyleSheet = styleSheetName ?? "";
        public void SetPlotWindowArea(PlotSettings plotSettings, Extents2d windowArea) => Check(plotSettings).PlotWindowArea = windowArea;
        public void SetPlotType(PlotSettings plotSettings, PlotType plotType) => Check(plotSettings).PlotType = plotType;
        public void SetUseStandardScale(PlotSettings plotSettings, bool useStandard) => Check(plotSettings).UseStandardScale = useStandard;
        public void SetPlotCentered(PlotSettings plotSettings, bool isCentered) => Check(plotSettings).PlotCentered = isCentered;
        public void SetPlotOrigin(PlotSettings plotSettings, Point2d origin) => Check(plotSettings).PlotOrigin = origin;
        public void SetPlotRotation(PlotSettings plotSettings, PlotRotation rotationType) => Check(plotSettings).PlotRotation = rotationType;
        public void SetPlotPaperUnits(PlotSettings plotSettings, PlotPaperUnit units) => Check(plotSettings).PlotPaperUnits = units;

        public void SetCustomPrintScale(PlotSettings plotSettings, CustomScale scale)
        {
            if (scale.Numerator <= 0 || scale.Denominator <= 0) throw new ArgumentException("eInvalidInput: a scale needs positive values.");
            Check(plotSettings).CustomPrintScale = scale;
            plotSettings.UseStandardScale = false;
        }

        public void SetStdScaleType(PlotSettings plotSettings, StdScaleType scaleType)
        {
            Check(plotSettings).StdScaleType = scaleType;
            plotSettings.UseStandardScale = true;
        }

        /// <summary>
        /// Stores any device and media name without checking them, whereas AutoCAD throws
        /// eInvalidInput when the device or media is not available.
        /// </summary>
        public void SetPlotConfigurationName(PlotSettings plotSettings, string plotDeviceName, string mediaName)
        {
            Check(plotSettings).PlotConfigurationName = plotDeviceName ?? "";
            if (mediaName != null) plotSettings.CanonicalMediaName = mediaName;
        }

        /// <summary>
        /// Returns the fixed names in Devices, not the plot devices installed on the machine as
        /// AutoCAD does.
        /// </summary>
        public StringCollection GetPlotDeviceList()
        {
            var list = new StringCollection();
            foreach (string d in Devices) list.Add(d);
            return list;
        }

        /// <summary>
        /// Ignores the settings' device and always returns the same ISO sheet names, unlike
        /// AutoCAD, which lists the media of the configured device.
        /// </summary>
        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSettings)
        {
            var list = new StringCollection();
            foreach (string m in IsoMedia()) list.Add(m);
            return list;
        }
    }
}
