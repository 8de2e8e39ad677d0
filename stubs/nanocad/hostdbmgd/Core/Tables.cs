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
    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Gigameters = 17, Astronomical = 18, LightYears = 19, Parsecs = 20 }
    public enum BlockScaling { Any = 0, Uniform = 1 }
    public enum XrefStatus { NotAnXref = 0, Resolved = 1, Unloaded = 2, Unreferenced = 3, FileNotFound = 4, Unresolved = 5 }
    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<long> recs = new();
        internal IEnumerable<SymbolTableRecord> Records(bool erasedToo = false) => recs.Select(h => db?.Find(h) as SymbolTableRecord).Where(r => r != null && (erasedToo || !r.erased));
        internal ObjectId Get(string name) => Records().FirstOrDefault(r => string.Equals(r.name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;
        public bool Has(string name) => !Get(name).IsNull;
        public bool Has(ObjectId id) => recs.Contains(id.H) && id.Db == db && !id.IsErased;
        public ObjectId this[string name] => Get(name) is var id && !id.IsNull ? id : throw new Exception(ErrorStatus.KeyNotFound, name);
        public ObjectId Add(SymbolTableRecord r)
        {
            if (db == null) throw new Exception(ErrorStatus.NotInDatabase);
            if (string.IsNullOrEmpty(r.name)) throw new Exception(ErrorStatus.InvalidInput);
            if (Has(r.name)) throw new Exception(ErrorStatus.DuplicateRecordName, r.name);
            W(); var id = db.AddObject(r, this); recs.Add(r.handle); return id;
        }
        internal override IEnumerable<long> Children() => base.Children().Concat(recs);
        public IEnumerator<ObjectId> GetEnumerator() => Records().Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Returns the same table, so enumeration still skips erased records, unlike the host,
        /// where IncludingErased also lists erased records.
        /// </summary>
        public SymbolTable IncludingErased => this;
    }
    public class BlockTable : SymbolTable { }
    /// <summary>
    /// GenerateUsageData does nothing here, while in the host it computes which layers are in use.
    /// </summary>
    public class LayerTable : SymbolTable { public void GenerateUsageData() { } }
    public class LinetypeTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class DimStyleTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }
    public class ViewTable : SymbolTable { }
    public class ViewportTable : SymbolTable { }
    public class UcsTable : SymbolTable { }
    public partial class SymbolTableRecord : DBObject
    {
        internal string name = "";
        public string Name { get => name; set { if (name == value) return; var t = Owner as SymbolTable; if (t != null && !string.Equals(name, value, StringComparison.OrdinalIgnoreCase) && t.Has(value)) throw new Exception(ErrorStatus.DuplicateRecordName, value); W(); var was = name; name = value; if (db != null && this is LayerTableRecord or LinetypeTableRecord) foreach (var e in db.objs.Values.OfType<Entity>()) if (string.Equals(this is LayerTableRecord ? e.layer : e.linetype, was, StringComparison.OrdinalIgnoreCase)) { e.W(); if (this is LayerTableRecord) e.layer = value; else e.linetype = value; } } }
        public bool IsDependent => name.Contains('|');
        internal virtual bool Undeletable => db != null && (this is LayerTableRecord && (name == "0" || db.Clayer.H == handle) || this is LinetypeTableRecord && name is "Continuous" or "ByLayer" or "ByBlock" || this is BlockTableRecord b && b.IsLayout && b.name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase) || this is TextStyleTableRecord && db.Textstyle.H == handle || this is DimStyleTableRecord && db.Dimstyle.H == handle);
    }
    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public static string ModelSpace => "*Model_Space";
        public static string PaperSpace => "*Paper_Space";
        internal readonly List<long> ents = new(); internal long layout, beginH, endH, drawOrder;
        public Point3d Origin { get; set; }
        public string Comments { get; set; } = "";
        public string PathName { get; set; } = "";
        public UnitsValue Units { get; set; } = UnitsValue.Undefined;
        public bool Explodable { get; set; } = true;
        public BlockScaling BlockScaling { get; set; } = BlockScaling.Any;
        public bool IsLayout => layout != 0 || name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => name.StartsWith("*") && !IsLayout;
        public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);
        public bool IsFromOverlayReference { get; set; }
        public bool IsUnloaded { get; set; }
        // a dynamic definition: the parameters its occurrences carry (names, units, allowed values and defaults)
        internal List<DynamicBlockReferenceProperty> dynamicProperties;
        public bool IsDynamicBlock => dynamicProperties is { Count: > 0 };
        public XrefStatus XrefStatus => IsFromExternalReference ? (IsUnloaded ? XrefStatus.Unloaded : System.IO.File.Exists(Database.Found(db, PathName)) ? XrefStatus.Resolved : XrefStatus.FileNotFound) : XrefStatus.NotAnXref;
        public ObjectId LayoutId { get => layout == 0 ? ObjectId.Null : new ObjectId(db, layout); set { W(); layout = value.IsNull ? 0 : value.H; } }
        public ObjectId BlockBeginId => Aux(ref beginH, () => new BlockBegin());
        public ObjectId BlockEndId => Aux(ref endH, () => new BlockEnd());
        ObjectId Aux(ref long h, Func<DBObject> make) { if (db == null) return ObjectId.Null; if (h == 0 || db.Find(h) == null) { var o = make(); db.AddObject(o, this, false); h = o.handle; } return new ObjectId(db, h); }
        public ObjectId DrawOrderTableId => Aux(ref drawOrder, () => new DrawOrderTable());
        internal IEnumerable<Entity> Entities(bool erasedToo = false) => ents.Select(h => db?.Find(h) as Entity).Where(e => e != null && (erasedToo || !e.erased));
        public ObjectId AppendEntity(Entity e)
        {
            if (db == null) throw new Exception(ErrorStatus.NotInDatabase);
            if (e.db == db && e.owner != 0 && e.owner != handle && !e.erased) throw new Exception(ErrorStatus.InvalidInput, "Entity already owned");
            W(); var id = db.AddObject(e, this); e.owner = handle; if (!ents.Contains(e.handle)) ents.Add(e.handle); return id;
        }
        internal override void Adopt(DBObject c) { if (c is Entity e && !ents.Contains(e.handle)) ents.Add(e.handle); }
        internal override IEnumerable<long> Children() => base.Children().Concat(ents);
        public IEnumerator<ObjectId> GetEnumerator() => Entities().Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Returns the same record, so enumeration still skips erased entities, unlike the host,
        /// where IncludingErased also lists erased entities.
        /// </summary>
        public BlockTableRecord IncludingErased => this;
        /// <summary>
        /// Both flags are ignored. Only unerased references that point straight at this record, in
        /// owners that are not erased, are returned, while the host with directOnly false also
        /// returns references nested in other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) => new ObjectIdCollection(db == null ? new ObjectId[0] : db.objs.Values.OfType<BlockReference>().Where(r => !r.erased && r.btr == handle && !(r.Owner is BlockTableRecord b && b.erased)).Select(r => r.ObjectId).ToArray());
        /// <summary>
        /// includeUnresolved is ignored, and each call reads the file into a new Database, so every
        /// caller gets a separate copy.
        /// </summary>
        public Database GetXrefDatabase(bool includeUnresolved) { if (!IsFromExternalReference || !System.IO.File.Exists(Database.Found(db, PathName))) return null; var d = new Database(false, true); d.ReadDwgFile(Database.Found(db, PathName), FileOpenMode.OpenForReadAndAllShare, true, ""); return d; }
    }
    public class BlockBegin : Entity { }
    public class BlockEnd : Entity { }
    public class LayerTableRecord : SymbolTableRecord
    {
        internal long linetype;
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsLocked { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        public bool IsHidden { get; set; }
        public bool IsPlottable { get; set; } = true;
        public bool ViewportVisibilityDefault { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public string Description { get; set; } = "";
        public Transparency Transparency { get; set; } = new Transparency((byte)255);
        public ObjectId MaterialId { get; set; }
        public ObjectId PlotStyleNameId { get; set; }
        public ObjectId LinetypeObjectId { get => linetype == 0 || (db ?? linetypeDb) == null ? (db?.LinetypeTable.Get("Continuous") ?? ObjectId.Null) : new ObjectId(db ?? linetypeDb, linetype); set { linetype = value.IsNull ? 0 : value.H; linetypeDb = value.Db; } }
        [NonSerialized] internal Database linetypeDb; // a record not yet in a drawing keeps the drawing of its linetype
    }
    public class LinetypeTableRecord : SymbolTableRecord
    {
        internal List<double> dashes = new(); internal List<string> texts = new(); internal List<int> shapes = new();
        public string AsciiDescription { get; set; } = "";
        public string Comments { get; set; } = "";
        public bool IsScaledToFit { get; set; }
        /// <summary>
        /// The setter ignores its value. PatternLength is always the sum of absolute dash lengths,
        /// so dashes 0.5 and -0.25 give 0.75, while the host stores the length that is set.
        /// </summary>
        public double PatternLength { get => dashes.Sum(Math.Abs); set { } }
        public int NumDashes { get => dashes.Count; set { W(); while (dashes.Count < value) { dashes.Add(0); texts.Add(""); shapes.Add(0); } while (dashes.Count > value) { dashes.RemoveAt(dashes.Count - 1); texts.RemoveAt(texts.Count - 1); shapes.RemoveAt(shapes.Count - 1); } } }
        public double DashLengthAt(int i) => dashes[i];
        public void SetDashLengthAt(int i, double v) { W(); dashes[i] = v; }
        public string TextAt(int i) => texts[i];
        public int ShapeNumberAt(int i) => shapes[i];
        /// <summary>
        /// Shape offset, rotation, scale, UCS orientation and style return fixed values whatever
        /// the index, where the host returns what each dash stores.
        /// </summary>
        public Vector2d ShapeOffsetAt(int i) => new Vector2d(0, 0);
        public double ShapeRotationAt(int i) => 0;
        public double ShapeScaleAt(int i) => 0;
        public bool ShapeIsUcsOrientedAt(int i) => false;
        public ObjectId ShapeStyleAt(int i) => ObjectId.Null;
    }
    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt.shx";
        public string BigFontFileName { get; set; } = "";
        public double TextSize { get; set; }
        public double PriorSize { get; set; } = 2.5;
        public double XScale { get; set; } = 1;
        public double ObliquingAngle { get; set; }
        public bool IsShapeFile { get; set; }
        public bool IsVertical { get; set; }
        public int FlagBits { get; set; }
        public Teigha.GraphicsInterface.FontDescriptor Font { get; set; } = new Teigha.GraphicsInterface.FontDescriptor("", false, false, 0, 0);
    }
    public class RegAppTableRecord : SymbolTableRecord { }
    public class AbstractViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 100;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
        public double LensLength { get; set; } = 50;
        public double FrontClipDistance { get; set; }
        public double BackClipDistance { get; set; }
        public bool FrontClipEnabled { get; set; }
        public bool BackClipEnabled { get; set; }
        public bool PerspectiveEnabled { get; set; }
        public ObjectId VisualStyleId { get; set; }
    }
    public class ViewTableRecord : AbstractViewTableRecord
    {
        public bool IsPaperspaceView { get; set; }
        public bool ViewAssociatedToViewport { get; set; }
        public ObjectId Layout { get; set; }
    }
    public class ViewportTableRecord : AbstractViewTableRecord
    {
    }
    public class UcsTableRecord : SymbolTableRecord
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; } = Vector3d.XAxis;
        public Vector3d YAxis { get; set; } = Vector3d.YAxis;
    }
    public partial class DimStyleTableRecord : SymbolTableRecord
    {
        public bool Dimalt { get; set; }
        public int Dimaltd { get; set; } = 2;
        public double Dimaltf { get; set; } = 25.4;
        public double Dimaltrnd { get; set; }
        public int Dimalttd { get; set; } = 2;
        public int Dimalttz { get; set; }
        public int Dimaltu { get; set; } = 2;
        public int Dimaltz { get; set; }
        public string Dimapost { get; set; } = "";
        public int Dimarcsym { get; set; }
        public double Dimasz { get; set; } = 2.5;
        public int Dimatfit { get; set; } = 3;
        public int Dimaunit { get; set; }
        public int Dimadec { get; set; }
        public int Dimazin { get; set; }
        public ObjectId Dimblk { get; set; }
        public ObjectId Dimblk1 { get; set; }
        public ObjectId Dimblk2 { get; set; }
        public double Dimcen { get; set; } = 2.5;
        public Color Dimclrd { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Dimclre { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Dimclrt { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public int Dimdec { get; set; } = 2;
        public double Dimdle { get; set; }
        public double Dimdli { get; set; } = 3.75;
        public char Dimdsep { get; set; } = ',';
        public double Dimexe { get; set; } = 1.25;
        public double Dimexo { get; set; } = 0.625;
        public int Dimfrac { get; set; }
        public double Dimfxlen { get; set; } = 1;
        public bool DimfxlenOn { get; set; }
        public double Dimgap { get; set; } = 0.625;
        public double Dimjogang { get; set; } = Math.PI / 4;
        public int Dimjust { get; set; }
        public ObjectId Dimldrblk { get; set; }
        public double Dimlfac { get; set; } = 1;
        public bool Dimlim { get; set; }
        public ObjectId Dimltex1 { get; set; }
        public ObjectId Dimltex2 { get; set; }
        public ObjectId Dimltype { get; set; }
        public int Dimlunit { get; set; } = 2;
        public LineWeight Dimlwd { get; set; } = LineWeight.ByBlock;
        public LineWeight Dimlwe { get; set; } = LineWeight.ByBlock;
        public string Dimpost { get; set; } = "";
        public double Dimrnd { get; set; }
        public bool Dimsah { get; set; }
        public double Dimscale { get; set; } = 1;
        public bool Dimsd1 { get; set; }
        public bool Dimsd2 { get; set; }
        public bool Dimse1 { get; set; }
        public bool Dimse2 { get; set; }
        public bool Dimsoxd { get; set; }
        public int Dimtad { get; set; } = 1;
        public int Dimtdec { get; set; } = 2;
        public double Dimtfac { get; set; } = 1;
        public int Dimtfill { get; set; }
        public Color Dimtfillclr { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public bool Dimtih { get; set; }
        public bool Dimtix { get; set; }
        public double Dimtm { get; set; }
        public int Dimtmove { get; set; }
        public bool Dimtofl { get; set; } = true;
        public bool Dimtoh { get; set; }
        public bool Dimtol { get; set; }
        public int Dimtolj { get; set; } = 1;
        public double Dimtp { get; set; }
        public double Dimtsz { get; set; }
        public double Dimtvp { get; set; }
        public ObjectId Dimtxsty { get; set; }
        public double Dimtxt { get; set; } = 2.5;
        public int Dimtzin { get; set; } = 8;
        public bool Dimupt { get; set; }
        public int Dimzin { get; set; } = 8;
    }
}
