using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;

namespace EplotPlugin_Cad_ViewPlus.UI.WebViewer
{
    public class WebViewCommonWindow : Window
    {
        public WebViewCommonWindow(string url)
        {
        }
    }
}
