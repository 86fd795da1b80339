/*
 * Builds PlotStrategy objects that fill nine step slots and differ only in the setting validator
 * and the file generation step. The default and DWF methods give the same pair,
 * PlotSettingValidatorStrategy with PlotFileWriter. The real-plot method pairs
 * PlotSettingsValidatorProvider with PlotNoFileWriter.
 */
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;

namespace Plotting
{
    /// <summary>
    /// 组装各出图步骤的策略
    /// </summary>
    public class PlotStrategyFactory
    {
        /// <summary>
        /// 出图到文件，缩放到纸张
        /// </summary>
        public PlotStrategy GetDefaultPlotStrategy()
        {
            return Create(new PlotSettingValidatorStrategy(), new PlotFileWriter());
        }

        /// <summary>
        /// 与默认相同，用于 DWF 设备
        /// </summary>
        public PlotStrategy GetDWFPlotStrategy()
        {
            return Create(new PlotSettingValidatorStrategy(), new PlotFileWriter());
        }

        /// <summary>
        /// 直接送打印机，按图框比例出图
        /// </summary>
        public PlotStrategy GetRealPlotStrategy()
        {
            return Create(new PlotSettingsValidatorProvider(), new PlotNoFileWriter());
        }

        /// <summary>
        /// Each call constructs every step anew, so no step instance is shared between the returned
        /// PlotStrategy objects and state held in one cannot reach another.
        /// </summary>
        private static PlotStrategy Create(IGetPlotSettingValidatorStragtegy settingValidator, IFileGenerationStrategy fileGeneration)
        {
            return new PlotStrategy
            {
                PlotProgressDialogStrategy = new PlotProgressDialogStrategy(),
                LayoutStrategy = new LayoutStrategy(),
                PlotInfoStragtegy = new PlotInfoStrategy(),
                PlotSettingStragtegy = new PlotSettingStrategy(),
                PlotSettingValidatorStragtegy = settingValidator,
                PlotInfoValidatorStragtgy = new PlotInfoValidatorStrategy(),
                UpdatePlotProgressStrategy = new PlotProgressUpdater(),
                PdfGenerationStrategy = fileGeneration,
                EndPlotStrategy = new PlotEndStrategy(),
            };
        }
    }
}
