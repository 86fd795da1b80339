/*
 * Maps a block reference's rotation angle, in radians, to the nearest quarter turn, which
 * TransformPoint uses to choose its rotation formula.
 */
namespace Plotting
{
    using System;
    using Autodesk.AutoCAD.DatabaseServices;
    public static partial class BlockRotation
    {
        /// <summary>
        /// Converts the block rotation to a quarter turn, 0 to 3:
        /// Rotate0 = 0°, Rotate90 = 90°, Rotate180 = 180°, Rotate270 = 270°. For example, 3π/2 gives
        /// Round(3) % 4 = 3, which is Rotate270.
        /// </summary>
        public static QuarterTurn GetRotation(this BlockReference block)
        {
            try
            {
                // Math.Round uses banker's rounding by default, so an exact half such as π/4
                // rounds to 0. % keeps the sign of the dividend, so -π/2 gives -1.
                return (QuarterTurn)(Math.Round(block.Rotation / (Math.PI / 2)) % 4);
            }
            catch (Exception)
            {
                // The fallback compares the angle with the four quarter angles within 0.1 radian,
                // and returns Rotate0 if none match.
                if (Math.Abs(block.Rotation - Math.PI * 0) < 0.1)
                {
                    return QuarterTurn.Rotate0;
                }

                else if (Math.Abs(block.Rotation - Math.PI / 2) < 0.1)
                {
                    return QuarterTurn.Rotate90;
                }

                else if (Math.Abs(block.Rotation - Math.PI) < 0.1)
                {
                    return QuarterTurn.Rotate180;
                }
                else if (Math.Abs(block.Rotation - 3 * Math.PI / 2) < 0.1)
                {
                    return QuarterTurn.Rotate270;
                }
                return QuarterTurn.Rotate0;
            }
        }
    }
}
