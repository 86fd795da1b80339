/*
 * Tests for finding plot frames in a drawing: closed polylines, four-line rectangles and block
 * references, including rotated, scaled and nested blocks. They also cover layer filters, size
 * thresholds, merging of near-duplicate frames, result ordering, the chain builder that pairs
 * lines into rectangles, tolerance comparison, point transforms, largest block extents, paper-size
 * matching and shade-plot conversion. PlotDwg builds every drawing: New resets the application and
 * configuration and opens a fresh document, and Add, Block, Ref and Layer then write into the
 * active document through transactions. Frame lists are compared as Show strings, so each
 * expectation gives min-max corners in the order the code returns them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Enum;
using Plotting;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    /// <summary>Drawings built in the stand-in through the API the plug-in uses.</summary>
    internal static class PlotDwg
    {
        /// <summary>
        /// Temporary folder of the current test, replaced on every New; the other test files build
        /// their output paths from it.
        /// </summary>
        public static string Tmp;

        // A new drawing in a fresh application; input answers the editor's prompts.
        public static Database New(params string[] input)
        {
            // The reset comes first. A unique folder then becomes both Tmp and
            // Config.ApplicationPath, so files from different tests never share a folder.
            App.Reset();
            Tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Tmp);
            Config.ApplicationPath = Tmp;
            // A fresh Config drops settings an earlier test changed, such as IgnoreLayerNames or
            // IgnoreLengthThreshold, and TaskShut is cleared.
            Singleton<Config>.Instance = new Config();
            Singleton<ExportTaskShut>.Instance.TaskShut = false;
            // Answers are queued before the document exists, and each later editor prompt takes
            // the next one in order.
            foreach (string line in input) Editor.Input.Enqueue(line);
            return App.DocumentManager.Add("").Database;
        }

        /// <summary>
        /// Opens every object in the current space without a transaction and keeps only those of
        /// type T, in the order the space lists them.
        /// </summary>
        public static List<T> Space<T>(Database db) where T : Entity =>
            ((BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>().ToList();

        /// <summary>
        /// Always the active document, so Add and Block write into whichever document was added
        /// last.
        /// </summary>
        static Database Db => App.DocumentManager.MdiActiveDocument.Database;

        /// <summary>
        /// A null owner means the current space; Block passes its new record's id to fill that
        /// block instead. The entity is committed before its id is returned.
        /// </summary>
        public static ObjectId Add(Entity e, ObjectId owner = default)
        {
            using (Transaction tr = Db.TransactionManager.StartTransaction())
            {
                var btr = (BlockTableRecord)tr.GetObject(owner.IsNull ? Db.CurrentSpaceId : owner, OpenMode.ForWrite);
                ObjectId id = btr.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
                return id;
            }
        }

        /// <summary>
        /// Vertices run counter-clockwise from the lower-left corner (x, y). Layer "0" is the
        /// default, and the layer tests pass a layer created with Layer.
        /// </summary>
        public static Polyline Rect(double x, double y, double w, double h, string layer = "0")
        {
            var p = new Polyline { Closed = true, Layer = layer };
            foreach (var (i, px, py) in new[] { (0, x, y), (1, x + w, y), (2, x + w, y + h), (3, x, y + h) })
                p.AddVertexAt(i, new Point2d(px, py), 0, 0, 0);
            return p;
        }

        /// <summary>
        /// The four sides as separate lines, bottom, top, left, right, so the frame has to be
        /// assembled from lines instead of read from one polyline.
        /// </summary>
        public static Line[] Lines(double x, double y, double w, double h) => new[] {
            new Line(new Point3d(x, y, 0), new Point3d(x + w, y, 0)), new Line(new Point3d(x, y + h, 0), new Point3d(x + w, y + h, 0)),
            new Line(new Point3d(x, y, 0), new Point3d(x, y + h, 0)), new Line(new Point3d(x + w, y, 0), new Point3d(x + w, y + h, 0)) };

        /// <summary>
        /// The record is committed in its own transaction before its content is added, because Add
        /// opens the owner by id and the record must already exist.
        /// </summary>
        public static ObjectId Block(string name, params Entity[] content)
        {
            ObjectId id;
            using (Transaction tr = Db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForWrite);
                var btr = new BlockTableRecord { Name = name };
                id = bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                tr.Commit();
            }
            foreach (Entity e in content) Add(e, id);
            return id;
        }

        /// <summary>
        /// Rotation is given in degrees and stored in radians, and the scale is uniform on all
        /// three axes.
        /// </summary>
        public static BlockReference Ref(ObjectId block, double x, double y, double deg = 0, double scale = 1) =>
            new BlockReference(new Point3d(x, y, 0), block) { Rotation = deg * Math.PI / 180, ScaleFactors = new Scale3d(scale) };

        /// <summary>
        /// Creates a layer that can start off or frozen; it has to exist before any entity names
        /// it.
        /// </summary>
        public static ObjectId Layer(string name, bool off = false, bool frozen = false)
        {
            using (Transaction tr = Db.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForWrite);
                var l = new LayerTableRecord { Name = name, IsOff = off, IsFrozen = frozen };
                ObjectId id = lt.Add(l);
                tr.AddNewlyCreatedDBObject(l, true);
                tr.Commit();
                return id;
            }
        }

        /// <summary>
        /// Rounding to 3 decimals with the invariant culture keeps expectations free of float noise
        /// and of the machine's decimal separator; 851.4999999 shows as 851.5.
        /// </summary>
        static string R(double v) => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture);
        public static string Show(double x1, double y1, double x2, double y2) => $"{R(x1)},{R(y1)}-{R(x2)},{R(y2)}";
        /// <summary>
        /// Frames are joined with ";" in the order given, so every expectation also checks
        /// ordering.
        /// </summary>
        public static string Show(IEnumerable<PlotFrame> frames) =>
            string.Join(";", frames.Select(f => Show(f.MinPoint.X, f.MinPoint.Y, f.MaxPoint.X, f.MaxPoint.Y)));
    }

    public class PlotFrameTests
    {
        /// <summary>
        /// Frames the default plotter finds in the whole active drawing, as a Show string.
        /// </summary>
        static string Frames() => PlotDwg.Show(PlotterFactory.Instance.GetPlotter().GetPlotFrames());

        [Fact]
        public void PlotterFindsPolylineLineAndBlockFramesInTopEdgeOrder()
        {
            PlotDwg.New();
            PlotDwg.Add(PlotDwg.Rect(0, 0, 420, 297));
            foreach (Line l in PlotDwg.Lines(500, 100, 594, 420)) PlotDwg.Add(l);
            PlotDwg.Add(PlotDwg.Ref(PlotDwg.Block("TK", PlotDwg.Rect(0, 0, 297, 210)), 2000, 0));
            // Neither the diagonal line nor the large text may count as a frame.
            PlotDwg.Add(new Line(new Point3d(2700, -300, 0), new Point3d(3300, 300, 0)));
            PlotDwg.Add(new DBText { Position = new Point3d(3000, 500, 0), TextString = "TITLE", Height = 200 });
            // The expected order is by top edge, highest first: the line rectangle tops at 520,
            // the polyline at 297, the block at 210.
            Assert.Equal("500,100-1094,520;0,0-420,297;2000,0-2297,210", Frames());
        }

        // 块内图框：转四分之一圈、缩放、嵌套（超过 3 层不再识别）、非直角旋转跳过
        [Theory]
        [InlineData(90, 2, 0, "580,1000-1000,1594")]
        [InlineData(180, 1, 0, "703,790-1000,1000")]
        [InlineData(270, 0.5, 0, "1000,851.5-1105,1000")]
        [InlineData(0, 2, 1, "780,1000-1200,1594")]
        [InlineData(0, 1, 2, "803,890-1100,1100")]
        [InlineData(0, 1, 3, "")]
        [InlineData(30, 1, 0, "")]
        public void BlockFramesAreMappedToModelSpace(double deg, double scale, int wrappers, string expected)
        {
            PlotDwg.New();
            // The base block TK holds a 297×210 rectangle at its origin.
            ObjectId block = PlotDwg.Block("TK", PlotDwg.Rect(0, 0, 297, 210));
            // Each wrapper is a new block holding a reference to the previous one at (100,0)
            // turned 90°. With one wrapper and scale 2, the inner turn puts TK at x -110..100, y
            // 0..297, and doubling about 1000,1000 gives 780,1000-1200,1594.
            for (int i = 1; i <= wrappers; i++) block = PlotDwg.Block("W" + i, PlotDwg.Ref(block, 100, 0, 90));
            // For 90° and scale 2: 297×210 becomes 594×420, and a quarter turn maps (x, y) to (-y,
            // x), so x runs -420..0 and y 0..594. The insertion at 1000,1000 then gives
            // 580,1000-1000,1594.
            PlotDwg.Add(PlotDwg.Ref(block, 1000, 1000, deg, scale));
            Assert.Equal(expected, Frames());
        }

        [Theory]
        [InlineData("none", false, "0,0-420,297;1000,0-1420,297")]
        [InlineData("ignored", false, "0,0-420,297")]
        [InlineData("off", false, "0,0-420,297")]
        [InlineData("frozen", false, "0,0-420,297")]
        [InlineData("ignored", true, "0,0-420,297")]
        [InlineData("frozen", true, "0,0-420,297")]
        public void FramesOnIgnoredOffOrFrozenLayersAreSkipped(string how, bool inBlock, string expected)
        {
            PlotDwg.New();
            // Layer TK is created off or frozen as the case asks. "ignored" leaves it visible and
            // lists it in IgnoreLayerNames instead.
            PlotDwg.Layer("TK", how == "off", how == "frozen");
            if (how == "ignored") Singleton<Config>.Instance.IgnoreLayerNames = new List<string> { "TK" };
            // This frame stays on layer 0 and is expected in every case; only the second one, on
            // TK, tests the filter.
            PlotDwg.Add(PlotDwg.Rect(0, 0, 420, 297));
            // In the block case only the polyline inside the block is on TK; the reference itself
            // gets no layer here.
            if (inBlock) PlotDwg.Add(PlotDwg.Ref(PlotDwg.Block("B", PlotDwg.Rect(0, 0, 420, 297, "TK")), 1000, 0));
            else PlotDwg.Add(PlotDwg.Rect(1000, 0, 420, 297, "TK"));
            Assert.Equal(expected, Frames());
        }

        // 短于 IgnoreLengthThreshold 的线、周长不足的多段线、短边不足的框都不算图框
        [Theory]
        [InlineData(true, 100, "0,0-300,150")]
        [InlineData(true, 200, "")]
        [InlineData(false, 100, "0,0-300,150")]
        [InlineData(false, 200, "")]
        [InlineData(false, 1000, "")]
        public void ShortLinesAndSmallFramesAreIgnored(bool lines, float threshold, string expected)
        {
            PlotDwg.New();
            // The rectangle is 300×150 with perimeter 900. Threshold 100 keeps it; 200 exceeds its
            // short side and each 150-long line; 1000 exceeds its perimeter.
            Singleton<Config>.Instance.IgnoreLengthThreshold = threshold;
            if (lines) foreach (Line l in PlotDwg.Lines(0, 0, 300, 150)) PlotDwg.Add(l);
            else PlotDwg.Add(PlotDwg.Rect(0, 0, 300, 150));
            Assert.Equal(expected, Frames());
        }

        [Fact]
        public void NearDuplicateFramesMergeAndInnerFramesDrop()
        {
            PlotDwg.New();
            // The 150×130 rectangle sits inside the 297×210 one and is expected to vanish.
            PlotDwg.Add(PlotDwg.Rect(1100, 50, 150, 130));
            PlotDwg.Add(PlotDwg.Rect(1000, 0, 297, 210));
            PlotDwg.Add(PlotDwg.Rect(0, 0, 420, 297));
            PlotDwg.Add(PlotDwg.Rect(10, 5, 420, 295));
            PlotDwg.Add(PlotDwg.Rect(100, 100, 200, 150));
            foreach (Line l in PlotDwg.Lines(2, 2, 423, 296)) PlotDwg.Add(l);
            // The output is again top edge first: the merged frame (top 300) comes before
            // 1000,0-1297,210 (top 210).
            Assert.Equal("0,0-430,300;1000,0-1297,210", Frames());
        }

        [Fact]
        public async System.Threading.Tasks.Task ExtractOrdersByTopEdgeAndExtractAsyncByMedianRows()
        {
            PlotDwg.New();
            PlotDwg.Add(PlotDwg.Rect(0, 0, 420, 297));
            PlotDwg.Add(PlotDwg.Rect(500, 10, 420, 297));
            PlotDwg.Add(PlotDwg.Rect(0, -400, 420, 297));
            var percents = new List<int>();
            // Progress is collected only from ExtractAsync; Extract runs on a separate extractor
            // with no callback.
            var extractor = new PlotFrameExtractor { ProgressAsync = p => { percents.Add(p); return System.Threading.Tasks.Task.CompletedTask; } };
            // Extract orders by top edge: 307, 297, then -103.
            Assert.Equal("500,10-920,307;0,0-420,297;0,-400-420,-103", PlotDwg.Show(new PlotFrameExtractor().Extract()));
            // ExtractAsync puts the frames at y 0 and y 10 into one row, ordered left to right,
            // before the row at -400.
            Assert.Equal("0,0-420,297;500,10-920,307;0,-400-420,-103", PlotDwg.Show(await extractor.ExtractAsync()));
            // One report per frame, as whole percentages of three.
            Assert.Equal(new[] { 33, 66, 100 }, percents);
        }

        // 底边两端各有竖线、两竖线顶端之间有顶边时成框；共用的边只成一个框
        [Theory]
        [InlineData("0,0,100,0;0,100,100,100;0,0,0,100;100,0,100,100", "0,0-100,100")]
        [InlineData("100,0,0,0;100,100,0,100;0,100,0,0;100,100,100,0", "0,0-100,100")]
        [InlineData("0,0,100,0;0,0,0,100;100,0,100,100", "")]
        [InlineData("0,0,100,0;0,100,100.001,100;0,0,0,100;100,0,100,100", "")]
        [InlineData("0,0,100,0;100,0,200,0;0,100,100,100;100,100,200,100;0,0,0,100;100,0,100,100;200,0,200,100", "0,0-100,100")]
        [InlineData("0,0,100,0;0,100,100,100;0,200,100,200;0,0,0,100;100,0,100,100;0,100,0,200;100,100,100,200", "0,0-100,100;0,100-100,200")]
        public void ChainBuilderPairsBottomEdgeSidesAndTop(string segments, string expected)
        {
            // Only the application is reset; the chain builder works on the line lists directly,
            // without a drawing.
            App.Reset();
            var h = new ArrayList();
            var v = new ArrayList();
            foreach (string s in segments.Split(';'))
            {
                // Each segment is x1,y1,x2,y2 parsed with the invariant culture. A segment whose x
                // ends differ by at most 1 goes to the vertical list, every other one to the
                // horizontal list.
                double[] c = s.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                (Math.Abs(c[0] - c[2]) <= 1 ? v : h).Add(new Line(new Point3d(c[0], c[1], 0), new Point3d(c[2], c[3], 0)));
            }
            // A square is found whichever way its lines are drawn. A missing top edge, or a top
            // ending 0.001 past its side, gives nothing. Two squares sharing a vertical side give
            // only the left one, while two stacked squares sharing a horizontal edge give both.
            var found = new ChainBuilder(h, v).BuildChains().Cast<BoundBlock2d>()
                .Select(b => PlotDwg.Show(b.GetMinimumPoint().X, b.GetMinimumPoint().Y, b.GetMaximumPoint().X, b.GetMaximumPoint().Y));
            Assert.Equal(expected, string.Join(";", found));
        }

        [Theory]
        [InlineData(5.8, 5, null, 0)]
        [InlineData(5, 5.9, null, 0)]
        [InlineData(6.5, 5, null, 1)]
        [InlineData(5, 6.5, null, -1)]
        [InlineData(7, 5, 3.0, 0)]
        [InlineData(5, 7, 3.0, 0)]
        [InlineData(9, 5, 3.0, 1)]
        [InlineData(5, 9, 3.0, -1)]
        public void ClassifyRangeComparesWithinTolerance(double first, double second, double? range, int expected)
        {
            App.Reset();
            // With no range given, differences of 0.8 and 0.9 count as equal and 1.5 does not.
            // With range 3, a difference of 2 is equal and 4 is not. The result is 1 when first is
            // larger and -1 when second is.
            Assert.Equal(expected, range == null ? IntervalCompare.ClassifyRange(first, second) : IntervalCompare.ClassifyRange(first, second, range.Value));
        }

        // 两套四分之一圈变换（BlockExtents 与 GeometryExtensions）结果一致
        [Theory]
        [InlineData(0, 1, 12, 21)]
        [InlineData(90, 3, 7, 26)]
        [InlineData(80, 1, 9, 22)]
        [InlineData(180, 2, 6, 18)]
        [InlineData(270, 2, 12, 16)]
        public void QuarterTurnTransformsMapBlockPoints(double deg, double scale, double ex, double ey)
        {
            PlotDwg.New();
            // The reference carries only position 10,20, rotation and scale; its block id is null.
            BlockReference br = PlotDwg.Ref(ObjectId.Null, 10, 20, deg, scale);
            // Both transforms take the point (2,1) and must agree. At 90° and scale 3, (6,3) turns
            // to (-3,6) and moves to 7,26; at 180° and scale 2, (4,2) becomes (-4,-2), giving
            // 6,18. 80° is expected to give 9,22, the same as a 90° turn.
            Point3 a = BlockExtents.TransformPoint(new Point3(2, 1, 0), br);
            Vector3 b = GeometryExtensions.TransformPoint(new Vector3(2, 1, 0), br);
            Assert.Equal(PlotDwg.Show(ex, ey, ex, ey), PlotDwg.Show(a.X(), a.Y(), a.X(), a.Y()));
            Assert.Equal(PlotDwg.Show(ex, ey, ex, ey), PlotDwg.Show(b.X, b.Y, b.X, b.Y));
        }

        [Theory]
        [InlineData("pline", "790,0-1000,297")]
        [InlineData("lines", "700,0-1000,400")]
        [InlineData("nested", "580,100-1000,694")]
        [InlineData("none", "")]
        public void GetLargestBlockExtentsFindsTheBiggestFrame(string content, string expected)
        {
            Database db = PlotDwg.New();
            // Every case except none also holds a small 90×90 rectangle, so the larger frame has
            // to win. The outer reference sits at 1000,0 turned 90°.
            var entities = new List<Entity> { PlotDwg.Rect(10, 10, 90, 90) };
            // The 297×210 rectangle turned 90° spans x -210..0, y 0..297, and the shift to 1000,0
            // gives 790,0-1000,297.
            if (content == "pline") entities.Add(PlotDwg.Rect(0, 0, 297, 210));
            if (content == "lines") entities.AddRange(PlotDwg.Lines(0, 0, 400, 300));
            // TK scaled by 2 at (100,0) spans x 100..694, y 0..420. The outer quarter turn maps it
            // to x -420..0, y 100..694, which 1000,0 shifts to 580..1000.
            if (content == "nested") entities.Add(PlotDwg.Ref(PlotDwg.Block("TK", PlotDwg.Rect(0, 0, 297, 210)), 100, 0, 0, 2));
            // Only a diagonal line is left, so no extents are found and the result is null.
            if (content == "none") entities = new List<Entity> { new Line(new Point3d(10, 10, 0), new Point3d(90, 90, 0)) };
            BlockReference br = PlotDwg.Ref(PlotDwg.Block("B", entities.ToArray()), 1000, 0, 90);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Extents3d? e = BlockExtents.GetLargestBlockExtents(br, tr, 0);
                Assert.Equal(expected, e == null ? "" : PlotDwg.Show(e.Value.MinPoint.X, e.Value.MinPoint.Y, e.Value.MaxPoint.X, e.Value.MaxPoint.Y));
            }
        }

        [Theory]
        [InlineData(420, 297, 1, true)]
        [InlineData(500, 299, 2, true)]
        [InlineData(500, 299, 1, false)]
        public void IsStandardPaperSizeMatchesTheShortSide(double w, double h, double tolerance, bool expected)
        {
            App.Reset();
            // 420×297 matches A3. 500×299 has a short side 2 away from 297, which passes with
            // tolerance 2 but not with 1.
            Assert.Equal(expected, PlotFrameExtractor.IsStandardPaperSize(w, h, tolerance));
        }

        [Theory]
        [InlineData(Enum_Type_ShadePlotType.none, "", PlotSettingsShadePlotType.AsDisplayed, false)]
        [InlineData(Enum_Type_ShadePlotType.Wireframe, "", PlotSettingsShadePlotType.Wireframe, false)]
        [InlineData(Enum_Type_ShadePlotType.Hide, "", PlotSettingsShadePlotType.Hidden, false)]
        [InlineData(Enum_Type_ShadePlotType.Rendered, "", PlotSettingsShadePlotType.Rendered, false)]
        [InlineData(Enum_Type_ShadePlotType.Custom, "Realistic", PlotSettingsShadePlotType.VisualStyle, true)]
        [InlineData(Enum_Type_ShadePlotType.Custom, "NoSuchStyle", PlotSettingsShadePlotType.AsDisplayed, false)]
        public void ShadePlotTypeConverterMapsConfiguredType(Enum_Type_ShadePlotType type, string style, PlotSettingsShadePlotType expected, bool hasStyle)
        {
            PlotDwg.New();
            // Custom with the name Realistic maps to VisualStyle and sets a style id, while an
            // unknown name falls back to AsDisplayed with a null id. The other types map one to
            // one.
            var s = (ShadePlotSettings)new ShadePlotTypeConverter().Convert(type, style);
            Assert.Equal(expected, s.GetShadePlotType());
            Assert.Equal(hasStyle, !s.GetStyleId().IsNull);
        }
    }
}
