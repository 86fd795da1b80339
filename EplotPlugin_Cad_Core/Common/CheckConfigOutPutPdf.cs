/*
 * Makes sure the shared Config has a usable output folder. A blank or nonexistent OutputPath is
 * replaced by the application path joined with the default relative output path, and that folder
 * is created.
 */
using System.IO;
using EplotPlugin_Cad_Core.Design;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 出图目录检查：配置的目录不存在时改用插件目录下的默认输出目录
    /// </summary>
    public class CheckConfigOutPutPdf
    {
        public void Check()
        {
            Config config = Singleton<Config>.Instance;
            if (string.IsNullOrWhiteSpace(config.OutputPath) || !Directory.Exists(config.OutputPath))
            {
                config.OutputPath = Config.ApplicationPath + config.DefaultRelativeOutputPath;
                Directory.CreateDirectory(config.OutputPath);
            }
        }
    }
}
