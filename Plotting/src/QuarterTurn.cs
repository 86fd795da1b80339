namespace Plotting;

/// <summary>
/// A block rotation rounded to a quarter turn, counted anticlockwise.
/// </summary>
public enum QuarterTurn
{
    Rotate0 = 0,
    Rotate90 = 1,
    Rotate180 = 2,
    Rotate270 = 3,
}
