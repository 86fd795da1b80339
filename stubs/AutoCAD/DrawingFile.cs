// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): the JSON drawing file (ReadDwgFile, SaveAs) and Wblock/Insert.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        // Replaces the content by the drawing stored in the file (the stand-in's JSON form).
        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            // Unlike AutoCAD, which reads the binary DWG format and reports failures as
            // Autodesk.AutoCAD.Runtime.Exception with an ErrorStatus, this stub reads the JSON
            // that SaveAs writes and throws .NET exceptions. It also ignores the sharing, code
            // page and password arguments.
            if (!File.Exists(fileName)) throw new FileNotFoundException("eFileNotFound: the drawing file does not exist.", fileName);
            JObject doc;
            try { doc = JObject.Parse(File.ReadAllText(fileName)); }
            catch (JsonException ex) { throw new InvalidDataException("eBadDwgHeader: '" + fileName + "' is not a drawing file.", ex); }
            BuildDefaultDrawing();
            Filename = fileName;
            FingerprintGuid = (string)doc["fingerprint"] ?? FingerprintGuid;
            Insbase = DrawingFile.ReadPoint((JArray)doc["insbase"]);
            var layers = Get<LayerTable>(LayerTableId);
            foreach (JObject l in DrawingFile.Items(doc, "layers"))
            {
                string name = (string)l["name"];
                LayerTableRecord r = layers.Has(name) ? Get<LayerTableRecord>(layers[name]) : Get<LayerTableRecord>(layers.Add(new LayerTableRecord { Name = name }));
                r.IsOff = (bool?)l["off"] ?? false;
                r.IsFrozen = (bool?)l["frozen"] ?? false;
                r.IsHidden = (bool?)l["hidden"] ?? false;
                r.Color = Color.Parse((string)l["color"] ?? "7");
            }
            var styles = Get<TextStyleTable>(TextStyleTableId);
            foreach (JObject s in DrawingFile.Items(doc, "textStyles"))
            {
                string name = (string)s["name"];
                var r = styles.Has(name) ? Get<TextStyleTableRecord>(styles[name]) : Get<TextStyleTableRecord>(styles.Add(new TextStyleTableRecord { Name = name }));
                r.FileName = (string)s["file"] ?? "";
                r.BigFontFileName = (string)s["bigFont"] ?? "";
            }
            var tableStyles = Get<DBDictionary>(TableStyleDictionaryId);
            foreach (JToken t in DrawingFile.Items(doc, "tableStyles"))
                if (!tableStyles.Contains((string)t)) tableStyles.SetAt((string)t, new TableStyle());
            var bt = Get<BlockTable>(BlockTableId);
            var blocks = DrawingFile.Items(doc, "blocks").Cast<JObject>().ToList();
            foreach (JObject b in blocks)
                bt.Add(new BlockTableRecord { Name = (string)b["name"], Origin = DrawingFile.ReadPoint((JArray)b["origin"]) });
            foreach (JObject b in blocks)
                DrawingFile.ReadEntities((JArray)b["entities"], Get<BlockTableRecord>(bt[(string)b["name"]]), true);
            DrawingFile.ReadEntities((JArray)doc["modelSpace"], Get<BlockTableRecord>(bt[BlockTableRecord.ModelSpace]), true);
            DrawingFile.ReadEntities((JArray)doc["paperSpace"], Get<BlockTableRecord>(bt[BlockTableRecord.PaperSpace]), true);
        }

        /// <summary>
        /// AutoCAD writes DWG in the requested version. Here the version is only recorded as a
        /// string in indented JSON, and entities whose type Write does not handle are dropped.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            var bt = Get<BlockTable>(BlockTableId) ?? throw new InvalidOperationException("eNoDatabase: the database is empty.");
            var doc = new JObject
            {
                ["format"] = "AutoCAD stand-in drawing",
                ["version"] = version.ToString(),
                ["fingerprint"] = FingerprintGuid,
                ["insbase"] = DrawingFile.WritePoint(Insbase),
                ["layers"] = new JArray(Get<LayerTable>(LayerTableId).Records.Cast<LayerTableRecord>().Select(l => new JObject
                {
                    ["name"] = l.Name, ["off"] = l.IsOff, ["frozen"] = l.IsFrozen, ["hidden"] = l.IsHidden, ["color"] = l.Color.ToString()
                })),
                ["textStyles"] = new JArray(Get<TextStyleTable>(TextStyleTableId).Records.Cast<TextStyleTableRecord>().Select(s => new JObject
                {
                    ["name"] = s.Name, ["file"] = s.FileName, ["bigFont"] = s.BigFontFileName
                })),
                ["tableStyles"] = new JArray(Get<DBDictionary>(TableStyleDictionaryId).Select(e => e.Key)),
                ["blocks"] = new JArray(bt.Records.Cast<BlockTableRecord>().Where(b => !b.IsLayout).Select(b => new JObject
                {
                    ["name"] = b.Name, ["origin"] = DrawingFile.WritePoint(b.Origin), ["entities"] = DrawingFile.WriteEntities(b)
                })),
                ["modelSpace"] = DrawingFile.WriteEntities(Get<BlockTableRecord>(bt[BlockTableRecord.ModelSpace])),
                ["paperSpace"] = DrawingFile.WriteEntities(Get<BlockTableRecord>(bt[BlockTableRecord.PaperSpace])),
            };
            File.WriteAllText(fileName, doc.ToString(Formatting.Indented));
            Filename = fileName;
        }

        // A new drawing whose model space holds copies of the given entities (and the blocks, layers and styles they use).
        public Database Wblock(ObjectIdCollection outObjIds, Point3d basePoint)
        {
            // AutoCAD deep-clones the selected objects. This stub copies only erased-free entities
            // of the types Write handles, with their layers, text styles and block definitions.
            var target = new Database(true, true) { Insbase = basePoint };
            var bt = target.Get<BlockTable>(target.BlockTableId);
            List<Entity> entities = outObjIds.Select(id => id.IsNull ? null : id.Database.Find(id.Handle) as Entity).Where(e => e != null && !e.IsErased).ToList();
            DrawingFile.CopyEntities(entities, target.Get<BlockTableRecord>(bt[BlockTableRecord.ModelSpace]));
            return target;
        }

        // A block definition named blockName holding copies of the source's model space entities.
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            // preserveSourceDatabase is ignored here, whereas in AutoCAD it tells whether the
            // source database must be left intact. Only the source entities of types Write handles
            // are copied.
            var sbt = dataBase.Get<BlockTable>(dataBase.BlockTableId) ?? throw new InvalidOperationException("eNoDatabase: the source database is empty.");
            var bt = Get<BlockTable>(BlockTableId);
            BlockTableRecord btr;
            if (bt.Has(blockName))
            {
                btr = Get<BlockTableRecord>(bt[blockName]);
                foreach (ObjectId id in btr.ToList()) Find(id.Handle)?.Erase();
            }
            else btr = Get<BlockTableRecord>(bt.Add(new BlockTableRecord { Name = blockName }));
            btr.Origin = dataBase.Insbase;
            var ms = dataBase.Get<BlockTableRecord>(sbt[BlockTableRecord.ModelSpace]);
            DrawingFile.CopyEntities(ms.Select(id => dataBase.Find(id.Handle) as Entity).Where(e => e != null).ToList(), btr);
            return btr.ObjectId;
        }
    }

    internal static partial class DrawingFile
    {
        public static JArray WritePoint(Point3d p) => new JArray(p.X, p.Y, p.Z);
        public static Point3d ReadPoint(JArray a) => a == null ? Point3d.Origin : new Point3d((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0);
        public static IEnumerable<JToken> Items(JObject o, string key) => (o[key] as JArray) ?? new JArray();

        public static JArray WriteEntities(BlockTableRecord btr) =>
            new JArray(btr.Select(id => btr.Database.Find(id.Handle)).OfType<Entity>().Select(Write).Where(o => o != null));

        public static void ReadEntities(JArray items, BlockTableRecord target, bool keepHandles)
        {
            if (items == null) return;
            foreach (JObject o in items)
            {
                Entity e = Read(o, target.Database);
                if (e == null) continue;
                target.Database.AddObject(e, target.ObjectId, keepHandles ? (long?)o["handle"] ?? 0 : 0);
                target.AddExisting(e.ObjectId);
            }
        }

        private static string Name(ObjectId id) => id.IsNull ? null : (id.Database.Find(id.Handle) as SymbolTableRecord)?.Name;

        public static JObject Write(Entity e)
        {
            var o = new JObject { ["type"] = e.GetType().Name, ["handle"] = e.Handle, ["layer"] = e.Layer, ["color"] = e.Color.ToString(), ["visible"] = e.Visible };
            switch (e)
            {
                case Table t:
                    o["position"] = WritePoint(t.Position); o["rotation"] = t.Rotation;
                    o["style"] = t.TableStyle.IsNull ? null : t.TableStyle.Database.Get<DBDictionary>(t.TableStyle.Database.TableStyleDictionaryId)?.NameAt(t.TableStyle);
                    o["rowHeights"] = new JArray(t.rowHeights); o["columnWidths"] = new JArray(t.columnWidths);
                    o["rowStyles"] = new JArray(t.rowStyles);
                    o["cells"] = new JArray(t.cells.Select(r => new JArray(r.Select(c => new JObject
                    {
                        ["text"] = c.Text, ["alignment"] = c.Alignment?.ToString(), ["height"] = c.TextHeight, ["style"] = c.Style
                    }))));
                    o["merges"] = new JArray(t.merges.Select(m => new JArray(m.TopRow, m.LeftColumn, m.BottomRow, m.RightColumn)));
                    break;
                case BlockReference b:
                    o["block"] = Name(b.BlockTableRecord); o["position"] = WritePoint(b.Position); o["rotation"] = b.Rotation;
                    o["scale"] = new JArray(b.ScaleFactors.X, b.ScaleFactors.Y, b.ScaleFactors.Z);
                    break;
                case Line l: o["start"] = WritePoint(l.StartPoint); o["end"] = WritePoint(l.EndPoint); break;
                case Polyline p:
                    o["closed"] = p.Closed; o["elevation"] = p.Elevation;
                    o["vertices"] = new JArray(Enumerable.Range(0, p.NumberOfVertices).Select(i =>
                        new JArray(p.GetPoint2dAt(i).X, p.GetPoint2dAt(i).Y, p.GetBulgeAt(i), p.GetStartWidthAt(i), p.GetEndWidthAt(i))));
                    break;
                case DBText t:
                    o["position"] = WritePoint(t.Position); o["alignmentPoint"] = WritePoint(t.AlignmentPoint); o["text"] = t.TextString; o["height"] = t.Height;
                    o["widthFactor"] = t.WidthFactor; o["rotation"] = t.Rotation; o["style"] = Name(t.TextStyleId);
                    o["horizontal"] = t.HorizontalMode.ToString(); o["vertical"] = t.VerticalMode.ToString();
                    break;
                case MText m:
                    o["location"] = WritePoint(m.Location); o["contents"] = m.Contents; o["height"] = m.TextHeight; o["width"] = m.Width;
                    o["rotation"] = m.Rotation; o["attachment"] = m.Attachment.ToString(); o["style"] = Name(m.TextStyleId);
                    break;
                case Viewport v: o["center"] = WritePoint(v.CenterPoint); o["width"] = v.Width; o["height"] = v.Height; break;
                default: return null;
            }
            return o;
        }

        private static ObjectId Style(Database db, JToken name)
        {
            var table = db.Get<TextStyleTable>(db.TextStyleTableId);
            return name == null || name.Type == JTokenType.Null || !table.Has((string)name) ? ObjectId.Null : table[(string)name];
        }

        private static T ReadEnum<T>(JToken t, T fallback) where T : struct => t == null || t.Type == JTokenType.Null ? fallback : (T)Enum.Parse(typeof(T), (string)t);

        public static Entity Read(JObject o, Database db)
        {
            Entity e;
            switch ((string)o["type"])
            {
                case "Table":
                    var t = new Table { Position = ReadPoint((JArray)o["position"]), Rotation = (double?)o["rotation"] ?? 0 };
                    var ts = db.Get<DBDictionary>(db.TableStyleDictionaryId);
                    string sn = (string)o["style"];
                    if (sn != null && ts.Contains(sn)) t.TableStyle = ts.GetAt(sn);
                    var heights = ((JArray)o["rowHeights"]).Select(x => (double)x).ToList();
                    var widths = ((JArray)o["columnWidths"]).Select(x => (double)x).ToList();
                    if (heights.Count > 0 && widths.Count > 0) t.SetSize(heights.Count, widths.Count);
                    t.rowHeights = heights; t.columnWidths = widths;
                    t.rowStyles = ((JArray)o["rowStyles"])?.Select(x => (string)x).ToList() ?? heights.Select(_ => (string)null).ToList();
                    var rows = (JArray)o["cells"];
                    for (int r = 0; r < t.NumRows; r++)
                        for (int c = 0; c < t.NumColumns; c++)
                        {
                            var cj = (JObject)rows[r][c];
                            var d = t.cells[r][c];
                            d.Text = (string)cj["text"] ?? ""; d.TextHeight = (double?)cj["height"]; d.Style = (string)cj["style"];
                            d.Alignment = cj["alignment"] == null || cj["alignment"].Type == JTokenType.Null ? (CellAlignment?)null : ReadEnum(cj["alignment"], CellAlignment.TopLeft);
                        }
                    foreach (JArray m in Items(o, "merges")) t.merges.Add(CellRange.Create(t, (int)m[0], (int)m[1], (int)m[2], (int)m[3]));
                    e = t;
                    break;
                case "BlockReference":
                    var bt = db.Get<BlockTable>(db.BlockTableId);
                    string block = (string)o["block"];
                    var sc = (JArray)o["scale"];
                    e = new BlockReference(ReadPoint((JArray)o["position"]), block != null && bt.Has(block) ? bt[block] : ObjectId.Null)
                    {
                        Rotation = (double?)o["rotation"] ?? 0,
                        ScaleFactors = sc == null ? new Scale3d(1) : new Scale3d((double)sc[0], (double)sc[1], (double)sc[2])
                    };
                    break;
                case "Line": e = new Line(ReadPoint((JArray)o["start"]), ReadPoint((JArray)o["end"])); break;
                case "Polyline":
                    var p = new Polyline { Closed = (bool?)o["closed"] ?? false, Elevation = (double?)o["elevation"] ?? 0 };
                    foreach (JArray v in Items(o, "vertices"))
                        p.AddVertexAt(p.NumberOfVertices, new Point2d((double)v[0], (double)v[1]), v.Count > 2 ? (double)v[2] : 0, v.Count > 3 ? (double)v[3] : 0, v.Count > 4 ? (double)v[4] : 0);
                    e = p;
                    break;
                case "DBText":
                    e = new DBText
                    {
                        Position = ReadPoint((JArray)o["position"]), AlignmentPoint = ReadPoint((JArray)o["alignmentPoint"]), TextString = (string)o["text"] ?? "",
                        Height = (double?)o["height"] ?? 2.5, WidthFactor = (double?)o["widthFactor"] ?? 1, Rotation = (double?)o["rotation"] ?? 0,
                        TextStyleId = Style(db, o["style"]), HorizontalMode = ReadEnum(o["horizontal"], TextHorizontalMode.TextLeft), VerticalMode = ReadEnum(o["vertical"], TextVerticalMode.TextBase)
                    };
                    break;
                case "MText":
                    e = new MText
                    {
                        Location = ReadPoint((JArray)o["location"]), Contents = (string)o["contents"] ?? "", TextHeight = (double?)o["height"] ?? 2.5,
                        Width = (double?)o["width"] ?? 0, Rotation = (double?)o["rotation"] ?? 0, Attachment = ReadEnum(o["attachment"], AttachmentPoint.TopLeft),
                        TextStyleId = Style(db, o["style"])
                    };
                    break;
                case "Viewport":
                    e = new Viewport { CenterPoint = ReadPoint((JArray)o["center"]), Width = (double?)o["width"] ?? 0, Height = (double?)o["height"] ?? 0 };
                    break;
                default: return null;
            }
            e.Layer = (string)o["layer"] ?? "0";
            e.Color = Color.Parse((string)o["color"]);
            e.Visible = (bool?)o["visible"] ?? true;
            return e;
        }

        // Copies entities into a block of another database, with the block definitions, layers and styles they use.
        public static void CopyEntities(List<Entity> entities, BlockTableRecord target)
        {
            Database dst = target.Database;
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CopyDefinitions(entities, dst, done);
            foreach (Entity e in entities)
            {
                EnsureSupport(e, dst);
                JObject o = Write(e);
                if (o == null) continue;
                target.AppendEntity(Read(o, dst));
            }
        }

        private static void CopyDefinitions(IEnumerable<Entity> entities, Database dst, HashSet<string> done)
        {
            var bt = dst.Get<BlockTable>(dst.BlockTableId);
            foreach (BlockReference br in entities.OfType<BlockReference>())
            {
                BlockTableRecord def = br.Definition;
                if (def == null || def.IsLayout || ReferenceEquals(def.Database, dst) || !done.Add(def.Name)) continue;
                List<Entity> inner = def.Select(id => def.Database.Find(id.Handle) as Entity).Where(x => x != null).ToList();
                CopyDefinitions(inner, dst, done);
                if (bt.Has(def.Name)) continue;
                var copy = dst.Get<BlockTableRecord>(bt.Add(new BlockTableRecord { Name = def.Name, Origin = def.Origin }));
                foreach (Entity x in inner)
                {
                    EnsureSupport(x, dst);
                    JObject o = Write(x);
                    if (o != null) copy.AppendEntity(Read(o, dst));
                }
            }
        }

        private static void EnsureSupport(Entity e, Database dst)
        {
            Database src = e.Database;
            if (src == null || ReferenceEquals(src, dst)) return;
            var layers = dst.Get<LayerTable>(dst.LayerTableId);
            var srcLayers = src.Get<LayerTable>(src.LayerTableId);
            if (!layers.Has(e.Layer) && srcLayers != null && srcLayers.Has(e.Layer))
            {
                var l = src.Get<LayerTableRecord>(srcLayers[e.Layer]);
                layers.Add(new LayerTableRecord { Name = l.Name, IsOff = l.IsOff, IsFrozen = l.IsFrozen, IsHidden = l.IsHidden, Color = l.Color });
            }
            ObjectId styleId = e is DBText t ? t.TextStyleId : e is MText m ? m.TextStyleId : ObjectId.Null;
            var styles = dst.Get<TextStyleTable>(dst.TextStyleTableId);
            if (src.Find(styleId.Handle) is TextStyleTableRecord s && !styleId.IsNull && !styles.Has(s.Name))
                styles.Add(new TextStyleTableRecord { Name = s.Name, FileName = s.FileName, BigFontFileName = s.BigFontFileName });
            if (e is Table tb && !tb.TableStyle.IsNull)
            {
                string name = src.Get<DBDictionary>(src.TableStyleDictionaryId)?.NameAt(tb.TableStyle);
                var dict = dst.Get<DBDictionary>(dst.TableStyleDictionaryId);
                // An empty TableStyle is added under the source's name, so the style's settings
                // are not carried over as they would be by AutoCAD's cloning.
                if (name != null && !dict.Contains(name)) dict.SetAt(name, new TableStyle());
            }
        }
    }

    public partial class BlockTableRecord
    {
        internal void AddExisting(ObjectId id) => entities.Add(id);
    }
}
