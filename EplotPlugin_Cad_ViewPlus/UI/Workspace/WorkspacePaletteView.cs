using System;
using System.Windows.Controls;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_ViewPlus.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;

namespace EplotPlugin_Cad_ViewPlus.UI.Workspace
{
    /// <summary>
    /// 工作区面板：当前图纸的图框与出图
    /// </summary>
    public class WorkspacePaletteView : UserControl, IDisposable
    {
        private FramePlotPanel panel;

        public WorkspacePaletteView()
        {
            panel = new FramePlotPanel(new CommandParameters(), BusinessMode.Normal, null);
            Content = panel;
            Loaded += (s, e) => panel?.Reload();
            Singleton<TerminateExitWindowManager>.Instance.Register(this);
        }

        public void Dispose()
        {
            if (panel == null) return;
            panel.Release();
            panel = null;
            Content = null;
        }
    }
}
