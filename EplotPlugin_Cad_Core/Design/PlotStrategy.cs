/*
 * Groups the interface for each plot step so that one print job can combine CAD-specific
 * implementations. Every property is settable and null until assigned. The step interfaces pass
 * CAD objects as object, so this class does not depend on any CAD API.
 */
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;

namespace EplotPlugin_Cad_Core.Design
{
    /// <summary>
    /// 一次出图所用的各步骤策略
    /// </summary>
    public class PlotStrategy
    {
        public IGetPlotProgressDialogStrategy PlotProgressDialogStrategy { get; set; }
        public IGetLayoutStrategy LayoutStrategy { get; set; }
        public IGetPlotInfoStragtegy PlotInfoStragtegy { get; set; }
        public IGetPlotSettingStragtegy PlotSettingStragtegy { get; set; }
        public IGetPlotSettingValidatorStragtegy PlotSettingValidatorStragtegy { get; set; }
        public IGetPlotInfoValidatorStragtgy PlotInfoValidatorStragtgy { get; set; }
        public IUpdatePlotProgressStrategy UpdatePlotProgressStrategy { get; set; }
        /// <summary>
        /// Despite the name, this is typed as the general IFileGenerationStrategy, which receives a
        /// file name.
        /// </summary>
        public IFileGenerationStrategy PdfGenerationStrategy { get; set; }
        public IEndPlotStrategy EndPlotStrategy { get; set; }
    }
}
