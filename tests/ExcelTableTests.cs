/*
 * Tests for moving tables between Excel workbooks and the drawing. They cover importing an .xlsx
 * as a placed Table, exporting a picked Table or a drawn grid of lines and texts to a workbook,
 * and round-tripping a CoreTableModel through a file. They also cover building a Table from a
 * model with unusable merges, detecting cells within a tolerance, and the cancel, no-grid and
 * non-table cases, plus a check that reporting module use with no reachable server neither blocks
 * nor throws. Each test starts with NewDrawing, which opens a fresh drawing with the prompt
 * answers queued and registers the builder and cell operation that CoreServiceLocator then hands
 * out. Workbooks are written with NPOI under the test's temporary folder and read back for
 * checking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AcadPlotting;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Common.CadToExcel;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Enum;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Plotting;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;

namespace Tests
{
    public class ExcelTableTests
    {
        /// <summary>
        /// PlotDwg.New replaces Tmp with a new folder on every call, so each test's workbooks and
        /// the log file checked at the end live in that test's own directory.
        /// </summary>
        private static string dir => PlotDwg.Tmp;

        /// <summary>
        /// Queues the prompt answers and opens the drawing, then registers the table builder and a
        /// cell operation with tolerance 0.1. The tests read both back through CoreServiceLocator,
        /// so they work only after this call. DrawGrid(0.05) stays inside that 0.1 tolerance.
        /// </summary>
        private static Database NewDrawing(params string[] input)
        {
            Database db = PlotDwg.New(input);
            CoreServiceLocator.RegisterTableBuilder(new AutoCadTableBuilder());
            CoreServiceLocator.RegisterCadTableOperation(new TableToleranceDetector(0.1));
            return db;
        }

        /// <summary>
        /// Each entity is committed in its own transaction into the active drawing's current space.
        /// </summary>
        private static void Add(params Entity[] entities)
        {
            foreach (Entity e in entities) PlotDwg.Add(e);
        }

        /// <summary>
        /// L and T build flat entities at z = 0: a line between two points, and a single-line text
        /// at its insertion point.
        /// </summary>
        private static Line L(double x1, double y1, double x2, double y2) => new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));
        private static DBText T(double x, double y, string s) => new DBText { Position = new Point3d(x, y, 0), TextString = s };

        // A1 "A" left/top, B1:C1 merged "BC" right/bottom, row 2 centred; widths 20/10/15 chars, heights 30/20 pt
        private static string Workbook(IWorkbook wb, string name)
        {
            ISheet s = wb.CreateSheet("S");
            IRow r0 = s.CreateRow(0), r1 = s.CreateRow(1);
            r0.HeightInPoints = 30; r1.HeightInPoints = 20;
            // The texts run row by row over a 2×3 grid, so index i lands in row i/3, column i%3.
            // Slot 2 is therefore C1, the cell the merge covers.
            string[] texts = { "A", "BC", "", "x0", "x1", "x2" };
            var al = new[] { (HorizontalAlignment.Left, VerticalAlignment.Top), (HorizontalAlignment.Right, VerticalAlignment.Bottom), (HorizontalAlignment.Center, VerticalAlignment.Center) };
            for (int i = 0; i < 6; i++)
            {
                // No cell is created at C1, because B1:C1 is merged below and only the top-left
                // cell of a merge carries content.
                if (i == 2) continue;
                // Alignment is al[min(i,2)]: i=0 gives left/top, i=1 right/bottom, and every
                // second-row cell (i=3..5) the centred pair.
                ICell c = (i < 3 ? r0 : r1).CreateCell(i % 3);
                c.SetCellValue(texts[i]);
                // Each cell gets its own style object, so setting one cell's alignment cannot
                // change another's.
                c.CellStyle = wb.CreateCellStyle();
                (c.CellStyle.Alignment, c.CellStyle.VerticalAlignment) = al[Math.Min(i, 2)];
            }
            // CellRangeAddress takes first row, last row, first column, last column, so (0,0,1,2)
            // is B1:C1.
            s.AddMergedRegion(new CellRangeAddress(0, 0, 1, 2));
            // SetColumnWidth counts in 1/256 of a character width, so 20*256 means 20 characters.
            s.SetColumnWidth(0, 20 * 256); s.SetColumnWidth(1, 10 * 256); s.SetColumnWidth(2, 15 * 256);
            string path = Path.Combine(dir, name);
            using (var fs = File.Create(path)) wb.Write(fs, false);
            return path;
        }

        // Excel keeps row heights in 1/20 pt
        private static void Near(IEnumerable<double> expected, IEnumerable<double> actual) =>
            Assert.All(expected.Zip(actual, (e, a) => (e, a)), p => Assert.Equal(p.e, p.a, 0.01));

        /// <summary>
        /// The workbook is loaded inside the using, so the file is closed again before any
        /// assertion runs.
        /// </summary>
        private static IWorkbook Read(string path) { using (var fs = File.OpenRead(path)) return new XSSFWorkbook(fs); }

        [Fact]
        public void ImportXlsx_PlacesTableAtPickedPointWithCellsMergeAndSizes()
        {
            // The prompts consume the queued answers in order; the second one, 100,200, is where
            // the table's Position must end up.
            Database db = NewDrawing("~5,5", "100,200");
            string path = Workbook(new XSSFWorkbook(), "t.xlsx");

            // A detector with a tiny tolerance runs the import, and only its return value is
            // checked: true once a table has been placed.
            Assert.True(new TableToleranceDetector(1e-6).LoadXlsxFileToCad(path));

            Table t = Assert.Single(PlotDwg.Space<Table>(db));
            Assert.Equal((new Point3d(100, 200, 0), 2, 3), (t.Position, t.NumRows, t.NumColumns));
            // Excel left/top must arrive as TopLeft, right/bottom as BottomRight, and
            // centre/centre as MiddleCenter.
            Assert.Equal(new[] { "A TopLeft", "BC BottomRight", "x2 MiddleCenter" }, new[] { t.Cells[0, 0], t.Cells[0, 1], t.Cells[1, 2] }.Select(c => c.TextString + " " + c.Alignment));
            // Asking the covered cell [0,2] for its merge range must give the whole B1:C1 block,
            // row 0 and columns 1..2.
            CellRange m = t.Cells[0, 2].GetMergeRange();
            // The sizes are compared next. 20 chars gives 20·7/96·25.4 ≈ 37.04 mm, 10 gives 18.52
            // and 15 gives 27.78; rows of 30 pt give 10.58 mm and 20 pt give 7.06 mm, each within
            // 0.01.
            Assert.Equal((0, 1, 0, 2), (m.TopRow, m.LeftColumn, m.BottomRow, m.RightColumn));
            // 1 char = 7 px at 96 dpi, 1 pt = 1/72 in; drawing unit = mm
            Near(new[] { 20, 10, 15 }.Select(w => w * 7 / 96.0 * 25.4).Concat(new[] { 30 / 72.0 * 25.4, 20 / 72.0 * 25.4 }), t.Columns.Select(c => c.Width).Concat(t.Rows.Select(r => r.Height)));
        }

        [Fact]
        public void ExportPickedTable_WorkbookHasTextsMergeAndAlignment()
        {
            // This point answers the pick prompt of SelectCadTableToModel further down.
            NewDrawing("5,-5");
            var t = new Table();
            t.SetSize(2, 2);
            t.Cells[0, 0].TextString = "Title"; t.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
            // The text is set before the A1:B1 merge, so "Title" sits in the top-left cell that is
            // read back later. Row 1 then gets two differently aligned cells.
            t.MergeCells(CellRange.Create(t, 0, 0, 0, 1));
            (t.Cells[1, 0].TextString, t.Cells[1, 0].Alignment, t.Cells[1, 1].TextString, t.Cells[1, 1].Alignment) = ("a", CellAlignment.TopLeft, "b", CellAlignment.BottomRight);
            Add(t);
            string path = Path.Combine(dir, "out.xlsx");

            // The pick turns the Table into a CoreTableModel, and the locator's writer saves that
            // model as a workbook at path.
            CoreTableModel model = CoreServiceLocator.TableBuilder.SelectCadTableToModel();
            CoreServiceLocator.ExcelTableWriter.SaveModelToPath(model, path);

            ISheet s = Read(path).GetSheetAt(0);
            Assert.Equal("Title", s.GetRow(0).GetCell(0).StringCellValue);
            CellRangeAddress m = Assert.Single(s.MergedRegions);
            Assert.Equal((0, 0, 0, 1), (m.FirstRow, m.LastRow, m.FirstColumn, m.LastColumn));
            // TopLeft must come back as Left/Top and BottomRight as Right/Bottom, in the column
            // order of the second row's cells.
            Assert.Equal(new[] { "a Left Top", "b Right Bottom" }, s.GetRow(1).Cells.Select(c => $"{c.StringCellValue} {c.CellStyle.Alignment} {c.CellStyle.VerticalAlignment}"));
        }

        // Grid x 0/20/50/80, y 30/15/0; no line at x=20 in the top row, so "Head" spans A1:B1
        private static void DrawGrid(double off)
        {
            // With off = 0 every line meets exactly. A positive off raises the border's top-right
            // corner and shifts one end of each inner line, so the grid only closes within the
            // tolerance set in NewDrawing.
            var border = new Polyline();
            border.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); border.AddVertexAt(1, new Point2d(80, 0), 0, 0, 0);
            border.AddVertexAt(2, new Point2d(80, 30 + off), 0, 0, 0); border.AddVertexAt(3, new Point2d(0, 30), 0, 0, 0);
            border.Closed = true;
            // The column line at x=20 stops at y=15, which leaves A1:B1 as one cell. The MText c3
            // in C2 makes multi-line text part of the detected content.
            Add(border, L(0, 15, 80, 15 + off), L(20 + off, 0, 20, 15), L(50, 0, 50 - off, 30),
                T(3, 20, "Head"), T(55, 20, "b"), T(3, 5, "c1"), T(25, 5, "c2"), new MText { Location = new Point3d(52, 10, 0), Contents = "c3" });
        }

        [Fact]
        public void ExportArea_SheetHasGridMergeAndTexts()
        {
            // The two queued points bracket the grid from -5,-5 to 85,35.
            NewDrawing("-5,-5", "85,35");
            DrawGrid(0);
            string path = Path.Combine(dir, "area.xlsx");

            // Detection turns the lines and texts into cell contents with bounds, and the exporter
            // then lays these out as sheet rows and columns.
            List<TableCellContent> cells = CoreServiceLocator.CadTableOperation.CadEntitiesToTableCellContents();
            ExcelTableExporter.Export(data: cells, filePath: path, emptyAbsTolInch: 1e-4, useMoveImport: true, tableStartX: null, tableStartY: null);

            ISheet s = Read(path).GetSheetAt(0);
            CellRangeAddress m = Assert.Single(s.MergedRegions);
            Assert.Equal((0, 0, 0, 1), (m.FirstRow, m.LastRow, m.FirstColumn, m.LastColumn));
            // Row 1 yields Head, the empty B1 cell of the merge, and b, which is why the joined
            // text has two spaces; row 2 yields c1, c2 and c3.
            Assert.Equal("Head  b c1 c2 c3", string.Join(" ", new[] { 0, 1 }.SelectMany(r => s.GetRow(r).Cells)));
            // Widths follow the x gaps 0→20→50→80 and heights the y gaps 30→15→0, converted back
            // to drawing units.
            Near(new[] { 20.0, 30, 30 }, new[] { 0, 1, 2 }.Select(c => ExcelTableWriter.ColumnWidthToCad(s.GetColumnWidth(c))));
            Near(new[] { 15.0, 15 }, new[] { 0, 1 }.Select(r => ExcelTableWriter.RowHeightToCad(s.GetRow(r).HeightInPoints)));
        }

        [Fact]
        public void TableModel_KeepsTopLeftCellsOfMergesAndRoundTripsSizes()
        {
            NewDrawing();
            var t = new Table();
            t.SetSize(3, 3);
            t.Cells.Alignment = CellAlignment.MiddleCenter;
            // Column 1 and rows 0 and 2 keep their default sizes, so the round trip covers both
            // set and default values.
            t.Columns[0].Width = 37.5; t.Columns[2].Width = 12.25; t.Rows[1].Height = 8.4;
            t.MergeCells(CellRange.Create(t, 0, 0, 1, 1));
            t.Cells[0, 0].TextString = "m";

            CoreTableModel model = CoreServiceLocator.TableBuilder.ToCoreModel(t);
            Assert.Equal(6, model.CellsTopLeft.Count);
            // A 3×3 table with a 2×2 merge has 9 cells, 3 of them covered, which leaves 6 top-left
            // cells. Of the merged block, only (0,0) may appear.
            Assert.DoesNotContain(model.CellsTopLeft, c => c.Row < 2 && c.Col < 2 && (c.Row, c.Col) != (0, 0));
            string path = Path.Combine(dir, "rt.xlsx");
            CoreServiceLocator.ExcelTableWriter.SaveModelToPath(model, path);
            // Reading the saved file back gives a second model, and its sizes, counts, merge and
            // text are compared with the first.
            CoreTableModel back = ExcelTableReader.ReadFirstSheet(path);

            // Near pairs values with Zip, which stops at the shorter list, so the count check on
            // the next line is what catches a lost row or column.
            Near(model.ColWidthsCad.Concat(model.RowHeightsCad), back.ColWidthsCad.Concat(back.RowHeightsCad));
            Assert.Equal(model.Cols + model.Rows, back.Cols + back.Rows);
            CoreMergeRegion m = Assert.Single(back.Merges);
            Assert.Equal((0, 0, 1, 1), (m.R1, m.C1, m.R2, m.C2));
            Assert.Equal("m", back.CellsTopLeft.Single(c => c.Row == 0 && c.Col == 0).Text);
        }

        [Fact]
        public void BuildFromCoreModel_SkipsMergesOutsideGridAndSingleCells()
        {
            NewDrawing();
            // The first merge reaches row 2 of a 2-row grid and the second covers a single cell.
            // The third lists its columns right to left (C1=1, C2=0). Only the third is expected
            // to yield a merge, on row 0.
            var model = new CoreTableModel { Rows = 2, Cols = 2, ColWidthsCad = new[] { 20.0, 20 }, RowHeightsCad = new[] { 10.0, 10 },
                Merges = { new CoreMergeRegion { R1 = 1, C1 = 0, R2 = 2, C2 = 1 }, new CoreMergeRegion { R1 = 1, C1 = 1, R2 = 1, C2 = 1 }, new CoreMergeRegion { R1 = 0, C1 = 1, R2 = 0, C2 = 0 } } };
            var t = (Table)CoreServiceLocator.TableBuilder.BuildFromCoreModel(model);
            Assert.True(t.Cells[0, 0].IsMerged);
            Assert.False(t.Cells[1, 0].IsMerged);
            Assert.False(t.Cells[1, 1].IsMerged);
        }

        [Fact]
        public void AreaDetector_JoinsLinesWithinToleranceAndDropsTextOutsideCells()
        {
            // These points bracket -10,-10 to 90,40, so the text at -8,35 added below lies inside
            // them but outside every cell.
            NewDrawing("-10,-10", "90,40");
            // Offsets of 0.05 stay under the 0.1 tolerance registered in NewDrawing, so the grid
            // still resolves into DrawGrid's five text cells.
            DrawGrid(0.05);
            Add(T(-8, 35, "outside"));
            List<TableCellContent> cells = CoreServiceLocator.CadTableOperation.CadEntitiesToTableCellContents();
            Assert.Equal(5, cells.Count);
            TableCellContent head = cells.Single(c => c.Text == "Head");
            // Head's bounds are the merged area, x 0..50 and y 15..30. Right, top and bottom are
            // rounded because the shifted lines move them by up to 0.05.
            Assert.Equal((0.0, 50.0, 30.0, 15.0), (head.Left, Math.Round(head.Right, 1), Math.Round(head.Top, 1), Math.Round(head.Bottom, 1)));
            Assert.DoesNotContain(cells, c => c.Text.Contains("outside"));
        }

        [Fact]
        public void AreaDetector_NoGridGivesEmptyList()
        {
            NewDrawing("-10,-10", "90,40");
            // A lone line with a text closes no cell, so the result is an empty list rather than a
            // one-cell table.
            Add(L(0, 0, 80, 0), T(5, 5, "a"));
            Assert.Empty(CoreServiceLocator.CadTableOperation.CadEntitiesToTableCellContents());
        }

        [Fact]
        public void SelectCadTable_PickingNonTableGivesNull()
        {
            // The pick at 40,0 lands on the line added next, which is not a Table.
            NewDrawing("40,0");
            Add(L(0, 0, 80, 0));
            Assert.Null(CoreServiceLocator.TableBuilder.SelectCadTableToModel());
        }

        [Fact]
        public void ImportXlsx_CancelledPlacementLeavesDrawingUnchanged()
        {
            // Answering the second prompt with cancel stops the placement.
            Database db = NewDrawing("~5,5", "cancel");
            string path = Workbook(new XSSFWorkbook(), "c.xlsx");
            // On cancel the import returns false, adds no entity and leaves no Eplot_Table_Default
            // style behind.
            Assert.False(new TableToleranceDetector(1e-6).LoadXlsxFileToCad(path));
            Assert.Empty(PlotDwg.Space<Entity>(db));
            Assert.False(((DBDictionary)db.TableStyleDictionaryId.GetObject(OpenMode.ForRead)).Contains("Eplot_Table_Default"));
        }

        [Fact]
        public void SendModuleMessage_WithoutWebServiceNeitherBlocksNorThrows()
        {
            NewDrawing();
            // ServerUrl points at a local port that FreePort gives as unused, so nothing answers
            // the request.
            Singleton<Config>.Instance = new Config { ServerUrl = "http://127.0.0.1:" + PluginLoadTests.FreePort() + "/" };
            var sw = Stopwatch.StartNew();
            // The call must hand back its task in under a second; the sending itself happens
            // inside that task.
            var task = ModuleInvokeSender.SendModuleMessage(Enum_Type_ModuleName.CadToExcel);
            Assert.InRange(sw.ElapsedMilliseconds, 0, 999);
            // Within 20 s the task must complete, and the failure must be written to eplot.log in
            // the test folder instead of being thrown.
            Assert.True(task.Wait(20000));
            Assert.Contains("模块上报失败", File.ReadAllText(Path.Combine(dir, "eplot.log")));
        }
    }
}
