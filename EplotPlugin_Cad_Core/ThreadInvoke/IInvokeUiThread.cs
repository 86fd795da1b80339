/*
 * Runs work on the UI thread. UiThreadAwaiter lets code await a task and then continue on the UI
 * thread through an IInvokeUiThread; the factory creates such invokers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace EplotPlugin_Cad_Core.ThreadInvoke
{
    /// <summary>在 UI 线程上执行</summary>
    public interface IInvokeUiThread
    {
        void InvokeOnUIThread(Action action);
    }

    public interface IInvokeUiThreadFactory
    {
        IInvokeUiThread CreateInvoker();
    }

    /// <summary>
    /// 等待一个任务，之后经 invoker 回到 UI 线程继续（图纸 API 只能在 UI 线程上用）；invoker 为 null 时同普通 await
    /// </summary>
    public readonly struct UiThreadAwaiter : INotifyCompletion
    {
        private readonly Task task;
        private readonly IInvokeUiThread invoker;

        public UiThreadAwaiter(Task task, IInvokeUiThread invoker)
        {
            this.task = task;
            this.invoker = invoker;
        }

        /// <summary>
        /// Returns itself, so the struct can be awaited directly with await new
        /// UiThreadAwaiter(task, invoker).
        /// </summary>
        public UiThreadAwaiter GetAwaiter() => this;

        public bool IsCompleted => task.IsCompleted;

        public void OnCompleted(Action continuation)
        {
            IInvokeUiThread ui = invoker;
            // Without an invoker, this behaves like a normal await and resumes on the captured
            // context.
            if (ui == null) task.GetAwaiter().OnCompleted(continuation);
            else task.ConfigureAwait(false).GetAwaiter().OnCompleted(() => ui.InvokeOnUIThread(continuation));
        }

        /// <summary>
        /// Rethrows any exception from the task; the invoker has no part in this.
        /// </summary>
        public void GetResult() => task.GetAwaiter().GetResult();
    }
}
