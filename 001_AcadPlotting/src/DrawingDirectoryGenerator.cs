using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Interface;
using Plotting;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadPlotting
{
    /// <summary>
    /// 图纸目录生成：TableGridJig 预览放置，再按预览的网格与文字写入直线和单行文字
    /// </summary>
    public class DrawingDirectoryGenerator : IDrawingDirectoryGenerator
    {
        // 多页时后续页放在第一页右侧，页与页之间留 20 个图形单位
        private const double PageGap = 20.0;

        public bool Generate(TemplateDefinition template, List<Dictionary<string, string>> rows)
        {
            Document doc = CoreApp.DocumentManager.MdiActiveDocument;
            if (doc == null || template?.Columns == null || template.Columns.Count == 0 || template.RowCount < 1)
            {
                return false;
            }
            rows = rows ?? new List<Dictionary<string, string>>();
            Point3d start = CoreApp.GetSystemVariable("LASTPOINT") is Point3d last ? last : Point3d.Origin;
            TableGridJig jig = new TableGridJig(template, rows, start);
            if (doc.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                return false;
            }
            Point3d origin = jig.GetCurrentPoint();
            double width = 0;
            template.Columns.ForEach(c => width += c.Width);
            int pages = Math.Max(1, (rows.Count + template.RowCount - 1) / template.RowCount);

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                Action<Entity> add = e => { space.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); };
                for (int p = 0; p < pages; p++)
                {
                    Point3d o = origin + new Vector3d(p * (width + PageGap), 0, 0);
                    WritePage(template, rows.GetRange(p * template.RowCount, Math.Min(template.RowCount, rows.Count - p * template.RowCount)), o, add);
                }
                tr.Commit();
            }
            return true;
        }

        // 与 TableGridJig.WorldDraw 相同的网格：自下而上 RowCount 行数据 + 表头，第一行数据紧贴表头
        private static void WritePage(TemplateDefinition t, List<Dictionary<string, string>> rows, Point3d o, Action<Entity> add)
        {
            List<double> xs = new List<double> { o.X };
            t.Columns.ForEach(c => xs.Add(xs[xs.Count - 1] + c.Width));
            List<double> ys = new List<double> { o.Y };
            for (int r = 0; r < t.RowCount; r++)
            {
                ys.Add(ys[r] + t.CellHeight);
            }
            ys.Add(ys[t.RowCount] + t.HeaderHeight);
            double top = ys[ys.Count - 1];
            xs.ForEach(x => add(new Line(new Point3d(x, o.Y, o.Z), new Point3d(x, top, o.Z))));
            ys.ForEach(y => add(new Line(new Point3d(xs[0], y, o.Z), new Point3d(xs[xs.Count - 1], y, o.Z))));

            for (int c = 0; c < t.Columns.Count; c++)
            {
                ColumnTemplate col = t.Columns[c];
                AddText(add, col.ColumnText, col.HeaderAlign, xs[c], xs[c + 1], ys[t.RowCount], top, o.Z, Math.Max(0.1, col.HeaderTextHeight), col.HeaderWidthRatio);
                for (int r = 0; r < rows.Count; r++)
                {
                    string text = col.ColumnText != null && rows[r] != null && rows[r].TryGetValue(col.ColumnText, out string v) ? v : null;
                    AddText(add, text, col.CellAlign, xs[c], xs[c + 1], ys[t.RowCount - 1 - r], ys[t.RowCount - r], o.Z, Math.Max(0.1, col.CellTextHeight), col.CellWidthRatio);
                }
            }
        }

        // 对齐解析同 TableGridJig.ResolveAlignment（边距 1.0）；Position 取预览文字的插入点（含预览的偏移），
        // AlignmentPoint 为对齐点。空文字不写。
        private static void AddText(Action<Entity> add, string text, string align, double l, double r, double b, double t, double z, double height, double ratio)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            string n = (align == null ? "Center" : align.Trim().ToLower())
                .Replace("左", "left").Replace("中", "middle").Replace("右", "right").Replace("上", "top").Replace("下", "bottom");
            string h = n.Contains("center") ? "Center" : n.Contains("right") ? "Right" : n.Contains("left") ? "Left" : "Center";
            string v = n.Contains("bottom") ? "Bottom" : n.Contains("top") ? "Top" : "Middle";
            double x = h == "Left" ? l + 1.0 : h == "Right" ? r - 1.0 : (l + r) * 0.5;
            double y = v == "Top" ? t - 1.0 : v == "Bottom" ? b + 1.0 : (b + t) * 0.5;
            double px = x + (h == "Left" ? 1.0 : h == "Right" ? -1.0 : -4.5);
            double py = y + (v == "Bottom" ? 1.0 : -1.0);
            add(new DBText
            {
                TextString = text,
                Height = height,
                WidthFactor = ratio > 0.0 ? ratio : 1.0,
                Position = new Point3d(px, py, z),
                Justify = (AttachmentPoint)Enum.Parse(typeof(AttachmentPoint), v + h),
                AlignmentPoint = new Point3d(x, y, z)
            });
        }
    }
}
