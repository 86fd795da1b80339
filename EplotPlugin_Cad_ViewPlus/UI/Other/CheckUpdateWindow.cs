using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_ViewPlus.Common;

namespace EplotPlugin_Cad_ViewPlus.UI.Other
{
    /// <summary>
    /// 发现新版本：ShowDialog 为 true 表示立即更新
    /// </summary>
    public class CheckUpdateWindow : Window
    {
        public CheckUpdateWindow(VersionData versionData)
        {
            ViewHelper.Setup(this, "发现新版本", 420);
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = "新版本：" + versionData?.Version, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBox
            {
                Text = versionData?.ReleaseNotes ?? "",
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 160,
                Margin = new Thickness(0, 8, 0, 0),
            });
            panel.Children.Add(ViewHelper.ButtonRow(
                ViewHelper.Button("立即更新", (s, e) => DialogResult = true),
                ViewHelper.Button("稍后", (s, e) => DialogResult = false)));
            Content = panel;
        }
    }
}
