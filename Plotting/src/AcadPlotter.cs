using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Plotting
{
    /// <summary>
    /// AutoCAD 出图器：通过 "Acad_Eplot.pc3" 把图框出图为 PDF；图框识别、拆分、批量与合并也在这里
    /// </summary>
    public class AcadPlotter : AbstractPlotter
    {
        protected PlotStrategy plotStrategy;

        /// <summary>当前图纸的图框缓存，框选优化时用来比对</summary>
        private List<PlotFrame> cachingPapers = new List<PlotFrame>();

        private static readonly Regex MediaSizePattern = new Regex(@"\((\d+(?:\.\d+)?)_x_(\d+(?:\.\d+)?)_MM\)", RegexOptions.IgnoreCase);

        public AcadPlotter(PlotStrategy plotStrategy)
        {
            this.plotStrategy = plotStrategy;
        }

        private static Document ActiveDocument => AcCore.Application.DocumentManager.MdiActiveDocument;

        public override int ExecutePlotTask(List<PlotFrameInfo> plotFrameInfos, object doc, string progressDialogValue = "(1-1)")
        {
            var successCount = 0;
            var document = doc as Document;
            using (document.LockDocument())
            using (Transaction trans = document.Database.TransactionManager.StartTransaction())
            {
                OnGetPlotFrameFormDwgComplete?.Invoke(plotFrameInfos);
                var dialog = (PlotProgressDialog)plotStrategy.PlotProgressDialogStrategy.GetPlotProgressDialog(GetCurrentDocumentName() + ".dwg " + progressDialogValue, plotFrameInfos.Count);
                for (int i = 0; i < plotFrameInfos.Count; i++)
                {
                    if (dialog.IsPlotCancelled || dialog.IsSheetCancelled)
                    {
                        Singleton<ExportTaskShut>.Instance.TaskShut = true;
                    }
                    if (Singleton<ExportTaskShut>.Instance.TaskShut)
                    {
                        OnExecuteCancel?.Invoke(GetCurrentDocumentFullName());
                        break;
                    }
                    if (PlotOneFrame(plotFrameInfos, i, trans, document, dialog))
                    {
                        successCount++;
                    }
                }
                plotStrategy.EndPlotStrategy.EndPlot(dialog, null, plotFrameInfos.Count);
                trans.Commit();
            }
            return successCount;
        }

        public override Task ExecutePlotTaskAsync(List<PlotFrameInfo> plotFrameInfos, object doc) => Task.FromResult(ExecutePlotTask(plotFrameInfos, doc));

        public override Task ExecutePlotTaskAsyncWithDefaultProgress(List<PlotFrameInfo> plotFrameInfos, object doc, string progressDialogValue) => Task.FromResult(ExecutePlotTask(plotFrameInfos, doc, progressDialogValue));

        public override Task ExecuteSinglePlotTaskAsync(PlotFrameInfo plotFrameInfo, object doc) => Task.FromResult(ExecutePlotTask(new List<PlotFrameInfo> { plotFrameInfo }, doc));

        /// <summary>
        /// 出图一个图框：视图、布局、设置与窗口取自当前视图，故先定位到图框；失败记日志并返回 false
        /// </summary>
        private bool PlotOneFrame(List<PlotFrameInfo> plotFrameInfos, int i, Transaction trans, Document document, PlotProgressDialog dialog)
        {
            PlotFrameInfo item = plotFrameInfos[i];
            try
            {
                Layout layout = null;
                object window = null;
                OnUiThread(() =>
                {
                    LookAt(item.PlotFrame);
                    layout = (Layout)plotStrategy.LayoutStrategy.GetLayout(trans);
                    window = LocalPointToWorldPoint(item.PlotFrame);
                });
                var plotInfo = (PlotInfo)plotStrategy.PlotInfoStragtegy.GetPlotInfo(layout);
                var plotSettings = (PlotSettings)plotStrategy.PlotSettingStragtegy.GetPlotSetting(layout);
                var validator = (PlotSettingsValidator)plotStrategy.PlotSettingValidatorStragtegy.GetPlotSettingValidator(plotSettings, window, item);
                using (PlotEngine engine = PlotFactory.CreatePublishEngine())
                {
                    validator.SetPlotConfigurationName(plotSettings, GetDeviceName() + ".pc3", item.Plotsize);
                    validator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);
                    plotInfo.OverrideSettings = plotSettings;
                    plotStrategy.PlotInfoValidatorStragtgy.GetPlotInfoValidator(plotInfo);
                    OnExecuteStart?.Invoke(new PlotPdfProgressData(item.FileSavePath, plotFrameInfos.Count, i));
                    engine.BeginPlot(dialog, null);
                    using (PlotPageInfo pageInfo = new PlotPageInfo())
                    {
                        plotStrategy.UpdatePlotProgressStrategy.UpdatePlotProgress(dialog, plotFrameInfos.Count, i);
                        plotStrategy.PdfGenerationStrategy.FileGeneration(engine, plotInfo, pageInfo, document.Name, item.FileSavePath);
                        dialog.SheetProgressPos = (int)((i + 1) / (double)plotFrameInfos.Count * 100);
                    }
                    OnExportPdfEnd?.Invoke(new PlotPdfProgressData(item.FileSavePath, plotFrameInfos.Count, i));
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Singleton<Logger>.Instance.Error(ex.Message);
                return false;
            }
        }

        private void OnUiThread(Action action)
        {
            if (InvokeUiThreadAction != null)
            {
                InvokeUiThreadAction.InvokeOnUIThread(action);
            }
            else
            {
                action();
            }
        }

        public override string GetDeviceName()
        {
            return "Acad_Eplot";
        }

        public override string GetOutPutFileExtension()
        {
            return "pdf";
        }

        public override string GetPlotterMode()
        {
            return "PDF";
        }

        /// <summary>
        /// 视图居中到图框，大小与图框一致
        /// </summary>
        public override void LookAt(PlotFrame plotFrame)
        {
            Editor editor = ActiveDocument.Editor;
            using (ViewTableRecord view = editor.GetCurrentView())
            {
                view.CenterPoint = new Point2d(plotFrame.CenterX, plotFrame.CenterY);
                view.Width = plotFrame.Width;
                view.Height = plotFrame.Height;
                editor.SetCurrentView(view);
            }
        }

        /// <summary>
        /// 图框角点（PlotFrameExtractor 给出的已是世界坐标，与当前用户坐标系无关）作为出图窗口 Extents2d
        /// </summary>
        public override object LocalPointToWorldPoint(PlotFrame plotFrame)
        {
            return new Extents2d(plotFrame.MinPoint.X, plotFrame.MinPoint.Y, plotFrame.MaxPoint.X, plotFrame.MaxPoint.Y);
        }

        public override string GetCurrentDocumentName()
        {
            return Path.GetFileNameWithoutExtension(ActiveDocument.Name);
        }

        public override string GetCurrentDocumentFullName()
        {
            return ActiveDocument.Name;
        }

        public override object GetActiveDocument()
        {
            return ActiveDocument;
        }

        public override void ReloadWithPrintCachingPapers()
        {
            cachingPapers = new PlotFrameExtractor().Extract();
        }

        /// <summary>
        /// 按过滤器框选；IsSelectOptimize 时只保留落在缓存图框内的对象
        /// </summary>
        public override SelectObjectIdsData GetSelectObjectIdsFromSelections(object filter, string message, bool IsSelectOptimize)
        {
            Document document = ActiveDocument;
            var options = new PromptSelectionOptions();
            if (!string.IsNullOrEmpty(message))
            {
                options.MessageForAdding = message;
            }
            PromptSelectionResult result = filter is TypedValue[] values
                ? document.Editor.GetSelection(options, new SelectionFilter(values))
                : document.Editor.GetSelection(options);
            if (result.Status != PromptStatus.OK)
            {
                return new SelectObjectIdsData { IsCancel = true };
            }
            List<ObjectId> ids = result.Value.GetObjectIds().ToList();
            if (IsSelectOptimize)
            {
                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    ids = ids.Where(id => tr.GetObject(id, OpenMode.ForRead) is Entity entity && entity.Bounds.HasValue
                                          && cachingPapers.Any(paper => Contains(paper, entity.Bounds.Value))).ToList();
                    tr.Commit();
                }
            }
            return new SelectObjectIdsData { SelectObjects = ids.Cast<object>().ToList() };
        }

        private static bool Contains(PlotFrame frame, Extents3d extents)
        {
            const double tolerance = 1e-6;
            return extents.MinPoint.X >= frame.MinPoint.X - tolerance && extents.MinPoint.Y >= frame.MinPoint.Y - tolerance
                && extents.MaxPoint.X <= frame.MaxPoint.X + tolerance && extents.MaxPoint.Y <= frame.MaxPoint.Y + tolerance;
        }

        /// <summary>
        /// 图纸的图框，Number 为其在列表中的序号（从 1 起），输出文件按它编号
        /// </summary>
        public override List<PlotFrame> GetPlotFrames(List<object> objectIds = null)
        {
            List<PlotFrame> frames = new PlotFrameExtractor().Extract(objectIds?.Cast<ObjectId>().ToList());
            for (int i = 0; i < frames.Count; i++)
            {
                frames[i].Number = i + 1;
            }
            return frames;
        }

        /// <summary>
        /// 每个图框一个输出文件（按图框序号）；纸张为按整数比例与图框最接近的标准 ISO 纸（非标图框取 1:1 能放下的最小纸，
        /// 都放不下取最大纸并按比例缩小）；出图到文件时竖放图框由设置策略旋转，打印机不旋转，竖放图框取竖放的纸
        /// </summary>
        public override List<PlotFrameInfo> ToPlotFrameInfos(List<PlotFrame> frames, string outputFolder, string printerName = null)
        {
            string device = string.IsNullOrEmpty(printerName) ? GetDeviceName() + ".pc3" : printerName;
            List<(string Name, double Long, double Short)> media = GetMedia(device, false);
            List<(string Name, double Long, double Short)> portraitMedia = string.IsNullOrEmpty(printerName) ? media : GetMedia(device, true);
            string baseName = GetCurrentDocumentName();
            var infos = new List<PlotFrameInfo>();
            for (int i = 0; i < frames.Count; i++)
            {
                PlotFrame frame = frames[i];
                var frameMedia = frame.PaperFrame.IsWidthHightReverse && portraitMedia.Count > 0 ? portraitMedia : media;
                ChooseMedia(frameMedia, Math.Max(frame.Width, frame.Height), Math.Min(frame.Width, frame.Height), out string mediaName, out double scale);
                infos.Add(new PlotFrameInfo
                {
                    Index = i,
                    PlotFrame = frame,
                    FileSavePath = Path.Combine(outputFolder, baseName + "_" + frame.Number + "." + GetOutPutFileExtension()),
                    Plotsize = mediaName,
                    RealPlotterName = printerName,
                    Scale = scale.ToString(CultureInfo.InvariantCulture),
                });
            }
            return infos;
        }

        private static List<(string Name, double Long, double Short)> GetMedia(string device, bool portrait)
        {
            PlotSettingsValidator validator = PlotSettingsValidator.Current;
            var settings = new PlotSettings(true);
            validator.SetPlotConfigurationName(settings, device, null);
            var media = new List<(string Name, double Long, double Short)>();
            foreach (string name in validator.GetCanonicalMediaNameList(settings))
            {
                Match match = MediaSizePattern.Match(name);
                if (!match.Success)
                {
                    continue;
                }
                double width = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                double height = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                if ((width < height) == portrait)
                {
                    media.Add((name, Math.Max(width, height), Math.Min(width, height)));
                }
            }
            return media.OrderBy(m => m.Long).ToList();
        }

        private static void ChooseMedia(List<(string Name, double Long, double Short)> media, double longSide, double shortSide, out string mediaName, out double scale)
        {
            mediaName = null;
            scale = 1;
            if (media.Count == 0)
            {
                return;
            }
            // 标准图框：图框按整数比例缩小后是一张标准纸；取放大后与图框最接近的一张，
            // 完全一样时（A4 1:100 与 A2 1:50 同为 29700 x 21000）取较大的纸
            double bestError = double.MaxValue;
            foreach (var m in media)
            {
                double ratio = Math.Round(longSide / m.Long);
                double error = Math.Abs(longSide - m.Long * ratio) + Math.Abs(shortSide - m.Short * ratio);
                if (ratio >= 1 && Math.Abs(longSide / ratio - m.Long) <= 1 && Math.Abs(shortSide / ratio - m.Short) <= 1
                    && PlotFrameExtractor.IsStandardPaperSize(longSide / ratio, shortSide / ratio) && error <= bestError)
                {
                    mediaName = m.Name;
                    scale = ratio;
                    bestError = error;
                }
            }
            if (mediaName != null)
            {
                return;
            }
            var fitting = media.FirstOrDefault(m => m.Long >= longSide && m.Short >= shortSide);
            if (fitting.Name != null)
            {
                mediaName = fitting.Name;
                return;
            }
            var largest = media[media.Count - 1];
            mediaName = largest.Name;
            scale = Math.Ceiling(Math.Max(longSide / largest.Long, shortSide / largest.Short));
        }

        /// <summary>
        /// 每个图框内的实体写为一张独立图纸（dwg）
        /// </summary>
        public override List<string> SplitDrawing(List<PlotFrame> frames, string outputFolder)
        {
            Document document = ActiveDocument;
            Database db = document.Database;
            var files = new List<string>();
            Directory.CreateDirectory(outputFolder);
            using (document.LockDocument())
            {
                for (int i = 0; i < frames.Count; i++)
                {
                    var ids = new ObjectIdCollection();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                        foreach (ObjectId id in space)
                        {
                            if (tr.GetObject(id, OpenMode.ForRead) is Entity entity && entity.Bounds.HasValue && Contains(frames[i], entity.Bounds.Value))
                            {
                                ids.Add(id);
                            }
                        }
                        tr.Commit();
                    }
                    string file = Path.Combine(outputFolder, GetCurrentDocumentName() + "_" + frames[i].Number + ".dwg");
                    using (Database frameDb = db.Wblock(ids, new Point3d(frames[i].MinPoint.X, frames[i].MinPoint.Y, 0)))
                    {
                        frameDb.SaveAs(file, DwgVersion.Current);
                    }
                    files.Add(file);
                }
            }
            return files;
        }

        /// <summary>
        /// 逐张打开图纸、识别图框并出图，进度标题为 "(i-n)"，出图后关闭
        /// </summary>
        public override int PlotDrawings(List<string> fileNames, string outputFolder)
        {
            int count = 0;
            for (int i = 0; i < fileNames.Count; i++)
            {
                if (Singleton<ExportTaskShut>.Instance.TaskShut)
                {
                    break;
                }
                Document document = AcCore.Application.DocumentManager.Open(fileNames[i], false);
                try
                {
                    List<PlotFrameInfo> infos = ToPlotFrameInfos(GetPlotFrames(), outputFolder);
                    count += ExecutePlotTask(infos, document, "(" + (i + 1) + "-" + fileNames.Count + ")");
                }
                finally
                {
                    document.CloseAndDiscard();
                }
            }
            return count;
        }

        /// <summary>
        /// 图纸作为块插入当前图纸，用户逐个指定左下角位置；取消的不插入
        /// </summary>
        public override int MergeDrawings(List<string> fileNames)
        {
            Document document = ActiveDocument;
            Database db = document.Database;
            int count = 0;
            using (document.LockDocument())
            {
                foreach (string fileName in fileNames)
                {
                    ObjectId blockId;
                    using (var source = new Database(false, true))
                    {
                        source.ReadDwgFile(fileName, FileShare.Read, true, "");
                        blockId = db.Insert(Path.GetFileNameWithoutExtension(fileName), source, true);
                    }
                    var reference = new BlockReference(Point3d.Origin, blockId);
                    Vector3d offset = reference.Bounds.HasValue ? reference.Bounds.Value.MinPoint - Point3d.Origin : new Vector3d();
                    var jig = new BlockPlacementJig(reference, offset);
                    if (document.Editor.Drag(jig).Status != PromptStatus.OK)
                    {
                        reference.Dispose();
                        continue;
                    }
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        space.AppendEntity(reference);
                        tr.AddNewlyCreatedDBObject(reference, true);
                        tr.Commit();
                    }
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 系统打印机（不含插件自带的 PC3 与 "None"）
        /// </summary>
        public override List<string> GetPrinterNames()
        {
            return PlotSettingsValidator.Current.GetPlotDeviceList().Cast<string>()
                .Where(name => name != "None" && !name.EndsWith("_Eplot.pc3", StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
