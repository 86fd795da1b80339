namespace Plotting;

/// <summary>
/// Stages of a plot job, from start to finished graphics.
/// </summary>
internal enum PlotStage
{
    Begin = 0,
    Begun = 1,
    Generate = 2,
    Generated = 3,
}
