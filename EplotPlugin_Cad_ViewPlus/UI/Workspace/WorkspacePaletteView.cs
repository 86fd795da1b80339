using System;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_ViewPlus.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EplotPlugin_Cad_ViewPlus.UI.Workspace
{
    /// <summary>
    /// 工作区面板：当前图纸的图框与出图，切换图纸时重新读取图框
    /// </summary>
    public class WorkspacePaletteView : UserControl, IDisposable
    {
        private FramePlotPanel panel;

        public WorkspacePaletteView()
        {
            panel = new FramePlotPanel(new CommandParameters(), BusinessMode.Normal, null);
            Content = panel;
            Loaded += (s, e) => panel?.Reload();
            AcApp.DocumentManager.DocumentActivated += OnDocumentActivated;
            Singleton<TerminateExitWindowManager>.Instance.Register(this);
        }

        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            panel?.Reload();
        }

        public void Dispose()
        {
            if (panel == null) return;
            AcApp.DocumentManager.DocumentActivated -= OnDocumentActivated;
            panel = null;
            Content = null;
        }
    }
}
