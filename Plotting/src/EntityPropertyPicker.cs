/*
 * Lets a caller read drawing values by picking in the active AutoCAD document. It covers the
 * distance or the offset between two picked points, and the height, style name, width factor or
 * colour of a picked entity. Each public method calls BeginPick to raise the CAD window and get
 * its editor, then runs one or two prompts. On cancel or any non-OK status it returns a neutral
 * value: 0, 1, null or a zero point. Entity values are read in a short read-only transaction,
 * which is committed before the value is returned.
 */
namespace Plotting
{
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using Autodesk.AutoCAD.DatabaseServices;
    using EplotPlugin_Cad_Core.DataClass;
    using EplotPlugin_Cad_Core.Interface;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Windows;
    using Autodesk.AutoCAD.Geometry;

    public class EntityPropertyPicker : IEntityPropertyPick
    {
        /// <summary>
        /// Win32 call that brings a window to the front, so the pick prompts receive mouse and
        /// keyboard input.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Throws InvalidOperationException when no document is active, so every pick method fails
        /// before prompting rather than returning its default. Any error while focusing is
        /// swallowed and picking continues.
        /// </summary>
        private static Editor BeginPick()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有活动的CAD文档。");
            }
            try
            {
                // The application main window is preferred; the document window is used only when
                // the main window is null.
                Autodesk.AutoCAD.Windows.Window mainWindow = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow;
                if (mainWindow != null)
                {
                    SetForegroundWindow(mainWindow.Handle);
                    mainWindow.Focus();
                }
                else
                {
                    Window documentWindow = document.Window;
                    if (documentWindow != null)
                    {
                        SetForegroundWindow(documentWindow.Handle);
                        documentWindow.Focus();
                    }
                }
            }
            catch
            {
            }
            Editor editor = document.Editor;
            editor.WriteMessage("\n启动拾取...");
            return editor;
        }

        /// <summary>
        /// Uses the fallback when the prompt is null, empty or only whitespace.
        /// </summary>
        private static string BuildPrompt(string prompt, string fallback)
        {
            return string.IsNullOrWhiteSpace(prompt) ? fallback : prompt;
        }

        /// <summary>
        /// Returns the straight-line distance between two picked points. Picking (0,0,0) and then
        /// (3,4,0) gives 5. A cancel at either prompt returns 0, the same result as picking one
        /// point twice.
        /// </summary>
        public float PickDistance(string prompt)
        {
            Editor editor = BeginPick();
            PromptPointResult pointResult = editor.GetPoint(new PromptPointOptions(BuildPrompt(prompt, "")));
            if (pointResult.Status != PromptStatus.OK)
            {
                return 0f;
            }
            // Setting the first point as base point makes the second prompt draw a rubber-band
            // line from it.
            PromptPointOptions options = new PromptPointOptions(BuildPrompt(prompt, ""))
            {
                BasePoint = pointResult.Value,
                UseBasePoint = true
            };
            PromptPointResult result = editor.GetPoint(options);
            if (result.Status != PromptStatus.OK)
            {
                return 0f;
            }
            // DistanceTo measures in 3D, so a difference in Z adds to the result.
            return (float)pointResult.Value.DistanceTo(result.Value);
        }

        public float PickTextHeight(string prompt)
        {
            Editor editor = BeginPick();
            PromptEntityOptions options = new PromptEntityOptions(BuildPrompt(prompt, ""));
            options.SetRejectMessage("仅支持选择文本(DBText)或多行文本(MText)。\n");
            // exactMatch: true admits only these exact classes, so subclasses of DBText such as
            // attribute references are rejected.
            options.AddAllowedClass(typeof(DBText), exactMatch: true);
            options.AddAllowedClass(typeof(MText), exactMatch: true);
            PromptEntityResult result = editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return 0f;
            }
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = editor.Document.Database.TransactionManager.StartTransaction())
            {
                DBObject obj = transaction.GetObject(result.ObjectId, OpenMode.ForRead);
                float textHeight = 0f;
                if (obj is DBText)
                {
                    DBText text = (DBText)obj;
                    textHeight = (float)text.Height;
                }
                else if (obj is MText)
                {
                    MText mtext = (MText)obj;
                    // MText exposes its height as TextHeight, whereas DBText uses Height.
                    textHeight = (float)mtext.TextHeight;
                }
                transaction.Commit();
                return textHeight;
            }
        }

        /// <summary>
        /// Returns the colour as "#RRGGBB" in uppercase hex, or null on cancel. For example, R=255,
        /// G=128, B=0 gives "#FF8000".
        /// </summary>
        public string PickRGBColor(string prompt)
        {
            Editor editor = BeginPick();
            PromptEntityOptions options = new PromptEntityOptions(BuildPrompt(prompt, ""));
            PromptEntityResult result = editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = editor.Document.Database.TransactionManager.StartTransaction())
            {
                Entity entity = (Entity)transaction.GetObject(result.ObjectId, OpenMode.ForRead);
                Autodesk.AutoCAD.Colors.Color color = entity.Color;
                // ByAci and ByColor colours carry their own RGB value. Every other method, such as
                // ByLayer or ByBlock, takes the colour from the entity's layer.
                Color rgb = (color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByAci || color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByColor) ? color.ColorValue : ResolveEntityColor(entity);
                transaction.Commit();
                return ("#" + rgb.R.ToString("X2", CultureInfo.InvariantCulture)) + rgb.G.ToString("X2", CultureInfo.InvariantCulture) + rgb.B.ToString("X2", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Reads the colour of the entity's layer in a nested transaction. If the layer is absent,
        /// its colour is null or the lookup throws, the result is opaque black (A=255, R=G=B=0).
        /// </summary>
        private static Color ResolveEntityColor(Entity ent)
        {
            Database database = ent.Database;
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = database.TransactionManager.StartTransaction())
            {
                try
                {
                    LayerTable table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                    if (table.Has(ent.Layer))
                    {
                        Autodesk.AutoCAD.Colors.Color color = ((LayerTableRecord)transaction.GetObject(table[ent.Layer], OpenMode.ForRead)).Color;
                        if (color != null)
                        {
                            return color.ColorValue;
                        }
                    }
                }
                catch
                {
                }
                transaction.Commit();
            }
            return Color.FromArgb(255, 0, 0, 0);
        }

        /// <summary>
        /// Returns the style name of the picked single-line or multiline text, or null on cancel.
        /// </summary>
        public string PickTextStyle(string prompt)
        {
            Editor editor = BeginPick();
            PromptEntityOptions options = new PromptEntityOptions(BuildPrompt(prompt, ""));
            options.SetRejectMessage("仅支持选择文本(DBText)或多行文本(MText)。\n");
            options.AddAllowedClass(typeof(DBText), exactMatch: true);
            options.AddAllowedClass(typeof(MText), exactMatch: true);
            PromptEntityResult result = editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = editor.Document.Database.TransactionManager.StartTransaction())
            {
                DBObject obj = transaction.GetObject(result.ObjectId, OpenMode.ForRead);
                string textStyleName = null;
                if (obj is DBText)
                {
                    DBText text = (DBText)obj;
                    textStyleName = text.TextStyleName;
                }
                else if (obj is MText)
                {
                    MText mtext = (MText)obj;
                    textStyleName = mtext.TextStyleName;
                }
                transaction.Commit();
                return textStyleName;
            }
        }

        /// <summary>
        /// Accepts single-line text only. A cancel returns 1, the width factor of unstretched text.
        /// </summary>
        public float PickTextScaleFactor(string prompt)
        {
            Editor editor = BeginPick();
            PromptEntityOptions options = new PromptEntityOptions(BuildPrompt(prompt, ""));
            options.SetRejectMessage("仅支持选择文本(DBText)。\n");
            options.AddAllowedClass(typeof(DBText), exactMatch: true);
            PromptEntityResult result = editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return 1f;
            }
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = editor.Document.Database.TransactionManager.StartTransaction())
            {
                // The direct cast relies on the DBText-only filter set above.
                float widthFactor = (float)((DBText)transaction.GetObject(result.ObjectId, OpenMode.ForRead)).WidthFactor;
                transaction.Commit();
                return widthFactor;
            }
        }

        /// <summary>
        /// Returns the planar offset from the first picked point to the second; Z is dropped.
        /// Picking (10,5) and then (13,1) gives (3,-4). A cancel at either prompt returns (0,0).
        /// </summary>
        public Core_Point2d PickOffsetPoint(string prompt)
        {
            Editor editor = BeginPick();
            PromptPointResult pointResult = editor.GetPoint(new PromptPointOptions(BuildPrompt(prompt, "")));
            if (pointResult.Status != PromptStatus.OK)
            {
                return new Core_Point2d(0.0, 0.0);
            }
            PromptPointOptions options = new PromptPointOptions(BuildPrompt(prompt, ""))
            {
                BasePoint = pointResult.Value,
                UseBasePoint = true
            };
            PromptPointResult result = editor.GetPoint(options);
            if (result.Status != PromptStatus.OK)
            {
                return new Core_Point2d(0.0, 0.0);
            }
            Vector3d offset = result.Value - pointResult.Value;
            return new Core_Point2d(offset.X, offset.Y);
        }
    }
}
