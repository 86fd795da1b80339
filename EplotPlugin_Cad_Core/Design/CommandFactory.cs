/*
 * Declares the full set of commands as abstract members, and each CAD-specific plugin subclass
 * implements them against its own API. Core code such as AICommandDispatcher holds only this base
 * type and calls through it, so adding a command here forces every subclass to implement it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Enum;

namespace EplotPlugin_Cad_Core.Design
{
    /// <summary>
    /// 命令工厂：各 CAD 插件实现全部命令
    /// </summary>
    public abstract class CommandFactory
    {
        public abstract void EplotImportXlsxToTable();
        public abstract void EplotExportXlsxFromTable();
        public abstract void EplotExportXlsxFromGraphics();
        public abstract void EplotOpenHomePage();
        public abstract void EplotOpenUserCenter();
        public abstract void EplotOpenBatchPrint();
        public abstract void EplotOpenWorkspace();
        public abstract void EplotOpenConfigSettings();
        public abstract void EplotOpenSinglePlot();
        /// <summary>
        /// An overload of EplotOpenSinglePlot that also takes the entry source.
        /// </summary>
        public abstract void EplotOpenSinglePlot(PrintEntrySource printEntrySource);
        public abstract void EplotOpenSingleDWGSplit();
        public abstract void EplotOpenDwgMerge();
        public abstract void EplotPlotSelectedEntity();
        public abstract void EplotOpenSingleRealPrint();
        public abstract void EplotAILispAssistant();
        public abstract void EplotOpenToolbox();

        /// <summary>
        /// Runs a toolbox implementation and reports text through logCallback. The result is a
        /// ToolboxExecutionResult that carries Success, Cancelled and a message.
        /// </summary>
        public abstract Task<ToolboxExecutionResult> EplotExecuteToolboxAsync(
            ToolboxExecutionImplementation implementation,
            string runtimeParameterJson,
            string toolkitKey,
            string executionId,
            string cloudFavoriteId,
            int executorVersion,
            Action<string> logCallback,
            CancellationToken cancellationToken);

        /// <summary>
        /// Same inputs as the method above plus eventCallback, which receives LispExecutionEvent
        /// items; in ToolboxLispRpcRuntime, progress arrives there as events with EventType
        /// "progress". This is the v2 path chosen by Protocol "eptool-lisp-rpc-v2".
        /// </summary>
        public abstract Task<ToolboxExecutionResult> EplotExecuteToolboxRpcAsync(
            ToolboxExecutionImplementation implementation,
            string runtimeParameterJson,
            string toolkitKey,
            string executionId,
            string cloudFavoriteId,
            int executorVersion,
            Action<string> logCallback,
            Action<LispExecutionEvent> eventCallback,
            CancellationToken cancellationToken);

        public abstract string GetActiveDocumentKey();
        /// <summary>
        /// Takes a ToolboxExportFile (name and bytes) and completes asynchronously with a string.
        /// </summary>
        public abstract Task<string> EplotSaveToolboxExportAsync(ToolboxExportFile file, CancellationToken cancellationToken);
        public abstract void EplotHelp();
        public abstract void EplotAbout();
        public abstract void EplotFeedbacks();
        public abstract void EplotDirectoryTemplateConfigWindow();
        public abstract void EplotDirectoryGenerateWindow();
        /// <summary>
        /// Returns a bool instead of acting.
        /// </summary>
        public abstract bool ValidateMdiActiveDocument();
        /// <summary>
        /// The eight EplotAICommand_ members are the targets of AICommandDispatcher's table.
        /// Renaming one means updating that table, or the message falls through to the "ignored"
        /// log.
        /// </summary>
        public abstract void EplotAICommand_PrintCurrentPdf();
        public abstract void EplotAICommand_PrintCurrentDwf();
        public abstract void EplotAICommand_PrintCurrentReal();
        public abstract void EplotAICommand_PrintSelectionPdf();
        public abstract void EplotAICommand_PrintSelectionDwf();
        public abstract void EplotAICommand_PrintSelectionReal();
        public abstract void EplotAICommand_PrintBatchPdf();
        public abstract void EplotAICommand_PrintBatchDwf();
    }
}
