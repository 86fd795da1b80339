/*
 * Lets core code run actions on the UI thread. Every invoker it creates wraps the Dispatcher of
 * the single VoidWindow passed to the constructor. An invoker runs the action inline when it is
 * already on that thread; otherwise it blocks in Dispatcher.Invoke until the action finishes.
 */
using System;
using System.Windows.Threading;
using EplotPlugin_Cad_Core.ThreadInvoke;

namespace EplotPlugin_Cad_ViewPlus.Common
{
    /// <summary>
    /// 通过 VoidWindow 的 Dispatcher 在 UI 线程上执行
    /// </summary>
    public class ViewInvokeUiThreadFactory : IInvokeUiThreadFactory
    {
        private readonly VoidWindow window;

        public ViewInvokeUiThreadFactory(VoidWindow window)
        {
            this.window = window;
        }

        public IInvokeUiThread CreateInvoker()
        {
            return new DispatcherInvoker(window.Dispatcher);
        }

        private class DispatcherInvoker : IInvokeUiThread
        {
            private readonly Dispatcher dispatcher;

            public DispatcherInvoker(Dispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public void InvokeOnUIThread(Action action)
            {
                if (dispatcher.CheckAccess()) action();
                else dispatcher.Invoke(action);
            }
        }
    }
}
