/*
 * Provides CAD-independent plot frame geometry. The constructor turns any two opposite corners
 * into a normalized minimum and maximum. Width, height, centre and paper orientation are then
 * derived from those two points each time they are read.
 */
using System;

namespace EplotPlugin_Cad_Core.DataClass
{
    /// <summary>
    /// CAD 无关的二维点
    /// </summary>
    public class Core_Point2d
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Core_Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// 图框对应的纸张方向：图框竖放（高大于宽）时宽高对调
    /// </summary>
    public class PaperFrame
    {
        public bool IsWidthHightReverse { get; set; }
    }

    /// <summary>
    /// 图框（左下角与右上角）
    /// </summary>
    public class PlotFrame
    {
        public Core_Point2d MinPoint { get; set; }
        public Core_Point2d MaxPoint { get; set; }
        /// <summary>在图框列表中的序号（从 1 起），输出文件按它编号</summary>
        public int Number { get; set; }

        public PlotFrame(Core_Point2d min, Core_Point2d max)
        {
            // Works whatever order the corners are given in: (10,50) and (30,20) give Min (10,20)
            // and Max (30,50), which yields Width 20 and Height 30.
            MinPoint = new Core_Point2d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y));
            MaxPoint = new Core_Point2d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y));
        }

        public double Width => MaxPoint.X - MinPoint.X;
        public double Height => MaxPoint.Y - MinPoint.Y;
        public double CenterX => (MinPoint.X + MaxPoint.X) / 2;
        public double CenterY => (MinPoint.Y + MaxPoint.Y) / 2;

        /// <summary>
        /// A new object is created on each read. The 20×30 frame above gives true. A square frame,
        /// where Height equals Width, is not reversed.
        /// </summary>
        public PaperFrame PaperFrame => new PaperFrame { IsWidthHightReverse = Height > Width };
    }
}
