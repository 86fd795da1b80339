/*
 * Normalises directory strings so that a file name can be appended directly.
 */
namespace EplotPlugin_Cad_Core.Common
{
    public static class PathConvertor
    {
        /// <summary>
        /// 末尾补一个反斜杠；已以 \ 或 / 结尾、或为空时原样返回
        /// </summary>
        public static string EnsureTrailingBackslash(string path)
        {
            if (string.IsNullOrEmpty(path) || path.EndsWith("\\") || path.EndsWith("/"))
            {
                return path;
            }
            return path + "\\";
        }
    }
}
