// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices: the drawing database, its objects by
// handle, symbol tables, dictionaries and transactions. A transaction disposed without Commit
// undoes what it added, erased or opened for write.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }
    public enum DxfCode { Start = 0, Text = 1, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        /// <summary>Upper-case hex, which Database.GetObjectId reads back.</summary>
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        readonly Database db; readonly long handle;
        internal ObjectId(Database database, long h) { db = database; handle = h; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => db == null;
        public bool IsValid => db != null;
        /// <summary>True once erased, or once the transaction that created it was rolled back.</summary>
        public bool IsErased => db != null && (!db.Objects.TryGetValue(handle, out var o) || o.IsErased);
        public Database Database => db;
        public Handle Handle => new Handle(handle);
        internal DBObject Resolve() => db != null && db.Objects.TryGetValue(handle, out var o) ? o : null;
        public bool Equals(ObjectId other) => db == other.db && handle == other.handle;
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + handle + ")";
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Disposing frees nothing here. In AutoCAD it releases the native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class DBObject : IDisposable
    {
        internal Database Db; internal long Number; internal ObjectId Owner; bool erased;
        // XData by application: each entry starts with its 1001 application name.
        List<TypedValue[]> xdata = new List<TypedValue[]>();
        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(Db, Number);
        public Handle Handle => new Handle(Number);
        public Database Database => Db;
        public ObjectId OwnerId => Owner;
        public bool IsErased => erased;
        /// <summary>
        /// No open state is kept, so this never throws. AutoCAD throws when the object is already
        /// open for write.
        /// </summary>
        public void UpgradeOpen() => Touch();
        /// <summary>
        /// Erasing works without the object having been opened for write. AutoCAD throws
        /// eNotOpenForWrite in that case.
        /// </summary>
        public void Erase() { Touch(); erased = true; }
        /// <summary>Records the state before a change, so an uncommitted transaction can put it back.</summary>
        internal void Touch() => Db?.TransactionManager.TopTransaction?.Snapshot(this);
        /// <summary>Setting XData replaces the groups of the applications it names and keeps the others.</summary>
        public ResultBuffer XData
        {
            get => xdata.Count == 0 ? null : new ResultBuffer(xdata.SelectMany(g => g).ToArray());
            set
            {
                // The application names are not checked against the RegAppTable. AutoCAD throws
                // when an application is not registered.
                var groups = new List<List<TypedValue>>();
                foreach (var v in value ?? new ResultBuffer())
                {
                    if (v.TypeCode == (int)DxfCode.ExtendedDataRegAppName) groups.Add(new List<TypedValue>());
                    else if (groups.Count == 0) throw new AcException(ErrorStatus.InvalidInput);
                    groups[groups.Count - 1].Add(v);
                }
                foreach (var g in groups) { xdata.RemoveAll(x => Equals(x[0].Value, g[0].Value)); xdata.Add(g.ToArray()); }
            }
        }
        public ResultBuffer GetXDataForApplication(string application)
        {
            var g = xdata.Find(x => string.Equals(Convert.ToString(x[0].Value), application, StringComparison.OrdinalIgnoreCase));
            return g == null ? null : new ResultBuffer(g);
        }
        /// <summary>A copy outside any database; its lists are copied too.</summary>
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.Load(Save()); c.Db = null; c.Number = 0; c.Owner = ObjectId.Null; c.erased = false;
            return c;
        }
        internal virtual IEnumerable<DBObject> Children => Enumerable.Empty<DBObject>();
        internal virtual void Forget(ObjectId child) { }
        /// <summary>
        /// Disposing does nothing here. In AutoCAD, disposing an object that is not in a database
        /// deletes the native object.
        /// </summary>
        public void Dispose() { }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }
        static object Copy(object v) => v is IList list && v.GetType().IsGenericType ? Activator.CreateInstance(v.GetType(), list) : v;
        internal object[] Save() => Fields(GetType()).Select(f => Copy(f.GetValue(this))).ToArray();
        internal void Load(object[] state) { int i = 0; foreach (var f in Fields(GetType())) f.SetValue(this, Copy(state[i++])); }
    }

    public sealed class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public sealed class DBDictionary : DBObject, IEnumerable
    {
        List<KeyValuePair<string, ObjectId>> entries = new List<KeyValuePair<string, ObjectId>>();
        int Find(string key) => entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && !e.Value.IsErased);
        public bool Contains(string key) => Find(key) >= 0;
        public ObjectId GetAt(string key) { int i = Find(key); if (i < 0) throw new AcException(ErrorStatus.KeyNotFound); return entries[i].Value; }
        /// <summary>Adds the object to the database under this key, replacing an entry of the same key.</summary>
        public ObjectId SetAt(string key, DBObject value)
        {
            // The replaced object stays in the database and is not erased. AutoCAD erases the old
            // object when SetAt replaces it.
            Touch(); int i = Find(key); if (i >= 0) entries.RemoveAt(i);
            var id = Db.Add(value, ObjectId); entries.Add(new KeyValuePair<string, ObjectId>(key, id)); return id;
        }
        internal override void Forget(ObjectId child) => entries.RemoveAll(e => e.Value == child);
        public IEnumerator GetEnumerator() => entries.GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    /// <summary>Records by name, compared ignoring case as AutoCAD does.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        List<ObjectId> records = new List<ObjectId>();
        SymbolTableRecord Find(string name) => records.Select(r => r.Resolve()).OfType<SymbolTableRecord>().FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => (Find(name) ?? throw new AcException(ErrorStatus.KeyNotFound)).ObjectId;
        public ObjectId Add(SymbolTableRecord record)
        {
            // A duplicate name throws InvalidInput here. AutoCAD throws eDuplicateRecordName
            // instead.
            if (string.IsNullOrWhiteSpace(record.Name) || Has(record.Name)) throw new AcException(ErrorStatus.InvalidInput);
            Touch(); var id = Db.Add(record, ObjectId); records.Add(id); return id;
        }
        internal override void Forget(ObjectId child) => records.Remove(child);
        public IEnumerator GetEnumerator() => records.GetEnumerator();
    }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt.shx";
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
        public double ObliquingAngle { get; set; }
        public bool IsVertical { get; set; }
        public GraphicsInterface.FontDescriptor Font { get; set; }
    }

    /// <summary>Model space: the entities of the drawing, in the order they were appended.</summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        List<ObjectId> entities = new List<ObjectId>();
        public ObjectId AppendEntity(Entity entity) { Touch(); var id = Db.Add(entity, ObjectId); entities.Add(id); return id; }
        internal override void Forget(ObjectId child) => entities.Remove(child);
        public IEnumerator GetEnumerator() => entities.Where(id => !id.IsErased).GetEnumerator();
    }

    public sealed class Database
    {
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        long next = 0x10;
        /// <summary>A new drawing: layer 0, text style Standard, table style Standard and model space.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            // Both constructor arguments are ignored, so the default objects are always built.
            // AutoCAD leaves the database empty when buildDefaultDrawing is false. There is no
            // block table or paper space here either.
            TransactionManager = new TransactionManager(this);
            NamedObjectsDictionaryId = Add(new DBDictionary(), ObjectId.Null);
            var nod = (DBDictionary)NamedObjectsDictionaryId.Resolve();
            var layers = new LayerTable(); LayerTableId = Add(layers, ObjectId.Null); layers.Add(new LayerTableRecord { Name = "0" });
            var styles = new TextStyleTable(); TextStyleTableId = Add(styles, ObjectId.Null); Textstyle = styles.Add(new TextStyleTableRecord { Name = "Standard" });
            var apps = new RegAppTable(); RegAppTableId = Add(apps, ObjectId.Null); apps.Add(new RegAppTableRecord { Name = "ACAD" });
            CurrentSpaceId = Add(new BlockTableRecord { Name = "*Model_Space" }, ObjectId.Null);
            TableStyleDictionaryId = nod.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            Tablestyle = ((DBDictionary)TableStyleDictionaryId.Resolve()).SetAt("Standard", new TableStyle());
        }
        public TransactionManager TransactionManager { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId CurrentSpaceId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId Tablestyle { get; }
        public ObjectId Textstyle { get; }
        /// <summary>Finds an object by handle; an unknown handle throws.</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            // createIfNotFound and identifier are ignored, so an unknown handle throws even when
            // createIfNotFound is true. AutoCAD makes a new id in that case.
            if (!Objects.ContainsKey(objHandle.Value)) throw new AcException(ErrorStatus.UnknownHandle);
            return new ObjectId(this, objHandle.Value);
        }
        internal ObjectId Add(DBObject o, ObjectId owner)
        {
            if (o.Db != null) throw new AcException(ErrorStatus.InvalidInput);
            o.Db = this; o.Number = next++; o.Owner = owner; Objects[o.Number] = o;
            TransactionManager.TopTransaction?.Added(o);
            foreach (var child in o.Children) if (child.Db == null) Add(child, o.ObjectId);
            return o.ObjectId;
        }
        internal void Remove(DBObject o)
        {
            foreach (var child in o.Children) Remove(child);
            Objects.Remove(o.Number); o.Owner.Resolve()?.Forget(o.ObjectId);
        }
    }

    public sealed class TransactionManager
    {
        readonly Database db; readonly Stack<Transaction> open = new Stack<Transaction>();
        internal TransactionManager(Database database) { db = database; }
        public Transaction TopTransaction => open.Count == 0 ? null : open.Peek();
        public Transaction StartTransaction() { var t = new Transaction(this, db); open.Push(t); return t; }
        internal void End(Transaction t)
        {
            if (TopTransaction != t) throw new AcException(ErrorStatus.InvalidInput);
            open.Pop();
        }
    }

    public sealed class Transaction : IDisposable
    {
        readonly TransactionManager manager; readonly Database db; bool ended;
        readonly List<DBObject> added = new List<DBObject>();
        readonly Dictionary<DBObject, object[]> before = new Dictionary<DBObject, object[]>();
        internal Transaction(TransactionManager m, Database d) { manager = m; db = d; }
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            var o = id.Resolve();
            if (o == null || o.IsErased) throw new AcException(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) Snapshot(o);
            return o;
        }
        /// <summary>The object was added to the database when it was appended; this confirms it.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.Db == null) throw new AcException(ErrorStatus.InvalidInput);
        }
        internal void Added(DBObject o) => added.Add(o);
        internal void Snapshot(DBObject o) { if (!before.ContainsKey(o) && !added.Contains(o)) before[o] = o.Save(); }
        /// <summary>An inner transaction hands what it did to the outer one, which may still undo it.</summary>
        public void Commit()
        {
            manager.End(this); ended = true;
            var outer = manager.TopTransaction; if (outer == null) return;
            outer.added.AddRange(added);
            foreach (var b in before) if (!outer.before.ContainsKey(b.Key) && !outer.added.Contains(b.Key)) outer.before[b.Key] = b.Value;
        }
        public void Abort()
        {
            manager.End(this); ended = true;
            foreach (var b in before) b.Key.Load(b.Value);
            for (int i = added.Count - 1; i >= 0; i--) if (added[i].Db == db && db.Objects.ContainsKey(added[i].Number)) db.Remove(added[i]);
        }
        public void Dispose() { if (!ended) Abort(); }
    }

    public struct Extents3d
    {
        public Extents3d(Geometry.Point3d min, Geometry.Point3d max) { MinPoint = min; MaxPoint = max; }
        public Geometry.Point3d MinPoint { get; }
        public Geometry.Point3d MaxPoint { get; }
    }
}
