using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_ViewPlus.Common;

namespace EplotPlugin_Cad_ViewPlus.UI.MultiTask
{
    /// <summary>
    /// 图纸列表窗体，批量出图与合并共用：执行按钮把所选图纸交给 Run，状态栏显示其结果或失败原因
    /// </summary>
    public abstract class FileListWindow : Window
    {
        private readonly FileListPanel files = new FileListPanel();
        private readonly string failTitle;
        protected readonly TextBlock statusText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };

        protected FileListWindow(string title, string actionText, string failTitle)
        {
            this.failTitle = failTitle;
            ViewHelper.Setup(this, title, 520);
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(files);
            panel.Children.Add(statusText);
            panel.Children.Add(ViewHelper.ButtonRow(
                ViewHelper.Button(actionText, (s, e) => Execute()),
                ViewHelper.Button("关闭", (s, e) => Close())));
            Content = panel;
        }

        /// <summary>处理所选图纸，返回完成后的状态文字</summary>
        protected abstract string Run(List<string> fileNames);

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
                statusText.Text = Run(fileNames);
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error(failTitle + "：" + ex);
                statusText.Text = failTitle + "：" + ex.Message;
            }
        }
    }
}
