using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;


namespace Plotting
{
    /// <summary>
    /// Validates the plot info, with its override settings attached, by media matching.
    /// </summary>
    public class PlotInfoValidatorStrategy : IGetPlotInfoValidatorStragtgy
    {
        public object GetPlotInfoValidator(object plotInfo)
        {
            PlotInfoValidator plotInfoValidator = new PlotInfoValidator();
            plotInfoValidator.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
            plotInfoValidator.Validate((PlotInfo)plotInfo);
            return plotInfoValidator;
        }
    }
}
