/*
 * Drives the toolbox LISP bridge against a scripted AutoCAD document and plays the LISP side by
 * hand. A run writes the script file and sends one load-and-call expression, then waits until
 * EplotCommands callbacks bring progress, runtime events or a result for its request id. Each test
 * calls Setup first, then reads that id back out of the last sent string so it can answer as LISP
 * would. The tests cover both the v1 runner and the v2 RPC runtime, the ways a run ends without a
 * result, argument checks on each callback, the host's send and cancellation hooks, and the HTTP
 * workflow call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AcadPlotting;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using Plotting;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    public class ToolboxTests
    {
        /// <summary>
        /// Protocol given only to the ToolboxLispRpcRuntime run; v1 runs leave Protocol null.
        /// </summary>
        private const string V2 = "eptool-lisp-rpc-v2";

        /// <summary>
        /// Every test starts here because RequestId and the callbacks work on the active document,
        /// and the script file goes to the lisp folder under PlotDwg.Tmp.
        /// </summary>
        private static Document Setup()
        {
            PlotDwg.New();
            Singleton<Config>.Instance.AutoLispSavePath = Path.Combine(PlotDwg.Tmp, "lisp");
            return App.DocumentManager.MdiActiveDocument;
        }

        /// <summary>
        /// Nothing here evaluates the script's EPLOT_TOOLBOX_RESULT call; the tests make that
        /// callback themselves through Lisp.
        /// </summary>
        private static ToolboxExecutionImplementation Tool(string protocol = null) => new ToolboxExecutionImplementation
        {
            Protocol = protocol, FileName = "count.lsp", EntryFunction = "count_main", Script = "(defun count_main (id json) (EPLOT_TOOLBOX_RESULT id \"3\"))"
        };

        /// <summary>
        /// Each progress string the runner reports is appended to log, which lets a test compare
        /// the exact sequence.
        /// </summary>
        private static Task<ToolboxExecutionResult> RunV1(List<string> log, CancellationToken token = default) =>
            ToolboxLispExecutionRunner.ExecuteAsync(new ToolboxLispHost(), Tool(), "{\"a\":1}", "count", "exec-1", null, 1, log.Add, token);

        private static Task<ToolboxExecutionResult> RunV2(List<LispExecutionEvent> events) =>
            ToolboxLispRpcRuntime.ExecuteAsync(new ToolboxLispHost(), Tool(V2), "{}", "count", "exec-2", null, 2, events.Add, CancellationToken.None);

        // The LISP side: AutoCAD hands every argument as a TypedValue; LISP strings are DXF 5005.
        private static string Lisp(Func<ResultBuffer, ResultBuffer> function, params object[] args) =>
            (string)function(new ResultBuffer(args.Select(a => a is TypedValue t ? t : new TypedValue(5005, a)).ToArray())).AsArray()[0].Value;

        /// <summary>
        /// Takes the 32-hex id quoted right after ") (name " in the sent expression, so the load
        /// part is skipped and the id comes from the entry call.
        /// </summary>
        private static string RequestId(Document doc) => Regex.Match(doc.SentStrings.Last(), "\\) \\(\\S+ \"([0-9a-f]{32})\"").Groups[1].Value;

        /// <summary>
        /// The 5 second bound makes a run that never finishes fail the test rather than hang it.
        /// </summary>
        private static ToolboxExecutionResult Finished(Task<ToolboxExecutionResult> task)
        {
            Assert.True(task.Wait(5000));
            return task.Result;
        }

        [Fact]
        public void ToolRunsAsLispScriptAndCompletesThroughLispFunctions()
        {
            Document doc = Setup();
            string folder = Singleton<Config>.Instance.AutoLispSavePath;
            var log = new List<string>();
            Task<ToolboxExecutionResult> run = RunV1(log);

            string file = Path.Combine(folder, "count.lsp");
            Assert.Equal(Tool().Script, File.ReadAllText(file));
            // The save folder must be in TRUSTEDPATHS with the "\..." suffix, which also trusts
            // its subfolders.
            Assert.Contains(folder + "\\...", (string)App.GetSystemVariable("TRUSTEDPATHS"));
            string id = RequestId(doc);
            // Exactly one string is sent: the load of the written file, then the entry call with
            // the request id and the JSON argument escaped as a LISP string.
            Assert.Equal("(load \"" + file + "\") (count_main \"" + id + "\" \"{\\\"a\\\":1}\")\n", doc.SentStrings.Single());
            // Progress for a live id is accepted and passed straight to the log callback.
            Assert.Equal("OK", Lisp(EplotCommands.ReportToolboxProgress, id, "2/3"));
            Assert.Equal(new[] { "2/3" }, log);
            doc.RaiseLispEnded(); // the load expression ended; the call is still running
            Assert.False(run.IsCompleted);
            // Only this callback finishes the run, and its text becomes Result.
            Assert.Equal("OK", Lisp(EplotCommands.CompleteToolboxResult, id, "3"));
            ToolboxExecutionResult result = Finished(run);
            Assert.True(result.Success);
            Assert.Equal("3", result.Result);
            Assert.Equal("exec-1", result.ExecutionId);

            var events = new List<LispExecutionEvent>();
            // A second run on the same document gets a new id, which is read again before the
            // callbacks are made.
            run = RunV2(events);
            id = RequestId(doc);
            Assert.Equal("OK", Lisp(EplotCommands.ReportRuntime, id, "step", "count", "{\"n\":3}"));
            Assert.Equal("OK", Lisp(EplotCommands.ReportToolboxProgress, id, "50"));
            Assert.Equal("OK", Lisp(EplotCommands.CompleteToolboxResult, id, "3"));
            Assert.True(Finished(run).Success);
            // Runtime reports keep their type, name and payload, while progress is recorded as a
            // progress event with an empty name.
            Assert.Equal(new[] { "step|count|{\"n\":3}", "progress||50" }, events.Select(e => e.EventType + "|" + e.Name + "|" + e.Payload));
            Assert.All(events, e => Assert.Equal(id, e.RequestId));
        }

        [Theory]
        [InlineData("ended", false)]
        [InlineData("lispCancelled", true)]
        [InlineData("closed", false)]
        [InlineData("commandCancelled", true)]
        [InlineData("token", true)]
        public void RunEndsWithoutResult(string how, bool cancelled)
        {
            Document doc = Setup();
            var cts = new CancellationTokenSource();
            Task<ToolboxExecutionResult> run = RunV1(new List<string>(), cts.Token);
            string id = RequestId(doc);
            switch (how)
            {
                // Two ended events are raised, one for the load and one for the entry call; after
                // them the run finishes unsuccessful but not cancelled.
                case "ended": doc.RaiseLispEnded(); doc.RaiseLispEnded(); break;
                case "lispCancelled": doc.RaiseLispCancelled(); break;
                case "closed": doc.CloseAndDiscard(); break;
                case "commandCancelled": doc.RaiseCommandCancelled("LOAD"); break;
                // "token" cancels the caller's token, which counts as a cancellation like the LISP
                // and command cancel events.
                default: cts.Cancel(); break;
            }
            ToolboxExecutionResult result = Finished(run);
            Assert.False(result.Success);
            Assert.Equal(cancelled, result.Cancelled);
            // Once a run has finished its id no longer answers, so late results and progress both
            // come back IGNORED.
            Assert.Equal("IGNORED", Lisp(EplotCommands.CompleteToolboxResult, id, "late"));
            Assert.Equal("IGNORED", Lisp(EplotCommands.ReportToolboxProgress, id, "late"));
        }

        [Fact]
        public void ResultAndProgressIgnoreUnknownFinishedOrShortCalls()
        {
            Document doc = Setup();
            Task<ToolboxExecutionResult> run = RunV1(new List<string>());
            string id = RequestId(doc);
            // A call with the id but no value is rejected without ending the run.
            Assert.Equal("IGNORED", Lisp(EplotCommands.CompleteToolboxResult, id));
            Assert.Equal("IGNORED", Lisp(EplotCommands.ReportToolboxProgress, id));
            Assert.Equal("IGNORED", Lisp(EplotCommands.CompleteToolboxResult, Guid.NewGuid().ToString("N"), "x"));
            // A null buffer is also answered IGNORED.
            Assert.Equal("IGNORED", (string)EplotCommands.CompleteToolboxResult(null).AsArray()[0].Value);
            // None of the rejected calls above finished the run.
            Assert.False(run.IsCompleted);
            // a LISP integer reaches the bridge as text; extra arguments are dropped
            Assert.Equal("OK", Lisp(EplotCommands.CompleteToolboxResult, id, new TypedValue(5010, 42), "extra"));
            Assert.Equal("42", Finished(run).Result);
            // A second completion for the same id is ignored.
            Assert.Equal("IGNORED", Lisp(EplotCommands.CompleteToolboxResult, id, "again"));
        }

        [Fact]
        public void RuntimeReportTakesExactlyFourStrings()
        {
            Document doc = Setup();
            var events = new List<LispExecutionEvent>();
            Task<ToolboxExecutionResult> run = RunV2(events);
            string id = RequestId(doc);
            // Three, five or non-string arguments, or an unknown id, are all rejected, and none of
            // them records an event.
            Assert.Equal("IGNORED", Lisp(EplotCommands.ReportRuntime, id, "step", "count"));
            Assert.Equal("IGNORED", Lisp(EplotCommands.ReportRuntime, id, "step", "count", "p", "extra"));
            Assert.Equal("IGNORED", Lisp(EplotCommands.ReportRuntime, id, "step", "count", new TypedValue(5010, 1)));
            Assert.Equal("IGNORED", Lisp(EplotCommands.ReportRuntime, "unknown", "step", "count", "p"));
            Assert.Empty(events);
            Assert.Equal("OK", Lisp(EplotCommands.CompleteToolboxResult, id, "done"));
            Finished(run);
            // After completion even a well-formed report is ignored.
            Assert.Equal("IGNORED", Lisp(EplotCommands.ReportRuntime, id, "step", "count", "p"));
            Assert.Empty(events);
        }

        // trace id must be a GUID, stage 1-64 letters, digits, _ or -; a missing stage is ignored
        [Fact]
        public void TraceChecksGuidAndStage()
        {
            Setup();
            string guid = Guid.NewGuid().ToString();
            Assert.Equal("OK", Lisp(EplotCommands.ValidateToolboxTrace, guid, "build_1"));
            // A space makes the stage invalid.
            Assert.Equal("IGNORED", Lisp(EplotCommands.ValidateToolboxTrace, guid, "a b"));
            Assert.Equal("IGNORED", Lisp(EplotCommands.ValidateToolboxTrace, guid));
            Assert.Equal("IGNORED", Lisp(EplotCommands.ValidateToolboxTrace, "not-a-guid", "build_1"));
        }

        [Theory]
        [InlineData("C:\\eplot\\a\"b.lsp", "  (f \"x\")  ", "(load \"C:\\\\eplot\\\\a\\\"b.lsp\") (f \"x\")\n")]
        [InlineData("C:\\t.lsp", " ", "(load \"C:\\\\t.lsp\")\n")]
        [InlineData(null, null, "(load \"\")\n")]
        public void HostSendsEscapedLoadWithArguments(string path, string arguments, string expected)
        {
            Document doc = Setup();
            var host = new ToolboxLispHost();
            // The send completes synchronously.
            Assert.True(host.SendLispToCadAsync(path, arguments, CancellationToken.None).IsCompleted);
            Assert.Equal(expected, doc.SentStrings.Single());
            // A token that is already cancelled throws at the call itself, since Record.Exception
            // catches only a synchronous throw.
            Assert.IsType<OperationCanceledException>(Record.Exception(() => { host.SendLispToCadAsync(path, arguments, new CancellationToken(true)); }));
            doc.CloseAndDiscard();
            // With the document closed, sending throws InvalidOperationException.
            Assert.IsType<InvalidOperationException>(Record.Exception(() => { host.SendLispToCadAsync(path, arguments, CancellationToken.None); }));
        }

        [Fact]
        public void HostCancelSubscriptionFiresOnceAndUnsubscribes()
        {
            Document doc = Setup();
            var host = new ToolboxLispHost();
            int fired = 0;
            // The callback runs once even though the command is cancelled twice.
            IDisposable first = host.ObserveToolboxCancellation(() => fired++);
            doc.RaiseCommandCancelled("LOAD");
            doc.RaiseCommandCancelled("LOAD");
            Assert.Equal(1, fired);
            first.Dispose();
            // A subscription disposed before any event never fires.
            host.ObserveToolboxCancellation(() => fired++).Dispose();
            doc.RaiseCommandCancelled("LOAD");
            Assert.Equal(1, fired);

            doc.CloseAndDiscard();
            // Without a document the cancel hook returns null, whereas the lifecycle hook throws.
            Assert.Null(host.ObserveToolboxCancellation(() => fired++));
            Assert.Throws<InvalidOperationException>(() => host.ObserveToolboxLispLifecycle(s => { }));
            // without a drawing the run fails instead of waiting
            Assert.False(Finished(RunV1(new List<string>())).Success);
        }

        [Fact]
        public void WorkflowUsesServer()
        {
            Setup();
            // A free local port, so the listener below owns the server URL.
            Singleton<Config>.Instance.ServerUrl = "http://127.0.0.1:" + PluginLoadTests.FreePort() + "/";
            string request = null;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(Singleton<Config>.Instance.ServerUrl);
                listener.Start();
                // The server answers one request and records its method, raw URL and body for the
                // final check.
                Task server = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        request = context.Request.HttpMethod + " " + context.Request.RawUrl + " " + reader.ReadToEnd();
                    byte[] bytes = Encoding.UTF8.GetBytes("{\"Success\":true,\"Data\":{\"Content\":\"(princ)\"}}");
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                // The workflow name goes into the URL path and the prompt into a JSON body.
                ApiResponse<AutoLispContent> lisp = new ToolboxLispHost().InvokeWorkflowAsync("gen lisp", "画线", CancellationToken.None).Result;
                Assert.True(lisp.Success);
                Assert.Equal("(princ)", lisp.Data.Content);
                Assert.True(server.Wait(5000));
            }
            // The space in the workflow name is percent-encoded in the path, and the non-ASCII
            // prompt reaches the body unchanged.
            Assert.Equal("POST /api/workflow/gen%20lisp {\"prompt\":\"画线\"}", request);
        }
    }
}
