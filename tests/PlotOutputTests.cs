/*
 * Runs plotters from PlotterFactory for the pdf, dwf and real-printer kinds against a fresh
 * drawing of rectangles, then checks the pages they record. PlotPages turns the drawing's frames
 * into PlotFrameInfo entries under PlotDwg.Tmp\out, and reads back each page as "Key: value" lines
 * from PlotFactory.PlottedFiles and DeviceJobs. The tests cover the sync, async and single-frame
 * paths, cancelling, failing file writes, and the thread that progress callbacks run on. They
 * share static state: the Config and ExportTaskShut singletons, PlotProgressDialog.Last and the
 * recorded output lists. Every test starts with PlotDwg.New, either directly or through Frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using DwfExport;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Enum;
using EplotPlugin_Cad_Core.ThreadInvoke;
using Plotting;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    /// <summary>Runs UI-thread work inline.</summary>
    internal class PlotUiThread : IInvokeUiThread
    {
        /// <summary>
        /// Runs the action on the caller's own thread, so the plotter's UI callbacks fire
        /// synchronously wherever the plot happens to be running.
        /// </summary>
        public void InvokeOnUIThread(Action action) => action();
    }

    /// <summary>The document's own thread: work from another thread queues there and waits; its own work runs inline.</summary>
    internal sealed class DocumentThread : IInvokeUiThread, IDisposable
    {
        /// <summary>
        /// Work items for the dedicated thread, run one at a time in the order they were queued.
        /// </summary>
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;

        public DocumentThread()
        {
            // GetConsumingEnumerable blocks until an item arrives and ends once CompleteAdding is
            // called. IsBackground keeps a thread that was never disposed from holding the process
            // open.
            thread = new Thread(() => { foreach (Action work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.Start();
        }

        public int Id => thread.ManagedThreadId;

        /// <summary>
        /// Calls made from the dedicated thread itself must run inline: queuing the work and then
        /// waiting would deadlock, because only that thread could ever dequeue it.
        /// </summary>
        public void InvokeOnUIThread(Action action)
        {
            if (Thread.CurrentThread == thread)
            {
                action();
                return;
            }
            // The queued wrapper stores the action's exception here, and it is rethrown on the
            // caller after the wait. An exception thrown on the worker would end its loop and stop
            // it serving later work.
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // done is set in finally, so Wait returns even when the action throws.
                queue.Add(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw error;
        }

        /// <summary>
        /// Lets the queued work finish and then ends the consuming loop, so the thread exits. Any
        /// later Add throws.
        /// </summary>
        public void Dispose() => queue.CompleteAdding();
    }

    internal static class PlotPages
    {
        /// <summary>
        /// File contents come first, in recorded order, followed by device jobs. The first test
        /// expects no files at all for the real kind.
        /// </summary>
        public static List<string> All() =>
            PlotFactory.PlottedFiles.Select(File.ReadAllText).Concat(PlotFactory.DeviceJobs).ToList();

        /// <summary>
        /// Finds the first line that starts with the key plus ": " and returns the rest. For
        /// example, "Scale: 1:3" with the key "Scale" gives Substring(7), which is "1:3". First
        /// throws when no line matches.
        /// </summary>
        public static string Field(string page, string key) =>
            page.Split('\n').First(l => l.StartsWith(key + ": ")).Substring(key.Length + 2);

        /// <summary>
        /// Any kind other than "pdf" or "dwf" falls through to the real-printer plotter.
        /// </summary>
        public static AbstractPlotter Plotter(string kind) => kind == "pdf" ? PlotterFactory.Instance.GetPlotter()
            : kind == "dwf" ? PlotterFactory.Instance.GetDWFPlotter() : PlotterFactory.Instance.GetRealPlotter();

        /// <summary>
        /// Only the real kind gets a device name ("Printer A"); the others pass null and write
        /// under the out folder.
        /// </summary>
        public static List<PlotFrameInfo> Infos(AbstractPlotter plotter, string kind) =>
            plotter.ToPlotFrameInfos(plotter.GetPlotFrames(), Path.Combine(PlotDwg.Tmp, "out"), kind == "real" ? "Printer A" : null);
    }

    public class PlotOutputTests
    {
        static object Doc => App.DocumentManager.MdiActiveDocument;

        /// <summary>
        /// Each rectangle is 420×297 and is shifted 1000 along x so frames never overlap. For i = 2
        /// the window is 2000,0 - 2420,297.
        /// </summary>
        static void Frames(int count)
        {
            PlotDwg.New();
            for (int i = 0; i < count; i++) PlotDwg.Add(PlotDwg.Rect(1000 * i, 0, 420, 297));
        }

        [Theory]
        [InlineData("pdf", "Acad_Eplot.pc3", "ScaleToFit", "ScaleToFit")]
        [InlineData("dwf", "Acad_DWF_Eplot.pc3", "ScaleToFit", "ScaleToFit")]
        [InlineData("real", "Printer A", "1:3", "1:1")]
        public void ExecutePlotTaskPlotsOnePagePerFrameWithStrategySettings(string kind, string device, string scaleBig, string scaleSmall)
        {
            PlotDwg.New();
            Singleton<Config>.Instance.PlotStyleSheet = "acad.ctb";
            PlotDwg.Add(PlotDwg.Rect(0, 0, 420, 297));
            // This frame is three times the first one (1260 = 3·420, 891 = 3·297), so the real
            // kind expects 1:3 here and 1:1 for the A3 frame, while pdf and dwf fit both to the
            // page.
            PlotDwg.Add(PlotDwg.Rect(1000, 0, 1260, 891));
            AbstractPlotter plotter = PlotPages.Plotter(kind);

            // The return value is the number of frames plotted.
            Assert.Equal(2, plotter.ExecutePlotTask(PlotPages.Infos(plotter, kind), Doc));

            List<string> pages = PlotPages.All();
            Assert.Equal(2, pages.Count);
            string ext = kind == "dwf" ? ".dwf" : ".pdf";
            // Files are named from the drawing name plus a 1-based frame index. The real kind
            // writes no files and records device jobs instead.
            Assert.Equal(kind == "real" ? new string[0] : new[] { "Drawing1_1" + ext, "Drawing1_2" + ext },
                PlotFactory.PlottedFiles.Select(Path.GetFileName));
            // The larger frame is expected first, even though it was added second.
            Assert.Equal(new[] { "1000,0 - 2260,891", "0,0 - 420,297" }, pages.Select(p => PlotPages.Field(p, "Window")));
            Assert.Equal(new[] { scaleBig, scaleSmall }, pages.Select(p => PlotPages.Field(p, "Scale")));
            foreach (string p in pages)
            {
                Assert.Equal(device, PlotPages.Field(p, "Device"));
                Assert.Equal("ISO_full_bleed_A3_(420.00_x_297.00_MM)", PlotPages.Field(p, "Media"));
                Assert.Equal("Degrees000", PlotPages.Field(p, "Rotation"));
                Assert.Equal("acad.ctb", PlotPages.Field(p, "StyleSheet"));
                Assert.Equal("Centered", PlotPages.Field(p, "Placement"));
            }
        }

        // 取消：开始前已置 TaskShut，或第一张出图时在进度框点取消
        [Theory]
        [InlineData("pdf", false, 0)]
        [InlineData("pdf", true, 1)]
        [InlineData("dwf", false, 0)]
        [InlineData("dwf", true, 1)]
        [InlineData("real", false, 0)]
        [InlineData("real", true, 1)]
        public void CancellingStopsBeforeTheNextFrame(string kind, bool fromDialog, int plotted)
        {
            Frames(3);
            AbstractPlotter plotter = PlotPages.Plotter(kind);
            var cancelled = new List<string>();
            // Receives the name of the drawing whose task was cancelled.
            plotter.OnExecuteCancel = cancelled.Add;
            // Cancelling from the start callback lets the first frame finish, so one page is
            // expected. Setting TaskShut beforehand stops the task before any frame, so none is
            // expected.
            if (fromDialog) plotter.OnExecuteStart = _ => PlotProgressDialog.Last.Cancel();
            else Singleton<ExportTaskShut>.Instance.TaskShut = true;

            int count = plotter.ExecutePlotTask(PlotPages.Infos(plotter, kind), Doc);

            Assert.Equal(plotted, count);
            Assert.Equal(plotted, PlotPages.All().Count);
            Assert.Equal(new[] { "Drawing1.dwg" }, cancelled);
            // The singleton outlives this test, so the flag is cleared for the tests that follow.
            Singleton<ExportTaskShut>.Instance.TaskShut = false;
        }

        [Theory]
        [InlineData("dwf")]
        [InlineData("real")]
        public async Task ExecutePlotTaskAsyncReportsStartProgressAndCompletion(string kind)
        {
            Frames(3);
            AbstractPlotter plotter = PlotPages.Plotter(kind);
            // Inline UI invocation keeps the callback order deterministic for the list comparison.
            plotter.InvokeUiThreadAction = new PlotUiThread();
            var calls = new List<string>();
            plotter.OnExecuteTaskStartAsync = () => { calls.Add("start"); return Task.CompletedTask; };
            plotter.OnExecuteTaskUpdateAsync = (p, index, ms, ok) => { calls.Add(p + "/" + index + "/" + ok); return Task.CompletedTask; };
            plotter.OnExecuteTaskCompleteAsync = () => { calls.Add("complete"); return Task.CompletedTask; };

            await plotter.ExecutePlotTaskAsync(PlotPages.Infos(plotter, kind), Doc);

            // The percentage is the integer (index + 1)·100 / count: with 3 frames this gives
            // 100/3 = 33, 200/3 = 66 and 300/3 = 100.
            Assert.Equal(new[] { "start", "33/0/True", "66/1/True", "100/2/True", "complete" }, calls);
            Assert.Equal(new[] { "0,0 - 420,297", "1000,0 - 1420,297", "2000,0 - 2420,297" }, PlotPages.All().Select(p => PlotPages.Field(p, "Window")));
        }

        [Fact]
        public async Task DwfDefaultProgressShowsTheGivenTitleAndCountsFinishedFrames()
        {
            Frames(2);
            AbstractPlotter plotter = PlotterFactory.Instance.GetDWFPlotter();
            plotter.InvokeUiThreadAction = new PlotUiThread();
            var calls = new List<string>();
            plotter.OnExecuteTaskUpdateAsync = (p, index, ms, ok) => { calls.Add(p + "/" + index + "/" + ok); return Task.CompletedTask; };

            await plotter.ExecutePlotTaskAsyncWithDefaultProgress(PlotPages.Infos(plotter, "dwf"), Doc, "(2-5)");

            // With two frames the same formula gives 50 and then 100.
            Assert.Equal(new[] { "50/0/True", "100/1/True" }, calls);
            Assert.Equal(2, PlotFactory.PlottedFiles.Count);
            Assert.Equal("(2-5)", PlotProgressDialog.Last.get_PlotMsgString(PlotMessageIndex.DialogTitle));
            // The caption reports finished frames over the total.
            Assert.Equal("任务进度:2/2", PlotProgressDialog.Last.get_PlotMsgString(PlotMessageIndex.SheetProgressCaption));
        }

        // The printer plotter's loop, writing files so that a frame's file can fail
        static AbstractPlotter FilePlotter(string kind) =>
            kind == "real" ? new PdfPlotter(new PlotStrategyFactory().GetDefaultPlotStrategy()) : PlotPages.Plotter(kind);

        // 第一个图框的输出文件写不出（同名文件夹已在）：该图框不计数、不报完成，其余照常
        [Theory]
        [InlineData("pdf")]
        [InlineData("dwf")]
        [InlineData("real")]
        public void AFrameWhoseFileCannotBeWrittenIsNotCounted(string kind)
        {
            Frames(2);
            AbstractPlotter plotter = FilePlotter(kind);
            List<PlotFrameInfo> infos = PlotPages.Infos(plotter, kind);
            // A folder at the first frame's output path makes writing that file fail while the
            // second frame still writes.
            Directory.CreateDirectory(infos[0].FileSavePath);
            var ended = new List<string>();
            // Fires only for files that were actually written, for the dwf and real kinds as well.
            plotter.OnExportPdfEnd = d => ended.Add(d.FilePath);

            Assert.Equal(1, plotter.ExecutePlotTask(infos, Doc));

            Assert.Equal(new[] { infos[1].FileSavePath }, ended);
            Assert.Equal(new[] { infos[1].FileSavePath }, PlotFactory.PlottedFiles);
        }

        /// <summary>
        /// In the plain async path the failed frame is still reported, with ok false. The
        /// default-progress path skips it and counts only finished frames: with 3 frames, 1·100/3 =
        /// 33 at index 1 and 66 at index 2.
        /// </summary>
        [Theory]
        [InlineData("dwf", false, "33/0/False 66/1/True 100/2/True")]
        [InlineData("real", false, "33/0/False 66/1/True 100/2/True")]
        [InlineData("dwf", true, "33/1/True 66/2/True")]
        public async Task AsyncPlotsDoNotReportAFrameWhoseFileCannotBeWrittenAsPlotted(string kind, bool defaultProgress, string expected)
        {
            Frames(3);
            AbstractPlotter plotter = FilePlotter(kind);
            plotter.InvokeUiThreadAction = new PlotUiThread();
            var calls = new List<string>();
            plotter.OnExecuteTaskUpdateAsync = (p, index, ms, ok) => { calls.Add(p + "/" + index + "/" + ok); return Task.CompletedTask; };
            List<PlotFrameInfo> infos = PlotPages.Infos(plotter, kind);
            // The same folder trick makes frame 0's file unwritable.
            Directory.CreateDirectory(infos[0].FileSavePath);

            await (defaultProgress ? plotter.ExecutePlotTaskAsyncWithDefaultProgress(infos, Doc, "(1-1)") : plotter.ExecutePlotTaskAsync(infos, Doc));

            Assert.Equal(expected, string.Join(" ", calls));
            // Only frames 2 and 3 appear in the recorded files.
            Assert.Equal(infos.Skip(1).Select(i => i.FileSavePath), PlotFactory.PlottedFiles);
        }

        [Fact]
        public async Task DwfSinglePlotFaultsWhenTheFileCannotBeWritten()
        {
            Frames(1);
            AbstractPlotter plotter = PlotterFactory.Instance.GetDWFPlotter();
            plotter.InvokeUiThreadAction = new PlotUiThread();
            PlotFrameInfo info = PlotPages.Infos(plotter, "dwf")[0];
            Directory.CreateDirectory(info.FileSavePath);

            // The single-frame path reports the failure as a faulted task, not as a count.
            await Assert.ThrowsAnyAsync<Exception>(() => plotter.ExecuteSinglePlotTaskAsync(info, Doc));
            Assert.Empty(PlotFactory.PlottedFiles);
        }

        // 回调让出线程后，出图回到图纸所在线程继续
        [Theory]
        [InlineData("dwf", false)]
        [InlineData("real", false)]
        [InlineData("dwf", true)]
        public async Task AsyncPlotsResumeOnTheDocumentThreadAfterACallbackYields(string kind, bool defaultProgress)
        {
            Frames(2);
            AbstractPlotter plotter = PlotPages.Plotter(kind);
            // Disposing the DocumentThread at the end of the block completes its queue, and its
            // thread exits.
            using (var ui = new DocumentThread())
            {
                plotter.InvokeUiThreadAction = ui;
                var threads = new List<int>();
                // Task.Yield makes each callback resume off the current thread, since a new Thread
                // has no SynchronizationContext. Continuing on the document thread afterwards
                // therefore depends on the plotter going back through InvokeUiThreadAction.
                plotter.OnExecuteTaskStartAsync = async () => await Task.Yield();
                plotter.OnExecuteTaskUpdateAsync = async (p, index, ms, ok) => { threads.Add(Environment.CurrentManagedThreadId); await Task.Yield(); };
                plotter.OnExecuteTaskCompleteAsync = async () => await Task.Yield();
                List<PlotFrameInfo> infos = PlotPages.Infos(plotter, kind);
                Task plot = null;

                // Only starting the plot happens on the document thread, and the task is awaited
                // here. If it were awaited inside, the document thread would be blocked, and it is
                // needed to run the marshalled work.
                ui.InvokeOnUIThread(() => plot = defaultProgress ? plotter.ExecutePlotTaskAsyncWithDefaultProgress(infos, Doc, "(1-1)") : plotter.ExecutePlotTaskAsync(infos, Doc));
                await plot;

                // One id per frame, and both must be the document thread's.
                Assert.Equal(new[] { ui.Id, ui.Id }, threads);
                Assert.Equal(2, PlotPages.All().Count);
            }
        }

        // 异步生成文件：引擎在调用线程上走完，包括 EndPlot
        [Theory]
        [InlineData("file")]
        [InlineData("alt")]
        [InlineData("device")]
        public async Task FileGenerationAsyncPlotsOnTheCallingThreadAndEndsThePlot(string writer)
        {
            PlotDwg.New();
            string file = Path.Combine(PlotDwg.Tmp, "page.pdf");
            using (PlotEngine engine = PlotFactory.CreatePublishEngine())
            {
                // The plot is begun before handing the engine to the writer, which is expected to
                // carry the rest of the plot through to its end.
                engine.BeginPlot(null, null);
                var info = new PlotInfo { OverrideSettings = new PlotSettings(true) };
                // The "device" case uses PlotNoFileWriter, which records a device job rather than
                // a file.
                await (writer == "file" ? new PlotFileWriter().FileGenerationAsync(engine, info, new PlotPageInfo(), "Drawing1", file)
                    : writer == "alt" ? new PlotFileWriterAlt().FileGenerationAsync(engine, info, new PlotPageInfo(), "Drawing1", file)
                    : new PlotNoFileWriter().FileGenerationAsync(engine, info, new PlotPageInfo(), "Drawing1", file));

                // A second EndPlot fails with a message naming PlotEnded, which shows the writer
                // already ended the plot on this thread.
                Assert.Contains("at PlotEnded", Assert.Throws<InvalidOperationException>(() => engine.EndPlot(null)).Message);
            }
            Assert.Single(writer == "device" ? PlotFactory.DeviceJobs : PlotFactory.PlottedFiles);
        }

        /// <summary>
        /// The frame runs from the origin to (w, h), so h &gt; w makes it portrait.
        /// </summary>
        static PlotFrameInfo Info(double w, double h) =>
            new PlotFrameInfo { PlotFrame = new PlotFrame(new Core_Point2d(0, 0), new Core_Point2d(w, h)) };

        // 竖放图框（高>宽）时 0°/90° 对调；图框自带样式表优先
        [Theory]
        [InlineData(297, 420, Enum_Type_Rotation.Angle0, PlotRotation.Degrees090, null)]
        [InlineData(297, 420, Enum_Type_Rotation.Angle90, PlotRotation.Degrees000, "frame.ctb")]
        [InlineData(420, 297, Enum_Type_Rotation.Angle0, PlotRotation.Degrees000, "frame.ctb")]
        [InlineData(420, 297, Enum_Type_Rotation.Angle90, PlotRotation.Degrees090, null)]
        public void PlotSettingValidatorStrategySwapsRotationForPortraitFrames(double w, double h, Enum_Type_Rotation rotation, PlotRotation expected, string style)
        {
            PlotDwg.New();
            var ps = new PlotSettings(true);
            // Rotation is preset to 180° so that the assertion proves the strategy overwrites it.
            PlotSettingsValidator.Current.SetPlotRotation(ps, PlotRotation.Degrees180);
            PlotFrameInfo info = Info(w, h);
            info.Rotation = rotation;
            info.PlotStyle = style;

            // The settings object is changed in place, and it is the only output checked.
            new PlotSettingValidatorStrategy().GetPlotSettingValidator(ps, new Extents2d(0, 0, w, h), info);

            Assert.Equal(expected, ps.PlotRotation);
            // A frame's own style sheet wins; when it has none, monochrome.ctb is used.
            Assert.Equal(style ?? "monochrome.ctb", ps.CurrentStyleSheet);
            Assert.Equal(PlotType.Window, ps.PlotType);
            Assert.True(ps.UseStandardScale && ps.StdScaleType == StdScaleType.ScaleToFit);
            Assert.Equal(new Point2d(w, h), ps.PlotWindowArea.MaxPoint);
        }

        // 实际比例：Scale 为分母，非数字按 1；不居中时用偏移
        [Theory]
        [InlineData("100", true, 100)]
        [InlineData("2.5", false, 2.5)]
        [InlineData("abc", true, 1)]
        public void PlotSettingsValidatorProviderSetsTheFrameScale(string scale, bool center, double denominator)
        {
            // Scale is read as the denominator of a 1:n custom scale. For example, "100" gives
            // 1:100, and "abc", which is not numeric, gives 1:1.
            PlotDwg.New();
            var ps = new PlotSettings(true);
            PlotFrameInfo info = Info(420, 297);
            info.Scale = scale;
            info.PlotCenter = center;
            info.Offset = new Core_Point2d(5, 7);
            // Unlike the strategy above, this provider ignores the frame's style and always
            // expects monochrome.ctb.
            info.PlotStyle = "frame.ctb";

            new PlotSettingsValidatorProvider().GetPlotSettingValidator(ps, new Extents2d(0, 0, 420, 297), info);

            Assert.False(ps.UseStandardScale);
            Assert.Equal(1.0, ps.CustomPrintScale.Numerator);
            Assert.Equal(denominator, ps.CustomPrintScale.Denominator);
            Assert.Equal(center, ps.PlotCentered);
            // A centered plot keeps origin (0,0); otherwise the frame's Offset (5,7) becomes the
            // plot origin.
            Assert.Equal(center ? new Point2d(0, 0) : new Point2d(5, 7), ps.PlotOrigin);
            Assert.Equal("monochrome.ctb", ps.CurrentStyleSheet);
            Assert.Equal(PlotType.Window, ps.PlotType);
        }
    }
}
