/*
 * Converts between AutoCAD Table entities and the Core table model in both directions.
 * BuildFromCoreModel builds a new Table from a model: it uses a named table style that is created
 * once per drawing, sizes the grid, clamps widths and heights to at least 0.5, merges regions and
 * writes each cell's text and alignment. ToCoreModel reads an existing Table back into the same
 * shape, recording each merged region once and exporting only unmerged cells and merge origins.
 * SelectCadTableToModel prompts for a table, opens it read-only under a document lock and hands it
 * to ToCoreModel. MapCoreAlign and MapAlignValue translate between separate horizontal/vertical
 * alignment and AutoCAD's nine CellAlignment values, falling back to middle-center in both
 * directions.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Common.CadToExcel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plotting
{
    /// <summary>
    /// AutoCAD implementation of the Core table builder; it keeps no state between calls, and every
    /// call reads the current working or active database.
    /// </summary>
    public class AutoCadTableBuilder : EplotPlugin_Cad_Core.AbstractClass.AbstractCadTableBuilder
    {
        /// <summary>
        /// Indexes model.ColWidthsCad and model.RowHeightsCad directly up to Cols and Rows, so both
        /// arrays must be at least that long; merges are checked against the grid, but cell
        /// positions are not.
        /// </summary>
        public override object BuildFromCoreModel(EplotPlugin_Cad_Core.Common.CadToExcel.CoreTableModel model)
        {
            Database database = HostApplicationServices.WorkingDatabase;
            // The style lookup or creation commits in its own transaction before the table exists,
            // and later calls reuse the style by name.
            var tableStyleId = CreateDefaultTableStyle(database, "Eplot_Table_Default");
            Table table = new Table();
            table.SetDatabaseDefaults();
            table.TableStyle = tableStyleId;
            // SetSize has to run before the Columns and Rows indexers and the merges below are
            // used, because they address this grid.
            table.SetSize(model.Rows, model.Cols);
            // Runs after SetSize because it loops over Rows.Count.
            ApplyLegacyDataCellStyle(table);
            for (int c = 0; c < model.Cols; c++)
            {
                // Widths below 0.5 are raised to 0.5, so 0.2 becomes 0.5 while 12.0 is kept.
                table.Columns[c].Width = Math.Max(0.5, model.ColWidthsCad[c]);
            }

            for (int r = 0; r < model.Rows; r++)
            {
                table.Rows[r].Height = Math.Max(0.5, model.RowHeightsCad[r]);
            }

            foreach (CoreMergeRegion mr in model.Merges)
            {
                // Normalizes corners given in either order, so R1=3, R2=1 becomes r1=1, r2=3.
                int r1 = Math.Min(mr.R1, mr.R2), r2 = Math.Max(mr.R1, mr.R2), c1 = Math.Min(mr.C1, mr.C2), c2 = Math.Max(mr.C1, mr.C2);
                // A region that reaches outside the grid is skipped instead of being passed to
                // MergeCells.
                if (r1 < 0 || c1 < 0 || r2 >= model.Rows || c2 >= model.Cols)
                {
                    continue;
                }

                // A one-cell region needs no merge.
                if (r1 == r2 && c1 == c2)
                {
                    continue;
                }

                CellRange range = CellRange.Create(table, r1, c1, r2, c2);
                table.MergeCells(range);
            }

            foreach (CoreCell cell in model.CellsTopLeft)
            {
                // Row and Col are used as given, without the range check applied to merges.
                Autodesk.AutoCAD.DatabaseServices.Cell cc = table.Cells[cell.Row, cell.Col];
                cc.TextString = cell.Text;
                // MapCoreAlign returns a boxed CellAlignment to fit the abstract signature, so
                // this cast unboxes it.
                cc.Alignment = (CellAlignment)MapCoreAlign(cell.HAlign, cell.VAlign);
            }

            // 强制重建布局，否则合并区域和样式往往不显示
            table.GenerateLayout();
            // The Table is returned without being appended to any block table record or
            // transaction here.
            return table;
        }

        /// <summary>
        /// Returns the id of the style named styleName, adding it to the drawing's table style
        /// dictionary only when it is absent. An existing style is returned unchanged, so edits to
        /// the settings below reach only drawings that do not yet contain the style.
        /// </summary>
        private ObjectId CreateDefaultTableStyle(Database db, string styleName)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary styleDict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
                if (styleDict.Contains(styleName))
                {
                    ObjectId existingStyleId = styleDict.GetAt(styleName);
                    // Even the read-only path commits before returning the id.
                    tr.Commit();
                    return existingStyleId;
                }

                // The dictionary is opened for write only when a new style must be added.
                styleDict.UpgradeOpen();

                var style = new TableStyle();

                // Bitmask covering title, header and data rows, used for the grid settings.
                const int all = (int)RowType.TitleRow | (int)RowType.HeaderRow | (int)RowType.DataRow;

                // Text heights in drawing units are 5.0 for title rows, 3.5 for header rows and
                // 4.0 for data rows.
                style.SetTextHeight(5.0, (int)RowType.TitleRow);
                style.SetTextHeight(3.5, (int)RowType.HeaderRow);
                style.SetTextHeight(4.0, (int)RowType.DataRow);
                style.SetAlignment(CellAlignment.MiddleCenter, (int)RowType.HeaderRow | (int)RowType.TitleRow);
                style.SetAlignment(CellAlignment.MiddleLeft, (int)RowType.DataRow);
                style.SetGridColor(Autodesk.AutoCAD.Colors.Color.FromRgb(0, 0, 0), (int)GridLineType.OuterGridLines, all);
                style.SetGridLineWeight(LineWeight.LineWeight050, (int)GridLineType.OuterGridLines, all);
                // The outer borders are black 0.50 mm; the inner grid lines are grey 0.18 mm.
                style.SetGridColor(Autodesk.AutoCAD.Colors.Color.FromRgb(160, 160, 160), (int)GridLineType.InnerGridLines, all);
                style.SetGridLineWeight(LineWeight.LineWeight018, (int)GridLineType.InnerGridLines, all);
                // Every cell style name gets the same margins: 0.8 left and right, 0.5 top and
                // bottom.
                style.SetMargin(CellMargins.Left, 0.8, "_Data");
                style.SetMargin(CellMargins.Right, 0.8, "_Data");
                style.SetMargin(CellMargins.Top, 0.5, "_Data");
                style.SetMargin(CellMargins.Bottom, 0.5, "_Data");
                style.SetMargin(CellMargins.Left, 0.8, "_Header");
                style.SetMargin(CellMargins.Right, 0.8, "_Header");
                style.SetMargin(CellMargins.Top, 0.5, "_Header");
                style.SetMargin(CellMargins.Bottom, 0.5, "_Header");
                style.SetMargin(CellMargins.Left, 0.8, "_Title");
                style.SetMargin(CellMargins.Right, 0.8, "_Title");
                style.SetMargin(CellMargins.Top, 0.5, "_Title");
                style.SetMargin(CellMargins.Bottom, 0.5, "_Title");

                // SetAt registers the style in the dictionary, AddNewlyCreatedDBObject lets the
                // transaction track the new object, and Commit writes both.
                ObjectId styleId = styleDict.SetAt(styleName, style);
                tr.AddNewlyCreatedDBObject(style, true);
                tr.Commit();
                return styleId;
            }
        }

        /// <summary>
        /// Each of the nine vertical × horizontal combinations maps to its CellAlignment, so Bottom
        /// with Right gives BottomRight; any other enum value falls through to MiddleCenter.
        /// </summary>
        public override object MapCoreAlign(CoreHAlign h, CoreVAlign v)
        {
            var top = v == CoreVAlign.Top;
            var middle = v == CoreVAlign.Middle;
            var bottom = v == CoreVAlign.Bottom;
            var left = h == CoreHAlign.Left;
            var center = h == CoreHAlign.Center;
            var right = h == CoreHAlign.Right;

            if (top && left)
            {
                return CellAlignment.TopLeft;
            }

            if (top && center)
            {
                return CellAlignment.TopCenter;
            }

            if (top && right)
            {
                return CellAlignment.TopRight;
            }

            if (middle && left)
            {
                return CellAlignment.MiddleLeft;
            }

            if (middle && center)
            {
                return CellAlignment.MiddleCenter;
            }

            if (middle && right)
            {
                return CellAlignment.MiddleRight;
            }

            if (bottom && left)
            {
                return CellAlignment.BottomLeft;
            }

            if (bottom && center)
            {
                return CellAlignment.BottomCenter;
            }

            if (bottom && right)
            {
                return CellAlignment.BottomRight;
            }

            return CellAlignment.MiddleCenter;
        }

        /// <summary>
        /// Assigns the named cell style to every row; column index -1 addresses the whole row, and
        /// a failure on one row is swallowed so the remaining rows are still processed.
        /// </summary>
        private void ApplyLegacyDataCellStyle(object tableObject)
        {
            Table table = (Table)tableObject;
            for (int r = 0; r < table.Rows.Count; r++)
            {
                try { table.Cells[r, -1].Style = "_DATA"; }
                catch {}
            }
        }

        /// <summary>
        /// Reads the Table into a new model. Widths and heights are clamped the same way as in
        /// BuildFromCoreModel, and merges and cells are gathered in two row-major passes.
        /// </summary>
        public override EplotPlugin_Cad_Core.Common.CadToExcel.CoreTableModel ToCoreModel(object tableObject)
        {
            Table table = tableObject as Table;
            int rowCount = table.Rows.Count;
            int colCount = table.Columns.Count;

            CoreTableModel model = new CoreTableModel();
            model.Rows = rowCount;
            model.Cols = colCount;
            model.ColWidthsCad = new double[colCount];
            model.RowHeightsCad = new double[rowCount];
            model.CellsTopLeft = new List<CoreCell>();
            model.Merges = new List<CoreMergeRegion>();

            // 列宽、行高
            for (int col = 0; col < colCount; col++)
            {
                // A width below 0.5 is stored as 0.5, which matches the clamp used when building.
                double w = table.Columns[col].Width;
                if (w < 0.5)
                {
                    w = 0.5;
                }

                model.ColWidthsCad[col] = w;
            }
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                double h = table.Rows[rowIndex].Height;
                if (h < 0.5)
                {
                    h = 0.5;
                }

                model.RowHeightsCad[rowIndex] = h;
            }

            // 记录哪些单元格被合并区域覆盖
            bool[,] covered = new bool[rowCount, colCount];
            // Because the scan is row-major, the first cell it reaches in a merge is the top-left
            // one. Marking the whole range as covered makes the scan skip the rest: for a merge of
            // rows 1–2 and columns 0–2, (1,0) is recorded and the other five cells are skipped.
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    if (covered[r, c])
                    {
                        continue;
                    }

                    CellRange range = table.Cells[r, c].GetMergeRange();
                    // IsMerged is nullable, and .Value reads it directly.
                    if (table.Cells[r, c].IsMerged.Value)
                    {
                        int r1 = range.TopRow, c1 = range.LeftColumn;
                        int r2 = range.BottomRow, c2 = range.RightColumn;
                        // 合并区域只添加一次
                        if (r == r1 && c == c1)
                        {
                            CoreMergeRegion m = new CoreMergeRegion
                            {
                                R1 = r1,
                                C1 = c1,
                                R2 = r2,
                                C2 = c2
                            };
                            // Only ranges that span more than one cell are added as merges.
                            if (r2 > r1 || c2 > c1)
                            {
                                model.Merges.Add(m);
                            }
                        }
                        //标记覆盖格
                        for (int rr = r1; rr <= r2; rr++)
                        {
                            for (int cc = c1; cc <= c2; cc++)
                            {
                                covered[rr, cc] = true;
                            }
                        }
                    }
                }
            }

            //标记合并区域起点
            bool[,] mergeStart = new bool[rowCount, colCount];
            // Marks the origin of each recorded merge so the next pass can keep it.
            for (int i = 0; i < model.Merges.Count; i++)
            {
                CoreMergeRegion cmr = model.Merges[i];
                mergeStart[cmr.R1, cmr.C1] = true;
            }

            // Exports every uncovered cell plus each merge origin, so each visible cell appears
            // once. A 3×3 table with one 2×2 merge at (0,0) yields 9 − 4 + 1 = 6 cells.
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    bool include = false;
                    if (!covered[r, c])
                    {
                        include = true;   // 非覆盖格
                    }
                    else if (mergeStart[r, c])
                    {
                        include = true; // 合并区域的左上格
                    }

                    if (!include)
                    {
                        continue;
                    }

                    Autodesk.AutoCAD.DatabaseServices.Cell cell = table.Cells[r, c];
                    // A null TextString is stored as an empty string.
                    string text = cell.TextString ?? string.Empty;
                    CellAlignment a = cell.Alignment.Value;

                    MapAlignValue(a, out CoreHAlign h, out CoreVAlign v);
                    CoreCell cc = new CoreCell();
                    cc.Row = r;
                    cc.Col = c;
                    cc.Text = text;
                    cc.HAlign = h;
                    cc.VAlign = v;
                    model.CellsTopLeft.Add(cc);
                }
            }

            return model;
        }

        /// <summary>
        /// Starts from Center/Middle, so any CellAlignment not listed below keeps that default.
        /// </summary>
        private void MapAlignValue(
            CellAlignment a,
            out CoreHAlign h,
            out CoreVAlign v)
        {
            h = CoreHAlign.Center;
            v = CoreVAlign.Middle;
            switch (a)
            {
                case CellAlignment.TopLeft:
                    h = CoreHAlign.Left; v = CoreVAlign.Top;
                    break;
                case CellAlignment.TopCenter:
                    h = CoreHAlign.Center; v = CoreVAlign.Top;
                    break;
                case CellAlignment.TopRight:
                    h = CoreHAlign.Right; v = CoreVAlign.Top;
                    break;
                case CellAlignment.MiddleLeft:
                    h = CoreHAlign.Left; v = CoreVAlign.Middle;
                    break;
                case CellAlignment.MiddleCenter:
                    h = CoreHAlign.Center; v = CoreVAlign.Middle;
                    break;
                case CellAlignment.MiddleRight:
                    h = CoreHAlign.Right; v = CoreVAlign.Middle;
                    break;
                case CellAlignment.BottomLeft:
                    h = CoreHAlign.Left; v = CoreVAlign.Bottom;
                    break;
                case CellAlignment.BottomCenter:
                    h = CoreHAlign.Center; v = CoreVAlign.Bottom;
                    break;
                case CellAlignment.BottomRight:
                    h = CoreHAlign.Right; v = CoreVAlign.Bottom;
                    break;
            }
        }

        /// <summary>
        /// Writes a message and returns null when the prompt is not OK, when the object is not a
        /// Table, or when no model results. The document stays locked for the whole prompt and
        /// read.
        /// </summary>
        public override CoreTableModel SelectCadTableToModel()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            using (DocumentLock docLock = doc.LockDocument())
            {
                PromptEntityOptions peo = new PromptEntityOptions("\n请选择一个要导出的表格(Table)：");
                peo.SetRejectMessage("\n只能选择表格对象。");
                // Passing false accepts Table and classes derived from it.
                peo.AddAllowedClass(typeof(Table), false);

                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\n已取消。");
                    return null;
                }

                CoreTableModel model = null;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Opened read-only because the table is only read; as yields null for any
                    // other type.
                    Table table = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Table;
                    if (table == null)
                    {
                        ed.WriteMessage("\n选择的对象不是表格。");
                        return null;
                    }

                    // ToCoreModel runs while the transaction is open, because the opened Table is
                    // only valid inside it.
                    model = ToCoreModel(table);
                    tr.Commit();
                }

                if (model == null)
                {
                    ed.WriteMessage("\n无法抽取表格数据。");
                    return null;
                }

                return model;
            }
        }
    }
}
