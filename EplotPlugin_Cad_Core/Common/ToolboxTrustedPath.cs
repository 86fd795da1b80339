/*
 * Adds a folder, in its recursive "folder\..." form, to a semicolon-separated trusted path list.
 * The list is read and written only through the getter and setter, so the caller decides where it
 * is stored.
 */
using System;
using System.Linq;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 维护 CAD 的受信任路径（以 ; 分隔）
    /// </summary>
    public static class ToolboxTrustedPath
    {
        /// <summary>
        /// 把 folderPath 以 "folder\..."（含子目录）的形式加入列表；已在列表中时不重复加入
        /// </summary>
        public static void EnsureRecursive(string folderPath, Func<string> getter, Action<string> setter)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return;
            }
            string folder = folderPath.Trim().TrimEnd('\\', '/');
            string recursive = folder + "\\...";
            string current = getter() ?? string.Empty;
            // Empty and blank entries are dropped and the rest are trimmed, so a write rewrites
            // the list in normalized form: "C:\A; ;C:\B" becomes "C:\A;C:\B;" followed by the new
            // entry.
            var entries = current.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            // The folder counts as present if it is already listed as a plain folder (with or
            // without a trailing slash) or in its recursive form, ignoring case. For example,
            // "D:\Tools\" already listed makes folderPath "d:\tools" a no-op, and the setter is
            // not called.
            if (entries.Any(p => string.Equals(p.TrimEnd('\\', '/'), folder, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(p, recursive, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            entries.Add(recursive);
            setter(string.Join(";", entries));
        }
    }
}
