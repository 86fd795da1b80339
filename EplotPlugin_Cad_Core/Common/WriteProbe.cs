/*
 * Tests whether the plugin directory is writable by writing and then deleting a uniquely named
 * temporary file.
 */
using System;
using System.IO;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 插件目录写入权限探针
    /// </summary>
    public static class WriteProbe
    {
        /// <summary>
        /// 在插件目录写入并删除一个探针文件；失败时返回 false，file 为该文件路径
        /// </summary>
        public static bool CanWriteDirectory(out string file)
        {
            // The "N" format gives 32 hex digits without hyphens, so separate probes never share a
            // file name.
            file = Path.Combine(Config.ApplicationPath, ".write_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(file, "probe");
                File.Delete(file);
                return true;
            }
            catch
            {
                // Any exception gives false, including one from Delete after a successful write;
                // in that case the file can remain at the path returned in file.
                return false;
            }
        }
    }
}
