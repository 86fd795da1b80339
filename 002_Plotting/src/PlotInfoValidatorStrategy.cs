using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;


namespace Plotting
{
    /// <summary>
    /// Adds no members of its own.
    /// </summary>
    public class PlotInfoValidatorStrategy : IGetPlotInfoValidatorStragtgy
    {
    }
}
