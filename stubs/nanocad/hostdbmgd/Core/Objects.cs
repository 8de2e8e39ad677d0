// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teigha.Colors;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    public partial class Database
    {
        /// <summary>
        /// Builds and queries an in-memory drawing database keyed by handles. BuildDefault creates
        /// the named-object dictionary first, then the symbol tables under it, the default records,
        /// the built-in dictionaries, and the Model and Layout1 layouts tied to the model-space and
        /// paper-space blocks, and finally clears every object's new and write flags. DBDictionary,
        /// Group and DrawOrderTable keep their members as lists of handles and skip erased objects
        /// whenever they are read. LayoutManager finds the current layout from TileMode and the
        /// paper-space handle. Switching to another paper layout renames the blocks so that the
        /// active one carries the paper-space name.
        /// </summary>
        internal long nod, bt, lt, ltt, tst, dst, rat, vt, vpt, ucst, ms, ps;
        internal LinetypeTable LinetypeTable => (LinetypeTable)Find(ltt);
        internal TextStyleTable TextStyleTable => (TextStyleTable)Find(tst);
        internal LayerTable LayerTable => (LayerTable)Find(lt);
        internal BlockTable BlockTable => (BlockTable)Find(bt);
        internal DBDictionary NOD => (DBDictionary)Find(nod);
        ObjectId Id(long h) => h == 0 ? ObjectId.Null : new ObjectId(this, h);
        internal ObjectId ModelSpaceId => Id(ms);
        internal ObjectId PaperSpaceId => Id(ps);
        T Root<T>(ref long h) where T : DBObject, new() { var o = new T(); AddObject(o, h == nod ? null : NOD); h = o.handle; return o; }
        void BuildDefault()
        {
            var d = new DBDictionary(); AddObject(d, null); nod = d.handle;
            bt = Root<BlockTable>(ref bt).handle; lt = Root<LayerTable>(ref lt).handle; ltt = Root<LinetypeTable>(ref ltt).handle; tst = Root<TextStyleTable>(ref tst).handle;
            dst = Root<DimStyleTable>(ref dst).handle; rat = Root<RegAppTable>(ref rat).handle; vt = Root<ViewTable>(ref vt).handle; vpt = Root<ViewportTable>(ref vpt).handle; ucst = Root<UcsTable>(ref ucst).handle;
            foreach (var n in new[] { "ByBlock", "ByLayer", "Continuous" }) LinetypeTable.Add(new LinetypeTableRecord { name = n, AsciiDescription = n == "Continuous" ? "Solid line" : "" });
            var l0 = new LayerTableRecord { name = "0" }; LayerTable.Add(l0); clayer = l0.handle;
            var st = new TextStyleTableRecord { name = "Standard" }; TextStyleTable.Add(st); textstyle = st.handle;
            var ds = new DimStyleTableRecord { name = "Standard" }; ((DimStyleTable)Find(dst)).Add(ds); dimstyle = ds.handle;
            ((RegAppTable)Find(rat)).Add(new RegAppTableRecord { name = "ACAD" });
            ((ViewportTable)Find(vpt)).Add(new ViewportTableRecord { name = "*Active" });
            foreach (var n in new[] { "ACAD_GROUP", "ACAD_LAYOUT", "ACAD_MLEADERSTYLE", "ACAD_TABLESTYLE", "ACAD_MLINESTYLE", "ACAD_PLOTSETTINGS", "ACAD_VISUALSTYLE", "ACAD_MATERIAL", "ACAD_SCALELIST" }) NOD.SetAt(n, new DBDictionary());
            var vsd = (DBDictionary)Find(NOD.GetAt("ACAD_VISUALSTYLE").H);
            foreach (var n in new[] { "2dWireframe", "Wireframe", "Hidden", "Realistic", "Conceptual" }) vsd.SetAt(n, new DBVisualStyle { Name = n });
            var msr = new BlockTableRecord { name = BlockTableRecord.ModelSpace }; BlockTable.Add(msr); ms = msr.handle;
            var psr = new BlockTableRecord { name = BlockTableRecord.PaperSpace }; BlockTable.Add(psr); ps = psr.handle;
            var lay = (DBDictionary)Find(NOD.GetAt("ACAD_LAYOUT").H);
            var lm = new Layout { LayoutName = "Model", ModelType = true, TabOrder = 0 }; lay.SetAt("Model", lm); lm.BlockTableRecordId = msr.ObjectId; msr.layout = lm.handle;
            var l1 = new Layout { LayoutName = "Layout1", TabOrder = 1 }; lay.SetAt("Layout1", l1); l1.BlockTableRecordId = psr.ObjectId; psr.layout = l1.handle; Layout.AddOverall(psr);
            BuildAnnotationDefaults();
            foreach (var o in objs.Values) { o.isNew = false; o.writeEnabled = false; }
        }
        partial void BuildAnnotationDefaults();
        internal long clayer, textstyle, dimstyle, tablestyle, mleaderstyle, celtype, cmaterial;
        void SetVar(ref long f, ObjectId v, string name) { if (f == v.H) return; f = v.H; RaiseSysVar(name); }
        public ObjectId BlockTableId => Id(bt);
        public ObjectId LayerTableId => Id(lt);
        public ObjectId LinetypeTableId => Id(ltt);
        public ObjectId TextStyleTableId => Id(tst);
        public ObjectId DimStyleTableId => Id(dst);
        public ObjectId RegAppTableId => Id(rat);
        public ObjectId ViewTableId => Id(vt);
        public ObjectId ViewportTableId => Id(vpt);
        public ObjectId NamedObjectsDictionaryId => Id(nod);
        ObjectId Nod(string k) => NOD != null && NOD.Contains(k) ? NOD.GetAt(k) : ObjectId.Null;
        public ObjectId GroupDictionaryId => Nod("ACAD_GROUP");
        public ObjectId LayoutDictionaryId => Nod("ACAD_LAYOUT");
        public ObjectId MLeaderStyleDictionaryId => Nod("ACAD_MLEADERSTYLE");
        public ObjectId TableStyleDictionaryId => Nod("ACAD_TABLESTYLE");
        public ObjectId PlotSettingsDictionaryId => Nod("ACAD_PLOTSETTINGS");
        public ObjectId VisualStyleDictionaryId => Nod("ACAD_VISUALSTYLE");
        public ObjectId LayerZero => LayerTable?.Get("0") ?? ObjectId.Null;
        public ObjectId Clayer { get => Id(clayer); set => SetVar(ref clayer, value, "CLAYER"); }
        public ObjectId Textstyle { get => Id(textstyle); set => SetVar(ref textstyle, value, "TEXTSTYLE"); }
        public ObjectId Dimstyle { get => Id(dimstyle); set => SetVar(ref dimstyle, value, "DIMSTYLE"); }
        public ObjectId Tablestyle { get => Id(tablestyle); set => SetVar(ref tablestyle, value, "CTABLESTYLE"); }
        public ObjectId MLeaderstyle { get => Id(mleaderstyle); set => SetVar(ref mleaderstyle, value, "CMLEADERSTYLE"); }
        public ObjectId Celtype { get => celtype == 0 ? LinetypeTable?.Get("ByLayer") ?? ObjectId.Null : Id(celtype); set => SetVar(ref celtype, value, "CELTYPE"); }
        public ObjectId CurrentSpaceId => TileMode ? Id(ms) : Id(ps);
        bool tile = true; int insunits = 4, measurement = 1, lunits = 2, luprec = 4, aunits, auprec, pdmode, orthomode;
        double ltscale = 1, textsize = 2.5, pdsize, angbase, celtscale = 1, filletrad, dimscale = 1;
        public bool TileMode { get => tile; set { if (tile == value) return; tile = value; RaiseSysVar("TILEMODE"); } }
        public UnitsValue Insunits { get => (UnitsValue)insunits; set { insunits = (int)value; RaiseSysVar("INSUNITS"); } }
        public MeasurementValue Measurement { get => (MeasurementValue)measurement; set { measurement = (int)value; RaiseSysVar("MEASUREMENT"); } }
        public double Celtscale { get => celtscale; set { celtscale = value; RaiseSysVar("CELTSCALE"); } }
        public double Dimscale { get => dimscale; set { dimscale = value; RaiseSysVar("DIMSCALE"); } }
        public Color Cecolor { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public LineWeight Celweight { get; set; } = LineWeight.ByLayer;
        public Point3d Insbase { get; set; }
        Extents3d Ext() { var e = Extents3d.None; var m = Find(ms) as BlockTableRecord; if (m != null) foreach (var x in m.Entities()) { try { e.AddExtents(x.GeometricExtents); } catch (Exception) { } } return e; }
        public bool LayerEval { get; set; }
        public int LayerNotify { get; set; }
        /// <summary>
        /// This is a fixed 0, unlike the host, where this variable reports the time the drawing was
        /// last updated.
        /// </summary>
        public int Tduupdate => 0;
        public AnnotationScale Cannoscale { get; set; } = new AnnotationScale { Name = "1:1", PaperUnits = 1, DrawingUnits = 1 };
        public void Purge(ObjectIdCollection ids)
        {
            var keep = new HashSet<ObjectId>();
            foreach (var id in ids) { var o = id.Obj; if (o == null) continue; if (o is SymbolTableRecord r && (r.Undeletable || r.name == BlockTableRecord.PaperSpace) || Referenced(o)) keep.Add(id); }
            foreach (var id in keep) ids.Remove(id);
        }
        bool Referenced(DBObject target)
        {
            var name = (target as SymbolTableRecord)?.name;
            foreach (var o in objs.Values)
            {
                if (o.erased || o == target || o.handle == target.owner) continue;
                if (target is BlockTableRecord b && o is BlockReference br && br.btr == target.handle) return true;
                if (target is LayerTableRecord && o is Entity e && string.Equals(e.layer, name, StringComparison.OrdinalIgnoreCase) && !(o.Owner?.erased ?? false)) return true;
                if (target is LinetypeTableRecord && (o is Entity e2 && string.Equals(e2.linetype, name, StringComparison.OrdinalIgnoreCase) || o is LayerTableRecord l && l.linetype == target.handle)) return true;
                foreach (var f in Snap.Fields(o.GetType())) if (f.FieldType == typeof(ObjectId) && ((ObjectId)f.GetValue(o)).H == target.handle) return true;
                foreach (var p in o.GetType().GetProperties()) if (p.PropertyType == typeof(ObjectId) && p.CanWrite && p.GetIndexParameters().Length == 0 && p.Name != "OwnerId") { try { if (((ObjectId)p.GetValue(o)).H == target.handle) return true; } catch { } }
            }
            return false;
        }
    }
    public enum MeasurementValue { English = 0, Metric = 1 }
    public class AnnotationScale { public string Name { get; set; } public double PaperUnits { get; set; } public double DrawingUnits { get; set; } public double Scale => DrawingUnits == 0 ? 1 : PaperUnits / DrawingUnits; }
    public struct DBDictionaryEntry { public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; } public string Key { get; } public ObjectId Value { get; } }
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal readonly List<KeyValuePair<string, long>> items = new();
        IEnumerable<KeyValuePair<string, long>> Live => items.Where(kv => db?.Find(kv.Value) is DBObject o && !o.erased);
        public bool TreatElementsAsHard { get; set; }
        public int Count => Live.Count();
        public bool Contains(string key) => Live.Any(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
        public bool Contains(ObjectId id) => Live.Any(kv => kv.Value == id.H);
        public ObjectId GetAt(string key) { var kv = Live.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase)); return kv.Key == null ? throw new Exception(ErrorStatus.KeyNotFound, key) : new ObjectId(db, kv.Value); }
        public ObjectId this[string key] => GetAt(key);
        public string NameAt(ObjectId id) => Live.FirstOrDefault(kv => kv.Value == id.H).Key ?? throw new Exception(ErrorStatus.KeyNotFound);
        public ObjectId SetAt(string key, DBObject o)
        {
            if (db == null) throw new Exception(ErrorStatus.NotInDatabase);
            W(); int i = items.FindIndex(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
            var id = db.AddObject(o, this); o.owner = handle;
            if (o is Layout) (o.reactors ??= new()).Add(handle); // a layout names its owning dictionary as a persistent reactor
            if (i >= 0) { var old = db.Find(items[i].Value); if (old != null && old != o && !old.erased) old.Erase(); items[i] = new(key, o.handle); } else items.Add(new(key, o.handle));
            return id;
        }
        public void SetName(string oldKey, string newKey) { if (Contains(newKey)) throw new Exception(ErrorStatus.DuplicateKey); W(); int i = items.FindIndex(kv => string.Equals(kv.Key, oldKey, StringComparison.OrdinalIgnoreCase)); if (i < 0) throw new Exception(ErrorStatus.KeyNotFound); items[i] = new(newKey, items[i].Value); Named(items[i].Value, newKey); }
        // a style kept in a dictionary is named by its key
        void Named(long h, string key) { var o = db.Find(h); if (o is TableStyle || o is MLeaderStyle) o.W(); if (o is TableStyle t) t.Name = key; else if (o is MLeaderStyle m) m.Name = key; }
        internal void Rekey(long h, string key) { int i = items.FindIndex(kv => kv.Value == h); if (i >= 0 && items[i].Key != key) { W(); items[i] = new(key, h); } }
        public ObjectId Remove(string key) { var id = GetAt(key); W(); items.RemoveAll(kv => kv.Value == id.H); return id; }
        public void Remove(ObjectId id) { W(); if (items.RemoveAll(kv => kv.Value == id.H) == 0) throw new Exception(ErrorStatus.KeyNotFound); }
        internal override void Adopt(DBObject c) { }
        internal override IEnumerable<long> Children() => base.Children().Concat(items.Select(i => i.Value));
        public DbDictionaryEnumerator GetEnumerator() => new DbDictionaryEnumerator(Live.Select(kv => new DBDictionaryEntry(kv.Key, new ObjectId(db, kv.Value))).ToList());
        IEnumerator<DBDictionaryEntry> IEnumerable<DBDictionaryEntry>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// This returns the same dictionary, so enumeration and lookups still skip erased entries,
        /// unlike the host, where this view also lists erased ones.
        /// </summary>
        public DBDictionary IncludingErased => this;
    }
    public sealed class DbDictionaryEnumerator : IEnumerator<DBDictionaryEntry>
    {
        readonly List<DBDictionaryEntry> l; int i = -1;
        internal DbDictionaryEnumerator(List<DBDictionaryEntry> items) { l = items; }
        public DBDictionaryEntry Current => l[i];
        object IEnumerator.Current => Current;
        public string Key => Current.Key;
        public ObjectId Value => Current.Value;
        public bool MoveNext() => ++i < l.Count;
        public void Reset() => i = -1;
        public void Dispose() { }
    }
    public class Xrecord : DBObject
    {
        internal List<TypedValue> data = new();
        public ResultBuffer Data { get => data.Count == 0 ? null : new ResultBuffer(data.ToArray()); set { W(); data = value?.AsArray().ToList() ?? new(); } }
        public bool XlateReferences { get; set; } = true;
    }
    public class DBVisualStyle : DBObject { public string Name { get; set; } = ""; public string Description { get; set; } = ""; public Teigha.GraphicsInterface.VisualStyleType Type { get; set; } }
    /// <summary>
    /// Every member returns a fixed empty value, and GetReferences returns an empty list, unlike
    /// the host, where a proxy reports the class, application and references of the object it
    /// stands for.
    /// </summary>
    public class ProxyObject : DBObject { public string ApplicationDescription => ""; public string OriginalClassName => ""; public string OriginalDxfName => ""; public int ProxyFlags => 0; public DBObjectReferenceCollection GetReferences() => new(); }
    /// <summary>
    /// As with ProxyObject, these members return fixed empty values here, not the data of the
    /// entity the proxy stands for.
    /// </summary>
    public class ProxyEntity : Entity { public string ApplicationDescription => ""; public string OriginalClassName => ""; public string OriginalDxfName => ""; public int ProxyFlags => 0; public DBObjectReferenceCollection GetReferences() => new(); }
    public class DBObjectReference { public DBObjectReference(ObjectId id, ReferenceType t) { ObjectId = id; ReferenceType = t; } public ObjectId ObjectId { get; } public ReferenceType ReferenceType { get; } public int Kind => (int)ReferenceType; }
    public enum ReferenceType { SoftPointerReference = 0, HardPointerReference = 1, SoftOwnershipReference = 2, HardOwnershipReference = 3 }
    public class DBObjectReferenceCollection : List<DBObjectReference> { }
    public class PlotSettings : DBObject
    {
        public string PlotSettingsName { get; set; } = "";
        public string PlotConfigurationName { get; set; } = "None";
        public string CanonicalMediaName { get; set; } = "ISO_A4_(297.00_x_210.00_MM)";
        public string CurrentStyleSheet { get; set; } = "";
        public CustomScale CustomPrintScale { get; set; } = new CustomScale(1, 1);
        public bool PlotCentered { get; set; }
        public Point2d PlotOrigin { get; set; }
        public Extents2d PlotPaperMargins { get; set; }
        public Point2d PlotPaperSize { get; set; } = new Point2d(297, 210);
        public PlotPaperUnit PlotPaperUnits { get; set; } = PlotPaperUnit.Millimeters;
        public bool PlotPlotStyles { get; set; } = true;
        public PlotRotation PlotRotation { get; set; }
        public PlotType PlotType { get; set; } = PlotType.Layout;
        public string PlotViewName { get; set; } = "";
        public Extents2d PlotWindowArea { get; set; }
        public bool PrintLineweights { get; set; } = true;
        public bool ScaleLineweights { get; set; }
        public double StdScale { get; set; } = 1;
        public StdScaleType StdScaleType { get; set; } = StdScaleType.StdScale1To1;
        public bool UseStandardScale { get; set; } = true;
        public bool ModelType { get; set; }
    }
    public struct CustomScale { public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; } public double Numerator { get; } public double Denominator { get; } public double ScaleFactor => Denominator == 0 ? 0 : Numerator / Denominator; }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }
    public class Layout : PlotSettings
    {
        internal long btrH;
        string lname = "";
        public string LayoutName { get => lname; set { if (Owner is DBDictionary d && d.items.FindIndex(kv => kv.Value == handle) is var i and >= 0) { d.W(); d.items[i] = new(value, handle); } W(); lname = value; } }
        public int TabOrder { get; set; }
        public bool TabSelected { get; set; }
        public Extents2d Limits { get; set; } = new Extents2d(0, 0, 420, 297);
        /// <summary>
        /// A fixed 420 by 297 box, unlike the host, where a layout's extents follow its contents.
        /// </summary>
        public Extents3d Extents => new Extents3d(Point3d.Origin, new Point3d(420, 297, 0));
        public ObjectId BlockTableRecordId { get => btrH == 0 || db == null ? ObjectId.Null : new ObjectId(db, btrH); set { btrH = value.IsNull ? 0 : value.H; if (value.Obj is BlockTableRecord b) b.layout = handle; } }
        public void AddToLayoutDictionary(Database d, ObjectId btrId) { var dict = (DBDictionary)d.Find(d.LayoutDictionaryId.H); dict.SetAt(LayoutName, this); BlockTableRecordId = btrId; }
        /// <summary>
        /// The body is empty, unlike the host, where Initialize prepares the layout for use. Here
        /// the overall viewport is added by CreateLayout, or by SetCurrentLayoutId the first time a
        /// paper layout without one is made current.
        /// </summary>
        public void Initialize() { }
        /// <summary>A paper layout owns an overall viewport (number 1) covering its sheet.</summary>
        internal static void AddOverall(BlockTableRecord b) => b.AppendEntity(new Viewport { CenterPoint = new Point3d(210, 148.5, 0), Width = 420, Height = 297, ViewCenter = new Point2d(210, 148.5), ViewHeight = 297 });
    }
    public class LayoutEventArgs : EventArgs { public LayoutEventArgs(string name, ObjectId id) { Name = name; Id = id; } public string Name { get; } public ObjectId Id { get; } }
    public class LayoutManager : RXObject
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Exception(ErrorStatus.NoDatabase);
        public event EventHandler<LayoutEventArgs> LayoutSwitched, LayoutCreated, LayoutRemoved;
        static DBDictionary Dict(Database d) => (DBDictionary)d.Find(d.LayoutDictionaryId.H);
        static IEnumerable<Layout> All(Database d) => Dict(d).Select(e => e.Value.Obj as Layout).Where(l => l != null);
        public string CurrentLayout { get => All(Db).FirstOrDefault(l => l.ModelType == Db.TileMode && (Db.TileMode || l.btrH == Db.ps))?.LayoutName ?? "Model"; set => SetCurrentLayoutId(GetLayoutId(value)); }
        public ObjectId GetLayoutId(string name) => All(Db).FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;
        public bool LayoutExists(string name) => !GetLayoutId(name).IsNull;
        public ObjectId GetNonRectangularViewportIdFromClipId(ObjectId id) => id.IsNull || id.Db == null ? ObjectId.Null : id.Db.objs.Values.OfType<Viewport>().FirstOrDefault(v => !v.erased && v.NonRectClipEntityId == id)?.ObjectId ?? ObjectId.Null;
        public void SetCurrentLayoutId(ObjectId id)
        {
            var d = Db; var l = id.Obj as Layout ?? throw new Exception(ErrorStatus.InvalidInput);
            if (l.ModelType) d.TileMode = true;
            else
            {
                if (l.btrH != d.ps) { var bt = d.BlockTable; var cur = (BlockTableRecord)d.Find(d.ps); var nw = (BlockTableRecord)d.Find(l.btrH); cur.W(); nw.W(); var n = cur.name; cur.name = "*Paper_Space_tmp"; var nn = nw.name; nw.name = BlockTableRecord.PaperSpace; cur.name = nn; d.ps = nw.handle; }
                d.TileMode = false;
                if (d.Find(l.btrH) is BlockTableRecord pb && !pb.Entities().OfType<Viewport>().Any()) Layout.AddOverall(pb); // a paper layout is initialized when first made current
            }
            foreach (var x in All(d)) x.TabSelected = x == l;
            d.RaiseSysVar("CTAB"); LayoutSwitched?.Invoke(this, new LayoutEventArgs(l.LayoutName, id));
        }
        public ObjectId CreateLayout(string name)
        {
            var d = Db; if (LayoutExists(name)) throw new Exception(ErrorStatus.DuplicateKey);
            var btr = new BlockTableRecord { name = "*Paper_Space" + All(d).Count(x => !x.ModelType) }; d.BlockTable.Add(btr);
            var l = new Layout { LayoutName = name, TabOrder = All(d).Max(x => x.TabOrder) + 1 }; Dict(d).SetAt(name, l); l.BlockTableRecordId = btr.ObjectId; Layout.AddOverall(btr);
            LayoutCreated?.Invoke(this, new LayoutEventArgs(name, l.ObjectId)); return l.ObjectId;
        }
        public void DeleteLayout(string name) { var id = GetLayoutId(name); var l = id.Obj as Layout; if (l == null || l.ModelType) throw new Exception(ErrorStatus.InvalidInput); if (All(Db).Count(x => !x.ModelType) < 2) throw new Exception(ErrorStatus.InvalidInput); l.Erase(); (Db.Find(l.btrH))?.Erase(); LayoutRemoved?.Invoke(this, new LayoutEventArgs(name, id)); }
    }
    public class Group : DBObject, IEnumerable<ObjectId>
    {
        internal List<long> ids = new();
        public Group() { }
        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }
        public string Name => (Owner as DBDictionary)?.items.FirstOrDefault(kv => kv.Value == handle).Key ?? "";
        public string Description { get; set; } = "";
        public bool Selectable { get; set; } = true;
        public bool IsAnonymous => Name.StartsWith("*");
        IEnumerable<long> Live() => ids.Where(h => db?.Find(h) is DBObject o && !o.erased);
        public void Append(ObjectId id) { W(); if (!ids.Contains(id.H)) ids.Add(id.H); }
        public void Append(ObjectIdCollection c) { foreach (ObjectId i in c) Append(i); }
        public void InsertAt(int index, ObjectId id) { W(); ids.Insert(index, id.H); }
        public void Remove(ObjectId id) { W(); ids.Remove(id.H); }
        public void Remove(ObjectIdCollection c) { foreach (ObjectId i in c) Remove(i); }
        public void Clear() { W(); ids.Clear(); }
        public bool Has(Entity e) => ids.Contains(e.handle);
        public void SetColor(Color c) { foreach (var h in Live()) if (db.Find(h) is Entity e) e.Color = c; }
        public void SetVisibility(bool v) { foreach (var h in Live()) if (db.Find(h) is Entity e) e.Visible = v; }
        public void Reverse() { W(); ids.Reverse(); }
        public void SetName(string n) { (Owner as DBDictionary)?.SetName(Name, n); }
        public ObjectId[] GetAllEntityIds() => Live().Select(h => new ObjectId(db, h)).ToArray();
        public IEnumerator<ObjectId> GetEnumerator() => ((IEnumerable<ObjectId>)GetAllEntityIds()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class DrawOrderTable : DBObject
    {
        internal List<long> order = new();
        BlockTableRecord Btr => Owner as BlockTableRecord;
        List<long> Full() { var all = Btr?.ents.Where(h => db.Find(h) is Entity e && !e.erased).ToList() ?? new(); var r = order.Where(all.Contains).ToList(); r.AddRange(all.Where(h => !r.Contains(h))); return r; }
        /// <summary>
        /// The honorSortentsMask argument is ignored here, unlike the host, which uses it to decide
        /// whether the stored order applies. The result is always the stored order of live
        /// entities, followed by any unlisted entities in block order.
        /// </summary>
        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask) => new ObjectIdCollection(Full().Select(h => new ObjectId(db, h)));
        void Move(ObjectIdCollection ids, Func<List<long>, int> at) { W(); var f = Full(); var hs = ids.Cast<ObjectId>().Select(i => i.H).Where(f.Contains).ToList(); f.RemoveAll(hs.Contains); f.InsertRange(Math.Clamp(at(f), 0, f.Count), hs); order = f; }
        public void MoveToTop(ObjectIdCollection ids) => Move(ids, f => f.Count);
        public void MoveToBottom(ObjectIdCollection ids) => Move(ids, f => 0);
        public void MoveAbove(ObjectIdCollection ids, ObjectId target) => Move(ids, f => f.IndexOf(target.H) + 1);
        public void MoveBelow(ObjectIdCollection ids, ObjectId target) => Move(ids, f => Math.Max(0, f.IndexOf(target.H)));
        public bool FirstEntityIsDrawnBeforeSecond(ObjectId a, ObjectId b) { var f = Full(); return f.IndexOf(a.H) < f.IndexOf(b.H); }
    }
}
