/*
 * Forwards runtime reports from LISP (event type, name and payload) to the listener registered for
 * a request id, wrapped in a LispExecutionEvent. Unlike the result bridge, reporting never removes
 * the listener, so any number of events can arrive until Unregister is called.
 */
using System;
using System.Collections.Concurrent;
using EplotPlugin_Cad_Core.DataClass;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// EPLOT_RUNTIME_REPORT（v2）到正在执行的工具的桥（按请求 id）
    /// </summary>
    public static class ToolboxLispRpcBridge
    {
        private static readonly ConcurrentDictionary<string, Action<LispExecutionEvent>> listeners = new ConcurrentDictionary<string, Action<LispExecutionEvent>>(StringComparer.Ordinal);

        public static void Register(string requestId, Action<LispExecutionEvent> onEvent) => listeners[requestId] = onEvent;

        public static void Unregister(string requestId) => listeners.TryRemove(requestId, out _);

        /// <summary>未知的 id 返回 false</summary>
        public static bool TryReport(string requestId, string eventType, string name, string payload)
        {
            // A null id or an unregistered id returns false, and nothing is invoked.
            if (requestId == null || !listeners.TryGetValue(requestId, out Action<LispExecutionEvent> onEvent))
            {
                return false;
            }
            // A listener registered as null still makes the id known, so this returns true without
            // delivering anything.
            onEvent?.Invoke(new LispExecutionEvent { RequestId = requestId, EventType = eventType, Name = name, Payload = payload });
            return true;
        }
    }
}
