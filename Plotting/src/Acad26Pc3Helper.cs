using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common.Pc3Helper;

namespace Plotting
{
    /// <summary>
    /// AutoCAD 2026 的出图设备配置帮助类
    /// </summary>
    public class Acad26Pc3Helper : Pc3Helper
    {
        public Acad26Pc3Helper(AbstractPlotter plotter) : base(plotter)
        {
        }
    }
}
