// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): the application, documents and their events.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentDestroyedEventArgs : EventArgs
    {
        public DocumentDestroyedEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public static partial class Application
    {
        public static List<string> LoadedMenus { get; } = new List<string>();

        public static void LoadPartialMenu(string menuFile)
        {
            if (!File.Exists(menuFile)) throw new FileNotFoundException("The menu file does not exist.", menuFile);
            if (!LoadedMenus.Contains(menuFile, StringComparer.OrdinalIgnoreCase)) LoadedMenus.Add(menuFile);
        }

        public static bool UnloadPartialMenu(string menuFile) =>
            LoadedMenus.RemoveAll(m => string.Equals(m, menuFile, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    public partial class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }

    public partial class Document
    {
        internal Document(DocumentCollection owner, string name, Database database)
        {
            Owner = owner; Name = name; Database = database;
            Editor = new Editor(this);
        }

        internal DocumentCollection Owner { get; }
        public string Name { get; internal set; }
        public Database Database { get; }
        public Editor Editor { get; }
        public Windows.Window Window { get; } = new Windows.Window();
        public List<string> SentStrings { get; } = new List<string>();

        public event EventHandler LispEnded;
        public event EventHandler LispCancelled;
        public event CommandEventHandler CommandCancelled;

        /// <summary>
        /// The lock returned here has a Dispose that does nothing, whereas AutoCAD locks the
        /// document until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// Unlike AutoCAD, which queues the string to run on the command line, this stub only
        /// echoes it to the console and records it in SentStrings, so nothing is executed.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Console.WriteLine(command);
            SentStrings.Add(command);
        }

        public void RaiseLispEnded() => LispEnded?.Invoke(this, EventArgs.Empty);
        public void RaiseLispCancelled() => LispCancelled?.Invoke(this, EventArgs.Empty);
        public void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));

        public void CloseAndDiscard() => Owner.Close(this);

    }

    public partial class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> documents = new List<Document>();
        private int counter;

        internal DocumentCollection() { }

        private Document active;

        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                if (ReferenceEquals(active, value)) return;
                active = value;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentDestroyedEventHandler DocumentDestroyed;

        public Document Add(string templateFileName)
        {
            var db = new Database(true, false);
            if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName))
            {
                db.ReadDwgFile(templateFileName, FileShare.Read, true, "");
                db.Filename = "";
            }
            return Register(new Document(this, "Drawing" + (++counter) + ".dwg", db));
        }

        /// <summary>
        /// forReadOnly is ignored in this stub, whereas AutoCAD opens the drawing read-only when it
        /// is true.
        /// </summary>
        public Document Open(string fileName, bool forReadOnly = false)
        {
            var db = new Database(false, false);
            db.ReadDwgFile(fileName, FileShare.Read, true, "");
            return Register(new Document(this, fileName, db));
        }

        private Document Register(Document doc)
        {
            documents.Add(doc);
            MdiActiveDocument = doc;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        public Document GetDocument(Database db) => documents.FirstOrDefault(d => ReferenceEquals(d.Database, db));

        internal void Close(Document doc)
        {
            if (!documents.Remove(doc)) return;
            if (HostApplicationServices.IsExplicit(doc.Database)) HostApplicationServices.WorkingDatabase = null;
            if (ReferenceEquals(MdiActiveDocument, doc)) MdiActiveDocument = documents.LastOrDefault();
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(doc.Name));
        }

        internal void Reset()
        {
            documents.Clear();
            MdiActiveDocument = null;
            counter = 0;
        }

        public IEnumerator<Document> GetEnumerator() => documents.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        static Application() => ResetVariables();

        private static void ResetVariables()
        {
            variables.Clear();
            variables["ACADPREFIX"] = "";
            variables["BACKGROUNDPLOT"] = 2;
            variables["TRUSTEDPATHS"] = "";
        }

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Windows.Window MainWindow { get; } = new Windows.Window();
        public static List<string> Alerts { get; } = new List<string>();

        /// <summary>
        /// A name not set in ResetVariables or by SetSystemVariable gives null in this stub, where
        /// AutoCAD throws for an unknown variable.
        /// </summary>
        public static object GetSystemVariable(string name) => variables.TryGetValue(name, out object v) ? v : null;

        public static void SetSystemVariable(string name, object value) => variables[name] = value;

        /// <summary>
        /// Prints and records the message instead of showing AutoCAD's modal alert, so nothing
        /// waits for a user.
        /// </summary>
        public static void ShowAlertDialog(string message)
        {
            Console.WriteLine("[Alert] " + message);
            Alerts.Add(message);
        }

        public static void ShowModelessWindow(System.Windows.Window formToShow) => formToShow.Show();

        public static bool? ShowModalWindow(System.Windows.Window formToShow) => formToShow.ShowDialog();

        // Back to a fresh application: no documents, default variables, empty records.
        public static void Reset()
        {
            DocumentManager.Reset();
            ResetVariables();
            Alerts.Clear();
            lock (Editor.Input) Editor.Input.Clear();
            Editor.InputReader = null;
            Editor.LastWorldDraw = null;
            PlottingServices.PlotFactory.Reset();
            ApplicationServices.Application.LoadedMenus.Clear();
            HostApplicationServices.Reset();
            PlotSettingsValidator.ResetDevices();
            PlotSettingsValidator.Current.RefreshCount = 0;
        }
    }
}
