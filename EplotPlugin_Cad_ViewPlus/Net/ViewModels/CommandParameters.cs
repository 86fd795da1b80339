/*
 * Defines the options a command passes to a plot window: output format, what happens after the
 * window opens, and entry source. They default to None, None and Normal.
 */
using EplotPlugin_Cad_Core.Enum;

namespace EplotPlugin_Cad_ViewPlus.Net.ViewModels
{
    /// <summary>输出格式，None 按配置的出图设备</summary>
    public enum OutputFormat
    {
        /// <summary>
        /// None leaves the choice to PlotService, which picks the plotter from Config.PlotterType.
        /// </summary>
        None,
        Pdf,
        Dwf,
    }

    /// <summary>窗体打开后的动作</summary>
    public enum PostOpenBehavior
    {
        None,
        AutoPrint,
    }

    /// <summary>出图业务</summary>
    public enum BusinessMode
    {
        Normal,
        DwgSplitPlot,
        RealWorldPrint,
    }

    /// <summary>
    /// 命令传给出图窗体的参数
    /// </summary>
    public class CommandParameters
    {
        public OutputFormat BusinessOutPutType { get; set; } = OutputFormat.None;
        public PostOpenBehavior PostOpenBehavior { get; set; } = PostOpenBehavior.None;
        public PrintEntrySource EntrySource { get; set; } = PrintEntrySource.Normal;
    }
}
