// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): prompt options and results, and jigs.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    [Flags]
    public enum UserInputControls { DoNotEchoCancelForCtrlC = 4, NoNegativeResponseAccepted = 64, Accept3dCoordinates = 128, AcceptMouseUpAsPoint = 256 }

    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public partial class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public partial class PromptCornerOptions : PromptOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; }
        public Point3d BasePoint { get; set; }
    }

    public partial class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type Type, bool Exact)> allowed = new List<(Type, bool)>();
        public PromptEntityOptions(string message) : base(message) { }
        public string RejectMessage { get; private set; }
        public void SetRejectMessage(string message) => RejectMessage = message;
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add((type, exactMatch));
        internal bool Allows(Entity e) => allowed.Count == 0 || allowed.Any(a => a.Exact ? e.GetType() == a.Type : a.Type.IsInstanceOfType(e));
    }

    public partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "";
    }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }

    public partial class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value, string text) : base(status, text) { Value = value; }
        public Point3d Value { get; }
    }

    public partial class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id, Point3d picked) : base(status, "") { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public partial class JigPromptPointOptions
    {
        public JigPromptPointOptions() { }
        public JigPromptPointOptions(string message) { Message = message; }
        public string Message { get; set; }
        public UserInputControls UserInputControls { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    // What the jig's Sampler reads: the point of the current input line.
    public partial class JigPrompts
    {
        private readonly PromptPointResult current;
        internal JigPrompts(PromptPointResult current) { this.current = current; }
        /// <summary>
        /// Returns the stored point and ignores the options, while AutoCAD's AcquirePoint shows the
        /// message and applies the base point and input controls as the cursor moves.
        /// </summary>
        public PromptPointResult AcquirePoint(JigPromptPointOptions options) => current;
    }

    public abstract partial class Jig
    {
        protected Jig() { }
        internal abstract SamplerStatus RunSampler(JigPrompts prompts);
        internal abstract void RunUpdate();
    }

    public abstract partial class DrawJig : Jig
    {
        protected DrawJig() { }
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        protected abstract bool WorldDraw(WorldDraw draw);
        internal override SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);
        internal override void RunUpdate()
        {
            var draw = new WorldDraw();
            WorldDraw(draw);
            Editor.LastWorldDraw = draw;
        }
    }

    public abstract partial class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        protected Entity Entity { get; }
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        protected abstract bool Update();
        internal override SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);
        internal override void RunUpdate() => Update();
    }
}
