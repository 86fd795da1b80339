using System;
using System.Windows;

namespace EplotPlugin_Cad_ViewPlus.UI.WebViewer
{
    /// <summary>
    /// 网页窗体（主页、用户中心、反馈等）
    /// </summary>
    public class WebViewCommonWindow : Window
    {
        public WebViewCommonWindow(string url)
        {
            // 地址无效时由调用方提示
            if (!Uri.TryCreate(url, UriKind.Absolute, out _)) throw new ArgumentException("网页地址无效：" + url);
            Title = "易普出图";
            Width = 1100;
            Height = 750;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new WebViewCommonControl(url);
        }
    }
}
