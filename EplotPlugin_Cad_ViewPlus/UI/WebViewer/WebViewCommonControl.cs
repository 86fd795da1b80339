using System;
using System.IO;
using System.Windows.Controls;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EplotPlugin_Cad_ViewPlus.UI.WebViewer
{
    /// <summary>
    /// WebView2 网页控件；网页消息交给 AICommandDispatcher（AI 助手的出图命令）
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
            webView.WebMessageReceived += OnWebMessageReceived;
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

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message;
            try
            {
                message = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                // 不是字符串的消息按 JSON 原文记日志并忽略
                message = e.WebMessageAsJson;
            }
            AICommandDispatcher.Dispatch(CoreServiceLocator.CommandFactory, message);
        }
    }
}
