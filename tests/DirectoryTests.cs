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
        private static Database NewDrawing(params string[] input)
        {
            App.Reset();
            foreach (string line in input) Editor.Input.Enqueue(line);
            return App.DocumentManager.Add("").Database;
        }

        private static ObjectId Add(Entity e)
        {
            Database db = App.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId id = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
                return id;
            }
        }

        private static List<T> Space<T>(Database db) where T : Entity =>
            ((BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>().ToList();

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

        private static string Key(Point3d p, double h, double w, string s) => $"{p.X:0.###},{p.Y:0.###} {h} {w} {s}";

        [Fact]
        public void Generator_FiveRows_TwoPagesAtAndBesideThePickedPoint()
        {
            Database db = NewDrawing("~5,5", "100,200");
            var rows = Enumerable.Range(1, 5).Select(i => new Dictionary<string, string> { { "A", "A" + i }, { "B", "B" + i }, { "C", "C" + i } }).ToList();

            Assert.True(new DrawingDirectoryGenerator().Generate(Template(), rows));

            // page 1 is what the preview drew at the picked point; page 2 the same grid 120 + 20 to the right, holding row 5
            var g = Editor.LastWorldDraw.Geometry;
            var shift = new Vector3d(140, 0, 0);
            var lines = Space<Line>(db);
            Func<Point3d, Point3d, string> lk = (a, b) => $"{a.X},{a.Y}-{b.X},{b.Y}";
            Assert.Equal(g.Polylines.Select(p => lk(p[0], p[1])).Concat(g.Polylines.Select(p => lk(p[0] + shift, p[1] + shift))).OrderBy(s => s),
                lines.Select(l => lk(l.StartPoint, l.EndPoint)).OrderBy(s => s));
            Assert.Equal(new double[] { 100, 130, 170, 220, 240, 270, 310, 360 }, lines.Select(l => l.StartPoint.X).Distinct().OrderBy(x => x));
            Assert.Equal(new double[] { 200, 208, 216, 224, 232, 242 }, lines.Select(l => l.EndPoint.Y).Distinct().OrderBy(y => y));

            var texts = Space<DBText>(db);
            var expected = g.Texts.Select(t => Key(t.Position, t.Height, t.Width, t.Message))
                .Concat(g.Texts.Where(t => t.Message.Length == 1 || t.Message.EndsWith("1")).Select(t => Key(t.Position + shift, t.Height, t.Width, t.Message.Replace("1", "5"))));
            Assert.Equal(expected.OrderBy(s => s), texts.Select(t => Key(t.Position, t.Height, t.WidthFactor, t.TextString)).OrderBy(s => s));

            Func<string, DBText> text = s => texts.OrderBy(t => t.Position.X).First(t => t.TextString == s); // page 1 first
            Assert.Equal(AttachmentPoint.MiddleCenter, text("A1").Justify);
            Assert.Equal(new Point3d(115, 228, 0), text("A1").AlignmentPoint);
            Assert.Equal(0.8, text("A1").WidthFactor);
            Assert.Equal(AttachmentPoint.TopLeft, text("B").Justify);
            Assert.Equal(new Point3d(131, 241, 0), text("B").AlignmentPoint);
            Assert.Equal(AttachmentPoint.TopLeft, text("B4").Justify);
            Assert.Equal(new Point3d(131, 207, 0), text("B4").AlignmentPoint);
            Assert.Equal(2.5, text("B4").Height);
            Assert.Equal(AttachmentPoint.BottomRight, text("C5").Justify);
            Assert.Equal(new Point3d(359, 225, 0), text("C5").AlignmentPoint);
            Assert.Equal(5, text("C").Height);
        }

        [Fact]
        public void Generator_CancelledPreview_WritesNothing()
        {
            Database db = NewDrawing("~5,5", "cancel");
            Assert.False(new DrawingDirectoryGenerator().Generate(Template(), new List<Dictionary<string, string>> { new Dictionary<string, string> { { "A", "1" } } }));
            Assert.Empty(Space<Entity>(db));
        }

        [Fact]
        public void Generator_RowKeysNamingNoColumn_LeaveCellsEmpty_EnterPlacesAtOrigin()
        {
            Database db = NewDrawing("");
            Assert.True(new DrawingDirectoryGenerator().Generate(Template(), new List<Dictionary<string, string>> { new Dictionary<string, string> { { "X", "1" }, { "a", "2" } } }));

            Assert.Equal(new[] { "A", "B", "C" }, Space<DBText>(db).Select(t => t.TextString).OrderBy(s => s));
            Assert.Equal(4 + 6, Space<Line>(db).Count);
            Assert.Equal(0, Space<Line>(db).Min(l => l.StartPoint.X));
            Assert.Equal(0, Space<Line>(db).Min(l => l.StartPoint.Y));
        }

        [Fact]
        public void Picker_EachPick_AnsweredFromInput()
        {
            Database db = NewDrawing();
            ObjectId style;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var rec = new TextStyleTableRecord { Name = "HZ" };
                style = ((TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite)).Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                tr.Commit();
            }
            string text = "#" + Add(new DBText { TextString = "abc", Height = 2.5, WidthFactor = 0.8, TextStyleId = style }).Handle.ToString("X");
            string mtext = "#" + Add(new MText { Contents = "m", TextHeight = 5, Location = new Point3d(50, 50, 0) }).Handle.ToString("X");
            string line = "#" + Add(new Line(new Point3d(0, 90, 0), new Point3d(9, 90, 0))).Handle.ToString("X");
            foreach (string s in new[] { "0,0", "3,4", line, text, mtext, text, line, text, "1,2", "4,8" }) Editor.Input.Enqueue(s);
            var picker = new EntityPropertyPicker();

            Assert.Equal(5f, picker.PickDistance(""));
            Assert.Equal(2.5f, picker.PickTextHeight("")); // the line is rejected, the next line is read
            Assert.Equal(5f, picker.PickTextHeight(""));
            Assert.Equal("HZ", picker.PickTextStyle(""));
            Assert.Equal(0.8f, picker.PickTextScaleFactor(""), 5);
            Core_Point2d offset = picker.PickOffsetPoint("");
            Assert.Equal(3, offset.X);
            Assert.Equal(6, offset.Y);
        }

        [Theory]
        [InlineData(0, "#0A141E")]
        [InlineData(1, "#00FF00")]
        [InlineData(2, "#FF0000")]
        public void Picker_PickRGBColor_ByColourOrThroughTheLayer(int mode, string expected)
        {
            Database db = NewDrawing();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var layer = new LayerTableRecord { Name = "L1", Color = Color.FromColorIndex(ColorMethod.ByAci, 1) };
                ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite)).Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
                tr.Commit();
            }
            var l = new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)) { Layer = "L1" };
            l.Color = mode == 0 ? Color.FromRgb(10, 20, 30) : mode == 1 ? Color.FromColorIndex(ColorMethod.ByAci, 3) : Color.ByLayer;
            Editor.Input.Enqueue("#" + Add(l).Handle.ToString("X"));

            Assert.Equal(expected, new EntityPropertyPicker().PickRGBColor(""));
        }

        [Fact]
        public void Picker_CancelledPicks_GiveTheirDefaults()
        {
            NewDrawing("1,1", "cancel");
            var picker = new EntityPropertyPicker();
            Assert.Equal(0f, picker.PickDistance(""));
            Assert.Equal(0f, picker.PickDistance(""));
            Assert.Equal(0f, picker.PickTextHeight(""));
            Assert.Null(picker.PickRGBColor(""));
            Assert.Null(picker.PickTextStyle(""));
            Assert.Equal(1f, picker.PickTextScaleFactor(""));
            Editor.Input.Enqueue("1,1");
            Core_Point2d p = picker.PickOffsetPoint("");
            Assert.Equal(0, p.X);
            Assert.Equal(0, p.Y);
        }

        [Fact]
        public void TablePlacementJig_FollowsTheDrag_CancelStops()
        {
            NewDrawing("~1,1", "10,20", "cancel");
            var table = new Table();
            table.SetSize(2, 2);
            Editor ed = App.DocumentManager.MdiActiveDocument.Editor;

            Assert.Equal(PromptStatus.OK, ed.Drag(new TablePlacementJig(table)).Status);
            Assert.Equal(new Point3d(10, 20, 0), table.Position);
            Assert.Equal(PromptStatus.Cancel, ed.Drag(new TablePlacementJig(table)).Status);
        }

        [Theory]
        [InlineData("20,-40", 5, 15, 10, 30, 0, 0)]
        [InlineData("-20,40", 5, 15, 10, 30, -40, 80)]
        [InlineData("1,-2", 1.25, 3.75, 1.25, 3.75, -4, 3)]
        public void TableResizeJig_ScalesColumnsAndRowsProportionally_WithMinimumSize(string corner, double w0, double w1, double h0, double h1, double x, double y)
        {
            NewDrawing("~3,-3", corner);
            var table = new Table();
            table.SetSize(2, 2);
            Assert.Equal(PromptStatus.OK, App.DocumentManager.MdiActiveDocument.Editor.Drag(new TableResizeJig(table, Point3d.Origin, new double[] { 10, 30 }, new double[] { 5, 15 })).Status);

            Assert.Equal(new[] { w0, w1 }, new[] { table.Columns[0].Width, table.Columns[1].Width });
            Assert.Equal(new[] { h0, h1 }, new[] { table.Rows[0].Height, table.Rows[1].Height });
            Assert.Equal(new Point3d(x, y, 0), table.Position);
            Assert.Equal(Math.Max(1.8, h1 * 0.6), table.Cells[1, 1].TextHeight);
        }

        private static ObjectId Block(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var btr = new BlockTableRecord { Name = "B" };
                ObjectId id = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                btr.AppendEntity(new Line(Point3d.Origin, new Point3d(10, 10, 0)));
                tr.Commit();
                return id;
            }
        }

        [Fact]
        public void MultiBlockJig_PlacesEveryPageBySpacing()
        {
            Database db = NewDrawing("~5,5", "10,10");
            var jig = new MultiBlockJig(db, Block(db), new Vector3d(1, 1, 0), 3, new Vector3d(50, 0, 0));

            Assert.Equal(PromptStatus.OK, App.DocumentManager.MdiActiveDocument.Editor.Drag(jig).Status);
            Assert.Equal(new[] { new Point3d(10, 10, 0), new Point3d(60, 10, 0), new Point3d(110, 10, 0) }, jig.EnumeratePoints());
            Assert.Equal(new[] { new Point3d(9, 9, 0), new Point3d(59, 9, 0), new Point3d(109, 9, 0) },
                Editor.LastWorldDraw.Geometry.Drawn.Cast<BlockReference>().Select(b => b.Position));
        }

        [Fact]
        public void BlockPlacementJig_MovesTheReferenceByTheOffset_EnterCancels()
        {
            Database db = NewDrawing("~1,1", "7,7", "");
            var block = new BlockReference(Point3d.Origin, Block(db));
            Editor ed = App.DocumentManager.MdiActiveDocument.Editor;

            var jig = new BlockPlacementJig(block, new Vector3d(2, 3, 0));
            Assert.Equal(PromptStatus.OK, ed.Drag(jig).Status);
            Assert.Equal(new Point3d(5, 4, 0), block.Position);
            Assert.Equal(new Point3d(7, 7, 0), jig.GetCurrentPoint());
            Assert.Equal(PromptStatus.Cancel, ed.Drag(new BlockPlacementJig(block, Vector3d.XAxis)).Status);
        }
    }
}
