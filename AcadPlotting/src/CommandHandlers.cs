/*
 * Turns AutoCAD plugin commands into actions: plot and merge windows, docked palettes for the
 * workspace, toolbox and AI chat, web pages, and Excel import and export of drawing tables. Static
 * fields keep the palette sets and their hosted controls, so later calls reuse a palette instead
 * of building another. The Excel commands share one pattern: gather data or a path through a
 * Windows Forms dialog, hand the work to core services, report on the command line, then send a
 * module message. Toolbox script runs are routed by protocol string to one of two runners.
 * GetPreferredPaletteSize gives all three palettes their first size.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using DevExpress.Xpf.Core;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Common.CadToExcel;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Enum;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;
using EplotPlugin_Cad_ViewPlus.UI;
using EplotPlugin_Cad_ViewPlus.UI.CongfigSetting;
using EplotPlugin_Cad_ViewPlus.UI.MultiTask;
using EplotPlugin_Cad_ViewPlus.UI.Other;
using EplotPlugin_Cad_ViewPlus.UI.Toolbox;
using EplotPlugin_Cad_ViewPlus.UI.WebViewer;
using EplotPlugin_Cad_ViewPlus.UI.Workspace;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Plotting;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Size = System.Drawing.Size;
namespace AcadPlotting
{
    /// <summary>
    /// Overrides the command factory hooks. Windows opened with ShowModelessWindow return at once
    /// and leave AutoCAD usable. Those opened with ShowModalWindow block the command until the
    /// window closes.
    /// </summary>
    public class CommandHandlers : EplotPlugin_Cad_Core.Design.CommandFactory
    {
        /// <summary>
        /// Workspace palette. The host's Disposed handler clears it back to null, so the next
        /// EplotOpenWorkspace builds a fresh one.
        /// </summary>
        private static PaletteSet _paletteSet = null;
        /// <summary>
        /// Hosts the workspace WPF view inside the Windows Forms palette. It receives focus when an
        /// existing palette is shown again.
        /// </summary>
        private static ElementHost _hostControl = null;
        /// <summary>
        /// AI chat palette, created lazily in CommonMethod. Nothing in this class sets it back to
        /// null, so the same palette is reused for the rest of the session.
        /// </summary>
        private static PaletteSet _chatpaletteSet = null;
        /// <summary>
        /// WebView control inside the chat palette. CommonMethod navigates it to the chat URL every
        /// time it is called.
        /// </summary>
        private static WebViewCommonControl _chathostControl = null;
        /// <summary>
        /// Toolbox palette, created on first open inside the authorization callback of
        /// EplotOpenToolbox.
        /// </summary>
        private static PaletteSet _toolboxPaletteSet = null;
        /// <summary>
        /// Toolbox view. It is kept so later opens can check IsBusy and call RefreshIfIdle on it.
        /// </summary>
        private static ToolboxPaletteView _toolboxView = null;
        /// <summary>
        /// Windows Forms host of the toolbox view. It is focused at the end of every successful
        /// toolbox open.
        /// </summary>
        private static ElementHost _toolboxHostControl = null;

        /// <summary>
        /// Imports a workbook into the drawing. Unlike the export commands, there is no try/catch
        /// here, so an exception from the detector propagates out of the command.
        /// </summary>
        public override void EplotImportXlsxToTable()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "选择要导入的 Excel 文件";
                dlg.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx|Excel 97-2003 (*.xls)|*.xls";
                dlg.FilterIndex = 1;
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;
                dlg.RestoreDirectory = true;

                // Cancelling writes a note to the command line and returns before the module
                // message at the end is sent.
                var result = dlg.ShowDialog();
                if (result != DialogResult.OK)
                {
                    ed.WriteMessage("\n已取消。");
                    return;
                }

                string excelPath = dlg.FileName;
                if (!System.IO.File.Exists(excelPath))
                {
                    ed.WriteMessage($"\n文件不存在：{excelPath}");
                    return;
                }
                // The detector is built with a tolerance of 1e-06. It receives the path directly
                // and does the reading and drawing itself.
                AbstractCadTableToXlsxDetector detector = new TableToleranceDetector(1e-06);
                detector.LoadXlsxFileToCad(excelPath);
            }

            // Reached only when the dialog was confirmed, the file existed and loading returned
            // without throwing.
            ModuleInvokeSender.SendModuleMessage(Enum_Type_ModuleName.ExcelToCad);
        }
        /// <summary>
        /// Exports a table chosen in the drawing to .xlsx. The table model is built before the save
        /// dialog opens, so cancelling the selection skips the dialog entirely.
        /// </summary>
        public override void EplotExportXlsxFromTable()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // doc.Name can be a full path. GetFileNameWithoutExtension strips the folder and
            // extension: "D:\p\Plan.dwg" gives "Plan", so the suggested name is "Plan_table.xlsx".
            // If the result is empty, "drawing" is used instead.
            string defaultBase = Path.GetFileNameWithoutExtension(doc.Name);
            if (string.IsNullOrEmpty(defaultBase)) defaultBase = "drawing";

            // 1) 生成内存表格模型（用户可能在弹窗里自行框选/过滤/确认）
            var model = EplotPlugin_Cad_Core.Common.CoreServiceLocator.TableBuilder.SelectCadTableToModel();
            if (model == null) return; // 用户取消

            // 2) 选择保存位置
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "导出为 Excel";
                sfd.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx";
                sfd.FilterIndex = 1;
                sfd.AddExtension = true;
                sfd.DefaultExt = "xlsx";
                sfd.OverwritePrompt = true;
                sfd.RestoreDirectory = true;
                sfd.FileName = defaultBase + "_table.xlsx";

                // Cancelling here returns before the ExcelToTable message. A failed save is caught
                // below and falls through, so that message is still sent.
                var dr = sfd.ShowDialog();
                if (dr != DialogResult.OK)
                {
                    ed.WriteMessage("\n已取消。");
                    return;
                }

                string savePath = sfd.FileName;

                // 3) 业务层保存
                try
                {

                    // 保存 Excel 文件
                    EplotPlugin_Cad_Core.Common.CoreServiceLocator.ExcelTableWriter.SaveModelToPath(model, savePath);

                    ed.WriteMessage($"\n已导出：{savePath}\n");
                    // 提示用户打开文件或所在目录
                    var result = DXMessageBox.Show(
                        "Excel 导出已完成，是否打开文件所在位置?",
                        "操作完成",
                        MessageBoxButton.YesNo);

                    if (result == MessageBoxResult.Yes)
                    {
                        // The "/select," switch opens Explorer at the folder with the file
                        // highlighted. The path is quoted so names containing spaces or commas
                        // stay one argument.
                        Process.Start("explorer.exe", $"/select,\"{savePath}\"");
                    }
                }
                catch (System.Exception ex)
                {
                    // Failures go to both a message box and the command line. They are not
                    // rethrown.
                    DXMessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    ed.WriteMessage($"\n导出失败：{ex.Message}\n");
                }
            }

            // 通知消息（可选）
            ModuleInvokeSender.SendModuleMessage(Enum_Type_ModuleName.ExcelToTable);
        }
        /// <summary>
        /// Exports table-like graphics to .xlsx. Cell contents are read from CAD entities first,
        /// and a null or empty result stops before any dialog is shown.
        /// </summary>
        public override void EplotExportXlsxFromGraphics()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            string defaultBase = Path.GetFileNameWithoutExtension(doc.Name);
            if (string.IsNullOrEmpty(defaultBase)) defaultBase = "drawing";

            // 提取内存表格内容
            var cellContents = CoreServiceLocator.CadTableOperation.CadEntitiesToTableCellContents();
            if (cellContents == null || cellContents.Count == 0)
            {
                ed.WriteMessage("\n所选区域未识别到可导出的表格内容。");
                return;
            }

            using (var sfd = new System.Windows.Forms.SaveFileDialog())
            {
                sfd.Title = "将表格导出为 Excel 文件";
                sfd.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx";
                sfd.FilterIndex = 1;
                sfd.AddExtension = true;
                sfd.DefaultExt = "xlsx";
                sfd.OverwritePrompt = true;
                sfd.RestoreDirectory = true;
                sfd.FileName = defaultBase + "_table.xlsx";

                // Cancelling returns before the CadToExcel message. Success and caught failures
                // both continue to it.
                var dr = sfd.ShowDialog();
                if (dr != DialogResult.OK)
                {
                    ed.WriteMessage("\n已取消。");
                    return;
                }

                string savePath = sfd.FileName;

                try
                {
                    // 核心导出
                    EplotPlugin_Cad_Core.Common.CadToExcel.ExcelTableExporter.Export(
                        data: cellContents,
                        filePath: savePath,
                        emptyAbsTolInch: 1e-4,
                        useMoveImport: true,
                        tableStartX: null,
                        tableStartY: null);

                    ed.WriteMessage($"\n已导出：{savePath}\n");
                    // 提示用户打开文件或所在目录
                    var result = DXMessageBox.Show(
                        "Excel 导出已完成，是否打开文件所在位置?",
                        "操作完成",
                        MessageBoxButton.YesNo);

                    if (result == MessageBoxResult.Yes)
                    {
                        Process.Start("explorer.exe", $"/select,\"{savePath}\"");
                    }
                }
                catch (Exception ex)
                {
                    // This command reports failures on the command line only, without the message
                    // box the table export shows.
                    ed.WriteMessage($"\n导出失败：{ex.Message}\n");
                }
            }

            ModuleInvokeSender.SendModuleMessage(Enum_Type_ModuleName.CadToExcel);
        }

        /// <summary>
        /// 打开系统主页
        /// </summary>
        public override void EplotOpenHomePage()
        {
            try
            {
                // Each call creates a new web window, so repeated calls open several windows.
                // Exceptions from reading the config or creating the window are shown in a message
                // box rather than thrown.
                new WebViewCommonWindow(Singleton<Config>.Instance.EditionWebAppHomeURL).Show();
            }
            catch (Exception ex)
            {
                DXMessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 打开用户中心
        /// </summary>
        public override void EplotOpenUserCenter()
        {
            try
            {
                new WebViewCommonWindow(Singleton<Config>.Instance.EplotWebUserUrl).Show();
            }
            catch (Exception ex)
            {
                DXMessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 批量出图
        /// </summary>
        public override void EplotOpenBatchPrint()
        {
            // Batch plotting with no preset output format and no post-open action. The window is
            // modeless.
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters
            {
                BusinessOutPutType = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.OutputFormat.None,
                PostOpenBehavior = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.PostOpenBehavior.None,
            };
            var window = new MultiDrawingPlotWindow(parameters);
            Application.ShowModelessWindow(window);
        }

        /// <summary>
        /// 打开图纸导出工作区
        /// </summary>
        public override void EplotOpenWorkspace()
        {
            // Reuse path: an existing palette is shown and focused again without the splash screen
            // or resizing, so it keeps the size the user left it at.
            if (_paletteSet != null)
            {
                _paletteSet.Visible = true;
                //// 确保控件可见并获取焦点
                _hostControl?.Focus();
                return;
            }
            // The splash covers only the first build and is closed in the finally block, even if
            // construction throws.
            EplotPlugin_Cad_ViewPlus.Common.CustomSplashManager.Instance.ShowSplash("加载中...");
            try
            {
                var paletteSet = new PaletteSet("易普出图工作区")
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu
                                    | PaletteSetStyles.ShowCloseButton
                                    | PaletteSetStyles.Snappable,
                    KeepFocus = true
                };
                // The palette can dock on the left or right edge only.
                paletteSet.DockEnabled = DockSides.Left | DockSides.Right;

                WorkspacePaletteView view = new EplotPlugin_Cad_ViewPlus.UI.Workspace.WorkspacePaletteView();

                ElementHost host = new ElementHost()
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Child = view
                };
                // The fields are set only after the host has been added to the palette.
                paletteSet.Add("工作区", host);
                _paletteSet = paletteSet;
                _hostControl = host;

                // When the host is disposed, the handler disposes the view and clears the fields.
                // ReferenceEquals and the equality check clear a field only if it still points to
                // this instance, so a late dispose of an old palette cannot wipe a newer one.
                host.Disposed += (s, e) =>
                {
                    view.Dispose();
                    if (_hostControl == host) _hostControl = null;
                    if (ReferenceEquals(_paletteSet, paletteSet)) _paletteSet = null;
                };


                // 显示 PaletteSet
                _paletteSet.Visible = true;


                // 获取最大推荐尺寸
                var preferredSize = GetPreferredPaletteSize();

                // 设置尺寸
                paletteSet.Size = preferredSize;
                // Size and dock are applied after the palette is made visible, the same order the
                // toolbox uses on its first open.
                paletteSet.Dock = DockSides.Left;
            }
            finally
            {
                EplotPlugin_Cad_ViewPlus.Common.CustomSplashManager.Instance.CloseSplash();
            }
        }

        /// <summary>
        /// 打开配置设置
        /// </summary>
        public override void EplotOpenConfigSettings()
        {
            // The settings window is modeless.
            var window = new ConfigSettingWindow();
            Application.ShowModelessWindow(window);
        }

        /// <summary> 打开单文档出图窗口 </summary>
        public override void EplotOpenSinglePlot()
        {
            // Delegates to the overload with PrintEntrySource.Normal.
            EplotOpenSinglePlot(PrintEntrySource.Normal);
        }
        /// <summary>
        /// 打开快捷出图
        /// </summary>
        public override void EplotOpenSinglePlot(PrintEntrySource printEntrySource)
        {
            // The entry source is passed through to the window parameters. Output format and
            // post-open behaviour stay None.
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters
            {
                EntrySource = printEntrySource,
                BusinessOutPutType = OutputFormat.None,
                PostOpenBehavior = PostOpenBehavior.None,
            };
            var window = new SingleDrawingPlotWindow(parameters);
            // Modal: this call blocks until the single-plot window closes.
            Application.ShowModalWindow(window);
        }

        /// <summary>
        /// 切分DWG打印
        /// </summary>
        public override void EplotOpenSingleDWGSplit()
        {
            // Same parameters as single plotting, but opened in DwgSplitPlot mode and modeless.
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters
            {
                BusinessOutPutType = OutputFormat.None,
                PostOpenBehavior = PostOpenBehavior.None,
            };
            var window = new SingleDrawingPlotWindow(parameters, BusinessMode.DwgSplitPlot);
            Application.ShowModelessWindow(window);
        }

        /// <summary>
        /// 打开DWG合并窗口
        /// </summary>
        public override void EplotOpenDwgMerge()
        {
            // The merge window gets the same no-format, no-post-open parameters and is modeless.
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters
            {
                BusinessOutPutType = OutputFormat.None,
                PostOpenBehavior = PostOpenBehavior.None,
            };
            var window = new DwgMergeWindow(parameters);
            Application.ShowModelessWindow(window);
        }

        /// <summary>
        /// Asks the user to pick entities, then opens a modal single-plot window restricted to
        /// them.
        /// </summary>
        public override void EplotPlotSelectedEntity()
        {
            var config = Singleton<Config>.Instance;

            // A PlotterJPG setting gets GetPlotter. Any other PlotterType value gets the DWF
            // plotter.
            AbstractPlotter plotter = config.PlotterType == Enum_Type_PlotterType.PlotterJPG
                ? CoreServiceLocator.Factory.GetPlotter()
                : CoreServiceLocator.Factory.GetDWFPlotter();
            // The plotter reloads its cached papers before the selection prompt.
            plotter.ReloadWithPrintCachingPapers();

            // In AutoCAD selection filters, code -4 with "<or" and "or>" brackets an OR group, and
            // code 0 matches entity type. Only block references, lines and lightweight polylines
            // can be selected.
            var selectObjectIdsData = plotter.GetSelectObjectIdsFromSelections(filter: new TypedValue[]{
                    new TypedValue(-4, "<or"),
                    new TypedValue(0, "Insert"),
                    new TypedValue(0, "Line"),
                    new TypedValue(0, "LWPOLYLINE"),
                   new TypedValue(-4, "or>"),
                }, message: "", IsSelectOptimize: false);
            // A null result or a cancelled prompt ends the command before logging or opening any
            // window.
            if (selectObjectIdsData == null || selectObjectIdsData.IsCancel) { return; }
            Singleton<Logger>.Instance.Debug("触发框选打印");
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters
            {
                BusinessOutPutType = OutputFormat.None,
                PostOpenBehavior = PostOpenBehavior.None,
            };
            // The selected ids are passed with BusinessMode.Normal, and the window is modal.
            var window = new SingleDrawingPlotWindow(parameters, BusinessMode.Normal, ObjectIds: selectObjectIdsData.SelectObjects);
            Application.ShowModalWindow(window);
        }
        public override void EplotOpenSingleRealPrint()
        {
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters
            {
                BusinessOutPutType = OutputFormat.None,
                PostOpenBehavior = PostOpenBehavior.None,
            };
            // Real-world-scale printing, modal, with no preset format or post-open action.
            var window = new SingleDrawingPlotWindow(parameters, BusinessMode.RealWorldPrint);
            Application.ShowModalWindow(window);

        }

        public override void EplotAILispAssistant()
        {
            // 检查用户是否有相应权限并且已登录
            var authService = CoreServiceLocator.AuthorizationManager;
            // CommonMethod is handed to the authorization manager with the Chat feature key.
            // Opening the chat palette happens inside that callback, not in this method's body.
            if (!authService.ExecuteOnlyUser(CommonMethod, EplotPlugin_Cad_Core.DataClass.Enum_Type_FeatureKey.Chat))
            {
                return;
            }

        }

        /// <summary>
        /// 打开脚本工具箱
        /// </summary>
        public override void EplotOpenToolbox()
        {
            // All palette work sits in the lambda passed to ExecuteAuthenticatedUser.
            var authService = CoreServiceLocator.AuthorizationManager;
            if (!authService.ExecuteAuthenticatedUser(() =>
            {
                bool isNewWindow = false;
                // isNewWindow ensures size and docking are set on the first creation alone, so
                // later opens keep any size the user chose.
                if (_toolboxPaletteSet == null)
                {
                    isNewWindow = true;
                    _toolboxPaletteSet = new PaletteSet("易普工具箱")
                    {
                        Style = PaletteSetStyles.ShowPropertiesMenu
                                    | PaletteSetStyles.ShowCloseButton
                                    | PaletteSetStyles.Snappable,
                        KeepFocus = true
                    };
                    // Like the workspace palette, the toolbox can dock left or right.
                    _toolboxPaletteSet.DockEnabled = DockSides.Left | DockSides.Right;

                    _toolboxView = new EplotPlugin_Cad_ViewPlus.UI.Toolbox.ToolboxPaletteView();
                    var toolboxHost = new ElementHost
                    {
                        Dock = System.Windows.Forms.DockStyle.Fill,
                        Child = _toolboxView
                    };
                    _toolboxHostControl = toolboxHost;
                    _toolboxPaletteSet.Add("工具箱", _toolboxHostControl);
                }

                _toolboxPaletteSet.Visible = true;

                if (isNewWindow)
                {
                    var preferredSize = GetPreferredPaletteSize();
                    _toolboxPaletteSet.Size = preferredSize;
                    _toolboxPaletteSet.Dock = DockSides.Left;
                }

                // 每次打开都匹配当前 CAD 图纸
                if (_toolboxView != null && !_toolboxView.IsBusy)
                {
                    _toolboxView.RefreshIfIdle();
                }

                // Focus goes to the host last, after the palette is visible.
                _toolboxHostControl?.Focus();
            }))
            {
                return;
            }
        }

        /// <summary>
        /// The method is not async. When no document is active, the InvalidOperationException is
        /// thrown directly from the call, not returned as a faulted task.
        /// </summary>
        public override Task<ToolboxExecutionResult> EplotExecuteToolboxAsync(
            ToolboxExecutionImplementation implementation,
            string runtimeParameterJson,
            string toolkitKey,
            string executionId,
            string cloudFavoriteId,
            int executorVersion,
            Action<string> logCallback,
            System.Threading.CancellationToken cancellationToken)
        {
            if (Application.DocumentManager.MdiActiveDocument == null)
            {
                throw new InvalidOperationException("当前没有可执行脚本的 CAD 文档。");
            }

            // A new ToolboxLispHost is created for every run. Cancellation and logging go straight
            // through to the runner.
            return ToolboxLispExecutionRunner.ExecuteAsync(
                new ToolboxLispHost(),
                implementation,
                runtimeParameterJson,
                toolkitKey,
                executionId,
                cloudFavoriteId,
                executorVersion,
                logCallback,
                cancellationToken);
        }

        /// <summary>
        /// Runs a toolbox script through the RPC runtime or the older runner, depending on its
        /// protocol.
        /// </summary>
        public override Task<ToolboxExecutionResult> EplotExecuteToolboxRpcAsync(
            ToolboxExecutionImplementation implementation,
            string runtimeParameterJson,
            string toolkitKey,
            string executionId,
            string cloudFavoriteId,
            int executorVersion,
            Action<string> logCallback,
            Action<LispExecutionEvent> eventCallback,
            System.Threading.CancellationToken cancellationToken)
        {
            // This is an exact, case-sensitive match. Any other protocol, including null, falls
            // back to the v1 path. That path receives logCallback but not eventCallback, and it
            // performs the active-document check.
            if (implementation.Protocol != "eptool-lisp-rpc-v2")
            {
                // 旧工具继续走 Run v1, 保持兼容。
                return EplotExecuteToolboxAsync(implementation, runtimeParameterJson,
                    toolkitKey, executionId, cloudFavoriteId, executorVersion,
                    logCallback, cancellationToken);
            }

            // The RPC runtime gets eventCallback but not logCallback.
            return ToolboxLispRpcRuntime.ExecuteAsync(
                new ToolboxLispHost(),
                implementation,
                runtimeParameterJson,
                toolkitKey,
                executionId,
                cloudFavoriteId,
                executorVersion,
                eventCallback,
                cancellationToken);
        }

        /// <summary>
        /// Builds a key that identifies the active drawing, or returns an empty string when no
        /// document is open.
        /// </summary>
        public override string GetActiveDocumentKey()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return string.Empty;
            }

            // Joins the document name and the database fingerprint with "|", formatted with the
            // invariant culture. Two open documents with the same name but different fingerprints
            // therefore get different keys.
            return doc.Name + "|" + doc.Database.FingerprintGuid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Saves toolbox output through a temporary file. The returned task is already completed,
        /// and it holds null if the user cancels.
        /// </summary>
        public override Task<string> EplotSaveToolboxExportAsync(
            ToolboxExportFile file,
            System.Threading.CancellationToken cancellationToken)
        {
            // Cancellation is checked once, before the dialog. A token cancelled later has no
            // effect.
            cancellationToken.ThrowIfCancellationRequested();
            if (file == null || file.Content == null)
            {
                throw new InvalidOperationException("没有可保存的导出内容。");
            }

            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "保存工具箱执行结果";
                dialog.Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                dialog.AddExtension = true;
                dialog.DefaultExt = "txt";
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = true;
                // A blank or whitespace FileName falls back to the default "执行结果.txt".
                dialog.FileName = string.IsNullOrWhiteSpace(file.FileName) ? "执行结果.txt" : file.FileName;

                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return Task.FromResult<string>(null);
                }

                var selectedPath = dialog.FileName;
                var directory = Path.GetDirectoryName(selectedPath);
                // The temporary file sits beside the target. Its name is the target name with a
                // leading dot, a 32-hex-digit GUID in "N" format and ".tmp": "out.txt" becomes
                // ".out.txt.<guid>.tmp". Keeping it in the same folder lets Replace and Move stay
                // on one volume.
                var tempPath = Path.Combine(
                    directory,
                    "." + Path.GetFileName(selectedPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");

                try
                {
                    System.IO.File.WriteAllBytes(tempPath, file.Content);
                    // File.Replace needs an existing destination, so a new target is moved into
                    // place instead. The null backup argument means no backup copy is kept.
                    if (System.IO.File.Exists(selectedPath))
                    {
                        System.IO.File.Replace(tempPath, selectedPath, null);
                    }
                    else
                    {
                        System.IO.File.Move(tempPath, selectedPath);
                    }

                    // Returns the path the user picked.
                    return Task.FromResult(selectedPath);
                }
                finally
                {
                    // After a successful Replace or Move the temporary file is gone, so this only
                    // deletes leftovers from a failed write. Delete errors are swallowed so they
                    // do not replace the original exception.
                    try
                    {
                        if (System.IO.File.Exists(tempPath))
                        {
                            System.IO.File.Delete(tempPath);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Picks the first size for the palettes from the primary screen's working area, not from
        /// the screen AutoCAD is on.
        /// </summary>
        private Size GetPreferredPaletteSize()
        {
            var screenWorkingArea = Screen.PrimaryScreen.WorkingArea;
            var screenWidth = screenWorkingArea.Width;
            var screenHeight = screenWorkingArea.Height;

            var defaultSize = new Size(400, 805);
            var enlargedSize = new Size(600, 1000);

            // Working areas up to 1920x1080 get 400x805, larger ones get 600x1000. For example,
            // 2560x1400 gives 600x1000, because the limits of 2520x1360 do not cut it down.
            var preferredSize = (screenWidth <= 1920 && screenHeight <= 1080)
                ? defaultSize
                : enlargedSize;

            // A 40-pixel margin is subtracted, with 300 as the lowest limit. A 1366x728 area gives
            // limits of 1326x688, so the default 400x805 becomes 400x688.
            var availableWidth = Math.Max(300, screenWidth - 40);
            var availableHeight = Math.Max(300, screenHeight - 40);

            var targetWidth = Math.Min(preferredSize.Width, availableWidth);
            var targetHeight = Math.Min(preferredSize.Height, availableHeight);

            // The floors of 320 by 500 apply after the screen limits and can exceed them. A
            // working height of 400 gives a limit of 360, which is then raised to 500.
            targetWidth = Math.Max(targetWidth, 320);
            targetHeight = Math.Max(targetHeight, 500);

            return new Size(targetWidth, targetHeight);
        }

        /// <summary>
        /// 打开帮助文档
        /// </summary>
        public override void EplotHelp()
        {
            try
            {
                // Shell execution opens the configured help URL with the system's default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Singleton<Config>.Instance.EplotHelpUrl,
                    UseShellExecute = true //设置为 true以使操作系统处理打开的默认浏览器，否则按照指示在cmd或bash中显式调用浏览器
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 打开关于界面
        /// </summary>
        public override void EplotAbout()
        {
            // The About window is modeless.
            var view = new EplotAboutWindow();
            Application.ShowModelessWindow(view);
        }
        /// <summary>
        /// 打开反馈界面
        /// </summary>
        public override void EplotFeedbacks()
        {
            try
            {
                // Same pattern as the home page: a new web window per call, with errors shown in a
                // message box.
                new WebViewCommonWindow(Singleton<Config>.Instance.EplotFeedbackURL).Show();
            }
            catch (Exception ex)
            {
                DXMessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 输出窗口
        /// </summary>
        public override void EplotDirectoryTemplateConfigWindow()
        {
            // Opens the directory template configuration window, modeless.
            var window = new DirectoryTemplateConfigWindow();
            Application.ShowModelessWindow(window);
        }

        public override void EplotDirectoryGenerateWindow()
        {
            // Opens the directory generation window, modeless.
            var window = new DirectoryGenerateWindow();
            Application.ShowModelessWindow(window);
        }

        public override bool ValidateMdiActiveDocument()
        {
            // Returns true exactly when a document is active.
            if (Application.DocumentManager.MdiActiveDocument == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike EplotOpenSinglePlot, these AI commands preset an output format and AutoPrint, and
        /// they open the window modeless rather than modal.
        /// </summary>
        public override void EplotAICommand_PrintCurrentPdf()
        {
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters();
            parameters.BusinessOutPutType = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.OutputFormat.Pdf;
            parameters.PostOpenBehavior = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.PostOpenBehavior.AutoPrint;
            var window = new SingleDrawingPlotWindow(parameters);
            Application.ShowModelessWindow(window);
        }
        public override void EplotAICommand_PrintCurrentDwf()
        {
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters();
            // Same as the PDF command, but with DWF output.
            parameters.BusinessOutPutType = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.OutputFormat.Dwf;
            parameters.PostOpenBehavior = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.PostOpenBehavior.AutoPrint;
            var window = new SingleDrawingPlotWindow(parameters);
            Application.ShowModelessWindow(window);
        }
        public override void EplotAICommand_PrintCurrentReal()
        {
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters();
            // Format None combined with AutoPrint, opened in RealWorldPrint mode.
            parameters.BusinessOutPutType = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.OutputFormat.None;
            parameters.PostOpenBehavior = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.PostOpenBehavior.AutoPrint;
            var window = new SingleDrawingPlotWindow(parameters, BusinessMode.RealWorldPrint);
            Application.ShowModelessWindow(window);
        }

        public override void EplotAICommand_PrintSelectionPdf()
        {
            // GetSelectObjectIds prompts with the same filter as EplotPlotSelectedEntity. Null or
            // a cancelled prompt ends the command.
            var selectObjectIds = GetSelectObjectIds();
            if (selectObjectIds == null || selectObjectIds.IsCancel)
            {
                return;
            }

            Singleton<Logger>.Instance.Debug("触发框选打印");
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters();
            parameters.BusinessOutPutType = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.OutputFormat.Pdf;
            parameters.PostOpenBehavior = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.PostOpenBehavior.AutoPrint;
            // Restricts plotting to the selected ids, with PDF output and AutoPrint.
            var window = new SingleDrawingPlotWindow(parameters, BusinessMode.Normal, selectObjectIds.SelectObjects);
            Application.ShowModelessWindow(window);
        }

        public override void EplotAICommand_PrintSelectionDwf()
        {
            var selectObjectIds = GetSelectObjectIds();
            if (selectObjectIds == null || selectObjectIds.IsCancel)
            {
                return;
            }

            Singleton<Logger>.Instance.Debug("触发框选打印");
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters();
            parameters.BusinessOutPutType = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.OutputFormat.Dwf;
            parameters.PostOpenBehavior = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.PostOpenBehavior.AutoPrint;
            // Restricts plotting to the selected ids, with DWF output and AutoPrint.
            var window = new SingleDrawingPlotWindow(parameters, BusinessMode.Normal, selectObjectIds.SelectObjects);
            Application.ShowModelessWindow(window);
        }

        /// <summary>
        /// Shared by the selection print commands; it uses the same plotter choice and entity
        /// filter as EplotPlotSelectedEntity.
        /// </summary>
        private SelectObjectIdsData GetSelectObjectIds()
        {
            var config = Singleton<Config>.Instance;

            // The plotter is used only for this prompt and is dropped afterwards. Callers receive
            // just the selection result.
            AbstractPlotter plotter = config.PlotterType == Enum_Type_PlotterType.PlotterJPG
                ? CoreServiceLocator.Factory.GetPlotter()
                : CoreServiceLocator.Factory.GetDWFPlotter();
            plotter.ReloadWithPrintCachingPapers();

            return plotter.GetSelectObjectIdsFromSelections(filter: new TypedValue[]{
                new TypedValue(-4, "<or"),
                new TypedValue(0, "Insert"),
                new TypedValue(0, "Line"),
                new TypedValue(0, "LWPOLYLINE"),
                new TypedValue(-4, "or>"),
            }, message: "", IsSelectOptimize: false);
        }

        public override void EplotAICommand_PrintSelectionReal()
        {
            var selectObjectIds = GetSelectObjectIds();
            if (selectObjectIds == null || selectObjectIds.IsCancel)
            {
                return;
            }

            Singleton<Logger>.Instance.Debug("触发框选打印");
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters();
            parameters.BusinessOutPutType = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.OutputFormat.None;
            parameters.PostOpenBehavior = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.PostOpenBehavior.AutoPrint;
            // Selection print in RealWorldPrint mode, with no preset format and AutoPrint.
            var window = new SingleDrawingPlotWindow(parameters, BusinessMode.RealWorldPrint, selectObjectIds.SelectObjects);
            Application.ShowModelessWindow(window);
        }
        public override void EplotAICommand_PrintBatchPdf()
        {
            // PostOpenBehavior is not set here, so it keeps the CommandParameters default. The
            // single-drawing AI commands set AutoPrint explicitly.
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters();
            parameters.BusinessOutPutType = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.OutputFormat.Pdf;
            var window = new MultiDrawingPlotWindow(parameters);
            Application.ShowModelessWindow(window);
        }

        public override void EplotAICommand_PrintBatchDwf()
        {
            // Batch DWF uses the same parameter pattern as batch PDF.
            var parameters = new global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.CommandParameters();
            parameters.BusinessOutPutType = global::EplotPlugin_Cad_ViewPlus.Net.ViewModels.OutputFormat.Dwf;
            var window = new MultiDrawingPlotWindow(parameters);
            Application.ShowModelessWindow(window);
        }
        #region Methods
        /// <summary>
        /// Authorization callback for EplotAILispAssistant. It builds the chat palette on first use
        /// and then shows it.
        /// </summary>
        private void CommonMethod()
        {
            if (_chatpaletteSet == null)
            {
                _chatpaletteSet = new PaletteSet("易普AI助手");
                _chatpaletteSet.Style = PaletteSetStyles.ShowPropertiesMenu
                                        | PaletteSetStyles.ShowCloseButton
                                        | PaletteSetStyles.Snappable;
                _chatpaletteSet.KeepFocus = true;
                _chatpaletteSet.DockEnabled = DockSides.Left | DockSides.Right;

                // The control is created with the chat URL. The navigation below then runs on the
                // first call as well.
                _chathostControl = new WebViewCommonControl(Singleton<Config>.Instance.EplotChatURL);
                var chatHost = new ElementHost
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Child = _chathostControl
                };

                var preferredSize = GetPreferredPaletteSize();

                // The palette is sized from GetPreferredPaletteSize and, unlike the other
                // palettes, docked on the right.
                _chatpaletteSet.Add("工具", chatHost);

                _chatpaletteSet.Size = preferredSize;
                _chatpaletteSet.Dock = DockSides.Right;
            }
            // Navigates to the configured chat URL on every call, so reopening the chat reloads
            // that page even if the user had moved elsewhere inside it.
            _chathostControl.NavigateTo(Singleton<Config>.Instance.EplotChatURL);
            _chatpaletteSet.Visible = true;
        }
        #endregion methods
    }
}
