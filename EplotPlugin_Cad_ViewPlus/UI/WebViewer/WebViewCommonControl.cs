using System;
using System.IO;
using System.Windows.Controls;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using Microsoft.Web.WebView2.Wpf;

namespace EplotPlugin_Cad_ViewPlus.UI.WebViewer
{
    /// <summary>
    /// WebView2 网页控件
    /// </summary>
    public class WebViewCommonControl : UserControl
    {
        private readonly WebView2 webView = new WebView2
        {
            // CAD 安装目录通常不可写，用户数据放到临时目录
            CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Path.GetTempPath(), "EplotWebView2") },
        };

        public WebViewCommonControl(string url)
        {
            Content = webView;
            NavigateTo(url);
        }

        public void NavigateTo(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                Singleton<Logger>.Instance.Error("无效的网页地址：" + url);
                return;
            }
            webView.Source = uri;
        }
    }
}
