/*
 * Abstract factory through which callers obtain a Pc3Helper and three AbstractPlotter variants;
 * derived classes supply the concrete instances.
 */
using EplotPlugin_Cad_Core.Common.Pc3Helper;

namespace EplotPlugin_Cad_Core.AbstractClass
{
    /// <summary>
    /// 出图器工厂
    /// </summary>
    public abstract class AbstractFactory
    {
        public abstract Pc3Helper GetPc3Helper();

        /// <summary>文件出图（缩放到纸张）</summary>
        public abstract AbstractPlotter GetPlotter();

        /// <summary>打印机出图（实际比例）</summary>
        public abstract AbstractPlotter GetRealPlotter();

        public abstract AbstractPlotter GetDWFPlotter();
    }
}
