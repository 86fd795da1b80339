using System;
using System.Windows.Controls;

namespace EplotPlugin_Cad_ViewPlus.UI.Workspace
{
    public class WorkspacePaletteView : UserControl, IDisposable
    {
        public void Dispose()
        {
        }
    }
}
