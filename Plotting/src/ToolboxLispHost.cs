/*
 * Implements the Core toolbox host interfaces on top of AutoCAD. Workflow calls go straight to
 * EplotClient, and LISP files are run by queueing an AutoLISP load expression on the active
 * document. Document events are exposed as disposable subscriptions: the cancellation one fires
 * its callback at most once on CommandCancelled, and the lifecycle one forwards LispEnded,
 * LispCancelled and the destruction of its own document. Both detach their handlers on the first
 * Dispose and ignore later calls. VerifyTrustedFolder gives a Core helper read and write access to
 * the TRUSTEDPATHS system variable and logs any failure.
 */
using Autodesk.AutoCAD.ApplicationServices;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Plotting
{
    /// <summary>
    /// 将 Core 的工具箱语义映射到 AutoCAD 命令与文档事件。
    /// 该类只在 AutoCAD 插件实现包中引用 Autodesk.AutoCAD.ApplicationServices，Core 不会接触这些类型。
    /// </summary>
    public class ToolboxLispHost : IAiLispHost, IToolboxLispCancellationObserver, IToolboxLispLifecycleObserver
    {
        /// <summary>
        /// Forwards directly to EplotClient and touches no AutoCAD state.
        /// </summary>
        public Task<ApiResponse<AutoLispContent>> InvokeWorkflowAsync(
            string workflowName,
            string prompt,
            CancellationToken cancellationToken)
            => EplotClient.InvokeWorkflowAsync(workflowName, prompt, cancellationToken);

        /// <summary>
        /// The returned task completes as soon as the string is queued, not when the script
        /// finishes; the end of the script is reported through ObserveToolboxLispLifecycle.
        /// </summary>
        public Task SendLispToCadAsync(
            string lispFilePath,
            string loadArguments,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Document document;
            try
            {
                document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            }
            catch (System.Exception)
            {
                throw;
            }

            // With no active drawing there is nowhere to queue the command.
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可执行工具脚本的活动图纸。");
            }

            // load 会在 AutoLISP 字符串中引用运行态文件。
            string escapedPath = (lispFilePath ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Backslashes are doubled before quotes are escaped; in the reverse order the
            // backslash added for a quote would be doubled as well. For example, C:\t\a.lsp
            // becomes (load "C:\\t\\a.lsp").
            string command = "(load \"" + escapedPath + "\")";
            // Trimmed arguments follow the load form after one space, so "(main)" gives (load "…")
            // (main). The trailing newline submits the line.
            string stringToCad = string.IsNullOrWhiteSpace(loadArguments)
                ? command + "\n"
                : command + " " + loadArguments.Trim() + "\n";
            try
            {
                // The arguments are activate = true, wrapUpInactiveDoc = false and echoCommand =
                // true.
                document.SendStringToExecute(stringToCad, true, false, true);
            }
            catch (System.Exception)
            {
                throw;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Throws only for a null callback. It returns null when the active document is missing or
        /// cannot be read, so callers must accept a null subscription.
        /// </summary>
        public IDisposable ObserveToolboxCancellation(Action onCancelled)
        {
            if (onCancelled == null)
            {
                throw new ArgumentNullException(nameof(onCancelled));
            }

            Document document;
            try
            {
                document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            }
            catch
            {
                return null;
            }

            return document == null ? null : new CommandCancelSubscription(document, onCancelled);
        }

        /// <summary>
        /// Unlike ObserveToolboxCancellation, this method throws when there is no active document.
        /// </summary>
        public IDisposable ObserveToolboxLispLifecycle(Action<ToolboxLispLifecycleSignal> onSignal)
        {
            if (onSignal == null)
            {
                throw new ArgumentNullException(nameof(onSignal));
            }

            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有活动图纸。");
            }

            return new LispLifecycleSubscription(document, onSignal);
        }

        private sealed class LispLifecycleSubscription : IDisposable
        {
            private Document document;
            private Action<ToolboxLispLifecycleSignal> onSignal;
            /// <summary>
            /// The name is captured at construction so that DocumentDestroyed can be matched once
            /// the Document itself is gone.
            /// </summary>
            private readonly string documentName;

            public LispLifecycleSubscription(Document document, Action<ToolboxLispLifecycleSignal> onSignal)
            {
                this.document = document;
                this.onSignal = onSignal;
                documentName = document.Name;
                document.LispEnded += LispEnded;
                document.LispCancelled += LispCancelled;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed += DocumentDestroyed;
            }

            private void LispEnded(object sender, EventArgs e)
                => onSignal?.Invoke(ToolboxLispLifecycleSignal.Ended);

            private void LispCancelled(object sender, EventArgs e)
                => onSignal?.Invoke(ToolboxLispLifecycleSignal.Cancelled);

            /// <summary>
            /// DocumentDestroyed fires for every document in the application, so only a
            /// case-insensitive file-name match with this subscription's document is forwarded.
            /// </summary>
            private void DocumentDestroyed(object sender, DocumentDestroyedEventArgs e)
            {
                if (string.Equals(e?.FileName, documentName, StringComparison.OrdinalIgnoreCase))
                {
                    onSignal?.Invoke(ToolboxLispLifecycleSignal.DocumentDestroyed);
                }
            }

            public void Dispose()
            {
                // Only the first Dispose gets a non-null document and unsubscribes; later calls
                // return here. Clearing onSignal means any event that arrives late invokes
                // nothing.
                Document document = Interlocked.Exchange(ref this.document, null);
                onSignal = null;
                if (document == null)
                {
                    return;
                }

                // Each detach has its own try, so one failure does not leave the other handlers
                // attached.
                try { document.LispEnded -= LispEnded; }
                catch { }
                try { document.LispCancelled -= LispCancelled; }
                catch { }
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed -= DocumentDestroyed;
                }
                catch { }
            }
        }

        private sealed class CommandCancelSubscription : IDisposable
        {
            private Document document;
            private Action onCancelled;
            /// <summary>
            /// 0 until the first cancellation, then 1.
            /// </summary>
            private int fired;

            public CommandCancelSubscription(Document document, Action onCancelled)
            {
                this.document = document;
                this.onCancelled = onCancelled;
                document.CommandCancelled += CommandCancelled;
            }

            private void CommandCancelled(object sender, CommandEventArgs e)
            {
                // Only the first cancellation invokes the callback, and its exceptions are
                // swallowed so they do not propagate into the AutoCAD event.
                if (Interlocked.Exchange(ref fired, 1) == 0)
                {
                    try { onCancelled?.Invoke(); }
                    catch { }
                }
            }

            public void Dispose()
            {
                Document document = Interlocked.Exchange(ref this.document, null);
                onCancelled = null;
                if (document == null)
                {
                    return;
                }

                try { document.CommandCancelled -= CommandCancelled; }
                catch { }
            }
        }

        /// <summary>
        /// Hands ToolboxTrustedPath.EnsureRecursive a reader and a writer for the TRUSTEDPATHS
        /// system variable.
        /// </summary>
        public void VerifyTrustedFolder(string folderPath)
        {
            try
            {
                ToolboxTrustedPath.EnsureRecursive(
                    folderPath,
                    () => Convert.ToString(
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TRUSTEDPATHS")),
                    value => Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(
                        "TRUSTEDPATHS",
                        value));
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller never sees an exception.
                Singleton<Logger>.Instance.Error("AutoCAD 工具箱信任路径检查失败：" + ex.Message);
            }
        }
    }
}
