/*
 * Runs on a document-collection event and checks every text style in the event's document. Where a
 * style's main or big font file is not a TrueType/OpenType file and IsExsitFont cannot find it,
 * the style gets the matching replacement name from the Config singleton. All style edits happen
 * under a document lock in a single transaction. Any exception is logged, and the uncommitted
 * transaction then discards its edits. When the changed flag is set, a REGEN command is issued so
 * the drawing redraws with the new fonts.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;

namespace AcadPlotting
{
    public partial class AcadPlugin
    {
        /// <summary>
        /// 新建/打开图纸时，把字体目录中找不到字体文件的文字样式换成配置的替换字体，有改动则重生成；
        /// 不知道字体目录时无从判断，不替换
        /// </summary>
        private void ReplaceCadFonts(object sender, DocumentCollectionEventArgs e)
        {
            Document doc = e.Document;
            if (doc == null || string.IsNullOrEmpty(GetUserFontPath()))
            {
                return;
            }
            Config config = Singleton<Config>.Instance;
            bool changed = false;
            try
            {
                // Writing to the database from a document-collection event needs an explicit
                // document lock, and the one transaction makes all style edits commit together.
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    TextStyleTable styles = (TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in styles)
                    {
                        TextStyleTableRecord style = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // Styles are opened for read and upgraded only when a name must change, so
                        // styles with resolvable fonts are never opened for write.
                        if (IsMissingShxFont(style.FileName, config.ReplaceFontName))
                        {
                            style.UpgradeOpen();
                            style.FileName = config.ReplaceFontName;
                            changed = true;
                        }
                        // The big font is checked on its own, so a style can receive either
                        // replacement, both, or neither.
                        if (IsMissingShxFont(style.BigFontFileName, config.ReplaceBigFontName))
                        {
                            style.UpgradeOpen();
                            style.BigFontFileName = config.ReplaceBigFontName;
                            changed = true;
                        }
                    }
                    // There is one commit after the loop, so an exception before it leaves no
                    // style change in the database.
                    tr.Commit();
                }
            }
            catch (Exception err)
            {
                Singleton<Logger>.Instance.Error("替换字体失败：" + err.Message);
            }
            // A regeneration is only requested when at least one style name was replaced.
            if (changed)
            {
                ExecuteCadCommand("REGEN ");
            }
        }

        // TrueType 字体由 Windows 提供，不在 CAD 字体目录中，不替换
        private bool IsMissingShxFont(string fileName, string replacement)
        {
            // Equality is case-insensitive, so "a.shx" against a replacement "A.SHX" counts as
            // already replaced; this also keeps a replacement that IsExsitFont cannot find from
            // being reapplied on every open.
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(replacement)
                || string.Equals(fileName, replacement, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The extension is lowercased first, so "X.TTF" is skipped too; a name without an
            // extension goes on to the existence check.
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (ext == ".ttf" || ext == ".ttc" || ext == ".otf")
            {
                return false;
            }
            // Any remaining name is treated as a CAD font file and reported missing when
            // IsExsitFont does not find it.
            return !IsExsitFont(fileName);
        }
    }
}
