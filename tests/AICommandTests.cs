/*
 * Checks that the AI command dispatcher turns a chat message into at most one call on a command
 * factory. RecordingCommandFactory logs the name of each command override it receives. Its members
 * that return a result throw NotSupportedException instead, so a dispatch reaching them fails the
 * test. The single test sends three forms of a print command: a short name, a full method name and
 * a JSON object. Only the short name may reach the factory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Enum;
using Xunit;

namespace Tests
{
    /// <summary>Records the name of each member called on it.</summary>
    internal class RecordingCommandFactory : CommandFactory
    {
        public List<string> Calls { get; } = new List<string>();

        /// <summary>
        /// CallerMemberName fills name with the calling override's name, for example
        /// EplotAICommand_PrintSelectionReal. Both EplotOpenSinglePlot overloads therefore record
        /// the same name.
        /// </summary>
        private void Record([CallerMemberName] string name = null) => Calls.Add(name);

        public override void EplotImportXlsxToTable() => Record();
        public override void EplotExportXlsxFromTable() => Record();
        public override void EplotExportXlsxFromGraphics() => Record();
        public override void EplotOpenHomePage() => Record();
        public override void EplotOpenUserCenter() => Record();
        public override void EplotOpenBatchPrint() => Record();
        public override void EplotOpenWorkspace() => Record();
        public override void EplotOpenConfigSettings() => Record();
        public override void EplotOpenSinglePlot() => Record();
        public override void EplotOpenSinglePlot(PrintEntrySource printEntrySource) => Record();
        public override void EplotOpenSingleDWGSplit() => Record();
        public override void EplotOpenDwgMerge() => Record();
        public override void EplotPlotSelectedEntity() => Record();
        public override void EplotOpenSingleRealPrint() => Record();
        public override void EplotAILispAssistant() => Record();
        public override void EplotOpenToolbox() => Record();
        /// <summary>
        /// This and the other result-returning members throw rather than record, so a test cannot
        /// pass by calling them.
        /// </summary>
        public override Task<ToolboxExecutionResult> EplotExecuteToolboxAsync(ToolboxExecutionImplementation implementation, string runtimeParameterJson, string toolkitKey,
            string executionId, string cloudFavoriteId, int executorVersion, Action<string> logCallback, CancellationToken cancellationToken) => throw new NotSupportedException();
        public override Task<ToolboxExecutionResult> EplotExecuteToolboxRpcAsync(ToolboxExecutionImplementation implementation, string runtimeParameterJson, string toolkitKey,
            string executionId, string cloudFavoriteId, int executorVersion, Action<string> logCallback, Action<LispExecutionEvent> eventCallback,
            CancellationToken cancellationToken) => throw new NotSupportedException();
        public override string GetActiveDocumentKey() => throw new NotSupportedException();
        public override Task<string> EplotSaveToolboxExportAsync(ToolboxExportFile file, CancellationToken cancellationToken) => throw new NotSupportedException();
        public override void EplotHelp() => Record();
        public override void EplotAbout() => Record();
        public override void EplotFeedbacks() => Record();
        public override void EplotDirectoryTemplateConfigWindow() => Record();
        public override void EplotDirectoryGenerateWindow() => Record();
        public override bool ValidateMdiActiveDocument() => throw new NotSupportedException();
        public override void EplotAICommand_PrintCurrentPdf() => Record();
        public override void EplotAICommand_PrintCurrentDwf() => Record();
        public override void EplotAICommand_PrintCurrentReal() => Record();
        public override void EplotAICommand_PrintSelectionPdf() => Record();
        public override void EplotAICommand_PrintSelectionDwf() => Record();
        public override void EplotAICommand_PrintSelectionReal() => Record();
        public override void EplotAICommand_PrintBatchPdf() => Record();
        public override void EplotAICommand_PrintBatchDwf() => Record();
    }

    public class AICommandTests
    {
        [Fact]
        public void ChatMessageCallsTheNamedPrintCommandOnce()
        {
            PlotDwg.New();
            var factory = new RecordingCommandFactory();

            // The short form, without the EplotAICommand_ prefix, is the one expected to reach
            // EplotAICommand_PrintSelectionReal.
            AICommandDispatcher.Dispatch(factory, "PrintSelectionReal");
            // The full method name here and the JSON form below must both lead to no recorded
            // call.
            AICommandDispatcher.Dispatch(factory, "EplotAICommand_PrintBatchPdf");
            AICommandDispatcher.Dispatch(factory, "{\"cmd\":\"PrintBatchPdf\"}");

            // Equal compares the whole sequence, so any extra call, repeated call or different
            // name fails the test.
            Assert.Equal(new[] { "EplotAICommand_PrintSelectionReal" }, factory.Calls);
        }
    }
}
