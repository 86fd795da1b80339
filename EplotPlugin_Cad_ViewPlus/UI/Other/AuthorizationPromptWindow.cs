using System;
using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface;
using EplotPlugin_Cad_ViewPlus.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;

namespace EplotPlugin_Cad_ViewPlus.UI.Other
{
    /// <summary>
    /// 登录窗体：通过服务端登录，成功（带 token）才返回用户
    /// </summary>
    public class AuthorizationPromptWindow : Window
    {
        private readonly TextBox userNameBox = new TextBox();
        private readonly PasswordBox passwordBox = new PasswordBox();
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly Button signInButton;

        public SignedInUser User { get; private set; }

        /// <summary>在线授权：未登录时弹出本窗体</summary>
        public static IAuthorizationManager CreateManager()
        {
            return new OnlineAuthorizationManager { SignInPrompt = Prompt };
        }

        private static SignedInUser Prompt()
        {
            var window = new AuthorizationPromptWindow();
            return window.ShowDialog() == true ? window.User : null;
        }

        public AuthorizationPromptWindow()
        {
            ViewHelper.Setup(this, "登录易普出图", 340);
            ResizeMode = ResizeMode.NoResize;
            var grid = new Grid();
            ViewHelper.AddRow(grid, "用户名：", userNameBox);
            ViewHelper.AddRow(grid, "密码：", passwordBox);
            signInButton = ViewHelper.Button("登录", async (s, e) => await SignInAsync());
            signInButton.IsDefault = true;
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(grid);
            panel.Children.Add(statusText);
            panel.Children.Add(ViewHelper.ButtonRow(signInButton, ViewHelper.Button("取消", (s, e) => DialogResult = false)));
            Content = panel;
        }

        private async System.Threading.Tasks.Task SignInAsync()
        {
            if (string.IsNullOrWhiteSpace(userNameBox.Text) || passwordBox.Password.Length == 0)
            {
                statusText.Text = "请输入用户名和密码";
                return;
            }
            signInButton.IsEnabled = false;
            statusText.Text = "正在登录...";
            try
            {
                User = await SignInService.SignInAsync(userNameBox.Text.Trim(), passwordBox.Password);
                if (User != null)
                {
                    DialogResult = true;
                    return;
                }
                statusText.Text = "登录失败：用户名或密码错误";
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error("登录失败：" + ex);
                statusText.Text = "登录失败：" + ex.Message;
            }
            signInButton.IsEnabled = true;
        }
    }
}
