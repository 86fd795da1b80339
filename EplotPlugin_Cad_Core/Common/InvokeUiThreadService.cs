/*
 * Lets the view layer register the factory that creates UI-thread invokers. Each GetInvoker call
 * asks that factory for an invoker and returns null until a factory is registered.
 */
using EplotPlugin_Cad_Core.ThreadInvoke;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 视图层注册的 UI 线程调用工厂
    /// </summary>
    public static class InvokeUiThreadService
    {
        private static IInvokeUiThreadFactory factory;

        public static void RegisterFactory(IInvokeUiThreadFactory uiThreadFactory)
        {
            factory = uiThreadFactory;
        }

        /// <summary>未注册时为 null</summary>
        public static IInvokeUiThread GetInvoker()
        {
            return factory?.CreateInvoker();
        }
    }
}
