/*
 * Plots each drawing frame of an AutoCAD document to a DWF file through the "Acad_DWF_Eplot.pc3"
 * device. The methods follow one path: lock the document, open one transaction, and work through
 * the frames in list order. For each frame they move the view to it, read the layout, plot info
 * and settings, convert the frame to world extents, and configure the validator. They then run a
 * fresh publish engine and report through the inherited events or async callbacks. Every step is
 * delegated to the strategies held in plotStrategy. The batch methods stop early when the shared
 * ExportTaskShut singleton flag is set, and commit the transaction only after the loop.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.ThreadInvoke;
using Plotting;
using System.Diagnostics;

namespace DwfExport
{
    /// <summary>
    /// The three overrides at the end give the DWF device name, file extension and mode; each
    /// plotting method builds its configuration name from GetDeviceName.
    /// </summary>
    public class DwfPlotter : AcadPlotter
    {
        public DwfPlotter(PlotStrategy plotStrategy) : base(plotStrategy)
        {
        }

        /// <summary>
        /// 执行打印任务
        /// </summary>
        /// <param name="plotFrameInfos">图框数据</param>
        /// <param name="doc">打印文档</param>
        /// <param name="progressDialogValue">打印进度条标识符</param>
        /// <returns>返回打印成功的个数</returns>
        public override int ExecutePlotTask(List<PlotFrameInfo> plotFrameInfos, object doc, string progressDialogValue = "(1-1)")
        {
            // Counts only frames whose file generation returned without throwing; a failed frame
            // is logged and the loop moves on, so the returned value can be below
            // plotFrameInfos.Count.
            var successCount = 0;
            // doc must be a Document; any other object makes the as-cast yield null, and the next
            // line then throws a NullReferenceException before any lock is taken.
            var document = doc as Document;
            Database db = document.Database;
            // The lock and the single transaction span the whole batch. Setup steps such as
            // LookAt, GetLayout and the validator sit outside the try, so an exception there
            // leaves the method and the transaction is disposed without Commit.
            using (document.LockDocument())
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // Listeners receive the full frame list before the progress dialog exists.
                OnGetPlotFrameFormDwgComplete?.Invoke(plotFrameInfos);
                // The dialog title is the document name, ".dwg " and progressDialogValue; for a
                // name "Plan" and the default value it reads "Plan.dwg (1-1)".
                PlotProgressDialog plotProgressDialog = (PlotProgressDialog)plotStrategy.PlotProgressDialogStrategy.GetPlotProgressDialog(GetCurrentDocumentName() + ".dwg "+ progressDialogValue, plotFrameInfos.Count);
                for (int i = 0; i < plotFrameInfos.Count; i++)
                {
                    PlotFrameInfo plotFrameInfo = plotFrameInfos[i];
                    // Either cancel button sets the singleton flag, so any other loop that reads
                    // ExportTaskShut sees the cancellation too, not only this one.
                    if (plotProgressDialog.IsPlotCancelled || plotProgressDialog.IsSheetCancelled)
                    {
                        Singleton<ExportTaskShut>.Instance.TaskShut = true;
                    }
                    // The flag is read only before a frame starts, so a cancel pressed mid-frame
                    // takes effect at the next frame; after the break, EndPlot and Commit still
                    // run.
                    if (Singleton<ExportTaskShut>.Instance.TaskShut)
                    {
                        OnExecuteCancel?.Invoke(GetCurrentDocumentFullName());
                        break;
                    }
                    // The order matters: the view must be on the frame before the layout and
                    // extents are read, and the validator is built from the settings and extents
                    // obtained just above.
                    LookAt(plotFrameInfo.PlotFrame);
                    Layout layout = (Layout)plotStrategy.LayoutStrategy.GetLayout(trans);
                    PlotInfo plotInfo = (PlotInfo)plotStrategy.PlotInfoStragtegy.GetPlotInfo(layout);
                    PlotSettings plotSettings = (PlotSettings)plotStrategy.PlotSettingStragtegy.GetPlotSetting(layout);

                    // Kept as object because the validator strategy takes the extents in that
                    // form.
                    object dExtentsToPlot = LocalPointToWorldPoint(plotFrameInfo.PlotFrame);
                    PlotSettingsValidator plotSettingsValidator = (PlotSettingsValidator)plotStrategy.PlotSettingValidatorStragtegy.GetPlotSettingValidator(plotSettings, dExtentsToPlot, plotFrameInfo);
                    try
                    {
                        // A new publish engine is created per frame and disposed when the frame
                        // ends, whether it succeeded or not, so no engine carries over between
                        // frames.
                        using (var engine = PlotFactory.CreatePublishEngine())
                        {
                            // For a frame the configuration becomes "Acad_DWF_Eplot.pc3" with the
                            // frame's Plotsize. Units are set next, then the settings are attached
                            // as the override.
                            plotSettingsValidator.SetPlotConfigurationName(plotSettings, GetDeviceName() + ".pc3", plotFrameInfo.Plotsize);
                            plotSettingsValidator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);
                            plotInfo.OverrideSettings = plotSettings;
                            // Runs after OverrideSettings is assigned, so the validation covers
                            // the frame's own settings.
                            plotStrategy.PlotInfoValidatorStragtgy.GetPlotInfoValidator(plotInfo);
                            // Fires before BeginPlot, so a listener sees a start event even for a
                            // frame that later fails.
                            OnExecuteStart?.Invoke(new PlotPdfProgressData(plotFrameInfo.FileSavePath, plotFrameInfos.Count, i));
                            //打印动作
                            // This engine shows the batch dialog, so cancel buttons and sheet
                            // progress come from the same dialog checked at the top of the loop.
                            engine.BeginPlot(plotProgressDialog, null);
                            try
                            {
                                using (PlotPageInfo pageinfo = new PlotPageInfo())
                                {
                                    plotStrategy.UpdatePlotProgressStrategy.UpdatePlotProgress(plotProgressDialog, plotFrameInfos.Count, i);
                                    plotStrategy.PdfGenerationStrategy.FileGeneration(engine, plotInfo, pageinfo, document.Name, plotFrameInfo.FileSavePath);
                                    // Sheet progress from the loop index; with 4 frames, i = 0
                                    // gives 25 and i = 2 gives 75; with 3 frames, i = 0 gives 33
                                    // because the cast truncates.
                                    int progress = (int)((i + 1) / (double)plotFrameInfos.Count * 100);
                                    plotProgressDialog.SheetProgressPos = progress;
                                }
                            }
                            catch
                            {
                                // A frame whose file was not written goes on to the outer catch,
                                // so it is neither counted nor reported as ended.
                                throw;
                            }
                            // Reached only when FileGeneration returned normally, so the count and
                            // the end event match written files.
                            successCount++;
                            OnExportPdfEnd?.Invoke(new PlotPdfProgressData(plotFrameInfo.FileSavePath, plotFrameInfos.Count, i));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Only the message is logged, without the stack trace; the loop continues
                        // with the next frame.
                        Singleton<Logger>.Instance.Error(ex.Message);
                    }

                }
                // Runs after a full pass and after a cancel break alike, closing the dialog opened
                // above.
                plotStrategy.EndPlotStrategy.EndPlot(plotProgressDialog, null, plotFrameInfos.Count);
                trans.Commit();
            }
            // With an empty list the loop never runs, and the method returns 0 after EndPlot and
            // Commit.
            return successCount;
        }

        /// <summary>
        /// 异步执行打印任务
        /// </summary>
        /// <param name="plotFrameInfos">图框数据</param>
        /// <param name="doc">打印文档</param>
        public override async Task ExecutePlotTaskAsync(List<PlotFrameInfo> plotFrameInfos, object doc)
        {
            // Unlike the synchronous method, this counter advances for every frame that gets past
            // the cancel check, success or not; the outcome travels separately in isPlotSuccess.
            var successCount = 0;
            var document = doc as Document;
            Database db = document.Database;
            using (document.LockDocument())
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                OnGetPlotFrameFormDwgComplete?.Invoke(plotFrameInfos);
                // The start callback is awaited before the first frame, so the caller can prepare
                // its UI before any plotting.
                if (OnExecuteTaskStartAsync != null)
                {
                    await ResumeOnUiThread(OnExecuteTaskStartAsync());
                }

                for (int i = 0; i < plotFrameInfos.Count; i++)
                {
                    // No dialog is used here, so the shared singleton flag is the only way to stop
                    // the loop.
                    PlotFrameInfo plotFrameInfo = plotFrameInfos[i];
                    // 取消判断
                    if (Singleton<ExportTaskShut>.Instance.TaskShut)
                    {
                        if (OnExecuteCancel != null)
                        OnExecuteCancel(GetCurrentDocumentFullName());
                        break;
                    }

                    // 定位
                    if (InvokeUiThreadAction != null)InvokeUiThreadAction.InvokeOnUIThread(() => LookAt(plotFrameInfo.PlotFrame));
                    // 读取布局
                    Layout layout = null;
                    // When InvokeUiThreadAction is null the lambdas never run: layout stays null
                    // and the extents stay default, and those values go on to the plot info,
                    // settings and validator strategies.
                    if (InvokeUiThreadAction != null) InvokeUiThreadAction.InvokeOnUIThread(() =>
                    {
                        layout = (Layout)plotStrategy.LayoutStrategy.GetLayout(trans);
                    });
                    // 获取PlotInfo
                    PlotInfo plotInfo = (PlotInfo)plotStrategy.PlotInfoStragtegy.GetPlotInfo(layout);
                    PlotSettings plotSettings = (PlotSettings)plotStrategy.PlotSettingStragtegy.GetPlotSetting(layout);

                    // 转换坐标
                    Extents2d dExtentsToPlot = default;
                    if (InvokeUiThreadAction != null) InvokeUiThreadAction.InvokeOnUIThread(() =>
                    {
                        // The object returned by the conversion is cast to Extents2d here; any
                        // other type throws InvalidCastException inside the UI-thread call.
                        dExtentsToPlot = (Extents2d)LocalPointToWorldPoint(plotFrameInfo.PlotFrame);
                    });
                    // 设置打印对象
                    PlotSettingsValidator plotSettingsValidator = (PlotSettingsValidator)plotStrategy.PlotSettingValidatorStragtegy.GetPlotSettingValidator(plotSettings, dExtentsToPlot, plotFrameInfo);

                    // Timing starts after the UI-thread setup, so executeTime covers
                    // configuration, plotting and the end event but not the view move or layout
                    // read.
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    bool isPlotSuccess = false;

                    try
                    {
                        using (var engine = PlotFactory.CreatePublishEngine())
                        {
                            plotSettingsValidator.SetPlotConfigurationName(plotSettings, GetDeviceName() + ".pc3", plotFrameInfo.Plotsize);
                            plotSettingsValidator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);
                            plotInfo.OverrideSettings = plotSettings;
                            plotStrategy.PlotInfoValidatorStragtgy.GetPlotInfoValidator(plotInfo);

                            // 通知开始打印
                            OnExecuteStart?.Invoke(new PlotPdfProgressData(plotFrameInfo.FileSavePath, plotFrameInfos.Count, i));

                            // 打印动作
                            // No dialog is passed in this path. Progress reaches the caller only
                            // through OnExecuteTaskUpdateAsync.
                            engine.BeginPlot(null, null);
                            
                            try
                            {
                                using (PlotPageInfo pageInfo = new PlotPageInfo())
                                {
                                    plotStrategy.PdfGenerationStrategy.FileGeneration(engine, plotInfo, pageInfo, document.Name, plotFrameInfo.FileSavePath);
                                }

                            }
                            catch
                            {
                                throw;
                            }
                            // Reached only when the file was written; a failure goes on to the
                            // outer catch and the frame is reported with the flag false.
                            isPlotSuccess = true;
                            OnExportPdfEnd?.Invoke(new PlotPdfProgressData(plotFrameInfo.FileSavePath, plotFrameInfos.Count, i));

                        }
                    }
                    catch (Exception ex)
                    { Singleton<Logger>.Instance.Error(ex.Message); }

                    // 计算进度
                    successCount++;
                    // Counts frames handled, not frames written; with 4 frames, after the third
                    // one progressBar is 75 even if that frame failed, and with 3 frames the first
                    // gives 33 after truncation.
                    int progressBar = (int)((successCount / (double)plotFrameInfos.Count) * 100);
                    stopwatch.Stop();
                    // Milliseconds are truncated to a whole number by the int cast.
                    int executeTime = (int)stopwatch.Elapsed.TotalMilliseconds;

                    if (OnExecuteTaskUpdateAsync != null)
                    {
                        // Sent for every handled frame, failed ones included, and carries
                        // plotFrameInfo.Index rather than the loop position i.
                        await ResumeOnUiThread(OnExecuteTaskUpdateAsync(progressBar, plotFrameInfo.Index, executeTime, isPlotSuccess));
                    }
                }

                // Awaited after a full pass and after a cancel break alike, before the transaction
                // is committed.
                if (OnExecuteTaskCompleteAsync != null)
                {
                    await ResumeOnUiThread(OnExecuteTaskCompleteAsync());
                }

                trans.Commit();
            }

        }

        /// <summary>
        /// Combines the progress dialog of the synchronous path with the async update callback. It
        /// raises no start, end, frame-list or cancel events, and uses progressDialogValue alone as
        /// the dialog title.
        /// </summary>
        public override async Task ExecutePlotTaskAsyncWithDefaultProgress(List<PlotFrameInfo> plotFrameInfos, object doc,string progressDialogValue)
        {
            var successCount = 0;
            var document = doc as Document;
            Database db = document.Database;
            using (document.LockDocument())
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                PlotProgressDialog plotProgressDialog = (PlotProgressDialog)plotStrategy.PlotProgressDialogStrategy.GetPlotProgressDialog(progressDialogValue, plotFrameInfos.Count);
                // Advances on the same path as successCount, after a frame was written, and drives
                // the percentage sent to the update callback.
                var finishedCount = 0;
                for (int i = 0; i < plotFrameInfos.Count; i++)
                {
                    PlotFrameInfo plotFrameInfo = plotFrameInfos[i];
                    if (plotProgressDialog.IsPlotCancelled || plotProgressDialog.IsSheetCancelled)
                    {
                        Singleton<ExportTaskShut>.Instance.TaskShut = true;
                    }
                    if (Singleton<ExportTaskShut>.Instance.TaskShut)
                    {
                        // Breaks without calling OnExecuteCancel; EndPlot and Commit still run
                        // after the loop.
                        break;
                    }

                    // 定位
                    if (InvokeUiThreadAction != null) InvokeUiThreadAction.InvokeOnUIThread(() => LookAt(plotFrameInfo.PlotFrame));
                    // 读取布局
                    Layout layout = null;
                    if (InvokeUiThreadAction != null) InvokeUiThreadAction.InvokeOnUIThread(() =>
                    {
                        layout = (Layout)plotStrategy.LayoutStrategy.GetLayout(trans);
                    });
                    // 获取PlotInfo
                    PlotInfo plotInfo = (PlotInfo)plotStrategy.PlotInfoStragtegy.GetPlotInfo(layout);
                    PlotSettings plotSettings = (PlotSettings)plotStrategy.PlotSettingStragtegy.GetPlotSetting(layout);

                    // 转换坐标
                    Extents2d dExtentsToPlot = default;
                    if (InvokeUiThreadAction != null) InvokeUiThreadAction.InvokeOnUIThread(() =>
                    {
                        dExtentsToPlot = (Extents2d)LocalPointToWorldPoint(plotFrameInfo.PlotFrame);
                    });
                    // 设置打印对象
                    PlotSettingsValidator plotSettingsValidator = (PlotSettingsValidator)plotStrategy.PlotSettingValidatorStragtegy.GetPlotSettingValidator(plotSettings, dExtentsToPlot, plotFrameInfo);

                    Stopwatch stopwatch = Stopwatch.StartNew();
                    bool isPlotSuccess = false;
                    try
                    {
                        using (var engine = PlotFactory.CreatePublishEngine())
                        {
                            plotSettingsValidator.SetPlotConfigurationName(plotSettings, GetDeviceName() + ".pc3", plotFrameInfo.Plotsize);
                            plotSettingsValidator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);
                            plotInfo.OverrideSettings = plotSettings;
                            plotStrategy.PlotInfoValidatorStragtgy.GetPlotInfoValidator(plotInfo);
                            //打印动作
                            engine.BeginPlot(plotProgressDialog, null);
                            try
                            {
                                using (PlotPageInfo pageinfo = new PlotPageInfo())
                                {
                                    // Updates the dialog before the file is generated and sets the
                                    // sheet position after, so the bar moves once the frame is
                                    // done.
                                    plotStrategy.UpdatePlotProgressStrategy.UpdatePlotProgress(plotProgressDialog, plotFrameInfos.Count, i);
                                    plotStrategy.PdfGenerationStrategy.FileGeneration(engine, plotInfo, pageinfo, document.Name, plotFrameInfo.FileSavePath);
                                    int progress = (int)((i + 1) / (double)plotFrameInfos.Count * 100);
                                    plotProgressDialog.SheetProgressPos = progress;
                                }
                            }
                            catch
                            {
                                throw;
                            }
                            successCount++;
                            isPlotSuccess = true;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Singleton<Logger>.Instance.Error(ex.Message);
                        // A failed frame skips the update callback and does not advance
                        // finishedCount; with 4 frames and one failure the last update reports 75.
                        continue;
                    }

                    finishedCount++;
                    // With 4 frames, the second written frame gives 50; with 3 frames, the first
                    // gives 33 after truncation.
                    int progressBar = (int)(finishedCount / (double)plotFrameInfos.Count * 100);
                    stopwatch.Stop();

                    int executeTime = (int)stopwatch.Elapsed.TotalMilliseconds;

                    if (OnExecuteTaskUpdateAsync != null)
                    {
                        // Only written frames reach this call, so isPlotSuccess is true each time
                        // it is sent.
                        await ResumeOnUiThread(OnExecuteTaskUpdateAsync(progressBar, plotFrameInfo.Index, executeTime, isPlotSuccess));
                    }

                }
                // Closes the dialog after a full pass or a cancel break.
                plotStrategy.EndPlotStrategy.EndPlot(plotProgressDialog, null, plotFrameInfos.Count);
                
                trans.Commit();
            }
        }

        /// <summary>
        /// 异步执行单个打印任务
        /// </summary>
        /// <param name="plotFrameInfo">图框数据</param>
        /// <param name="doc">打印文档</param>
        public override async Task ExecuteSinglePlotTaskAsync(PlotFrameInfo plotFrameInfo, object doc)
        {
            // Plots one frame with no cancel check and no progress dialog, and raises none of the
            // start or end events.
            var document = doc as Document;
            Database db = document.Database;
            using (document.LockDocument())
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // 切换到 UI 线程以访问需要 UI 线程的操作
                if (InvokeUiThreadAction != null) InvokeUiThreadAction.InvokeOnUIThread(() => LookAt(plotFrameInfo.PlotFrame));

                // 获取布局
                Layout layout = null;
                // As in the batch methods, a null InvokeUiThreadAction leaves layout null and the
                // extents at their default.
                if (InvokeUiThreadAction != null) InvokeUiThreadAction.InvokeOnUIThread(() =>
                {
                    layout = (Layout)plotStrategy.LayoutStrategy.GetLayout(trans);
                });
                // 获取 PlotInfo
                PlotInfo plotInfo = (PlotInfo)plotStrategy.PlotInfoStragtegy.GetPlotInfo(layout);
                PlotSettings plotSettings = (PlotSettings)plotStrategy.PlotSettingStragtegy.GetPlotSetting(layout);

                // 转换坐标
                Extents2d dExtentsToPlot = default;
                if (InvokeUiThreadAction != null) InvokeUiThreadAction.InvokeOnUIThread(() =>
                {
                    dExtentsToPlot = (Extents2d)LocalPointToWorldPoint(plotFrameInfo.PlotFrame);
                });

                // 设置打印对象
                PlotSettingsValidator plotSettingsValidator = (PlotSettingsValidator)plotStrategy.PlotSettingValidatorStragtegy.GetPlotSettingValidator(plotSettings, dExtentsToPlot, plotFrameInfo);

                try
                {
                    using (var engine = PlotFactory.CreatePublishEngine())
                    {
                        plotSettingsValidator.SetPlotConfigurationName(plotSettings, GetDeviceName() + ".pc3", plotFrameInfo.Plotsize);
                        plotSettingsValidator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);

                        plotInfo.OverrideSettings = plotSettings;
                        plotStrategy.PlotInfoValidatorStragtgy.GetPlotInfoValidator(plotInfo);

                        //打印动作
                        engine.BeginPlot(null, null);
                        try
                        {
                            using (PlotPageInfo pageInfo = new PlotPageInfo())
                            {
                                plotStrategy.PdfGenerationStrategy.FileGeneration(engine, plotInfo, pageInfo, document.Name, plotFrameInfo.FileSavePath);
                            }
                        }
                        catch
                        {
                            throw;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // The failure is logged and faults the returned task.
                    Singleton<Logger>.Instance.Error(ex.Message);
                    // Rethrowing leaves the method before Commit, so the transaction is disposed
                    // uncommitted and the caller's await receives the exception.
                    throw;
                }
                // This await makes the method complete asynchronously before the commit, even
                // though plotting itself runs synchronously; the commit is back on the UI thread.
                await ResumeOnUiThread(Task.Delay(10)); // 模拟异步
                // Reached only when the frame's file was generated without an exception.
                trans.Commit();
            }
        }


        /// <summary>
        ///  获取打印机名称
        /// </summary>
        public override string GetDeviceName()
        {
            // The base name of the plot configuration; each plotting method appends ".pc3" to it.
            return "Acad_DWF_Eplot";
        }

        /// <summary>
        /// 获取打印文件后缀
        /// </summary>
        public override string GetOutPutFileExtension()
        {
            // Returned without a leading dot.
            return "dwf";
        }

        /// <summary>
        /// 获取打印机模式
        /// </summary>
        public override string GetPlotterMode()
        {
            // The interpolated string has no placeholders, so it always equals "DWF".
            return $"DWF";
        }
    }
}
