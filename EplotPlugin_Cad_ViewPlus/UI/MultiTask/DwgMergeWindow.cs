using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_ViewPlus.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EplotPlugin_Cad_ViewPlus.UI.MultiTask
{
    /// <summary>
    /// DWG 合并：所选图纸作为块插入当前图纸，逐个由用户放置
    /// </summary>
    public class DwgMergeWindow : Window
    {
        private readonly CommandParameters parameters;
        private readonly FileListPanel files = new FileListPanel();
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };

        public DwgMergeWindow(CommandParameters parameters)
        {
            this.parameters = parameters;
            ViewHelper.Setup(this, "DWG合并", 520);
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(files);
            panel.Children.Add(statusText);
            panel.Children.Add(ViewHelper.ButtonRow(
                ViewHelper.Button("合并", (s, e) => Execute()),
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
                var editor = AcApp.DocumentManager.MdiActiveDocument.Editor;
                int count;
                // 放置块时把焦点交给 CAD
                using (CoreServiceLocator.UiInteractionService.UseContext(editor, this))
                using (CoreServiceLocator.UiInteractionService.BeginInteraction())
                {
                    count = PlotService.GetPlotter(parameters.BusinessOutPutType).MergeDrawings(fileNames);
                }
                statusText.Text = $"已合并 {count}/{fileNames.Count} 张图纸";
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error("合并图纸失败：" + ex);
                statusText.Text = "合并图纸失败：" + ex.Message;
            }
        }
    }
}
