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
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private static Editor BeginPick()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有活动的CAD文档。");
            }
            try
            {
                Autodesk.AutoCAD.Windows.Window mainWindow = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow;
                if (mainWindow != null)
                {
                    SetForegroundWindow(mainWindow.Handle);
                    mainWindow.Focus();
                }
                else
                {
                    Window args = document.Window;
                    if (args != null)
                    {
                        SetForegroundWindow(args.Handle);
                        args.Focus();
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

        private static string BuildPrompt(string prompt, string fallback)
        {
            return string.IsNullOrWhiteSpace(prompt) ? fallback : prompt;
        }

        public float PickDistance(string prompt)
        {
            Editor editor = BeginPick();
            PromptPointResult pointResult = editor.GetPoint(new PromptPointOptions(BuildPrompt(prompt, "")));
            if (pointResult.Status != PromptStatus.OK)
            {
                return 0f;
            }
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
            return (float)pointResult.Value.DistanceTo(result.Value);
        }

        public float PickTextHeight(string prompt)
        {
            Editor editor = BeginPick();
            PromptEntityOptions options = new PromptEntityOptions(BuildPrompt(prompt, ""));
            options.SetRejectMessage("仅支持选择文本(DBText)或多行文本(MText)。\n");
            options.AddAllowedClass(typeof(DBText), exactMatch: true);
            options.AddAllowedClass(typeof(MText), exactMatch: true);
            PromptEntityResult result = editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return 0f;
            }
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = editor.Document.Database.TransactionManager.StartTransaction())
            {
                DBObject obj2 = transaction.GetObject(result.ObjectId, OpenMode.ForRead);
                float num = 0f;
                if (obj2 is DBText)
                {
                    DBText text = (DBText)obj2;
                    num = (float)text.Height;
                }
                else if (obj2 is MText)
                {
                    MText text2 = (MText)obj2;
                    num = (float)text2.TextHeight;
                }
                transaction.Commit();
                return num;
            }
        }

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
                Entity obj2 = (Entity)transaction.GetObject(result.ObjectId, OpenMode.ForRead);
                Autodesk.AutoCAD.Colors.Color color = obj2.Color;
                Color color2 = (color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByAci || color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByColor) ? color.ColorValue : ResolveEntityColor(obj2);
                transaction.Commit();
                return ("#" + color2.R.ToString("X2", CultureInfo.InvariantCulture)) + color2.G.ToString("X2", CultureInfo.InvariantCulture) + color2.B.ToString("X2", CultureInfo.InvariantCulture);
            }
        }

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
                DBObject obj2 = transaction.GetObject(result.ObjectId, OpenMode.ForRead);
                string textStyleName = null;
                if (obj2 is DBText)
                {
                    DBText text = (DBText)obj2;
                    textStyleName = text.TextStyleName;
                }
                else if (obj2 is MText)
                {
                    MText text2 = (MText)obj2;
                    textStyleName = text2.TextStyleName;
                }
                transaction.Commit();
                return textStyleName;
            }
        }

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
                float widthFactor = (float)((DBText)transaction.GetObject(result.ObjectId, OpenMode.ForRead)).WidthFactor;
                transaction.Commit();
                return widthFactor;
            }
        }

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
            Vector3d vectord = result.Value - pointResult.Value;
            return new Core_Point2d(vectord.X, vectord.Y);
        }
    }
}
