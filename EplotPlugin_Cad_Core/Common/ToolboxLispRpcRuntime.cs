/*
 * Runs a toolbox LISP implementation for protocol v2 by handing it to
 * ToolboxLispExecutionRunner.RunAsync. Progress strings from the runner are wrapped as
 * LispExecutionEvent with EventType "progress" and sent to the same callback that receives runtime
 * report events. The caller therefore sees a single event stream.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Interface;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 协议 eptool-lisp-rpc-v2：与 v1 相同的执行过程，EPLOT_RUNTIME_REPORT 的事件交给 eventCallback，
    /// 进度以 EventType "progress" 的事件交给 eventCallback
    /// </summary>
    public static class ToolboxLispRpcRuntime
    {
        public static Task<ToolboxExecutionResult> ExecuteAsync(
            IAiLispHost host,
            ToolboxExecutionImplementation implementation,
            string runtimeParameterJson,
            string toolkitKey,
            string executionId,
            string cloudFavoriteId,
            int executorVersion,
            Action<LispExecutionEvent> eventCallback,
            CancellationToken cancellationToken)
        {
            // A null callback is replaced by a no-op, so the progress lambda and the runner can
            // invoke it without null checks.
            Action<LispExecutionEvent> onEvent = eventCallback ?? (_ => { });
            return ToolboxLispExecutionRunner.RunAsync(host, implementation, runtimeParameterJson, executionId,
                (requestId, progress) => onEvent(new LispExecutionEvent { RequestId = requestId, EventType = "progress", Payload = progress }),
                onEvent, cancellationToken);
        }
    }
}
