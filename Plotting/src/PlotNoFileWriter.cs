using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;

namespace Plotting;

/// <summary>
/// 全部图纸 不保存文件 文件生成策略
/// </summary>
internal class PlotNoFileWriter : IFileGenerationStrategy
{
    /// <summary>
    /// Plots one page straight to the device; no output file or folder is involved.
    /// </summary>
    public void FileGeneration(object plotEngine, object plotInfo, object pageInfo, string documentName, string fileName)
    {
        var pe = (PlotEngine)plotEngine;
        var info = (PlotInfo)plotInfo;
        var page = (PlotPageInfo)pageInfo;

        try
        {
            // plotToFile = false with an empty file name; only documentName is passed to
            // the engine.
            pe.BeginDocument(info, documentName, null, 1, false, "");
            pe.BeginPage(page, info, true, null);
            pe.BeginGenerateGraphics(null);
            pe.EndGenerateGraphics(null);
            pe.EndPage(null);
            pe.EndDocument(null);
            pe.EndPlot(null);
        }
        catch (Exception ex)
        {
           // Errors are logged and rethrown, so the caller does not count a failed page as plotted.
           Singleton<Logger>.Instance.Error(ex.Message);
           throw;
        }
    }

    /// <summary>
    /// FileGeneration on the calling thread, as the engine is not thread-safe; a failure faults
    /// the returned task.
    /// </summary>
    public async Task FileGenerationAsync(object plotEngine, object plotInfo, object pageInfo, string documentName, string fileName)
    {
        FileGeneration(plotEngine, plotInfo, pageInfo, documentName, fileName);
    }
}
