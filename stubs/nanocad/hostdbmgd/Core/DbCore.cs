// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    public enum AnnotativeStates { True = 0, False = 1, NotApplicable = 2 }
    public partial class DBObject : RXObject
    {
        internal Database db; internal long handle, owner, xdict; internal bool erased, writeEnabled, isNew;
        internal List<TypedValue> xdata; internal List<long> reactors;
        public ObjectId ObjectId => db == null || handle == 0 ? ObjectId.Null : new ObjectId(db, handle);
        public ObjectId Id => ObjectId;
        public ObjectId OwnerId { get => db == null || owner == 0 ? ObjectId.Null : new ObjectId(db, owner); set => owner = value.IsNull ? 0 : value.H; }
        internal DBObject Owner => db?.Find(owner);
        public Database Database => db;
        public Handle Handle => new Handle(handle);
        public bool IsErased => erased;
        public bool IsWriteEnabled => writeEnabled || db == null;
        public bool IsReadEnabled => true;
        public bool IsNewObject => isNew;
        public virtual bool HasFields => false;
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
        public DuplicateRecordCloning MergeStyle { get; set; } = DuplicateRecordCloning.Ignore;
        internal void W() { db?.TransactionManager.TopTransaction?.Touch(this); }
        public override void CopyFrom(RXObject other) { var (d, h, o, x, e, w, n, xd, r) = (db, handle, owner, xdict, erased, writeEnabled, isNew, xdata, reactors); base.CopyFrom(other); (db, handle, owner, xdict, erased, writeEnabled, isNew, xdata, reactors) = (d, h, o, x, e, w, n, xd, r); }
        public override void Dispose() { if (db == null) base.Dispose(); } // a wrapper of a database-resident object closes it: the object lives on
        public void UpgradeOpen() { W(); writeEnabled = true; }
        public void DowngradeOpen() { writeEnabled = false; }
        public void Close() { writeEnabled = false; }
        public void Cancel() { }
        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing)
        {
            if (erased == erasing) return;
            if (erasing && db != null && (this is SymbolTableRecord r && r.Undeletable || db.IsRoot(this))) throw new Exception(ErrorStatus.CannotBeErasedByCaller);
            W(); erased = erasing; db?.RaiseErased(this, erasing);
        }
        public ObjectId ExtensionDictionary => db == null || xdict == 0 ? ObjectId.Null : new ObjectId(db, xdict);
        public void CreateExtensionDictionary() { if (xdict != 0 && db.Find(xdict) is DBObject d && !d.erased) return; if (db == null) throw new Exception(ErrorStatus.NotInDatabase); W(); var x = new DBDictionary(); db.AddObject(x, this); xdict = x.handle; }
        public ResultBuffer XData
        {
            get => xdata == null || xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray());
            set
            {
                W(); var cur = Groups(xdata); var add = Groups(value?.AsArray().ToList());
                foreach (var g in add) { if (g.Count == 1) cur.RemoveAll(c => Eq(c[0], g[0])); else { int i = cur.FindIndex(c => Eq(c[0], g[0])); if (i >= 0) cur[i] = g; else cur.Add(g); } }
                xdata = cur.SelectMany(c => c).ToList();
            }
        }
        static bool Eq(TypedValue a, TypedValue b) => string.Equals(a.Value as string, b.Value as string, StringComparison.OrdinalIgnoreCase);
        static List<List<TypedValue>> Groups(List<TypedValue> l)
        {
            var r = new List<List<TypedValue>>(); if (l == null) return r;
            foreach (var v in l) { if (v.TypeCode == 1001 || r.Count == 0) r.Add(new List<TypedValue>()); r[^1].Add(v); }
            return r;
        }
        public ObjectIdCollection GetPersistentReactorIds() => new ObjectIdCollection((reactors ?? new List<long>()).Select(h => new ObjectId(db, h)));
        public void AddPersistentReactor(ObjectId id) { W(); if (!(reactors ??= new()).Contains(id.H)) reactors.Add(id.H); }
        public void RemovePersistentReactor(ObjectId id) { W(); reactors?.Remove(id.H); }
        public override object Clone() { var c = Snap.Clone(this); c.db = null; c.handle = 0; c.owner = 0; c.xdict = 0; c.erased = false; c.isNew = true; c.reactors = null; c.writeEnabled = false; return c; }
        public DBObject DeepClone(DBObject owner, IdMapping map, bool isPrimary)
        {
            var c = (DBObject)Clone(); if (owner != null && db != null) { owner.W(); db.AddObject(c, owner); owner.Adopt(c); }
            map?.Add(new IdPair(ObjectId, c.ObjectId, true, isPrimary)); return c;
        }
        internal virtual void Adopt(DBObject child) { }
        internal virtual IEnumerable<long> Children() { if (xdict != 0) yield return xdict; }
        public void SwapIdWith(ObjectId other, bool swapXdata, bool swapExtDict)
        {
            var o = other.Obj; if (o == null || db == null) throw new Exception(ErrorStatus.InvalidInput);
            W(); o.W(); (handle, o.handle) = (o.handle, handle); (owner, o.owner) = (o.owner, owner); db.objs[handle] = this; db.objs[o.handle] = o;
            if (swapXdata) (xdata, o.xdata) = (o.xdata, xdata); if (swapExtDict) (xdict, o.xdict) = (o.xdict, xdict);
        }
        public void HandOverTo(DBObject newObject, bool keepXData, bool keepExtDict)
        {
            newObject.db = db; newObject.handle = handle; newObject.owner = owner; if (keepXData) newObject.xdata = xdata; if (keepExtDict) newObject.xdict = xdict; db.objs[handle] = newObject; db = null;
        }
        public override string ToString() => GetType().Name + " " + Handle;
    }
    public partial class Database : DisposableWrapper
    {
        internal readonly Dictionary<long, DBObject> objs = new(); internal long seed = 1;
        public Database() : this(true, false) { }
        public Database(bool buildDefaultDrawing, bool noDocument) { TransactionManager = new TransactionManager(this); if (buildDefaultDrawing) BuildDefault(); DatabaseConstructed?.Invoke(this, EventArgs.Empty); }
        public TransactionManager TransactionManager { get; }
        public static event EventHandler DatabaseConstructed;
        public event EventHandler<ObjectEventArgs> ObjectAppended, ObjectModified, ObjectReappended, ObjectUnappended, ObjectOpenedForModify;
        public event EventHandler<ObjectErasedEventArgs> ObjectErased;
        public event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;
        public event EventHandler<IdMappingEventArgs> BeginDeepClone, BeginDeepCloneTranslation, WblockMappingAvailable, BeginWblockObjects;
        public event EventHandler SaveComplete, BeginSave;
        internal DBObject Find(long h) => objs.TryGetValue(h, out var o) ? o : null;
        internal ObjectId AddObject(DBObject o, DBObject owner, bool track = true)
        {
            if (o.db != null && o.db != this) throw new Exception(ErrorStatus.WrongDatabase);
            if (o.db == this && o.handle != 0 && objs.ContainsKey(o.handle)) { o.owner = owner?.handle ?? o.owner; return o.ObjectId; }
            o.db = this; o.handle = seed++; o.owner = owner?.handle ?? 0; o.isNew = true; o.erased = false; o.writeEnabled = true; objs[o.handle] = o;
            if (!track) { o.isNew = false; o.writeEnabled = false; return o.ObjectId; }
            TransactionManager.TopTransaction?.Added(o);
            o.OnAppended();
            ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
            return o.ObjectId;
        }
        internal void Unappend(DBObject o) { objs.Remove(o.handle); o.erased = true; ObjectUnappended?.Invoke(this, new ObjectEventArgs(o)); }
        internal void RaiseErased(DBObject o, bool e) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, e));
        internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
        internal void RaiseReappended(DBObject o) => ObjectReappended?.Invoke(this, new ObjectEventArgs(o));
        internal void RaiseSysVar(string name) => SystemVariableChanged?.Invoke(this, new SystemVariableChangedEventArgs(name, true));
        internal void RaiseDeepClone(IdMapping m, bool wblock) { (wblock ? BeginWblockObjects : BeginDeepClone)?.Invoke(this, new IdMappingEventArgs(m)); BeginDeepCloneTranslation?.Invoke(this, new IdMappingEventArgs(m)); if (wblock) WblockMappingAvailable?.Invoke(this, new IdMappingEventArgs(m)); }
        internal bool IsRoot(DBObject o) => o.handle == nod || o.handle == bt || o.handle == lt || o.handle == ltt || o.handle == tst || o.handle == dst || o.handle == rat || o.handle == vt || o.handle == vpt || o.handle == ucst;
        public ObjectId AddDBObject(DBObject o) => AddObject(o, null);
        public bool TryGetObjectId(Handle h, out ObjectId id) { id = objs.ContainsKey(h.Value) ? new ObjectId(this, h.Value) : ObjectId.Null; return !id.IsNull; }
        public ObjectId GetObjectId(bool createIfNotFound, Handle h, int identifier) => objs.ContainsKey(h.Value) ? new ObjectId(this, h.Value) : createIfNotFound ? new ObjectId(this, h.Value) : throw new Exception(ErrorStatus.KeyNotFound);
        public Handle Handseed => new Handle(seed);
        public IEnumerable<DBObject> Objects => objs.Values;
        public bool IsPartiallyOpened => false;
        public Guid FingerprintGuid { get; set; } = Guid.NewGuid();
        public Guid VersionGuid { get; set; } = Guid.NewGuid();
        public string Filename { get; internal set; } = "";
        public SecurityParameters SecurityParameters => null;
        public void CloseInput(bool closeFile) { }
        internal void MarkSaved() { }
        public DimStyleTableRecord GetDimstyleData() { var src = Find(Dimstyle.H) as DimStyleTableRecord ?? new DimStyleTableRecord(); var c = (DimStyleTableRecord)src.Clone(); return c; }
        public void SetDimstyleData(DimStyleTableRecord r) { var cur = Find(Dimstyle.H) as DimStyleTableRecord; if (cur == null) return; cur.W(); string name = cur.Name; foreach (var f in Snap.Fields(typeof(DimStyleTableRecord)).Where(f => f.DeclaringType == typeof(DimStyleTableRecord))) f.SetValue(cur, f.GetValue(r)); }
    }
    public class SecurityParameters { }
    public class TransactionManager : RXObject
    {
        readonly Database db; internal readonly List<Transaction> stack = new();
        internal TransactionManager(Database d) { db = d; }
        internal Database Db => db;
        public Transaction StartTransaction() { var t = new Transaction(this); stack.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); stack.Add(t); return t; }
        public Transaction TopTransaction => stack.Count == 0 ? null : stack[^1];
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool force) => (TopTransaction ?? throw new Exception(ErrorStatus.NoActiveTransactions)).GetObject(id, mode, openErased, force);
        public void AddNewlyCreatedDBObject(DBObject o, bool add) => TopTransaction?.AddNewlyCreatedDBObject(o, add);
        internal DBObject Open(ObjectId id, OpenMode mode, bool openErased) { var o = Transaction.Resolve(db, id, openErased); if (mode == OpenMode.ForWrite) o.writeEnabled = true; return o; }
    }
    public class Transaction : DisposableWrapper
    {
        readonly TransactionManager tm; bool done;
        internal readonly Dictionary<DBObject, object[]> snaps = new(); internal readonly List<DBObject> added = new(); internal readonly HashSet<DBObject> opened = new();
        internal Transaction(TransactionManager m) { tm = m; }
        public TransactionManager TransactionManager => tm;
        internal static DBObject Resolve(Database db, ObjectId id, bool openErased)
        {
            if (id.IsNull) throw new Exception(ErrorStatus.NullObjectId);
            var o = id.Db.Find(id.H) ?? throw new Exception(ErrorStatus.InvalidObjectId);
            if (o.erased && !openErased) throw new Exception(ErrorStatus.WasErased);
            return o;
        }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (done) throw new Exception(ErrorStatus.NoActiveTransactions);
            var o = Resolve(tm.Db, id, openErased); opened.Add(o);
            if (mode == OpenMode.ForWrite) { Touch(o); o.writeEnabled = true; }
            return o;
        }
        internal void Touch(DBObject o) { opened.Add(o); if (!snaps.ContainsKey(o) && !added.Contains(o)) snaps[o] = Snap.Take(o); }
        internal void Added(DBObject o) { opened.Add(o); if (!added.Contains(o)) added.Add(o); }
        public void AddNewlyCreatedDBObject(DBObject o, bool add)
        {
            if (o == null) throw new Exception(ErrorStatus.NullPtr);
            if (add) { if (o.db == null) throw new Exception(ErrorStatus.NotInDatabase); Added(o); }
        }
        void Close()
        {
            done = true; tm.stack.Remove(this);
            foreach (var o in opened) if (!tm.stack.Any(t => t.snaps.ContainsKey(o) || t.added.Contains(o))) o.writeEnabled = false; // an outer transaction's write-open objects stay open
        }
        public virtual void Commit()
        {
            if (done) throw new Exception(ErrorStatus.NoActiveTransactions);
            var parent = tm.stack.Count > 1 ? tm.stack[tm.stack.IndexOf(this) - 1] : null;
            if (parent == null) Hatch.FollowBoundaries(this);
            Close();
            if (parent != null)
            {
                foreach (var kv in snaps) if (!parent.snaps.ContainsKey(kv.Key) && !parent.added.Contains(kv.Key)) parent.snaps[kv.Key] = kv.Value;
                foreach (var o in added) parent.Added(o);
                foreach (var o in opened) parent.opened.Add(o);
                return;
            }
            var db = tm.Db;
            foreach (var o in added) o.isNew = false;
            foreach (var o in snaps.Keys.ToList()) if (!o.erased) db.RaiseModified(o);
        }
        public virtual void Abort()
        {
            if (done) return;
            Close(); var db = tm.Db;
            foreach (var kv in snaps) { bool wasErased = kv.Key.erased; Snap.Restore(kv.Key, kv.Value); if (wasErased && !kv.Key.erased) db.RaiseReappended(kv.Key); }
            for (int i = added.Count - 1; i >= 0; i--) db.Unappend(added[i]);
        }
        public override void Dispose() { if (!done) Abort(); base.Dispose(); }
    }
    public class OpenCloseTransaction : Transaction { internal OpenCloseTransaction(TransactionManager m) : base(m) { } }
}
