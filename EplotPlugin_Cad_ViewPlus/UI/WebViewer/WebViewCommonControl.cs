using System.Windows.Controls;

namespace EplotPlugin_Cad_ViewPlus.UI.WebViewer
{
    public class WebViewCommonControl : UserControl
    {
        public WebViewCommonControl(string url)
        {
        }

        public void NavigateTo(string url)
        {
        }
    }
}
