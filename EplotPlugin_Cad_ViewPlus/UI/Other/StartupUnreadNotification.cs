using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;

namespace EplotPlugin_Cad_ViewPlus.UI.Other
{
    /// <summary>
    /// 未读消息（api/message/unread）
    /// </summary>
    public class UnreadMessage
    {
        public string Title { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// 启动时检查未读消息，有则托盘气泡提示；失败只记日志
    /// </summary>
    public static class StartupUnreadNotification
    {
        public static async Task CheckAsync()
        {
            try
            {
                ApiResponse<List<UnreadMessage>> response = await EplotClient.GetAsync<List<UnreadMessage>>("api/message/unread");
                if (response == null || !response.Success || response.Data == null || response.Data.Count == 0)
                {
                    return;
                }
                ShowBalloon(response.Data);
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error("检查未读消息失败：" + ex.Message);
            }
        }

        private static void ShowBalloon(List<UnreadMessage> messages)
        {
            var icon = new NotifyIcon { Icon = SystemIcons.Information, Text = "易普出图", Visible = true };
            EventHandler close = (s, e) => icon.Dispose();
            icon.BalloonTipClosed += close;
            icon.BalloonTipClicked += close;
            icon.ShowBalloonTip(8000, $"易普出图：{messages.Count} 条未读消息", messages[0].Title ?? messages[0].Content ?? "", ToolTipIcon.Info);
        }
    }
}
