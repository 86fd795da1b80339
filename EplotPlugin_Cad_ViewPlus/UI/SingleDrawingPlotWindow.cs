using System.Collections.Generic;
using System.Windows;
using EplotPlugin_Cad_ViewPlus.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;

namespace EplotPlugin_Cad_ViewPlus.UI
{
    /// <summary>
    /// 单文档出图：当前图纸（或框选对象）的图框，按输出格式出图、实际打印或拆分
    /// </summary>
    public class SingleDrawingPlotWindow : Window
    {
        private readonly FramePlotPanel panel;

        public SingleDrawingPlotWindow(CommandParameters parameters, BusinessMode mode = BusinessMode.Normal, List<object> ObjectIds = null)
        {
            string title = mode == BusinessMode.DwgSplitPlot ? "切分DWG" : mode == BusinessMode.RealWorldPrint ? "实际打印" : "快捷出图";
            ViewHelper.Setup(this, title, 420);
            panel = new FramePlotPanel(parameters, mode, ObjectIds, ViewHelper.Button("关闭", (s, e) => Close()));
            Content = panel;
            Loaded += (s, e) =>
            {
                panel.Reload();
                // 自动出图：窗体打开即开始
                if (parameters.PostOpenBehavior == PostOpenBehavior.AutoPrint) panel.Execute();
            };
        }
    }
}
