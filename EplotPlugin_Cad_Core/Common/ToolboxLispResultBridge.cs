/*
 * Routes result and progress strings coming back from LISP to the tool execution that waits for
 * them, matched by request id. A caller registers a completion callback and an optional progress
 * callback under an id. TryProgress forwards progress while the entry stays registered.
 * TryComplete removes the entry before calling Complete, so a second result for the same id finds
 * nothing and returns false. Unregister drops an entry without calling either callback.
 */
using System;
using System.Collections.Concurrent;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// EPLOT_TOOLBOX_RESULT / EPLOT_TOOLBOX_PROGRESS 到正在执行的工具的桥（按请求 id）
    /// </summary>
    public static class ToolboxLispResultBridge
    {
        private sealed class Pending
        {
            public Func<string, bool> Complete;
            public Action<string> Progress;
        }

        /// <summary>
        /// Ordinal comparison, so ids match only when every character is identical, including case.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Pending> pending = new ConcurrentDictionary<string, Pending>(StringComparer.Ordinal);

        /// <summary>complete 返回 false 表示该次执行已结束</summary>
        public static void Register(string requestId, Func<string, bool> complete, Action<string> progress)
            => pending[requestId] = new Pending { Complete = complete, Progress = progress };

        public static void Unregister(string requestId) => pending.TryRemove(requestId, out _);

        /// <summary>未知或已结束的 id 返回 false</summary>
        public static bool TryComplete(string requestId, string result)
            => requestId != null && pending.TryRemove(requestId, out Pending entry) && entry.Complete(result);

        public static bool TryProgress(string requestId, string progress)
        {
            if (requestId == null || !pending.TryGetValue(requestId, out Pending entry))
            {
                return false;
            }
            // A null progress callback is allowed; the id still counts as known and the method
            // returns true.
            entry.Progress?.Invoke(progress);
            return true;
        }
    }
}
