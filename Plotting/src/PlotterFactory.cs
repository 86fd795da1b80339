/*
 * Builds plotter objects. Each one gets a strategy from a fresh PlotStrategyFactory and a
 * reference back to this factory: AcadPlotter takes the default strategy, PdfPlotter the real one
 * and DwfPlotter the DWF one. GetPc3Helper chooses the system-printer or the DWF plotter from the
 * configured plotter type and wraps it in a new Acad26Pc3Helper.
 */
namespace Plotting
{
    using DwfExport;
    using EplotPlugin_Cad_Core;
    using EplotPlugin_Cad_Core.AbstractClass;
    using EplotPlugin_Cad_Core.Common.Pc3Helper;
    using EplotPlugin_Cad_Core.Design;
    using EplotPlugin_Cad_Core.Enum;
    using EplotPlugin_Cad_Core.Interface;

    public class PlotterFactory : AbstractFactory
    {
        /// <summary>
        /// Shared instance for callers, exposed as a public field.
        /// </summary>
        public static PlotterFactory Instance = new PlotterFactory();

        private static Pc3Helper pc3Helper;

        public override Pc3Helper GetPc3Helper()
        {
            // Any plotter type other than SystemPrinter selects the DWF plotter.
            AbstractPlotter plotter = Singleton<Config>.Instance.PlotterType == Enum_Type_PlotterType.SystemPrinter ? GetPlotter() : GetDWFPlotter();
            plotter.Factory = this;
            // A new helper replaces the stored one on each call, so the static field holds the
            // most recent helper.
            pc3Helper = new Acad26Pc3Helper(plotter);
            return pc3Helper;
        }

        public override AbstractPlotter GetPlotter()
        {
            PlotStrategyFactory factory = new PlotStrategyFactory();
            return new AcadPlotter(factory.GetDefaultPlotStrategy())
            {
                Factory = this
            };
        }

        public override AbstractPlotter GetRealPlotter()
        {
            PlotStrategyFactory factory = new PlotStrategyFactory();
            return new PdfPlotter(factory.GetRealPlotStrategy())
            {
                Factory = this
            };
        }

        public override AbstractPlotter GetDWFPlotter()
        {
            PlotStrategyFactory factory = new PlotStrategyFactory();
            return new DwfPlotter(factory.GetDWFPlotStrategy())
            {
                Factory = this
            };
        }
    }
}
