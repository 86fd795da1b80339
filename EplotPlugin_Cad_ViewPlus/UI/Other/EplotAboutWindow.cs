using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_ViewPlus.Common;

namespace EplotPlugin_Cad_ViewPlus.UI.Other
{
    /// <summary>
    /// 关于：产品名称与版本
    /// </summary>
    public class EplotAboutWindow : Window
    {
        public EplotAboutWindow()
        {
            ViewHelper.Setup(this, "关于", 320);
            ResizeMode = ResizeMode.NoResize;
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "易普出图", FontSize = 18, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = "版本：" + typeof(Config).Assembly.GetName().Version, Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(ViewHelper.ButtonRow(ViewHelper.Button("确定", (s, e) => Close())));
            Content = panel;
        }
    }
}
