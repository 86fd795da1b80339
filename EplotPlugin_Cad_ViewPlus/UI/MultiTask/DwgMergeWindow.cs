/*
 * Merges the selected DWG files into the active drawing. Run, this window's override from
 * FileListWindow, gets a plotter for the command's output format and calls MergeDrawings inside
 * the CAD interaction scopes.
 */
using System.Collections.Generic;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EplotPlugin_Cad_ViewPlus.UI.MultiTask
{
    /// <summary>
    /// DWG 合并：所选图纸作为块插入当前图纸，逐个由用户放置
    /// </summary>
    public class DwgMergeWindow : FileListWindow
    {
        private readonly CommandParameters parameters;

        public DwgMergeWindow(CommandParameters parameters) : base("DWG合并", "合并", "合并图纸失败")
        {
            this.parameters = parameters;
        }

        protected override string Run(List<string> fileNames)
        {
            var editor = AcApp.DocumentManager.MdiActiveDocument.Editor;
            int count;
            // 放置块时把焦点交给 CAD
            using (CoreServiceLocator.UiInteractionService.UseContext(editor, this))
            using (CoreServiceLocator.UiInteractionService.BeginInteraction())
            {
                // The two scopes close in reverse order once MergeDrawings returns or throws.
                count = PlotService.GetPlotter(parameters.BusinessOutPutType).MergeDrawings(fileNames);
            }
            // Reports merged files over requested files; for example, 3 merged out of 4 gives 3/4.
            return $"已合并 {count}/{fileNames.Count} 张图纸";
        }
    }
}
