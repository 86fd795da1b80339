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
    /// Writes one page to the file named by layoutName, creating its folder when missing.
    /// </summary>
    public void FileGeneration(object plotEngine, object plotInfo, object pageInfo, string path, string layoutName)
    {
        var pe = (PlotEngine)plotEngine;
        var data1 = (PlotInfo)plotInfo;
        var data2 = (PlotPageInfo)pageInfo;
        // GetDirectoryName can return null when layoutName has no folder part.
        var fileDir = Path.GetDirectoryName(layoutName);
        if (!Directory.Exists(fileDir))
        {
            Directory.CreateDirectory(fileDir!);
        }

        // Begin/End calls are paired and nested page inside document; changing the order breaks
        // the engine sequence.
        try
        {
            pe.BeginDocument(data1, path, null, 1, true, layoutName);
            pe.BeginPage(data2, data1, true, null);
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
    public async Task FileGenerationAsync(object plotEngine, object plotInfo, object pageInfo, string path, string layoutName)
    {
        FileGeneration(plotEngine, plotInfo, pageInfo, path, layoutName);
    }
}
