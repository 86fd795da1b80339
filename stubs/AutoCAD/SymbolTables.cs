// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): symbol tables, records, dictionaries, layouts.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> records = new List<ObjectId>();

        internal IEnumerable<SymbolTableRecord> Records =>
            records.Select(id => Database?.Find(id.Handle) as SymbolTableRecord).Where(r => r != null && !r.IsErased);

        private SymbolTableRecord Lookup(string name) =>
            Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => Lookup(key) != null;

        public ObjectId this[string key] =>
            Lookup(key)?.ObjectId ?? throw new KeyNotFoundException("eKeyNotFound: '" + key + "' is not in the " + GetType().Name + ".");

        /// <summary>
        /// This stub adds the record whatever the table's open mode, while AutoCAD throws
        /// eNotOpenForWrite on a table opened for read.
        /// </summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            if (Database == null) throw new InvalidOperationException("eNoDatabase: the table is not in a database.");
            if (string.IsNullOrEmpty(value.Name)) throw new ArgumentException("eInvalidInput: a record needs a name.");
            if (Has(value.Name)) throw new ArgumentException("eDuplicateRecordName: '" + value.Name + "' is already in the table.");
            ObjectId id = Database.AddObject(value, ObjectId);
            records.Add(id);
            return id;
        }

        internal override void RemoveChild(ObjectId id) => records.Remove(id);

        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BlockTable : SymbolTable { }
    public partial class LayerTable : SymbolTable { }
    public partial class TextStyleTable : SymbolTable { }

    public abstract partial class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public static string ModelSpace => "*Model_Space";
        public static string PaperSpace => "*Paper_Space";
        private readonly List<ObjectId> entities = new List<ObjectId>();

        public BlockTableRecord() { }
        public bool IsLayout => !LayoutId.IsNull;
        public ObjectId LayoutId { get; set; }
        public Point3d Origin { get; set; }

        /// <summary>
        /// The open mode is not checked in this stub, while AutoCAD needs the block table record
        /// opened for write before an entity is appended.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new InvalidOperationException("eNoDatabase: the block table record is not in a database.");
            ObjectId id = Database.AddObject(entity, ObjectId);
            entities.Add(id);
            return id;
        }

        internal override void RemoveChild(ObjectId id) => entities.Remove(id);

        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => !id.IsErased && id.IsValid).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class LayerTableRecord : SymbolTableRecord
    {
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsHidden { get; set; }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    }

    public partial class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public string BigFontFileName { get; set; } = "";
    }

    public partial class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d Target { get; set; }
        internal ViewTableRecord Copy() => new ViewTableRecord { Name = Name, CenterPoint = CenterPoint, Width = Width, Height = Height, ViewDirection = ViewDirection, Target = Target };
    }

    public partial struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();

        public DBDictionary() { }

        private int IndexOf(string key) => entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        private IEnumerable<DBDictionaryEntry> Live => entries.Where(e => !e.Value.IsErased);

        public bool Contains(string key) { int i = IndexOf(key); return i >= 0 && !entries[i].Value.IsErased; }

        public ObjectId GetAt(string key) =>
            Contains(key) ? entries[IndexOf(key)].Value : throw new KeyNotFoundException("eKeyNotFound: '" + key + "' is not in the dictionary.");

        public string NameAt(ObjectId id) => Live.FirstOrDefault(e => e.Value == id).Key;

        /// <summary>
        /// The dictionary's open mode is not checked in this stub, while AutoCAD throws
        /// eNotOpenForWrite on a dictionary opened for read.
        /// </summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (Database == null) throw new InvalidOperationException("eNoDatabase: the dictionary is not in a database.");
            ObjectId id = newValue.Database == null ? Database.AddObject(newValue, ObjectId) : newValue.ObjectId;
            int i = IndexOf(searchKey);
            if (i >= 0) entries[i] = new DBDictionaryEntry(searchKey, id);
            else entries.Add(new DBDictionaryEntry(searchKey, id));
            return id;
        }

        internal override void RemoveChild(ObjectId id) => entries.RemoveAll(e => e.Value == id);

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Layout : PlotSettings
    {
        internal Layout(bool modelType) : base(modelType) { }
        public string LayoutName { get; set; } = "";
        public ObjectId BlockTableRecordId { get; set; }
    }

    // Works on the working database: the current layout is the one whose block is the current space.
    public partial class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        private static Database Db => HostApplicationServices.WorkingDatabase ?? throw new InvalidOperationException("There is no working database.");

        private static IEnumerable<Layout> Layouts(Database db) =>
            db.Get<DBDictionary>(db.LayoutDictionaryId)?.Select(e => db.Get<Layout>(e.Value)).Where(l => l != null) ?? Enumerable.Empty<Layout>();

        public string CurrentLayout
        {
            get
            {
                Database db = Db;
                return Layouts(db).FirstOrDefault(l => l.BlockTableRecordId == db.CurrentSpaceId)?.LayoutName ?? "Model";
            }
            set
            {
                Database db = Db;
                Layout l = Layouts(db).FirstOrDefault(x => string.Equals(x.LayoutName, value, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("eKeyNotFound: no layout named '" + value + "'.");
                db.CurrentSpaceId = l.BlockTableRecordId;
            }
        }

        public ObjectId GetLayoutId(string name) =>
            Layouts(Db).FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;
    }
}
