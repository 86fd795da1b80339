// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): plot info, validator, progress dialog and the plot engine.
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum MatchingPolicy { MatchDisabled = 1, MatchEnabled = 3 }

    public enum PlotMessageIndex { DialogTitle = 0, SheetProgressCaption = 4, MessageCanceling = 6, MessageCancelingCurrentSheet = 7 }

    public partial class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public PlotSettings ValidatedSettings { get; internal set; }
        public bool IsValidated { get; internal set; }

        // The settings a plot uses: the override, else the layout's own.
        internal PlotSettings Effective =>
            OverrideSettings ?? (Layout.IsNull ? null : Layout.Database.Find(Layout.Handle) as PlotSettings);
    }

    public partial class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; } = MatchingPolicy.MatchDisabled;
        public bool IsValidated { get; private set; }

        /// <summary>
        /// This stub checks only that a device is named and, with media matching on, fills an empty
        /// media name with the first entry of the stub's ISO list; AutoCAD's validator checks the
        /// whole settings against the device's configuration.
        /// </summary>
        public void Validate(PlotInfo info)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            PlotSettings s = info.Effective;
            if (s == null || string.IsNullOrEmpty(s.PlotConfigurationName) || s.PlotConfigurationName == "None")
                throw new InvalidOperationException("eNoPlotDevice: the plot settings name no device.");
            if (string.IsNullOrEmpty(s.CanonicalMediaName) && MediaMatchingPolicy == MatchingPolicy.MatchEnabled)
                s.CanonicalMediaName = PlotSettingsValidator.IsoMedia().First();
            info.ValidatedSettings = s;
            info.IsValidated = true;
            IsValidated = true;
        }
    }

    public partial class PlotPageInfo : IDisposable
    {
        public void Dispose() { }
    }

    public partial class PlotProgressDialog : IDisposable
    {
        public static PlotProgressDialog Last { get; internal set; }

        public PlotProgressDialog(bool isPreview, int numberOfSheets, bool showCancelSheetButton) { Last = this; }

        public Dictionary<PlotMessageIndex, string> Messages { get; } = new Dictionary<PlotMessageIndex, string>();
        public int LowerPlotProgressRange { get; set; }
        public int UpperPlotProgressRange { get; set; }
        public int LowerSheetProgressRange { get; set; }
        public int UpperSheetProgressRange { get; set; }
        public int PlotProgressPos { get; set; }
        public int SheetProgressPos { get; set; }
        public bool IsVisible { get; set; }
        public bool IsPlotCancelled { get; private set; }
        public bool IsSheetCancelled { get; private set; }

        public void set_PlotMsgString(PlotMessageIndex index, string message) => Messages[index] = message;
        public string get_PlotMsgString(PlotMessageIndex index) => Messages.TryGetValue(index, out string m) ? m : "";

        /// <summary>
        /// These four notifications do nothing in this stub, while in AutoCAD they update the
        /// progress dialog as the plot and each sheet begin and end.
        /// </summary>
        public void OnBeginPlot() { }
        public void OnEndPlot() { }
        public void OnBeginSheet() { }
        public void OnEndSheet() { }

        // Host side: the user pressed Cancel.
        public void Cancel() { IsPlotCancelled = true; IsSheetCancelled = true; }

        /// <summary>
        /// Empty in this stub, while in AutoCAD disposing the dialog closes and releases the native
        /// progress window.
        /// </summary>
        public void Dispose() { }
    }

    public static partial class PlotFactory
    {
        public static List<string> PlottedFiles { get; } = new List<string>();
        public static List<string> DeviceJobs { get; } = new List<string>();

        public static PlotEngine CreatePublishEngine() => new PlotEngine();

        internal static void Reset() { PlottedFiles.Clear(); DeviceJobs.Clear(); PlotProgressDialog.Last = null; }
    }

    // Checks the Begin/End order and the thread (the host's API is single-threaded) and writes the page description at EndDocument.
    public partial class PlotEngine : IDisposable
    {
        private enum Stage { Idle, PlotBegun, DocumentBegun, PageBegun, GraphicsBegun, GraphicsEnded, PageEnded, DocumentEnded, PlotEnded }
        private Stage stage = Stage.Idle;
        private PlotInfo info;
        private string documentName, fileName;
        private bool toFile, disposed;
        private readonly int thread = Environment.CurrentManagedThreadId;

        internal PlotEngine() { }

        private void Step(string method, Stage to, params Stage[] from)
        {
            if (disposed) throw new ObjectDisposedException(nameof(PlotEngine));
            if (Environment.CurrentManagedThreadId != thread) throw new InvalidOperationException(method + " is called off the thread that created the engine.");
            if (!from.Contains(stage)) throw new InvalidOperationException(method + " is out of order: the engine is at " + stage + ".");
            stage = to;
        }

        public void BeginPlot(PlotProgressDialog plotProgressDialog, object parameters) => Step(nameof(BeginPlot), Stage.PlotBegun, Stage.Idle);

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            Step(nameof(BeginDocument), Stage.DocumentBegun, Stage.PlotBegun);
            info = plotInfo ?? throw new ArgumentNullException(nameof(plotInfo));
            this.documentName = documentName;
            toFile = plotToFile;
            this.fileName = fileName;
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            Step(nameof(BeginPage), Stage.PageBegun, Stage.DocumentBegun, Stage.PageEnded);
            if (plotInfo != null) info = plotInfo;
        }

        public void BeginGenerateGraphics(object parameters) => Step(nameof(BeginGenerateGraphics), Stage.GraphicsBegun, Stage.PageBegun);
        public void EndGenerateGraphics(object parameters) => Step(nameof(EndGenerateGraphics), Stage.GraphicsEnded, Stage.GraphicsBegun);
        public void EndPage(object parameters) => Step(nameof(EndPage), Stage.PageEnded, Stage.GraphicsEnded);

        /// <summary>
        /// Where AutoCAD sends the plot through the device driver and writes that device's output
        /// format, this stub writes a plain text description from Describe to the file, or queues
        /// it as a device job.
        /// </summary>
        public void EndDocument(object parameters)
        {
            Step(nameof(EndDocument), Stage.DocumentEnded, Stage.PageEnded);
            string text = Describe();
            if (toFile)
            {
                if (string.IsNullOrEmpty(fileName)) throw new InvalidOperationException("eInvalidInput: plotting to a file needs a file name.");
                string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
                if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("The folder of '" + fileName + "' does not exist.");
                File.WriteAllText(fileName, text);
                lock (PlotFactory.PlottedFiles) PlotFactory.PlottedFiles.Add(fileName);
            }
            else
            {
                lock (PlotFactory.DeviceJobs) PlotFactory.DeviceJobs.Add("Job:\n" + text);
            }
        }

        public void EndPlot(object parameters) => Step(nameof(EndPlot), Stage.PlotEnded, Stage.DocumentEnded);

        private string Describe()
        {
            PlotSettings s = info.Effective ?? new PlotSettings(true);
            var sb = new StringBuilder();
            sb.Append("Document: ").Append(documentName).Append('\n');
            sb.Append("Device: ").Append(s.PlotConfigurationName).Append('\n');
            sb.Append("Media: ").Append(s.CanonicalMediaName).Append('\n');
            var entities = new List<Entity>();
            Extents2d window = s.PlotWindowArea;
            BlockTableRecord space = LayoutBlock(s);
            if (space != null)
                foreach (ObjectId id in space)
                    if (id.Database.Find(id.Handle) is Entity e && e.Bounds != null) entities.Add(e);
            if (s.PlotType != PlotType.Window && Entity.Union(entities) is Extents3d all)
                window = new Extents2d(all.MinPoint.X, all.MinPoint.Y, all.MaxPoint.X, all.MaxPoint.Y);
            sb.Append("Window: ").Append(Num.Format(window.MinPoint.X)).Append(',').Append(Num.Format(window.MinPoint.Y)).Append(" - ")
              .Append(Num.Format(window.MaxPoint.X)).Append(',').Append(Num.Format(window.MaxPoint.Y)).Append('\n');
            sb.Append("Scale: ").Append(s.UseStandardScale ? "ScaleToFit" : "1:" + Num.Format(s.CustomPrintScale.Denominator / s.CustomPrintScale.Numerator)).Append('\n');
            sb.Append("Rotation: ").Append(s.PlotRotation).Append('\n');
            sb.Append("StyleSheet: ").Append(s.CurrentStyleSheet).Append('\n');
            sb.Append("Placement: ").Append(s.PlotCentered ? "Centered" : "Origin " + Num.Format(s.PlotOrigin.X) + "," + Num.Format(s.PlotOrigin.Y)).Append('\n');
            sb.Append("ShadePlot: ").Append(s.ShadePlot).Append(' ').Append(s.ShadePlotResLevel).Append('\n');
            const double tol = 1e-6;
            foreach (Entity e in entities)
            {
                Extents3d b = e.Bounds.Value;
                if (b.MinPoint.X >= window.MinPoint.X - tol && b.MinPoint.Y >= window.MinPoint.Y - tol
                    && b.MaxPoint.X <= window.MaxPoint.X + tol && b.MaxPoint.Y <= window.MaxPoint.Y + tol)
                    sb.Append("Entity: ").Append(e.DxfName).Append(' ').Append(e.Handle.ToString("X")).Append(' ').Append(e.Layer).Append('\n');
            }
            return sb.ToString();
        }

        // The block of the plotted layout: the layout of the PlotInfo, else its database's current space.
        private BlockTableRecord LayoutBlock(PlotSettings s)
        {
            if (!info.Layout.IsNull && info.Layout.Database.Find(info.Layout.Handle) is Layout l)
                return l.Database.Find(l.BlockTableRecordId.Handle) as BlockTableRecord;
            Database db = s.Database ?? HostApplicationServices.WorkingDatabase;
            return db == null || db.CurrentSpaceId.IsNull ? null : db.Find(db.CurrentSpaceId.Handle) as BlockTableRecord;
        }

        /// <summary>
        /// Only marks the engine as disposed, while in AutoCAD disposing the engine releases the
        /// native plot engine.
        /// </summary>
        public void Dispose() => disposed = true;
    }
}
