namespace Plotting
{
    using System;
    using Autodesk.AutoCAD.DatabaseServices;
    public static class BlockRotation2
    {
        /// <summary>
        /// Converts the block rotation to a quarter-turn index, 0 to 3, stored as PlotQuality:
        /// Draft = 0°, Normal = 90°, High = 180°, Best = 270°. For example, 3π/2 gives Round(3) % 4
        /// = 3, which is Best.
        /// </summary>
        public static PlotQuality GetRotation(this BlockReference block)
        {
            try
            {
                return (PlotQuality)(Math.Round(block.Rotation / (Math.PI / 2)) % 4);
            }
            catch (Exception ee)
            {
                // The fallback matches each quarter turn within 0.1 rad; anything else counts as
                // 0°.
                if (Math.Abs(block.Rotation - Math.PI * 0) < 0.1)
                {
                    return PlotQuality.Draft;
                }

                else if (Math.Abs(block.Rotation - Math.PI / 2) < 0.1)
                {
                    return PlotQuality.Normal;
                }

                else if (Math.Abs(block.Rotation - Math.PI) < 0.1)
                {
                    return PlotQuality.High;
                }
                else if (Math.Abs(block.Rotation - 3 * Math.PI / 2) < 0.1)
                {
                    return PlotQuality.Best;
                }
                return PlotQuality.Draft;
            }
        }
    }
}
