/*
 * Shows a small borderless, topmost text window centred on screen as a loading message. The shared
 * Instance holds at most one window, and each ShowSplash closes the previous one before opening a
 * new one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EplotPlugin_Cad_Core.Interface;

namespace EplotPlugin_Cad_ViewPlus.Common
{
    /// <summary>
    /// 加载提示：无边框小窗体
    /// </summary>
    public class CustomSplashManager : ICustomSplashManager
    {
        /// <summary>
        /// One instance is shared so that CloseSplash reaches the window opened by an earlier
        /// ShowSplash.
        /// </summary>
        public static CustomSplashManager Instance { get; } = new CustomSplashManager();

        private Window splash;

        public void ShowSplash(string message)
        {
            // Closes any earlier window first, so repeated calls never leave more than one splash
            // open.
            CloseSplash();
            splash = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Content = new TextBlock { Text = message, Margin = new Thickness(30, 20, 30, 20), FontSize = 14 },
            };
            // Show is non-modal and returns immediately.
            splash.Show();
            // 随后的工作会占住 UI 线程，先把提示画出来
            splash.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        }

        public void CloseSplash()
        {
            // Safe to call when nothing is shown; clearing the field lets the next ShowSplash
            // start fresh.
            splash?.Close();
            splash = null;
        }
    }
}
