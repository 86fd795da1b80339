/*
 * Plots a list of drawing frames from an AutoCAD document in two ways: a blocking loop driven by a
 * native progress dialog, and an async loop that reports through awaited callbacks. Both lock the
 * document and open one transaction for the whole run. For each frame they bring it into view and
 * get the layout, plot info, settings and validator from the injected strategy. They then set the
 * plotter and paper size and hand a fresh publish engine to the PDF generation strategy. A shared
 * shut flag checked before each frame stops the run, and per-frame failures inside the try are
 * logged so the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.DataClass;
using Autodesk.AutoCAD.ApplicationServices;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Common;
using Autodesk.AutoCAD.Geometry;
using Plotting;



namespace DwfExport
{
    /// <summary>
    /// 打印 功能 
    /// </summary>
    public class PdfPlotter : AcadPlotter
    {
        /// <summary>
        /// Hands the strategy to the base class; every per-step policy below is reached through
        /// plotStrategy.
        /// </summary>
        public PdfPlotter(PlotStrategy strategy) : base(strategy)
        {
        }

       /// <summary>
       /// Prints each frame in the list to its own file and returns how many were counted as
       /// produced; a frame whose setup or file generation throws is logged and skipped without
       /// counting.
       /// </summary>
       public override int ExecutePlotTask(List<PlotFrameInfo> plotFrameInfoList, object plottableObject, string fileCountMessage = "(1-1)")
        {
            int fileCount = 0;
            // plottableObject must be a Document: the as-cast gives null otherwise and the next
            // line throws NullReferenceException.
            Autodesk.AutoCAD.ApplicationServices.Document doc = plottableObject as Document;
            Database db = doc.Database;
            // The lock and the single transaction span the whole loop, so all frames work in one
            // transaction, committed only after EndPlot.
            using (doc.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    // Listeners receive the complete frame list before any frame is plotted.
                    OnGetPlotFrameFormDwgComplete?.Invoke(plotFrameInfoList);
                    // The dialog title joins the document name, ".dwg " and the count message,
                    // e.g. "Sheet1.dwg (1-1)", and the dialog is sized to the number of frames.
                    var progressDialog = plotStrategy.PlotProgressDialogStrategy.GetPlotProgressDialog((GetCurrentDocumentName() + ".dwg "+ fileCountMessage), plotFrameInfoList.Count) as PlotProgressDialog;
                    for (int i = 0; i < plotFrameInfoList.Count; i++)
                    {
                        PlotFrameInfo item = plotFrameInfoList[i];
                        // Either cancel on the dialog sets the process-wide shut flag, which this
                        // method does not clear; the check runs before each frame, so a sheet
                        // already plotting finishes first.
                        if (progressDialog.IsPlotCancelled || progressDialog.IsSheetCancelled)
                        {
                            Singleton<ExportTaskShut>.Instance.TaskShut = true;
                        }
                        if (Singleton<ExportTaskShut>.Instance.TaskShut == true)
                        {
                            OnExecuteCancel?.Invoke(GetCurrentDocumentFullName());
                            break;
                        }

                        // The frame is brought into view before the layout and extents are taken
                        // for it.
                        base.LookAt(item.PlotFrame);

                        //设置并获取布局
                        Layout curLayout = plotStrategy.LayoutStrategy.GetLayout(trans) as Layout;

                        // These lookups, like the layout above, sit outside the try, so an
                        // exception from them leaves the whole method instead of skipping the
                        // frame.
                        PlotInfo plotInfo = plotStrategy.PlotInfoStragtegy.GetPlotInfo(curLayout) as PlotInfo;
                        PlotSettings plotSetting = plotStrategy.PlotSettingStragtegy.GetPlotSetting(curLayout) as PlotSettings;

                        //设置打印机和介质
                        var extentsToPlot = LocalPointToWorldPoint(item.PlotFrame);
                        // The validator is obtained with the frame's world extents and the frame
                        // itself; the configuration name and units are set through it inside the
                        // try.
                        PlotSettingsValidator pltSettingValidator = plotStrategy.PlotSettingValidatorStragtegy.GetPlotSettingValidator(plotSetting, extentsToPlot, item) as PlotSettingsValidator;

                        try
                        {
                            // A new publish engine is created and disposed for each frame.
                            using (PlotEngine engine = PlotFactory.CreatePublishEngine())
                            {
                                //设置打印配置和大小
                                pltSettingValidator.SetPlotConfigurationName(plotSetting, item.RealPlotterName, item.Plotsize);
                                // Paper units are fixed to millimetres for every frame, after the
                                // configuration name is set.
                                pltSettingValidator.SetPlotPaperUnits(plotSetting, PlotPaperUnit.Millimeters);

                                //将plotSetting附加到plotInfo 和 plotInfoValidator上
                                plotInfo.OverrideSettings = plotSetting;
                                // Its result is discarded; plotInfo must already hold the
                                // overriding settings when it is called.
                                plotStrategy.PlotInfoValidatorStragtgy.GetPlotInfoValidator(plotInfo);
                                // The index is zero-based and sent with the total, e.g. the third
                                // of five frames reports 2 and 5.
                                OnExecuteStart?.Invoke(new PlotPdfProgressData(item.FileSavePath,plotFrameInfoList.Count,i));

                                //Start PlotJob
                                // The progress dialog is passed to the engine so its cancel
                                // buttons are live while this sheet plots.
                                engine.BeginPlot(progressDialog, null);
                                // Errors while generating the file go on to the outer catch, so
                                // the frame neither counts toward fileCount nor raises
                                // OnExportPdfEnd.
                                try
                                {
                                    using (PlotPageInfo ppi = new PlotPageInfo())
                                    {
                                        // Progress is updated before this frame's file is
                                        // generated.
                                        plotStrategy.UpdatePlotProgressStrategy.UpdatePlotProgress(progressDialog, plotFrameInfoList.Count, i);

                                        plotStrategy.PdfGenerationStrategy.FileGeneration(engine, plotInfo, ppi, doc.Name, item.FileSavePath);
                                        // Share of frames finished, truncated: the third of four
                                        // (i = 2) gives 3.0 / 4 * 100 = 75; the 1.0 keeps the
                                        // division in floating point.
                                        int process = (int)((i + 1.0) / plotFrameInfoList.Count * 100);
                                        progressDialog.SheetProgressPos = process;
                                    }

                                }
                                catch { throw; }
                                // Counted only after FileGeneration returned, so the result is the
                                // number of frames that produced a file without throwing.
                                fileCount += 1;
                                OnExportPdfEnd?.Invoke(new PlotPdfProgressData(item.FileSavePath,plotFrameInfoList.Count,i));

                            }

                        }
                        catch (System.Exception ex)
                        {
                            // Only the message is logged; the loop carries on with the next frame.
                            Singleton<Logger>.Instance.Error(ex.Message);

                        }
                    }
                    // EndPlot runs whether the loop finished or broke on cancel, and before the
                    // commit.
                    plotStrategy.EndPlotStrategy.EndPlot(progressDialog, null, plotFrameInfoList.Count);
                    trans.Commit();

                }
            }
            return fileCount;
        }


        /// <summary>
        /// Awaits the async plot loop below with the same frames and document.
        /// </summary>
        public override async Task ExecutePlotTaskAsyncWithDefaultProgress(List<PlotFrameInfo> plotFrameInfoList, object plottableObject, string fileCountMessage)
        {
             await ExecutePlotTaskAsync(plotFrameInfoList, plottableObject);
        }

        /// <summary>
        /// Async counterpart with no progress dialog and no return value; start, per-frame update
        /// and completion are reported through awaited callbacks.
        /// </summary>
        public override async Task ExecutePlotTaskAsync(List<PlotFrameInfo> plotFrameInfoList, object plottableObject)
        {
            int fileCount = 0;
            Autodesk.AutoCAD.ApplicationServices.Document doc = plottableObject as Document;
            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    OnGetPlotFrameFormDwgComplete?.Invoke(plotFrameInfoList);

                    // 启动任务
                    if (OnExecuteTaskStartAsync != null)
                        await ResumeOnUiThread(OnExecuteTaskStartAsync());

                    // 逐个处理图框
                    for (int i = 0; i < plotFrameInfoList.Count; i++)
                    {
                        PlotFrameInfo item = plotFrameInfoList[i];

                        // 检查取消
                        if (Singleton<ExportTaskShut>.Instance.TaskShut == true)
                        {
                            OnExecuteCancel?.Invoke(GetCurrentDocumentFullName());
                            break;
                        }


                       
                        // View, layout and extents work is marshalled to the UI thread; the
                        // awaits in this method also resume there, through the same invoker.
                        if (InvokeUiThreadAction != null)
                            InvokeUiThreadAction.InvokeOnUIThread(() => base.LookAt(item.PlotFrame));

                        // Assigned only inside the lambda, so it stays null unless the invoker is
                        // set and runs the action.
                        Layout curLayout = null;
                        if (InvokeUiThreadAction != null)
                            InvokeUiThreadAction.InvokeOnUIThread(() => curLayout = plotStrategy.LayoutStrategy.GetLayout(trans) as Layout);

                        PlotInfo plotInfo = plotStrategy.PlotInfoStragtegy.GetPlotInfo(curLayout) as PlotInfo;
                        PlotSettings plotSetting = plotStrategy.PlotSettingStragtegy.GetPlotSetting(curLayout) as PlotSettings;

                        // Starts as an empty Extents2d and is replaced only inside the UI-thread
                        // action; the cast requires LocalPointToWorldPoint to return an Extents2d.
                        Extents2d extentsToPlot = new Extents2d();
                        if (InvokeUiThreadAction != null)
                            InvokeUiThreadAction.InvokeOnUIThread(() => extentsToPlot = (Extents2d)LocalPointToWorldPoint(item.PlotFrame));

                        PlotSettingsValidator pltSettingValidator = plotStrategy.PlotSettingValidatorStragtegy.GetPlotSettingValidator(plotSetting, extentsToPlot, item) as PlotSettingsValidator;

                        // 计时，统计单张耗时
                        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

                        //启动
                        bool isPlotSuccess = false;
                        // The stopwatch runs from before engine creation until after the progress
                        // math, so costTime covers configuration, generation and failed attempts
                        // alike.
                        try
                        {
                            using (PlotEngine engine = PlotFactory.CreatePublishEngine())
                            {
                                
                                pltSettingValidator.SetPlotConfigurationName(plotSetting, item.RealPlotterName, item.Plotsize);
                                pltSettingValidator.SetPlotPaperUnits(plotSetting, PlotPaperUnit.Millimeters);

                                plotInfo.OverrideSettings = plotSetting;
                                plotStrategy.PlotInfoValidatorStragtgy.GetPlotInfoValidator(plotInfo);
                                OnExecuteStart?.Invoke(new PlotPdfProgressData(item.FileSavePath, plotFrameInfoList.Count, i));

                                //Start PlotJob
                                // No progress dialog is passed, so the engine shows none and a
                                // cancel is seen only through the shut flag between frames.
                                engine.BeginPlot(null, null);
                                try
                                {
                                    using (PlotPageInfo ppi = new PlotPageInfo())
                                    {
                                        plotStrategy.PdfGenerationStrategy.FileGeneration(engine, plotInfo, ppi, doc.Name, item.FileSavePath);
                                    }
                                }
                                catch { throw; }

                                // Reached only when file generation succeeded; any failure goes on
                                // to the outer catch and leaves it false.
                                isPlotSuccess = true;
                                OnExportPdfEnd?.Invoke(new PlotPdfProgressData(item.FileSavePath, plotFrameInfoList.Count, i));
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Singleton<Logger>.Instance.Error(ex.Message);
                        }
                        // Unlike the blocking method, this count rises for every attempted frame,
                        // failed or not, so progress measures frames processed while isPlotSuccess
                        // carries the outcome.
                        fileCount++;
                        // For example 1 of 3 frames gives 33 after truncation; the last frame of
                        // an uncancelled run gives 100.
                        int progress = (int)((double)fileCount / plotFrameInfoList.Count * 100);

                        stopwatch.Stop();
                        // Elapsed milliseconds truncated to an int.
                        int costTime = (int)stopwatch.Elapsed.TotalMilliseconds;

                        // The callback gets the frame's own Index, not the loop position i.
                        if (OnExecuteTaskUpdateAsync != null)
                            await ResumeOnUiThread(OnExecuteTaskUpdateAsync(progress, item.Index,costTime, isPlotSuccess));
                    }

                    // 任务完成
                    if (OnExecuteTaskCompleteAsync != null)
                        await ResumeOnUiThread(OnExecuteTaskCompleteAsync());

                    // Committed only after the completion callback has been awaited.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Returns a fixed mode label for this plotter.
        /// </summary>
        public override string GetPlotterMode()
        {
            return "打印机";
        }
    }
}
