// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): the main window and palette sets.
namespace Autodesk.AutoCAD.Windows
{
    public partial class Window
    {
        /// <summary>
        /// Handle is always IntPtr.Zero and Focus only counts calls in this stub, while AutoCAD's
        /// main window gives its real handle and takes focus.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public int FocusCount { get; private set; }
        public void Focus() => FocusCount++;
        public string Text { get; set; } = "";
        public bool Visible { get; set; } = true;
    }

    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, NameEditable = 16, Snappable = 32,
        ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128, NoTitleBar = 32768
    }

    [Flags]
    public enum DockSides { None = 0, Left = 4096, Right = 8192, Top = 16384, Bottom = 32768 }

    public partial class PaletteSet
    {
        public PaletteSet(string name) { Name = name; }
        public PaletteSet(string name, Guid toolId) : this(name) { Id = toolId; }
        public Guid Id { get; }
        public string Name { get; set; }
        public PaletteSetStyles Style { get; set; }
        public bool KeepFocus { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public bool Visible { get; set; }
        public System.Drawing.Size Size { get; set; }
        public List<KeyValuePair<string, System.Windows.Forms.Control>> Palettes { get; } = new List<KeyValuePair<string, System.Windows.Forms.Control>>();
        public int Count => Palettes.Count;
        public object Add(string name, System.Windows.Forms.Control control)
        {
            Palettes.Add(new KeyValuePair<string, System.Windows.Forms.Control>(name, control));
            return control;
        }
    }
}
