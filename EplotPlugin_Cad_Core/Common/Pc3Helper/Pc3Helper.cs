/*
 * Base for plot-device configuration helpers. Each one holds the plotter passed to its constructor
 * and exposes it read-only as Plotter.
 */
using EplotPlugin_Cad_Core.AbstractClass;

namespace EplotPlugin_Cad_Core.Common.Pc3Helper
{
    /// <summary>
    /// 某一 CAD 版本的出图设备配置帮助类，绑定一个出图器
    /// </summary>
    public abstract class Pc3Helper
    {
        protected Pc3Helper(AbstractPlotter plotter)
        {
            Plotter = plotter;
        }

        public AbstractPlotter Plotter { get; }
    }
}
