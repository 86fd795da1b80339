using System;
using System.Collections.Generic;
using System.Linq;
using AcadPlotting;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EplotPlugin_Cad_Core.DataClass;
using Plotting;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    public class DirectoryTests
    {
        /// <summary>
        /// Three columns 30, 40 and 50 wide (120 in all) sit over four data rows 8 high under a
        /// 10-high header. B's header alignment string gives TopLeft, as the assertion on text B
        /// shows.
        /// </summary>
        private static TemplateDefinition Template() => new TemplateDefinition
        {
            RowCount = 4, CellHeight = 8, HeaderHeight = 10,
            Columns = new List<ColumnTemplate>
            {
                new ColumnTemplate { ColumnText = "A", Width = 30, CellWidthRatio = 0.8 },
                new ColumnTemplate { ColumnText = "B", Width = 40, HeaderAlign = "左上", CellAlign = "TopLeft", CellTextHeight = 2.5 },
                new ColumnTemplate { ColumnText = "C", Width = 50, CellAlign = "BottomRight", HeaderTextHeight = 5 }
            }
        };

        /// <summary>
        /// Identifies a text by position rounded to three decimals, height, width and string, so
        /// preview and database texts compare as sorted sets.
        /// </summary>
        private static string Key(Point3d p, double h, double w, string s) => $"{p.X:0.###},{p.Y:0.###} {h} {w} {s}";

        [Fact]
        public void Generator_FiveRows_TwoPagesAtAndBesideThePickedPoint()
        {
            Database db = PlotDwg.New("~5,5", "100,200");
            var rows = Enumerable.Range(1, 5).Select(i => new Dictionary<string, string> { { "A", "A" + i }, { "B", "B" + i }, { "C", "C" + i } }).ToList();

            Assert.True(new DrawingDirectoryGenerator().Generate(Template(), rows));

            // page 1 is what the preview drew at the picked point; page 2 the same grid 120 + 20 to the right, holding row 5
            var g = Editor.LastWorldDraw.Geometry;
            // Page 2 sits 140 to the right: the table width of 120 plus a gap of 20.
            var shift = new Vector3d(140, 0, 0);
            var lines = PlotDwg.Space<Line>(db);
            Func<Point3d, Point3d, string> lk = (a, b) => $"{a.X},{a.Y}-{b.X},{b.Y}";
            // Each preview line must appear once on page 1 and once shifted onto page 2, and no
            // other line may be in model space.
            Assert.Equal(g.Polylines.Select(p => lk(p[0], p[1])).Concat(g.Polylines.Select(p => lk(p[0] + shift, p[1] + shift))).OrderBy(s => s),
                lines.Select(l => lk(l.StartPoint, l.EndPoint)).OrderBy(s => s));
            // Column edges run 100, then +30, +40 and +50 on page 1, and the same plus 140 on page
            // 2.
            Assert.Equal(new double[] { 100, 130, 170, 220, 240, 270, 310, 360 }, lines.Select(l => l.StartPoint.X).Distinct().OrderBy(x => x));
            // Rows rise from the picked Y of 200: four rows of 8 reach 232, and the 10-high header
            // tops out at 242.
            Assert.Equal(new double[] { 200, 208, 216, 224, 232, 242 }, lines.Select(l => l.EndPoint.Y).Distinct().OrderBy(y => y));

            var texts = PlotDwg.Space<DBText>(db);
            // Page 2 repeats the one-letter headers and puts row 5 where row 1 stood, with 1
            // replaced by 5. Its rows 2 to 4 stay empty.
            var expected = g.Texts.Select(t => Key(t.Position, t.Height, t.Width, t.Message))
                .Concat(g.Texts.Where(t => t.Message.Length == 1 || t.Message.EndsWith("1")).Select(t => Key(t.Position + shift, t.Height, t.Width, t.Message.Replace("1", "5"))));
            Assert.Equal(expected.OrderBy(s => s), texts.Select(t => Key(t.Position, t.Height, t.WidthFactor, t.TextString)).OrderBy(s => s));

            // Ordering by X before First picks the page-1 copy of texts drawn on both pages.
            Func<string, DBText> text = s => texts.OrderBy(t => t.Position.X).First(t => t.TextString == s); // page 1 first
            Assert.Equal(AttachmentPoint.MiddleCenter, text("A1").Justify);
            // The centre of column A is 100 + 30/2 = 115, and row 1 spans 224 to 232, so its
            // middle is 228.
            Assert.Equal(new Point3d(115, 228, 0), text("A1").AlignmentPoint);
            Assert.Equal(0.8, text("A1").WidthFactor);
            Assert.Equal(AttachmentPoint.TopLeft, text("B").Justify);
            // Top-left alignment keeps a margin of 1: B starts at 130 and the header tops out at
            // 242, giving (131, 241).
            Assert.Equal(new Point3d(131, 241, 0), text("B").AlignmentPoint);
            Assert.Equal(AttachmentPoint.TopLeft, text("B4").Justify);
            // Row 4 is the bottom row, 200 to 208, so its top-left with the margin is (131, 207).
            Assert.Equal(new Point3d(131, 207, 0), text("B4").AlignmentPoint);
            Assert.Equal(2.5, text("B4").Height);
            Assert.Equal(AttachmentPoint.BottomRight, text("C5").Justify);
            // Row 5 is row 1 of page 2. Its right edge is 220 + 140 = 360, less 1 gives 359, and
            // its bottom 224 plus 1 gives 225.
            Assert.Equal(new Point3d(359, 225, 0), text("C5").AlignmentPoint);
            Assert.Equal(5, text("C").Height);
        }

        [Fact]
        public void Generator_CancelledPreview_WritesNothing()
        {
            Database db = PlotDwg.New("~5,5", "cancel");
            Assert.False(new DrawingDirectoryGenerator().Generate(Template(), new List<Dictionary<string, string>> { new Dictionary<string, string> { { "A", "1" } } }));
            // A cancelled placement makes Generate return false and leaves model space without any
            // entity.
            Assert.Empty(PlotDwg.Space<Entity>(db));
        }

        [Fact]
        public void Generator_RowKeysNamingNoColumn_LeaveCellsEmpty_EnterPlacesAtOrigin()
        {
            Database db = PlotDwg.New("");
            // Neither X nor lower-case a matches a column text, so only the three headers are
            // written. The single page still draws its full four-row grid.
            Assert.True(new DrawingDirectoryGenerator().Generate(Template(), new List<Dictionary<string, string>> { new Dictionary<string, string> { { "X", "1" }, { "a", "2" } } }));

            Assert.Equal(new[] { "A", "B", "C" }, PlotDwg.Space<DBText>(db).Select(t => t.TextString).OrderBy(s => s));
            // Four vertical edges bound three columns, and six horizontal edges bound four rows
            // plus the header.
            Assert.Equal(4 + 6, PlotDwg.Space<Line>(db).Count);
            Assert.Equal(0, PlotDwg.Space<Line>(db).Min(l => l.StartPoint.X));
            Assert.Equal(0, PlotDwg.Space<Line>(db).Min(l => l.StartPoint.Y));
        }

        [Fact]
        public void Picker_EachPick_AnsweredFromInput()
        {
            Database db = PlotDwg.New();
            ObjectId style;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var rec = new TextStyleTableRecord { Name = "HZ" };
                style = ((TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite)).Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                tr.Commit();
            }
            // Entities are picked by answering with # and the handle in hexadecimal.
            string text = "#" + PlotDwg.Add(new DBText { TextString = "abc", Height = 2.5, WidthFactor = 0.8, TextStyleId = style }).Handle.ToString("X");
            string mtext = "#" + PlotDwg.Add(new MText { Contents = "m", TextHeight = 5, Location = new Point3d(50, 50, 0) }).Handle.ToString("X");
            string line = "#" + PlotDwg.Add(new Line(new Point3d(0, 90, 0), new Point3d(9, 90, 0))).Handle.ToString("X");
            // The answers come in order: two points for the distance, then the entities each pick
            // reads, then two points for the offset.
            foreach (string s in new[] { "0,0", "3,4", line, text, mtext, text, line, text, "1,2", "4,8" }) Editor.Input.Enqueue(s);
            var picker = new EntityPropertyPicker();

            // The distance from (0,0) to (3,4) is 5.
            Assert.Equal(5f, picker.PickDistance(""));
            Assert.Equal(2.5f, picker.PickTextHeight("")); // the line is rejected, the next line is read
            Assert.Equal(5f, picker.PickTextHeight(""));
            Assert.Equal("HZ", picker.PickTextStyle(""));
            // The line is rejected and the text's WidthFactor of 0.8 is read. The comparison uses
            // 5 decimals because the float 0.8 differs from the double.
            Assert.Equal(0.8f, picker.PickTextScaleFactor(""), 5);
            Core_Point2d offset = picker.PickOffsetPoint("");
            // The offset is the second point minus the first: (4-1, 8-2) = (3, 6).
            Assert.Equal(3, offset.X);
            Assert.Equal(6, offset.Y);
        }

        [Theory]
        [InlineData(0, "#0A141E")]
        [InlineData(1, "#FF0000")]
        public void Picker_PickRGBColor_ByColourOrThroughTheLayer(int mode, string expected)
        {
            Database db = PlotDwg.New();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var layer = new LayerTableRecord { Name = "L1", Color = Color.FromColorIndex(ColorMethod.ByAci, 1) };
                ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite)).Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
                tr.Commit();
            }
            var l = new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)) { Layer = "L1" };
            l.Color = mode == 0 ? Color.FromRgb(10, 20, 30) : Color.ByLayer;
            Editor.Input.Enqueue("#" + PlotDwg.Add(l).Handle.ToString("X"));

            Assert.Equal(expected, new EntityPropertyPicker().PickRGBColor(""));
        }

        [Fact]
        public void Picker_CancelledPicks_GiveTheirDefaults()
        {
            PlotDwg.New("1,1", "cancel");
            var picker = new EntityPropertyPicker();
            // Picks that are cancelled give their defaults: 0 for distance and height, null for
            // colour and style, and 1 for the scale factor.
            Assert.Equal(0f, picker.PickDistance(""));
            Assert.Equal(0f, picker.PickDistance(""));
            Assert.Equal(0f, picker.PickTextHeight(""));
            Assert.Null(picker.PickRGBColor(""));
            Assert.Null(picker.PickTextStyle(""));
            Assert.Equal(1f, picker.PickTextScaleFactor(""));
            // One point without a usable second gives (0,0), not an offset from 1,1.
            Editor.Input.Enqueue("1,1");
            Core_Point2d p = picker.PickOffsetPoint("");
            Assert.Equal(0, p.X);
            Assert.Equal(0, p.Y);
        }

        [Fact]
        public void TablePlacementJig_FollowsTheDrag_CancelStops()
        {
            PlotDwg.New("~1,1", "10,20", "cancel");
            var table = new Table();
            table.SetSize(2, 2);
            Editor ed = App.DocumentManager.MdiActiveDocument.Editor;

            // The drag ends at 10,20, which becomes the table's Position, and the next drag reads
            // the cancel answer.
            Assert.Equal(PromptStatus.OK, ed.Drag(new TablePlacementJig(table)).Status);
            Assert.Equal(new Point3d(10, 20, 0), table.Position);
            Assert.Equal(PromptStatus.Cancel, ed.Drag(new TablePlacementJig(table)).Status);
        }

        [Fact]
        public void BlockPlacementJig_MovesTheReferenceByTheOffset_EnterCancels()
        {
            PlotDwg.New("~1,1", "7,7", "");
            var block = new BlockReference(Point3d.Origin, PlotDwg.Block("B", new Line(Point3d.Origin, new Point3d(10, 10, 0))));
            Editor ed = App.DocumentManager.MdiActiveDocument.Editor;

            var jig = new BlockPlacementJig(block, new Vector3d(2, 3, 0));
            Assert.Equal(PromptStatus.OK, ed.Drag(jig).Status);
            // Position is the picked point less the offset, (7-2, 7-3) = (5, 4), while the jig
            // reports the picked point itself.
            Assert.Equal(new Point3d(5, 4, 0), block.Position);
            Assert.Equal(new Point3d(7, 7, 0), jig.GetCurrentPoint());
            // The empty answer, an Enter, cancels this jig rather than placing the block.
            Assert.Equal(PromptStatus.Cancel, ed.Drag(new BlockPlacementJig(block, Vector3d.XAxis)).Status);
        }
    }
}
