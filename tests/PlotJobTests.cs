/*
 * Tests for plotting jobs run through AbstractPlotter. They cover selecting frames with a filtered
 * window or "all", turning frames into PlotFrameInfo jobs with media and scale, and running them
 * to files or a named printer. They also cover splitting a drawing per frame, plotting and merging
 * saved drawings, and the naming, rotation and UCS rules of the output. Each test opens a drawing
 * with PlotDwg.New, answers prompts through Editor.Input, and checks PlotFactory.PlottedFiles for
 * written files and PlotPages for the pages sent to plot. The usual chain is GetPlotFrames, then
 * ToPlotFrameInfos with the output folder, then ExecutePlotTask with the active document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.DataClass;
using Plotting;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    public class PlotJobTests
    {
        // CommandHandlers 框选时传入的过滤器
        static readonly TypedValue[] Filter = {
            new TypedValue(-4, "<or"), new TypedValue(0, "Insert"), new TypedValue(0, "Line"),
            new TypedValue(0, "LWPOLYLINE"), new TypedValue(-4, "or>") };

        static Document Doc => App.DocumentManager.MdiActiveDocument;
        /// <summary>
        /// Output folder under the current test's temporary folder; Tmp changes with each New, so
        /// it is built again on every use.
        /// </summary>
        static string Out => Path.Combine(PlotDwg.Tmp, "out");

        /// <summary>
        /// Queues the answers, reloads the plotter's cached papers and then runs the selection, in
        /// that order.
        /// </summary>
        static SelectObjectIdsData Select(AbstractPlotter plotter, bool optimize, params string[] input)
        {
            foreach (string line in input) Editor.Input.Enqueue(line);
            plotter.ReloadWithPrintCachingPapers();
            // The filter groups DXF code 0 names Insert, Line and LWPOLYLINE between -4 "<or" and
            // "or>". Only block references, lines and lightweight polylines can therefore be
            // picked, never text.
            return plotter.GetSelectObjectIdsFromSelections(filter: Filter, message: "", IsSelectOptimize: optimize);
        }

        /// <summary>
        /// Adds a document, which Add then fills as the active one, saves it as name.dwg in Tmp and
        /// closes it without saving again. The returned path is used to reopen it.
        /// </summary>
        static string SaveDrawing(string name, params Entity[] entities)
        {
            Document doc = App.DocumentManager.Add("");
            foreach (Entity e in entities) PlotDwg.Add(e);
            string file = Path.Combine(PlotDwg.Tmp, name + ".dwg");
            doc.Database.SaveAs(file, DwgVersion.Current);
            doc.CloseAndDiscard();
            return file;
        }

        [Fact]
        public void SelectedFramesArePlottedOneFilePerFrame()
        {
            PlotDwg.New();
            var frames = new[] { PlotDwg.Add(PlotDwg.Rect(0, 0, 420, 297)), PlotDwg.Add(PlotDwg.Rect(1000, 0, 420, 297)) };
            PlotDwg.Add(PlotDwg.Rect(0, 2000, 420, 297));
            PlotDwg.Add(new DBText { Position = new Point3d(200, 150, 0), TextString = "NOTE", Height = 50 });
            PlotDwg.Add(new DBText { Position = new Point3d(1100, 100, 0), TextString = "TITLE", Height = 50 });
            AbstractPlotter plotter = PlotterFactory.Instance.GetDWFPlotter();

            // The window from -10,-10 to 1500,400 takes in the first two frames and both texts,
            // but not the frame at y 2000.
            SelectObjectIdsData data = Select(plotter, false, "-10,-10,1500,400");

            Assert.False(data.IsCancel);
            // The filter keeps the texts out, so the selection is exactly the two frames, and
            // sorting by handle fixes their order.
            Assert.Equal(frames, data.SelectObjects.Cast<ObjectId>().OrderBy(id => id.Handle));
            List<PlotFrameInfo> infos = plotter.ToPlotFrameInfos(plotter.GetPlotFrames(data.SelectObjects), Out);
            Assert.Equal(2, plotter.ExecutePlotTask(infos, Doc));
            // One .dwf per frame, named after the drawing and the frame's number.
            Assert.Equal(new[] { "Drawing1_1.dwf", "Drawing1_2.dwf" }, PlotFactory.PlottedFiles.Select(Path.GetFileName));
            Assert.Equal(new[] { "0,0 - 420,297", "1000,0 - 1420,297" }, PlotPages.All().Select(p => PlotPages.Field(p, "Window")));
        }

        [Fact]
        public void RealPlotterSendsEachSelectedFrameToThePrinterAtItsScale()
        {
            PlotDwg.New();
            // 1485×1050 is five times A4 (297×210), so it is expected on A4 at 1:5; the second
            // frame is A4 at 1:1.
            PlotDwg.Add(PlotDwg.Rect(0, 0, 1485, 1050));
            PlotDwg.Add(PlotDwg.Rect(2000, 0, 297, 210));
            AbstractPlotter plotter = PlotterFactory.Instance.GetRealPlotter();
            SelectObjectIdsData data = Select(plotter, false, "all");
            Assert.Equal(new[] { "DWG To PDF.pc3", "Printer A" }, plotter.GetPrinterNames());

            List<PlotFrameInfo> infos = plotter.ToPlotFrameInfos(plotter.GetPlotFrames(data.SelectObjects), Out, "Printer A");
            Assert.Equal(2, plotter.ExecutePlotTask(infos, Doc));

            // Jobs sent to a printer write no files.
            Assert.Empty(PlotFactory.PlottedFiles);
            List<string> jobs = PlotPages.All();
            Assert.Equal(new[] { "Printer A", "Printer A" }, jobs.Select(p => PlotPages.Field(p, "Device")));
            Assert.Equal(new[] { "1:5", "1:1" }, jobs.Select(p => PlotPages.Field(p, "Scale")));
            Assert.Equal(new[] { "ISO_full_bleed_A4_(297.00_x_210.00_MM)", "ISO_full_bleed_A4_(297.00_x_210.00_MM)" }, jobs.Select(p => PlotPages.Field(p, "Media")));
        }

        [Fact]
        public void SplitDrawingWritesEachFramesEntitiesToItsOwnDrawing()
        {
            PlotDwg.New();
            for (int i = 0; i < 3; i++)
            {
                PlotDwg.Add(PlotDwg.Rect(1000 * i, 0, 420, 297));
                PlotDwg.Add(new DBText { Position = new Point3d(1000 * i + 200, 150, 0), TextString = "T" + (i + 1), Height = 10 * (i + 1) });
            }
            PlotDwg.Add(new Line(new Point3d(300, 100, 0), new Point3d(1200, 100, 0)));
            AbstractPlotter plotter = PlotterFactory.Instance.GetPlotter();

            // The line from x 300 to 1200 crosses the first two frames without lying inside
            // either, and must appear in no output drawing.
            List<string> files = plotter.SplitDrawing(plotter.GetPlotFrames(), Out);

            Assert.Equal(new[] { "Drawing1_1.dwg", "Drawing1_2.dwg", "Drawing1_3.dwg" }, files.Select(Path.GetFileName));
            for (int i = 0; i < 3; i++)
            {
                // Each output is read into a database created without default objects. Its model
                // space must hold only the frame polyline and its text, with the text at its
                // original coordinates.
                var db = new Database(false, true);
                db.ReadDwgFile(files[i], FileShare.Read, true, "");
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    List<Entity> entities = space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                    Assert.Equal(new[] { "LWPOLYLINE", "TEXT" }, entities.Select(e => e.DxfName));
                    var text = (DBText)entities[1];
                    Assert.Equal("T" + (i + 1), text.TextString);
                    Assert.Equal(new Point3d(1000 * i + 200, 150, 0), text.Position);
                }
            }
        }

        [Fact]
        public void PlotDrawingsPlotsEachFileWithBatchTitlesAndClosesIt()
        {
            PlotDwg.New();
            string a = SaveDrawing("a", PlotDwg.Rect(0, 0, 420, 297));
            string b = SaveDrawing("b", PlotDwg.Rect(0, 0, 420, 297), PlotDwg.Rect(1000, 0, 420, 297));
            AbstractPlotter plotter = PlotterFactory.Instance.GetPlotter();
            var titles = new List<string>();
            // The callback records the progress dialog's title at the start of each job, one entry
            // per frame.
            plotter.OnExecuteStart = _ => titles.Add(PlotProgressDialog.Last.get_PlotMsgString(PlotMessageIndex.DialogTitle));

            // a holds one frame and b two, so three jobs run.
            Assert.Equal(3, plotter.PlotDrawings(new List<string> { a, b }, Out));

            // Each title shows the drawing's file name with its place in the list and the file
            // count: a is file 1 of 2, and b is file 2 of 2 for both its frames.
            Assert.Equal(new[] { "a.dwg (1-2)", "b.dwg (2-2)", "b.dwg (2-2)" }, titles);
            Assert.Equal(new[] { "a_1.pdf", "b_1.pdf", "b_2.pdf" }, PlotFactory.PlottedFiles.Select(Path.GetFileName));
            // Every file opened for plotting must be closed again, leaving the original drawing
            // open and active.
            Assert.Equal(new[] { "Drawing1.dwg" }, App.DocumentManager.Cast<Document>().Select(d => d.Name));
            Assert.Equal("Drawing1.dwg", Doc.Name);
        }

        [Fact]
        public void MergeDrawingsInsertsEachAsABlockAtThePickedPoint()
        {
            PlotDwg.New();
            string a = SaveDrawing("a", PlotDwg.Rect(0, 0, 420, 297));
            string b = SaveDrawing("b", PlotDwg.Rect(100, 100, 297, 210));
            // The two points are consumed in order, one insertion point per merged file.
            Editor.Input.Enqueue("1000,0");
            Editor.Input.Enqueue("0,1000");

            Assert.Equal(2, PlotterFactory.Instance.GetPlotter().MergeDrawings(new List<string> { a, b }));

            Database db = Doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var refs = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => (BlockReference)tr.GetObject(id, OpenMode.ForRead)).ToList();
                Assert.Equal(new[] { "a", "b" }, refs.Select(r => r.Name));
                // b's rectangle starts at 100,100 in its file, yet its bounds start exactly at
                // 0,1000. The picked point therefore receives the lower-left of that content, not
                // the file's origin.
                Assert.Equal(new[] { "1000,0-1420,297", "0,1000-297,1210" }, refs.Select(r => PlotDwg.Show(
                    r.Bounds.Value.MinPoint.X, r.Bounds.Value.MinPoint.Y, r.Bounds.Value.MaxPoint.X, r.Bounds.Value.MaxPoint.Y)));
            }
        }

        // 取消框选：不出图
        [Fact]
        public void CancelledSelectionEndsWithNothingPlotted()
        {
            PlotDwg.New();
            PlotDwg.Add(PlotDwg.Rect(0, 0, 420, 297));
            AbstractPlotter plotter = PlotterFactory.Instance.GetPlotter();

            SelectObjectIdsData data = Select(plotter, false, "cancel");

            Assert.True(data.IsCancel);
            Assert.Empty(data.SelectObjects);
            Assert.Empty(plotter.GetPlotFrames(data.SelectObjects));
        }

        // 标准图框按整数比例取最接近的标准纸（1:1 即原图幅）；非标图框取 1:1 放得下的最小纸，都放不下取最大纸并缩小
        [Theory]
        [InlineData(420, 297, "A3_(420.00_x_297.00_MM)", "1")]
        [InlineData(594, 420, "A2_(594.00_x_420.00_MM)", "1")]
        [InlineData(1260, 891, "A3_(420.00_x_297.00_MM)", "3")]
        [InlineData(500, 300, "A2_(594.00_x_420.00_MM)", "1")]
        [InlineData(3000, 2000, "A0_(1189.00_x_841.00_MM)", "3")]
        public void MediaIsChosenForStandardAndNonStandardFrames(double w, double h, string media, string scale)
        {
            // 1260×891 is A3 times 3, so it goes on A3 at 3. 500×300 is not standard and fits A2
            // (594×420) at 1:1 but not A3. 3000×2000 exceeds A0 (1189×841): at scale 3 it becomes
            // 1000×667, which fits, while at 2 its 1500 width would not.
            PlotDwg.New();
            var frames = new List<PlotFrame> { new PlotFrame(new Core_Point2d(0, 0), new Core_Point2d(w, h)) };

            PlotFrameInfo info = PlotterFactory.Instance.GetPlotter().ToPlotFrameInfos(frames, Out).Single();

            Assert.Equal("ISO_full_bleed_" + media, info.Plotsize);
            Assert.Equal(scale, info.Scale);
        }

        [Fact]
        public void PortraitFrameIsTurnedOntoLandscapeMedia()
        {
            PlotDwg.New();
            // The frame is 297 wide and 420 high. The job turns it 90° onto landscape A3, while
            // the plot window stays as drawn.
            PlotDwg.Add(PlotDwg.Rect(0, 0, 297, 420));
            AbstractPlotter plotter = PlotterFactory.Instance.GetPlotter();

            plotter.ExecutePlotTask(plotter.ToPlotFrameInfos(plotter.GetPlotFrames(), Out), Doc);

            string page = PlotPages.All().Single();
            Assert.Equal("Degrees090", PlotPages.Field(page, "Rotation"));
            Assert.Equal("ISO_full_bleed_A3_(420.00_x_297.00_MM)", PlotPages.Field(page, "Media"));
            Assert.Equal("0,0 - 297,420", PlotPages.Field(page, "Window"));
        }

        // A3 1:100 不是 A1 1:50；A4 1:100 与 A2 1:50 一样大，取较大的纸
        [Fact]
        public void FramesDrawnAtAScaleGoOnTheMatchingSheet()
        {
            PlotDwg.New();
            // 42000×29700 is A3 times 100, and 29700×21000 is both A4 times 100 and A2 times 50.
            PlotDwg.Add(PlotDwg.Rect(0, 0, 42000, 29700));
            PlotDwg.Add(PlotDwg.Rect(100000, 0, 29700, 21000));
            AbstractPlotter plotter = PlotterFactory.Instance.GetRealPlotter();

            plotter.ExecutePlotTask(plotter.ToPlotFrameInfos(plotter.GetPlotFrames(), Out, "Printer A"), Doc);

            Assert.Equal(new[] { "0,0 - 42000,29700 ISO_full_bleed_A3_(420.00_x_297.00_MM) 1:100", "100000,0 - 129700,21000 ISO_full_bleed_A2_(594.00_x_420.00_MM) 1:50" },
                PlotPages.All().Select(p => PlotPages.Field(p, "Window") + " " + PlotPages.Field(p, "Media") + " " + PlotPages.Field(p, "Scale")).OrderBy(p => p));
        }

        // 打印机不旋转：竖放图框（1:1 的 A4，转 90° 放大 3 倍的图块）取竖放的纸，按比例放得下
        [Fact]
        public void PortraitFramesArePrintedOnAPageTheyFit()
        {
            PlotDwg.New();
            PlotDwg.Add(PlotDwg.Rect(0, 0, 210, 297));
            // The block's 297×210 frame, turned 90° and scaled by 3, becomes 630×891 in model
            // space, a portrait frame like the 210×297 one.
            PlotDwg.Add(PlotDwg.Ref(PlotDwg.Block("TK", PlotDwg.Rect(0, 0, 297, 210)), 2000, 0, 90, 3));
            AbstractPlotter plotter = PlotterFactory.Instance.GetRealPlotter();

            Assert.Equal(2, plotter.ExecutePlotTask(plotter.ToPlotFrameInfos(plotter.GetPlotFrames(), Out, "Printer A"), Doc));

            foreach (string page in PlotPages.All())
            {
                // The window text "x1,y1 - x2,y2" is split on commas and hyphens into four
                // numbers, and Scale "1:n" loses its first two characters to leave n. Each page
                // must fit portrait A4 once divided by n; 630×891 at 1:3 gives exactly 210×297.
                double[] window = PlotPages.Field(page, "Window").Split(new[] { ',', '-' }, StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray();
                double scale = double.Parse(PlotPages.Field(page, "Scale").Substring(2));
                Assert.Equal("ISO_full_bleed_A4_(210.00_x_297.00_MM)", PlotPages.Field(page, "Media"));
                Assert.Equal("Degrees000", PlotPages.Field(page, "Rotation"));
                Assert.True((window[2] - window[0]) / scale <= 210 + 1e-6 && (window[3] - window[1]) / scale <= 297 + 1e-6, page);
            }
        }

        [Fact]
        public void FramePlotsTheSameWhateverTheUcs()
        {
            PlotDwg.New();
            PlotDwg.Add(PlotDwg.Rect(0, 0, 420, 297));
            // The UCS is moved by 1000,500, yet the window must still come out in world
            // coordinates and the page must still contain the polyline.
            Doc.Editor.CurrentUserCoordinateSystem = Matrix3d.Displacement(new Vector3d(1000, 500, 0));
            AbstractPlotter plotter = PlotterFactory.Instance.GetPlotter();

            plotter.ExecutePlotTask(plotter.ToPlotFrameInfos(plotter.GetPlotFrames(), Out), Doc);

            string page = PlotPages.All().Single();
            Assert.Equal("0,0 - 420,297", PlotPages.Field(page, "Window"));
            Assert.Contains("Entity: LWPOLYLINE", page);
        }

        // 只出第 1、3 个图框：文件仍按图框序号命名，不会覆盖第 2 个图框的文件
        [Fact]
        public void PartOfTheFramesKeepTheirNumbersInFileNames()
        {
            PlotDwg.New();
            for (int i = 0; i < 3; i++) PlotDwg.Add(PlotDwg.Rect(1000 * i, 0, 420, 297));
            AbstractPlotter plotter = PlotterFactory.Instance.GetPlotter();
            List<PlotFrame> frames = plotter.GetPlotFrames();
            // Only the first and third of three frames are plotted and split.
            var chosen = new List<PlotFrame> { frames[0], frames[2] };

            plotter.ExecutePlotTask(plotter.ToPlotFrameInfos(chosen, Out), Doc);
            List<string> split = plotter.SplitDrawing(chosen, Out);

            Assert.Equal(new[] { "Drawing1_1.pdf", "Drawing1_3.pdf" }, PlotFactory.PlottedFiles.Select(Path.GetFileName));
            Assert.Equal(new[] { "0,0 - 420,297", "2000,0 - 2420,297" }, PlotPages.All().Select(p => PlotPages.Field(p, "Window")));
            Assert.Equal(new[] { "Drawing1_1.dwg", "Drawing1_3.dwg" }, split.Select(Path.GetFileName));
        }

        [Fact]
        public void EmptyDrawingGivesNoFramesAndNoFiles()
        {
            PlotDwg.New();
            AbstractPlotter plotter = PlotterFactory.Instance.GetPlotter();

            List<PlotFrame> frames = plotter.GetPlotFrames();

            Assert.Empty(frames);
            // With no frames, nothing runs and splitting returns an empty list. Directory.GetFiles
            // throws on a missing folder, so the last check also requires that the output folder
            // exists.
            Assert.Equal(0, plotter.ExecutePlotTask(plotter.ToPlotFrameInfos(frames, Out), Doc));
            Assert.Empty(plotter.SplitDrawing(frames, Out));
            Assert.Empty(PlotPages.All());
            Assert.Empty(Directory.GetFiles(Out));
        }

        // 框选优化：只保留完全落在缓存图框内的对象
        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 3)]
        public void SelectOptimizeKeepsOnlyWhatLiesInACachedPaper(bool optimize, int expected)
        {
            PlotDwg.New();
            // The frame and the short inside line lie within the cached paper 0,0-420,297; the
            // line from 400 to 600 crosses its right edge.
            ObjectId frame = PlotDwg.Add(PlotDwg.Rect(0, 0, 420, 297));
            ObjectId inside = PlotDwg.Add(new Line(new Point3d(10, 100, 0), new Point3d(300, 100, 0)));
            PlotDwg.Add(new Line(new Point3d(400, 100, 0), new Point3d(600, 100, 0)));

            SelectObjectIdsData data = Select(PlotterFactory.Instance.GetDWFPlotter(), optimize, "all");

            // Without the optimization all three objects are selected, and with it the crossing
            // line is dropped. Subset then requires the frame and the inside line to be in the
            // selection either way.
            Assert.Equal(expected, data.SelectObjects.Count);
            Assert.Subset(new HashSet<ObjectId>(data.SelectObjects.Cast<ObjectId>()), new HashSet<ObjectId> { frame, inside });
        }
    }
}
