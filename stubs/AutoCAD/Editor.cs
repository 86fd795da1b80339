// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): the editor, answering prompts from queued input lines.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public partial class Editor
    {
        public static Queue<string> Input { get; } = new Queue<string>();
        public static Func<string> InputReader { get; set; }
        public static WorldDraw LastWorldDraw { get; internal set; }

        private ViewTableRecord view;

        internal Editor(Document document) { Document = document; }

        public Document Document { get; }
        /// <summary>
        /// This is always null here, whereas AutoCAD gives the id of the active viewport.
        /// </summary>
        public ObjectId ActiveViewportId => ObjectId.Null;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>
        /// This does nothing here. In AutoCAD the returned object hides the window while the user
        /// works in the drawing and shows it again when disposed.
        /// </summary>
        public EditorUserInteraction StartUserInteraction(System.Windows.Window window) => new EditorUserInteraction();

        // The next answer line, or null when there is none (= cancel).
        internal static string ReadLine()
        {
            // AutoCAD asks the user. Here InputReader, when set, takes precedence over the Input
            // queue.
            if (InputReader != null) return InputReader();
            lock (Input) return Input.Count > 0 ? Input.Dequeue() : null;
        }

        internal static bool IsCancel(string line) =>
            line == null || line.Trim().Equals("cancel", StringComparison.OrdinalIgnoreCase) || line.Trim().Equals("esc", StringComparison.OrdinalIgnoreCase);

        internal static bool TryParseNumbers(string line, int min, int max, out double[] values)
        {
            values = null;
            string[] parts = (line ?? "").Split(',');
            if (parts.Length < min || parts.Length > max) return false;
            var v = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            values = v;
            return true;
        }

        internal static PromptPointResult ParsePoint(string line)
        {
            if (IsCancel(line)) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin, line);
            if (line.Trim().Length == 0) return new PromptPointResult(PromptStatus.None, Point3d.Origin, "");
            if (!TryParseNumbers(line, 2, 3, out double[] v)) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin, line);
            return new PromptPointResult(PromptStatus.OK, new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0), line);
        }

        private static void Prompt(string message) { if (!string.IsNullOrEmpty(message)) Console.Write(message); }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            Prompt(options.Message);
            return ParsePoint(ReadLine());
        }

        public PromptPointResult GetCorner(PromptCornerOptions options)
        {
            // This behaves the same as GetPoint: the base point in the options is not used and no
            // rectangle is dragged.
            Prompt(options.Message);
            return ParsePoint(ReadLine());
        }

        private Database Db => Document?.Database ?? HostApplicationServices.WorkingDatabase;

        // Entities of the current space that can be seen (visible, layer on and thawed).
        private List<Entity> SpaceEntities()
        {
            var list = new List<Entity>();
            Database db = Db;
            if (db == null || !(db.Find(db.CurrentSpaceId.Handle) is BlockTableRecord space)) return list;
            var layers = db.Get<LayerTable>(db.LayerTableId);
            foreach (ObjectId id in space)
            {
                if (!(db.Find(id.Handle) is Entity e) || !e.Visible) continue;
                if (layers != null && layers.Has(e.Layer) && db.Find(layers[e.Layer].Handle) is LayerTableRecord l && (l.IsOff || l.IsFrozen)) continue;
                list.Add(e);
            }
            return list;
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            Prompt(options.Message);
            while (true)
            {
                string line = ReadLine();
                if (IsCancel(line)) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, Point3d.Origin);
                line = line.Trim();
                if (line.Length == 0) return new PromptEntityResult(PromptStatus.None, ObjectId.Null, Point3d.Origin);
                Entity picked = null;
                Point3d point = Point3d.Origin;
                if (line.StartsWith("#"))
                {
                    if (!long.TryParse(line.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle))
                        return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, Point3d.Origin);
                    picked = Db?.Find(handle) as Entity;
                    if (picked != null && picked.IsErased) picked = null;
                    if (picked?.Bounds != null) point = picked.Bounds.Value.MinPoint;
                }
                else
                {
                    PromptPointResult p = ParsePoint(line);
                    if (p.Status != PromptStatus.OK) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, Point3d.Origin);
                    point = p.Value;
                    // The typed point selects the visible entity with the smallest bounding box
                    // containing it, rather than the entity under AutoCAD's pick box.
                    picked = SpaceEntities().Where(e => e.Bounds != null && e.Bounds.Value.Contains2d(point, 1e-9))
                        .OrderBy(e => Area(e.Bounds.Value)).ThenBy(e => e.Bounds.Value.MinPoint.DistanceTo(e.Bounds.Value.MaxPoint)).FirstOrDefault();
                }
                if (picked == null) { Console.Write("\nNothing selected."); continue; }
                if (!options.Allows(picked)) { Console.Write(options.RejectMessage ?? "\nThe object is not allowed."); continue; }
                return new PromptEntityResult(PromptStatus.OK, picked.ObjectId, point);
            }
        }

        private static double Area(Extents3d b) => (b.MaxPoint.X - b.MinPoint.X) * (b.MaxPoint.Y - b.MinPoint.Y);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            Prompt(options?.MessageForAdding);
            string line = ReadLine();
            if (IsCancel(line)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            line = line.Trim();
            IEnumerable<Entity> found;
            // Only "all" or a crossing window given as four numbers is understood here, unlike
            // AutoCAD's interactive selection modes.
            if (line.Equals("all", StringComparison.OrdinalIgnoreCase)) found = SpaceEntities();
            else if (TryParseNumbers(line, 4, 4, out double[] v))
            {
                var window = new Extents3d(new Point3d(v[0], v[1], 0), new Point3d(v[2], v[3], 0));
                found = SpaceEntities().Where(e => e.Bounds is Extents3d b
                    && b.MinPoint.X <= window.MaxPoint.X && b.MaxPoint.X >= window.MinPoint.X
                    && b.MinPoint.Y <= window.MaxPoint.Y && b.MaxPoint.Y >= window.MinPoint.Y);
            }
            else return new PromptSelectionResult(PromptStatus.Error, null);
            ObjectId[] ids = found.Where(e => filter == null || filter.Matches(e)).Select(e => e.ObjectId).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public ViewTableRecord GetCurrentView()
        {
            if (view != null) return view.Copy();
            // With no view set, the view fits the visible entities' extents, or a default 420 by
            // 297 area, instead of AutoCAD's actual display.
            var v = new ViewTableRecord { CenterPoint = new Point2d(210, 148.5), Width = 420, Height = 297 };
            if (Entity.Union(SpaceEntities()) is Extents3d b)
            {
                v.CenterPoint = new Point2d((b.MinPoint.X + b.MaxPoint.X) / 2, (b.MinPoint.Y + b.MaxPoint.Y) / 2);
                v.Width = Math.Max(1e-6, b.MaxPoint.X - b.MinPoint.X);
                v.Height = Math.Max(1e-6, b.MaxPoint.Y - b.MinPoint.Y);
            }
            return v;
        }

        public void SetCurrentView(ViewTableRecord value) => view = value?.Copy();

        // Runs a jig on the input lines: "~x,y" lines are previews, any other line is the final answer.
        public PromptResult Drag(Jig jig)
        {
            // The jig is driven by input lines rather than by mouse movement.
            while (true)
            {
                string line = ReadLine();
                bool preview = line != null && line.StartsWith("~");
                var prompts = new JigPrompts(ParsePoint(preview ? line.Substring(1) : line));
                SamplerStatus status = jig.RunSampler(prompts);
                if (status == SamplerStatus.Cancel)
                {
                    if (preview) continue;
                    return new PromptResult(PromptStatus.Cancel, "");
                }
                jig.RunUpdate();
                if (!preview) return new PromptResult(PromptStatus.OK, "");
            }
        }
    }

    public partial class EditorUserInteraction : IDisposable
    {
        internal EditorUserInteraction() { }
        public void Dispose() { }
    }

    public partial class SelectionFilter
    {
        private readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value ?? new TypedValue[0]; }

        /// <summary>
        /// Only code 0 and -4 grouping markers take effect. In AutoCAD other DXF codes, such as 8
        /// for the layer, filter too, but here such a condition always fails.
        /// </summary>
        internal bool Matches(Entity e)
        {
            int i = 0;
            return Group(e, ref i, "and", null);
        }

        // Reads conditions up to the closing marker and combines them with and/or.
        private bool Group(Entity e, ref int i, string op, string close)
        {
            var results = new List<bool>();
            while (i < values.Length)
            {
                TypedValue v = values[i++];
                string s = v.Value?.ToString() ?? "";
                if (v.TypeCode == -4)
                {
                    string marker = s.Trim().ToLowerInvariant();
                    if (marker == close) break;
                    if (marker.StartsWith("<")) { string name = marker.Substring(1); results.Add(Group(e, ref i, name, name + ">")); continue; }
                    throw new ArgumentException("eInvalidInput: unbalanced filter marker '" + s + "'.");
                }
                results.Add(Test(e, v.TypeCode, s));
            }
            return op == "or" ? results.Any(r => r) : results.All(r => r);
        }

        // Code 0 is the entity type; other codes match nothing.
        private static bool Test(Entity e, int code, string pattern) => code == 0 && Wild(e.DxfName, pattern);

        private static bool Wild(string value, string patterns) =>
            patterns.Split(',').Any(p => System.Text.RegularExpressions.Regex.IsMatch(value ?? "",
                "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase));
    }

    public partial class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }
}
