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
public class PlotFileWriterAlt : IFileGenerationStrategy
{
    /// <summary>
    /// Writes one page to the file named by fileName, creating its folder when missing.
    /// </summary>
    public void FileGeneration(object plotEngine, object plotInfo, object pageInfo, string documentName, string fileName)
    {
        var pe = (PlotEngine)plotEngine;
        var info = (PlotInfo)plotInfo;
        var page = (PlotPageInfo)pageInfo;
        // GetDirectoryName can return null when fileName has no folder part.
        var fileDir = Path.GetDirectoryName(fileName);
        if (!Directory.Exists(fileDir))
        {
            Directory.CreateDirectory(fileDir!);
        }

        // Begin/End calls are paired and nested page inside document; changing the order breaks
        // the engine sequence.
        try
        {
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
           Singleton<Logger>.Instance.Error(ex.Message);
           throw;
        }
    }

    /// <summary>
    /// FileGeneration on the caller's thread, as the engine is not thread-safe; a failure faults
    /// the returned task.
    /// </summary>
    public async Task FileGenerationAsync(object plotEngine, object plotInfo, object pageInfo, string documentName, string fileName)
    {
        FileGeneration(plotEngine, plotInfo, pageInfo, documentName, fileName);
    }
}
