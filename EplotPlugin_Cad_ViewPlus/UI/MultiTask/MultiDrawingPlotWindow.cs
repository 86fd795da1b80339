using System.Collections.Generic;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;

namespace EplotPlugin_Cad_ViewPlus.UI.MultiTask
{
    /// <summary>
    /// 批量出图：逐张打开所选图纸、出图其图框后关闭，进度标题 "(i-n)"
    /// </summary>
    public class MultiDrawingPlotWindow : FileListWindow
    {
        private readonly CommandParameters parameters;

        public MultiDrawingPlotWindow(CommandParameters parameters) : base("批量出图", "出图", "批量出图失败")
        {
            this.parameters = parameters;
        }

        protected override string Run(List<string> fileNames)
        {
            AbstractPlotter plotter = PlotService.GetPlotter(parameters.BusinessOutPutType);
            plotter.OnExecuteStart = d => statusText.Text = $"正在出图 ({d.Index + 1}/{d.Total}) {System.IO.Path.GetFileName(d.FilePath)}";
            int count = PlotService.PlotFiles(plotter, fileNames);
            return $"出图完成，共 {count} 个文件：{Singleton<Config>.Instance.OutputPath}";
        }
    }
}
