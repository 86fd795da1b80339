/*
 * Static entry points that the windows call for plotting work. GetPlotter picks a plotter from the
 * shared CoreServiceLocator.Factory. Each job method first resets the ExportTaskShut flag, then
 * hands its frames or files, together with the output folder, to that plotter. GetOutputFolder
 * runs the config check before it reads Config.OutputPath.
 */
using System.Collections.Generic;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Enum;

namespace EplotPlugin_Cad_ViewPlus.Net.ViewModels
{
    /// <summary>
    /// 窗体触发的出图工作
    /// </summary>
    public static class PlotService
    {
        /// <summary>按输出格式/业务取出图器；None 时与命令相同，按配置的出图设备</summary>
        public static AbstractPlotter GetPlotter(OutputFormat format, BusinessMode mode = BusinessMode.Normal)
        {
            AbstractFactory factory = CoreServiceLocator.Factory;
            // RealWorldPrint takes precedence over the format, so a Pdf request in that mode still
            // gets the real plotter.
            if (mode == BusinessMode.RealWorldPrint) return factory.GetRealPlotter();
            switch (format)
            {
                case OutputFormat.Pdf: return factory.GetPlotter();
                case OutputFormat.Dwf: return factory.GetDWFPlotter();
                default:
                    // When no format is given, PlotterJPG maps to the same plotter as Pdf, and
                    // every other PlotterType maps to the DWF plotter.
                    return Singleton<Config>.Instance.PlotterType == Enum_Type_PlotterType.PlotterJPG
                        ? factory.GetPlotter()
                        : factory.GetDWFPlotter();
            }
        }

        /// <summary>输出目录（不存在时改用默认目录）</summary>
        public static string GetOutputFolder()
        {
            new CheckConfigOutPutPdf().Check();
            return Singleton<Config>.Instance.OutputPath;
        }

        /// <summary>出图当前图纸中的图框，返回成功数；printerName 为实际打印机</summary>
        public static int PlotFrames(AbstractPlotter plotter, List<PlotFrame> frames, string printerName = null)
        {
            // The flag is reset before each run, so TaskShut starts false however an earlier run
            // left it.
            Singleton<ExportTaskShut>.Instance.TaskShut = false;
            List<PlotFrameInfo> infos = plotter.ToPlotFrameInfos(frames, GetOutputFolder(), printerName);
            return plotter.ExecutePlotTask(infos, plotter.GetActiveDocument());
        }

        /// <summary>每个图框拆为一张图纸</summary>
        public static List<string> SplitFrames(AbstractPlotter plotter, List<PlotFrame> frames)
        {
            Singleton<ExportTaskShut>.Instance.TaskShut = false;
            return plotter.SplitDrawing(frames, GetOutputFolder());
        }

        /// <summary>批量出图多张图纸</summary>
        public static int PlotFiles(AbstractPlotter plotter, List<string> files)
        {
            Singleton<ExportTaskShut>.Instance.TaskShut = false;
            return plotter.PlotDrawings(files, GetOutputFolder());
        }
    }
}
