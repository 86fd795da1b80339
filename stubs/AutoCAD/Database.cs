// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): the in-memory database, objects and transactions.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        public Database() : this(true, true) { }

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaultDrawing();
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        public string FingerprintGuid { get; internal set; } = Guid.NewGuid().ToString();
        public Point3d Insbase { get; set; }
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId TableStyleDictionaryId { get; private set; }
        public ObjectId VisualStyleDictionaryId { get; private set; }
        public ObjectId LayoutDictionaryId { get; private set; }
        public ObjectId CurrentSpaceId { get; set; }

        internal DBObject Find(long handle) => objects.TryGetValue(handle, out DBObject o) ? o : null;

        // Puts a new object into the database (owned by owner) and into the open transaction, if any.
        internal ObjectId AddObject(DBObject obj, ObjectId owner, long preferredHandle = 0)
        {
            if (obj.Database != null) throw new InvalidOperationException("eAlreadyInDb: the object is already in a database.");
            long h = preferredHandle > 0 && !objects.ContainsKey(preferredHandle) ? preferredHandle : nextHandle;
            nextHandle = Math.Max(nextHandle, h + 1);
            obj.Database = this;
            obj.HandleValue = h;
            obj.OwnerId = owner;
            objects[h] = obj;
            TransactionManager.TopTransaction?.Track(obj);
            return obj.ObjectId;
        }

        // Takes an object out again (a transaction that ends without Commit undoes its additions).
        internal void RemoveObject(DBObject obj)
        {
            if (obj.Database != this) return;
            if (!obj.OwnerId.IsNull) Find(obj.OwnerId.Handle)?.RemoveChild(obj.ObjectId);
            objects.Remove(obj.HandleValue);
            obj.Database = null;
            obj.HandleValue = 0;
        }

        internal void Clear()
        {
            objects.Clear();
            nextHandle = 1;
            BlockTableId = LayerTableId = TextStyleTableId = ObjectId.Null;
            NamedObjectsDictionaryId = TableStyleDictionaryId = VisualStyleDictionaryId = LayoutDictionaryId = CurrentSpaceId = ObjectId.Null;
        }

        internal void BuildDefaultDrawing()
        {
            Clear();
            BlockTableId = AddObject(new BlockTable(), ObjectId.Null);
            LayerTableId = AddObject(new LayerTable(), ObjectId.Null);
            TextStyleTableId = AddObject(new TextStyleTable(), ObjectId.Null);
            NamedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);
            var nod = (DBDictionary)Find(NamedObjectsDictionaryId.Handle);
            LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", new DBDictionary());
            TableStyleDictionaryId = nod.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            VisualStyleDictionaryId = nod.SetAt("ACAD_VISUALSTYLE", new DBDictionary());

            var bt = (BlockTable)Find(BlockTableId.Handle);
            ObjectId ms = bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            ObjectId ps = bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var layouts = (DBDictionary)Find(LayoutDictionaryId.Handle);
            AddLayout(layouts, "Model", ms, true);
            AddLayout(layouts, "Layout1", ps, false);
            CurrentSpaceId = ms;

            var layer0 = new LayerTableRecord { Name = "0" };
            ((LayerTable)Find(LayerTableId.Handle)).Add(layer0);
            ((TextStyleTable)Find(TextStyleTableId.Handle)).Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt", BigFontFileName = "" });
            ((DBDictionary)Find(TableStyleDictionaryId.Handle)).SetAt("Standard", new TableStyle());
            var styles = (DBDictionary)Find(VisualStyleDictionaryId.Handle);
            styles.SetAt("2dWireframe", new DBObject());
            styles.SetAt("Realistic", new DBObject());
        }

        internal ObjectId AddLayout(DBDictionary layouts, string name, ObjectId btrId, bool model)
        {
            var layout = new Layout(model) { LayoutName = name, BlockTableRecordId = btrId };
            ObjectId id = layouts.SetAt(name, layout);
            var btr = (BlockTableRecord)Find(btrId.Handle);
            btr.LayoutId = id;
            return id;
        }

        internal T Get<T>(ObjectId id) where T : DBObject => id.IsNull ? null : Find(id.Handle) as T;

        /// <summary>
        /// Dispose does nothing in this stub, whereas in AutoCAD it releases the database.
        /// </summary>
        public void Dispose() { }
    }

    public partial class TransactionManager
    {
        private readonly List<Transaction> open = new List<Transaction>();
        internal TransactionManager(Database database) { Database = database; }
        public Database Database { get; }
        public Transaction StartTransaction()
        {
            var t = new Transaction(this);
            lock (open) open.Add(t);
            return t;
        }
        public Transaction TopTransaction { get { lock (open) return open.Count == 0 ? null : open[open.Count - 1]; } }

        internal Transaction End(Transaction t)
        {
            lock (open)
            {
                int i = open.IndexOf(t);
                if (i >= 0) open.RemoveAt(i);
                return i > 0 ? open[i - 1] : null;
            }
        }
    }

    public partial class Transaction : IDisposable
    {
        private readonly List<DBObject> added = new List<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager) { TransactionManager = manager; }

        public TransactionManager TransactionManager { get; }

        internal void Track(DBObject obj)
        {
            if (!added.Contains(obj)) added.Add(obj);
            obj.IsNewObject = true;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        /// <summary>
        /// forceOpenOnLockedLayers is ignored in this stub, whereas AutoCAD uses it to open objects
        /// on locked layers.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayers)
        {
            if (ended) throw new InvalidOperationException("eNotTopTransaction: the transaction has ended.");
            return id.GetObject(mode, openErased);
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (add && obj.Database != null) Track(obj);
            if (!add) added.Remove(obj);
        }

        public void Commit()
        {
            if (ended) throw new InvalidOperationException("The transaction has already ended.");
            ended = true;
            Transaction outer = TransactionManager.End(this);
            foreach (DBObject o in added)
            {
                if (outer != null) outer.Track(o);
                else o.IsNewObject = false;
            }
            added.Clear();
        }

        /// <summary>
        /// Abort here only removes the objects added in the transaction, newest first, and changes
        /// made to existing objects stay, whereas AutoCAD rolls those back too.
        /// </summary>
        public void Abort()
        {
            if (ended) return;
            ended = true;
            TransactionManager.End(this);
            for (int i = added.Count - 1; i >= 0; i--) added[i].Database?.RemoveObject(added[i]);
            added.Clear();
        }

        public void Dispose() => Abort();
    }

    public abstract partial class HostApplicationServices
    {
        private static Database working;
        public static Database WorkingDatabase
        {
            get => working ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => working = value;
        }
        internal static void Reset() => working = null;
        internal static bool IsExplicit(Database db) => db != null && ReferenceEquals(working, db);
    }

    public partial class DBObject : Drawable, IDisposable
    {
        public DBObject() { }

        public Database Database { get; internal set; }
        internal long HandleValue;
        public long Handle => HandleValue;
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(Database, HandleValue);
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; private set; }
        public bool IsNewObject { get; internal set; }
        public ObjectId ExtensionDictionary { get; internal set; }

        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing) => IsErased = erasing;

        /// <summary>
        /// UpgradeOpen does nothing in this stub, whereas in AutoCAD it reopens an object opened
        /// for read so that it can be written.
        /// </summary>
        public void UpgradeOpen() { }

        internal virtual void RemoveChild(ObjectId id) { }

        public void Dispose() { }
    }
}
