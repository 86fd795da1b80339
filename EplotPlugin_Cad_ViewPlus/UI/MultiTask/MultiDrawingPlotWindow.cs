using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_ViewPlus.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;

namespace EplotPlugin_Cad_ViewPlus.UI.MultiTask
{
    /// <summary>
    /// 批量出图：逐张打开所选图纸、出图其图框后关闭，进度标题 "(i-n)"
    /// </summary>
    public class MultiDrawingPlotWindow : Window
    {
        private readonly CommandParameters parameters;
        private readonly FileListPanel files = new FileListPanel();
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };

        public MultiDrawingPlotWindow(CommandParameters parameters)
        {
            this.parameters = parameters;
            ViewHelper.Setup(this, "批量出图", 520);
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(files);
            panel.Children.Add(statusText);
            panel.Children.Add(ViewHelper.ButtonRow(
                ViewHelper.Button("出图", (s, e) => Execute()),
                ViewHelper.Button("关闭", (s, e) => Close())));
            Content = panel;
        }

        private void Execute()
        {
            List<string> fileNames = files.Files;
            if (fileNames.Count == 0)
            {
                statusText.Text = "请先添加图纸";
                return;
            }
            try
            {
                AbstractPlotter plotter = PlotService.GetPlotter(parameters.BusinessOutPutType);
                plotter.OnExecuteStart = d => statusText.Text = $"正在出图 ({d.Index + 1}/{d.Total}) {System.IO.Path.GetFileName(d.FilePath)}";
                int count = PlotService.PlotFiles(plotter, fileNames);
                statusText.Text = $"出图完成，共 {count} 个文件：{Singleton<Config>.Instance.OutputPath}";
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error("批量出图失败：" + ex);
                statusText.Text = "批量出图失败：" + ex.Message;
            }
        }
    }
}
