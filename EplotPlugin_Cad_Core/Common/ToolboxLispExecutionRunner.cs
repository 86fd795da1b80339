/*
 * Runs a toolbox tool's AutoLISP script in CAD and waits for its result. RunAsync writes the
 * script to the configured LISP folder, registers per-request callbacks with the result bridge
 * and, when asked, with the RPC bridge, and subscribes to host lifecycle and cancellation signals.
 * It then sends a load plus an entry call and awaits a TaskCompletionSource that the first of
 * those sources completes. The finally block always removes the bridge registrations and disposes
 * the subscriptions, so nothing stays registered for the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 工具箱 v1：脚本写入 AutoLispSavePath，发送 (load "file") (入口 "requestId" "参数json")，
    /// 等待 LISP 调用 (EPLOT_TOOLBOX_RESULT requestId result)
    /// </summary>
    public static class ToolboxLispExecutionRunner
    {
        /// <summary>EntryFunction 为空时脚本须定义的入口：(EPTOOL_MAIN requestId runtimeParameterJson)</summary>
        public const string DefaultEntryFunction = "EPTOOL_MAIN";

        // 发送的一行含两个顶层表达式（load 与入口调用），各自结束一次 LISP
        private const int SentExpressionCount = 2;

        /// <summary>
        /// toolkitKey, cloudFavoriteId and executorVersion are not passed on. Progress messages
        /// reach logCallback without the request ID, and no RPC event handler is given.
        /// </summary>
        public static Task<ToolboxExecutionResult> ExecuteAsync(
            IAiLispHost host,
            ToolboxExecutionImplementation implementation,
            string runtimeParameterJson,
            string toolkitKey,
            string executionId,
            string cloudFavoriteId,
            int executorVersion,
            Action<string> logCallback,
            CancellationToken cancellationToken)
            => RunAsync(host, implementation, runtimeParameterJson, executionId, (requestId, progress) => logCallback?.Invoke(progress), null, cancellationToken);

        internal static async Task<ToolboxExecutionResult> RunAsync(
            IAiLispHost host,
            ToolboxExecutionImplementation implementation,
            string runtimeParameterJson,
            string executionId,
            Action<string, string> onProgress,
            Action<LispExecutionEvent> onEvent,
            CancellationToken cancellationToken)
        {
            // A fresh ID for each run keys the bridge registrations and is passed to the script,
            // which returns it with its result.
            string requestId = Guid.NewGuid().ToString("N");
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on
            // whichever thread calls TrySetResult, such as a CAD callback.
            var done = new TaskCompletionSource<ToolboxExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var subscriptions = new List<IDisposable>();
            // Counts ordinary lifecycle endings, and is updated atomically through Interlocked.
            int ended = 0;
            Func<bool, bool, string, string, ToolboxExecutionResult> make = (success, cancelled, result, message)
                => new ToolboxExecutionResult { Success = success, Cancelled = cancelled, ExecutionId = executionId, Result = result, Message = message };
            // TrySetResult lets the first signal win, and later calls change nothing. For example,
            // a cancel that arrives after the script's result leaves the success result in place.
            Func<bool, bool, string, string, bool> end = (success, cancelled, result, message)
                => done.TrySetResult(make(success, cancelled, result, message));
            try
            {
                // A missing implementation or a blank script returns a failure before anything is
                // written or sent.
                if (string.IsNullOrWhiteSpace(implementation?.Script))
                {
                    return make(false, false, null, "工具没有可执行的脚本。");
                }
                string entry = string.IsNullOrWhiteSpace(implementation.EntryFunction) ? DefaultEntryFunction : implementation.EntryFunction.Trim();
                // The name is spliced unquoted into the call, so whitespace, parentheses, quotes,
                // semicolons and pipes are rejected to keep it a single LISP symbol.
                if (!Regex.IsMatch(entry, "^[^\\s()\"';|]+$"))
                {
                    return make(false, false, null, "入口函数名无效：" + entry);
                }
                string folder = Singleton<Config>.Instance.AutoLispSavePath;
                // Checked once before the disk is touched. Later cancellation goes through the
                // token registration below.
                cancellationToken.ThrowIfCancellationRequested();
                Directory.CreateDirectory(folder);
                // The host checks the folder before the script is written into it.
                host.VerifyTrustedFolder(folder);
                // Only the base name of FileName is kept, so sub\tool.txt becomes tool.lsp in the
                // folder. A blank name falls back to one built from the request ID.
                string name = Path.GetFileNameWithoutExtension(implementation.FileName ?? string.Empty);
                string file = Path.Combine(folder, (string.IsNullOrWhiteSpace(name) ? "eptool_" + requestId : name) + ".lsp");
                File.WriteAllText(file, implementation.Script, new UTF8Encoding(false));

                // Registered before the call is sent, so a result reported right away is not
                // missed.
                ToolboxLispResultBridge.Register(requestId, result => end(true, false, result, null), progress => onProgress?.Invoke(requestId, progress));
                if (onEvent != null)
                {
                    ToolboxLispRpcBridge.Register(requestId, onEvent);
                }
                // Cancelled and DocumentDestroyed end the run at once. Any other signal counts as
                // one finished expression, and the run fails only after SentExpressionCount of
                // them, that is, once both the load and the entry call have ended without a
                // result.
                if (host is IToolboxLispLifecycleObserver lifecycle)
                {
                    subscriptions.Add(lifecycle.ObserveToolboxLispLifecycle(signal =>
                    {
                        if (signal == ToolboxLispLifecycleSignal.Cancelled)
                        {
                            end(false, true, null, "LISP 已中止（取消或出错），未返回结果。");
                        }
                        else if (signal == ToolboxLispLifecycleSignal.DocumentDestroyed)
                        {
                            end(false, false, null, "图纸已关闭，未返回结果。");
                        }
                        else if (Interlocked.Increment(ref ended) >= SentExpressionCount)
                        {
                            end(false, false, null, "LISP 已结束，未返回结果。");
                        }
                    }));
                }
                if (host is IToolboxLispCancellationObserver cancellation)
                {
                    // Host cancellation and the caller's token both end the run as cancelled, and
                    // whichever reaches TrySetResult first sets the message. A token that is
                    // already cancelled runs its callback at registration.
                    subscriptions.Add(cancellation.ObserveToolboxCancellation(() => end(false, true, null, "命令已取消。")));
                }
                subscriptions.Add(cancellationToken.Register(() => end(false, true, null, "执行已取消。")));

                // For example, entry EPTOOL_MAIN, ID abc and parameters {"a":1} give (EPTOOL_MAIN
                // "abc" "{\"a\":1}"). Blank parameters are sent as {}.
                string call = "(" + entry + " \"" + requestId + "\" \"" + EscapeLispString(string.IsNullOrWhiteSpace(runtimeParameterJson) ? "{}" : runtimeParameterJson) + "\")";
                // The await covers only the sending. The result arrives later through done, from
                // the bridge or from a signal.
                await host.SendLispToCadAsync(file, call, cancellationToken);
                return await done.Task;
            }
            catch (OperationCanceledException)
            {
                // Covers ThrowIfCancellationRequested and any cancellation thrown while sending.
                return make(false, true, null, "执行已取消。");
            }
            catch (Exception ex)
            {
                // Other failures, such as I/O errors while writing the script, are logged and
                // returned as a failed result instead of thrown.
                Singleton<Logger>.Instance.Error("工具箱脚本执行失败：" + ex.Message);
                return make(false, false, null, ex.Message);
            }
            finally
            {
                ToolboxLispResultBridge.Unregister(requestId);
                ToolboxLispRpcBridge.Unregister(requestId);
                foreach (IDisposable subscription in subscriptions)
                {
                    subscription?.Dispose();
                }
            }
        }

        /// <summary>AutoLISP 字符串字面量转义</summary>
        internal static string EscapeLispString(string value)
            => value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
    }
}
