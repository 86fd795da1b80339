namespace Plotting;

/// <summary>
/// Plot quality levels, from lowest (Draft) to highest (Best).
/// </summary>
public enum PlotQuality
{
    Draft = 0,
    Normal = 1,
    High = 2,
    Best = 3,
}
