// Stand-in for the CAD host's drawing database (Autodesk.AutoCAD.DatabaseServices): an in-memory database of
// objects with handles, symbol tables, dictionaries, xrecords, xdata and transactions that keep what the code sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }
    public enum AnnotativeStates { NotApplicable, False, True }
    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight015 = 15, LineWeight018 = 18, LineWeight025 = 25, LineWeight035 = 35, LineWeight050 = 50 }
    public enum DxfCode { Text = 1, Int16 = 70, Int32 = 90, Int64 = 160, Real = 40, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002, ExtendedDataReal = 1040, ExtendedDataInteger32 = 1071 }

    public struct Handle
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly Database db;
        internal readonly long handle;
        internal ObjectId(Database db, long handle) { this.db = db; this.handle = handle; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => db == null;
        public bool IsValid => db != null;
        public bool IsErased => db == null || !db.objects.ContainsKey(handle);
        public Handle Handle => new Handle(handle);
        public Database Database => db;
        public IntPtr OldIdPtr => new IntPtr(handle);
        public IntPtr OldId => new IntPtr(handle);
        /// <summary>
        /// The mode is ignored here, IsWriteEnabled is left as it was, and no transaction is
        /// needed; the host opens the object through the database's top transaction and throws when
        /// there is none.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => db.objects[handle];
        public bool Equals(ObjectId o) => db == o.db && handle == o.handle;
        public override bool Equals(object o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + handle + ")";
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public struct TypedValue
    {
        public short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int code, object value) { TypeCode = (short)code; Value = value; }
        public override string ToString() => $"({TypeCode},{Value})";
    }

    public class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();
        public void Dispose() { }
    }

    public partial class DBObject : IDisposable
    {
        internal Database db;
        internal long handle;
        internal ObjectId owner;
        readonly Dictionary<string, TypedValue[]> xdata = new Dictionary<string, TypedValue[]>();
        public ObjectId ObjectId => db == null ? ObjectId.Null : new ObjectId(db, handle);
        public ObjectId Id => ObjectId;
        public ObjectId OwnerId => owner;
        public Handle Handle => new Handle(handle);
        public Database Database => db;
        public ObjectId ExtensionDictionary { get; private set; }
        public bool IsWriteEnabled { get; internal set; } = true;
        public bool IsErased { get; private set; }
        public bool IsNewObject => db == null;
        public void UpgradeOpen() { IsWriteEnabled = true; }
        public void DowngradeOpen() { IsWriteEnabled = false; }
        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            var dict = new DBDictionary();
            ExtensionDictionary = db.Register(dict, ObjectId);
            Transaction.Current?.Track(dict);
        }
        public ResultBuffer XData
        {
            get { var all = xdata.Values.SelectMany(v => v).ToArray(); return all.Length == 0 ? null : new ResultBuffer(all); }
            set
            {
                string app = null; var list = new List<TypedValue>();
                // This stub does not check that each application name is registered in the
                // RegAppTable, which the host requires before it accepts xdata for that
                // application.
                foreach (var tv in value)
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) { Flush(app, list); app = (string)tv.Value; list = new List<TypedValue>(); }
                    list.Add(tv);
                }
                Flush(app, list);
            }
        }
        void Flush(string app, List<TypedValue> list) { if (app != null) xdata[app] = list.ToArray(); }
        public ResultBuffer GetXDataForApplication(string app) => xdata.TryGetValue(app, out var v) ? new ResultBuffer(v) : null;
        /// <summary>
        /// Erasing here deletes the object from the database and from its owner, so its ObjectId
        /// can no longer be opened; the host keeps an erased object, which can still be opened with
        /// openErased and unerased.
        /// </summary>
        public void Erase() { IsErased = true; db?.Remove(this); }
        public void Erase(bool erasing) { if (erasing) Erase(); }
        public virtual void Dispose() { }
        internal virtual void RemoveChild(long handle) { }
        internal virtual IEnumerable<DBObject> Children() { yield break; }
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public struct DBDictionaryEntry
    {
        public string Key { get; }
        public ObjectId Value { get; }
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal readonly Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string name) => entries.ContainsKey(name);
        public bool Contains(ObjectId id) => entries.ContainsValue(id);
        public ObjectId GetAt(string name) => entries.TryGetValue(name, out var id) ? id : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, name);
        public int Count => entries.Count;
        public ObjectId SetAt(string name, DBObject obj)
        {
            var id = obj.db == null ? db.Register(obj, ObjectId) : obj.ObjectId;
            entries[name] = id;
            return id;
        }
        public void Remove(string name) => entries.Remove(name);
        internal override void RemoveChild(long h) { foreach (var k in entries.Where(e => e.Value.handle == h).Select(e => e.Key).ToList()) entries.Remove(k); }
        internal override IEnumerable<DBObject> Children() => entries.Values.Where(v => !v.IsErased).Select(v => db.objects[v.handle]);
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => entries.Select(e => new DBDictionaryEntry(e.Key, e.Value)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<ObjectId> records = new List<ObjectId>();
        public bool Has(string name) => records.Any(r => string.Equals(((SymbolTableRecord)db.objects[r.handle]).Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(ObjectId id) => records.Contains(id);
        /// <summary>
        /// A name that is not in the table gives ObjectId.Null in this stub, unlike the host, which
        /// throws.
        /// </summary>
        public ObjectId this[string name] => records.FirstOrDefault(r => string.Equals(((SymbolTableRecord)db.objects[r.handle]).Name, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// A name that is already in the table is added again here without complaint, whereas the
        /// host rejects a duplicate record name.
        /// </summary>
        public ObjectId Add(SymbolTableRecord record)
        {
            var id = db.Register(record, ObjectId);
            records.Add(id);
            return id;
        }
        internal override void RemoveChild(long h) => records.RemoveAll(r => r.handle == h);
        internal override IEnumerable<DBObject> Children() => records.Select(r => db.objects[r.handle]);
        public IEnumerator<ObjectId> GetEnumerator() => records.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }
    public class RegAppTableRecord : SymbolTableRecord { }
    public class LinetypeTableRecord : SymbolTableRecord { }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public string Description { get; set; }
    }

    public class FontDescriptor
    {
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        /// <summary>
        /// The character set and pitch-and-family arguments are dropped here, while the host's
        /// descriptor keeps them.
        /// </summary>
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily) { TypeFace = typeFace; Bold = bold; Italic = italic; }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
        public FontDescriptor Font { get; set; }
        public string FileName { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<ObjectId> entities = new List<ObjectId>();
        public Point3d Origin { get; set; }
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
        public bool Explodable { get; set; } = true;
        public string Comments { get; set; }
        public UnitsValue Units { get; set; }
        /// <summary>
        /// This stub counts every name starting with '*' as a layout, so anonymous blocks count
        /// too; in the host only model and paper space blocks are layouts.
        /// </summary>
        public bool IsLayout => Name != null && Name.StartsWith("*");
        public bool HasAttributeDefinitions => entities.Any(e => db.objects.TryGetValue(e.handle, out var o) && o is AttributeDefinition);
        public ObjectId AppendEntity(Entity entity)
        {
            var id = db.Register(entity, ObjectId);
            entities.Add(id);
            return id;
        }
        /// <summary>
        /// Both flags are ignored here: the result is every block reference to this block whose
        /// owner is still in the database, wherever that owner sits.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool includeErased)
        {
            var ids = new ObjectIdCollection();
            foreach (var o in db.objects.Values.OfType<BlockReference>().Where(b => b.BlockTableRecord == ObjectId && !b.owner.IsErased)) ids.Add(o.ObjectId);
            return ids;
        }
        internal override void RemoveChild(long h) => entities.RemoveAll(r => r.handle == h);
        internal override IEnumerable<DBObject> Children() => entities.Select(r => db.objects[r.handle]);
        public IEnumerator<ObjectId> GetEnumerator() => entities.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum UnitsValue { Undefined = 0, Millimeters = 4, Meters = 6 }

    public class ObjectContext { public string Name { get; set; } }
    /// <summary>
    /// The current context is always named 1:1 here, whereas the host returns the drawing's current
    /// annotation scale.
    /// </summary>
    public class ObjectContextCollection { public ObjectContext CurrentContext { get; } = new ObjectContext { Name = "1:1" }; }
    public class ObjectContextManager { public ObjectContextCollection GetContextCollection(string name) => new ObjectContextCollection(); }

    public class TransactionManager
    {
        readonly Database db;
        internal TransactionManager(Database db) { this.db = db; }
        public Transaction StartTransaction() => new Transaction(db);
        public Transaction TopTransaction => Transaction.Current;
        public void QueueForGraphicsFlush() { }
    }

    /// <summary>Objects added in a transaction are removed again when it ends without Commit (nested: the outer one decides).</summary>
    public class Transaction : IDisposable
    {
        [ThreadStatic] static Stack<Transaction> stack;
        internal static Transaction Current => stack != null && stack.Count > 0 ? stack.Peek() : null;
        readonly Database db;
        readonly List<DBObject> added = new List<DBObject>();
        bool done;
        internal Transaction(Database db) { this.db = db; (stack ?? (stack = new Stack<Transaction>())).Push(this); }
        internal void Track(DBObject obj) => added.Add(obj);
        public TransactionManager TransactionManager => db.TransactionManager;
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull || !id.db.objects.TryGetValue(id.handle, out var obj)) throw new Runtime.Exception(Runtime.ErrorStatus.NullObjectId, "eNullObjectId");
            obj.IsWriteEnabled = mode == OpenMode.ForWrite;
            return obj;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) added.Add(obj);
            foreach (var child in obj.Children()) if (!added.Contains(child)) added.Add(child);
        }
        public void Commit()
        {
            if (done) return;
            done = true; Pop();
            Current?.added.AddRange(added);
        }
        public void Abort()
        {
            if (done) return;
            done = true; Pop();
            for (int i = added.Count - 1; i >= 0; i--) added[i].db?.Remove(added[i]);
        }
        void Pop() { if (stack.Count > 0 && stack.Peek() == this) stack.Pop(); }
        public void Dispose() => Abort();
    }

    public partial class Database : IDisposable
    {
        internal readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        long next = 1;
        public TransactionManager TransactionManager { get; }
        public ObjectContextManager ObjectContextManager { get; } = new ObjectContextManager();
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId MaterialDictionaryId { get; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId CurrentSpaceId { get; }
        public string Filename { get; internal set; } = "";
        /// <summary>
        /// Extents are computed afresh on each read from the model space key points, with Z set to
        /// 0 and an empty drawing giving the origin; the host reads stored header values instead.
        /// </summary>
        public Point3d Extmin => Bounds().Item1;
        public Point3d Extmax => Bounds().Item2;
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;

        public Database() : this(true, true) { }
        /// <summary>
        /// Both arguments are ignored and this minimal drawing is always built; unlike the host's
        /// default drawing it has no linetype records and no registered application.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Register(new BlockTable(), ObjectId.Null);
            LayerTableId = Register(new LayerTable(), ObjectId.Null);
            TextStyleTableId = Register(new TextStyleTable(), ObjectId.Null);
            RegAppTableId = Register(new RegAppTable(), ObjectId.Null);
            LinetypeTableId = Register(new LinetypeTable(), ObjectId.Null);
            NamedObjectsDictionaryId = Register(new DBDictionary(), ObjectId.Null);
            var nod = (DBDictionary)objects[NamedObjectsDictionaryId.handle];
            TableStyleDictionaryId = nod.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            MaterialDictionaryId = nod.SetAt("ACAD_MATERIAL", new DBDictionary());
            Clayer = ((LayerTable)objects[LayerTableId.handle]).Add(new LayerTableRecord { Name = "0" });
            Textstyle = ((TextStyleTable)objects[TextStyleTableId.handle]).Add(new TextStyleTableRecord { Name = "Standard", TextSize = 0 });
            CurrentSpaceId = ((BlockTable)objects[BlockTableId.handle]).Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            ((BlockTable)objects[BlockTableId.handle]).Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
        }

        internal ObjectId Register(DBObject obj, ObjectId owner)
        {
            if (obj.db == this) return obj.ObjectId;
            obj.db = this; obj.handle = next++; obj.owner = owner;
            objects[obj.handle] = obj;
            return obj.ObjectId;
        }

        internal void Remove(DBObject obj)
        {
            if (obj.db != this) return;
            objects.Remove(obj.handle);
            if (!obj.owner.IsNull && objects.TryGetValue(obj.owner.handle, out var owner)) owner.RemoveChild(obj.handle);
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int reserved) =>
            objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;

        public IEnumerable<DBObject> AllObjects => objects.Values;

        public Entity[] ModelSpaceEntities() =>
            ((BlockTableRecord)objects[CurrentSpaceId.handle]).entities.Select(e => (Entity)objects[e.handle]).ToArray();

        Tuple<Point3d, Point3d> Bounds()
        {
            var pts = ModelSpaceEntities().SelectMany(e => e.KeyPoints()).ToList();
            if (pts.Count == 0) return Tuple.Create(Point3d.Origin, Point3d.Origin);
            return Tuple.Create(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), 0), new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), 0));
        }

        public void Dispose() { }
    }
}
