using System;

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
}
