/*
 * Installs a named plotter configuration by copying name.pc3 and name.pmp from the pack folders
 * set in Config to their target folders. CopyWhenDifferent handles each file on its own: it skips
 * empty settings, missing sources and byte-identical targets.
 */
using System.IO;
using System.Linq;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;

namespace AcadPlotting
{
    /// <summary>
    /// 安装打印机支持文件：把插件自带的 PC3 及其 PMP 复制到 AutoCAD 的 Plotters 目录
    /// </summary>
    public class Acad_SetupPlotterSupportHandler
    {
        /// <summary>
        /// 目标缺失或内容不同时复制 name.pc3 与 name.pmp；有复制时返回 true
        /// </summary>
        public bool SetUpPlotterSupport(string name)
        {
            Config config = Singleton<Config>.Instance;
            bool pc3Copied = CopyWhenDifferent(config.Pc3PackPath, config.Pc3TargetPath, name + ".pc3");
            // Both copies are made before the results are combined; writing the second call inside
            // the || expression would skip it whenever the PC3 was copied.
            bool pmpCopied = CopyWhenDifferent(config.PmpPackPath, config.PmpTargetPath, name + ".pmp");
            return pc3Copied || pmpCopied;
        }

        private static bool CopyWhenDifferent(string sourceDir, string targetDir, string fileName)
        {
            if (string.IsNullOrEmpty(sourceDir) || string.IsNullOrEmpty(targetDir))
            {
                return false;
            }
            string source = PathConvertor.EnsureTrailingBackslash(sourceDir) + fileName;
            string target = PathConvertor.EnsureTrailingBackslash(targetDir) + fileName;
            // 插件包里没有该文件时不处理
            if (!File.Exists(source))
            {
                return false;
            }
            // A full byte comparison decides equality, so a target of the same size but different
            // content is still replaced.
            if (File.Exists(target) && File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(target)))
            {
                return false;
            }
            // The target folder is created if absent, and overwrite is set so that an existing but
            // different file is replaced.
            Directory.CreateDirectory(targetDir);
            File.Copy(source, target, true);
            Singleton<Logger>.Instance.Debug("安装打印机支持文件：" + target);
            return true;
        }
    }
}
