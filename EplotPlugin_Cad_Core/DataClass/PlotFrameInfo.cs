/*
 * Plain data carriers for plotting: per-frame output settings, progress reports, a selection
 * result, an abort flag and the licensed feature key. The types hold values only; the code that
 * fills and reads them is elsewhere.
 */
using EplotPlugin_Cad_Core.Enum;

namespace EplotPlugin_Cad_Core.DataClass
{
    /// <summary>
    /// 一个图框的出图参数
    /// </summary>
    public class PlotFrameInfo
    {
        /// <summary>
        /// The frame's position in the list being plotted.
        /// </summary>
        public int Index { get; set; }
        public PlotFrame PlotFrame { get; set; }
        public string FileSavePath { get; set; }
        /// <summary>打印机（实际出图）名称</summary>
        public string RealPlotterName { get; set; }
        /// <summary>出图的纸张（PC3 或打印机）</summary>
        public string Plotsize { get; set; }
        public string PlotStyle { get; set; }
        /// <summary>
        /// Plotting is centred by default, and Offset starts at (0,0).
        /// </summary>
        public bool PlotCenter { get; set; } = true;
        public Core_Point2d Offset { get; set; } = new Core_Point2d(0, 0);
        /// <summary>
        /// Frames are plotted unrotated unless set to Angle90.
        /// </summary>
        public Enum_Type_Rotation Rotation { get; set; } = Enum_Type_Rotation.Angle0;
        /// <summary>比例分母，如 "100" 为 1:100</summary>
        public string Scale { get; set; } = "1";
    }

    /// <summary>
    /// 出图进度
    /// </summary>
    public class PlotPdfProgressData
    {
        public string FilePath { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Pairs with Total to express progress as Index of Total.
        /// </summary>
        public int Index { get; set; }

        public PlotPdfProgressData(string filePath, int total, int index)
        {
            FilePath = filePath;
            Total = total;
            Index = index;
        }
    }

    /// <summary>
    /// 框选结果，SelectObjects 为 CAD 对象 id（装箱）
    /// </summary>
    public class SelectObjectIdsData
    {
        public bool IsCancel { get; set; }
        /// <summary>
        /// Starts empty rather than null, so a cancelled or empty selection still gives an
        /// enumerable list.
        /// </summary>
        public List<object> SelectObjects { get; set; } = new List<object>();
    }

    /// <summary>
    /// 出图任务中止标志
    /// </summary>
    public class ExportTaskShut
    {
        /// <summary>
        /// A plain settable flag; the holder of the shared instance sets it, and the export loop
        /// reads it.
        /// </summary>
        public bool TaskShut { get; set; }
    }

    /// <summary>受授权控制的功能</summary>
    public enum Enum_Type_FeatureKey
    {
        /// <summary>
        /// The only feature key currently defined.
        /// </summary>
        Chat,
    }
}
