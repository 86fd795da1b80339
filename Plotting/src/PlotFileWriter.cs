using Autodesk.AutoCAD.PlottingServices;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;

namespace Plotting;

/// <summary>
/// 所有图纸 保存文件 文件生成策略
/// </summary>
public class PlotFileWriter : IFileGenerationStrategy
{
    /// <summary>
    /// Plots one page of a layout to a file. fileName is the output file path, so
    /// its folder must exist before the engine opens the document.
    /// </summary>
    public void FileGeneration(object plotEngine, object plotInfo, object pageInfo, string documentName, string fileName)
    {
        var pe = (PlotEngine)plotEngine;
        var info = (PlotInfo)plotInfo;
        var page = (PlotPageInfo)pageInfo;
        // Path.GetDirectoryName returns null for a root path or a bare name without a folder.
        var fileDir = Path.GetDirectoryName(fileName);
        if (!Directory.Exists(fileDir))
        {
            Directory.CreateDirectory(fileDir!);
        }

        // The engine calls must run in this order: each Begin before its matching End, and page
        // before document.
        try
        {
            // Passes one copy and plotToFile = true, with fileName as the target file.
            pe.BeginDocument(info, documentName, null, 1, true, fileName);
            pe.BeginPage(page, info, true, null);
            pe.BeginGenerateGraphics(null);
            pe.EndGenerateGraphics(null);
            pe.EndPage(null);
            pe.EndDocument(null);
            pe.EndPlot(null);
        }
        catch (Exception ex)
        {
           // Failures are logged and rethrown, so the caller does not count a failed page as
           // plotted.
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
