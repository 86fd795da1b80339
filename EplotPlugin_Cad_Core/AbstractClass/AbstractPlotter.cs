/*
 * Contract for a plotter that finds drawing frames, plots them synchronously or asynchronously,
 * and splits, batch-plots or merges drawings. Derived classes report progress through public
 * delegate fields: frame discovery, start, PDF end, cancel, and async start, update and complete.
 * ResumeOnUiThread wraps an awaited task with InvokeUiThreadAction, so work after an await
 * continues on the UI thread. InvokeUiThreadAction is filled from InvokeUiThreadService when the
 * object is constructed and can be replaced later.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.ThreadInvoke;

namespace EplotPlugin_Cad_Core.AbstractClass
{
    /// <summary>
    /// 出图器：识别图框、按图框出图、拆分与合并图纸。CAD 类型一律以 object 传递
    /// </summary>
    public abstract class AbstractPlotter
    {
        public AbstractFactory Factory { get; set; }

        /// <summary>异步出图时切回 UI 线程；未注册 UI 调用时为 null</summary>
        public IInvokeUiThread InvokeUiThreadAction { get; set; } = InvokeUiThreadService.GetInvoker();

        /// <summary>await 回调之后回到 UI 线程继续</summary>
        protected UiThreadAwaiter ResumeOnUiThread(Task task) => new UiThreadAwaiter(task, InvokeUiThreadAction);

        // 回调由派生类直接调用，故为委托而非事件
        public Action<List<PlotFrameInfo>> OnGetPlotFrameFormDwgComplete;
        /// <summary>
        /// Being plain fields, these callbacks are null until assigned, and any holder of the
        /// plotter can set or overwrite them.
        /// </summary>
        public Action<string> OnExecuteCancel;
        public Action<PlotPdfProgressData> OnExecuteStart;
        public Action<PlotPdfProgressData> OnExportPdfEnd;
        /// <summary>
        /// The async callbacks return a Task so the plotter can await them; awaiting through
        /// ResumeOnUiThread then moves the plotting back onto the UI thread.
        /// </summary>
        public Func<Task> OnExecuteTaskStartAsync;
        /// <summary>进度百分比、图框 Index、耗时毫秒、是否成功</summary>
        public Func<int, int, int, bool, Task> OnExecuteTaskUpdateAsync;
        public Func<Task> OnExecuteTaskCompleteAsync;

        /// <summary>
        /// Only the synchronous variant returns an int; the async variants just complete a Task.
        /// doc is the CAD document passed as object.
        /// </summary>
        public abstract int ExecutePlotTask(List<PlotFrameInfo> plotFrameInfos, object doc, string progressDialogValue = "(1-1)");
        public abstract Task ExecutePlotTaskAsync(List<PlotFrameInfo> plotFrameInfos, object doc);
        public abstract Task ExecutePlotTaskAsyncWithDefaultProgress(List<PlotFrameInfo> plotFrameInfos, object doc, string progressDialogValue);
        public abstract Task ExecuteSinglePlotTaskAsync(PlotFrameInfo plotFrameInfo, object doc);

        public abstract string GetDeviceName();
        public abstract string GetOutPutFileExtension();
        public abstract string GetPlotterMode();

        /// <summary>视图移到图框</summary>
        public abstract void LookAt(PlotFrame plotFrame);
        /// <summary>图框角点（世界坐标）作为出图窗口</summary>
        public abstract object LocalPointToWorldPoint(PlotFrame plotFrame);
        public abstract string GetCurrentDocumentName();
        public abstract string GetCurrentDocumentFullName();
        public abstract object GetActiveDocument();

        /// <summary>重新读取当前图纸的图框（框选优化时用来比对）</summary>
        public abstract void ReloadWithPrintCachingPapers();
        public abstract SelectObjectIdsData GetSelectObjectIdsFromSelections(object filter, string message, bool IsSelectOptimize);

        /// <summary>当前图纸（或给定对象）中的图框</summary>
        public abstract List<PlotFrame> GetPlotFrames(List<object> objectIds = null);
        /// <summary>图框转为出图参数：每个图框一个按其序号命名的输出文件、合适的纸张；printerName 为实际打印机</summary>
        public abstract List<PlotFrameInfo> ToPlotFrameInfos(List<PlotFrame> frames, string outputFolder, string printerName = null);
        /// <summary>每个图框的实体写为一张独立图纸，返回文件</summary>
        public abstract List<string> SplitDrawing(List<PlotFrame> frames, string outputFolder);
        /// <summary>依次打开、出图、关闭多张图纸，返回出图文件数</summary>
        public abstract int PlotDrawings(List<string> fileNames, string outputFolder);
        /// <summary>把多张图纸作为块插入当前图纸，由用户逐个放置，返回插入数</summary>
        public abstract int MergeDrawings(List<string> fileNames);
        public abstract List<string> GetPrinterNames();
    }
}
