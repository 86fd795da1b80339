using System.Windows;

namespace EplotPlugin_Cad_ViewPlus
{
    /// <summary>
    /// 空窗体，从不显示，只为取得 UI 线程的 Dispatcher
    /// </summary>
    public class VoidWindow : Window
    {
    }
}
