// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teigha.Geometry;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    using ErrorStatus = Teigha.Runtime.ErrorStatus;
    [Flags] public enum ImageDisplayOptions { Show = 1, ShowUnaligned = 2, Clip = 4, Transparent = 8 }
    public enum ClipBoundaryType { Invalid = 0, Rect = 1, Poly = 2 }

    /// <summary>Image entity: a frame (origin, u, v) over a pixel grid, optionally clipped.</summary>
    public class Image : Entity
    {
        internal Point2dCollection clip = new();
        public CoordinateSystem3d Orientation { get; set; } = new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public bool IsClipped => clip.Count > 0;
        public ClipBoundaryType ClipBoundaryType { get; protected set; } = ClipBoundaryType.Rect;
        public Point2dCollection GetClipBoundary() => new Point2dCollection(clip.ToArray());
        public virtual Vector2d ImageSize => new Vector2d(1, 1);
        public Matrix3d PixelToModelTransform
        {
            get
            {
                var o = Orientation; var s = ImageSize; var u = o.Xaxis / Math.Max(1e-300, s.X); var v = o.Yaxis / Math.Max(1e-300, s.Y);
                return new Matrix3d(new[] { u.X, -v.X, 0, o.Origin.X + v.X * (s.Y - 0.5) - u.X * 0.5, u.Y, -v.Y, 0, o.Origin.Y + v.Y * (s.Y - 0.5) - u.Y * 0.5, u.Z, -v.Z, 1, o.Origin.Z + v.Z * (s.Y - 0.5) - u.Z * 0.5, 0, 0, 0, 1 });
            }
        }
        public byte Brightness { get; set; } = 50;
        public byte Contrast { get; set; } = 50;
        public byte Fade { get; set; }
        internal override IEnumerable<Point3d> ExtPts() { var o = Orientation; return new[] { o.Origin, o.Origin + o.Xaxis, o.Origin + o.Yaxis, o.Origin + o.Xaxis + o.Yaxis }; }
        protected internal override void Transform(Matrix3d m) { var o = Orientation; Orientation = new CoordinateSystem3d(o.Origin.TransformBy(m), o.Xaxis.TransformBy(m), o.Yaxis.TransformBy(m)); }
    }

    public class RasterImage : Image
    {
        internal long def;
        public RasterImage() { }
        /// <summary>
        /// Does nothing in this stub, whereas the host's method switches on or off the reactors
        /// that tie raster images to their definitions.
        /// </summary>
        public static void EnableReactors(bool enable) { }
        public ObjectId ImageDefId { get => def == 0 || db == null ? ObjectId.Null : new ObjectId(db, def); set { W(); def = value.H; } }
        public ObjectId ReactorId => ImageDefId;
        public void AssociateRasterDef(RasterImageDef imageDef) { W(); def = imageDef.handle; imageDef.AddPersistentReactor(ObjectId); }
        public ImageDisplayOptions DisplayOptions { get; set; } = ImageDisplayOptions.Show | ImageDisplayOptions.ShowUnaligned;
        public bool ShowImage { get => (DisplayOptions & ImageDisplayOptions.Show) != 0; set => DisplayOptions = value ? DisplayOptions | ImageDisplayOptions.Show : DisplayOptions & ~ImageDisplayOptions.Show; }
        public bool ImageTransparency { get => (DisplayOptions & ImageDisplayOptions.Transparent) != 0; set => DisplayOptions = value ? DisplayOptions | ImageDisplayOptions.Transparent : DisplayOptions & ~ImageDisplayOptions.Transparent; }
        public override Vector2d ImageSize => db?.Find(def) is RasterImageDef d && d.Size.X > 0 ? d.Size : new Vector2d(1, 1);
        public void SetClipBoundary(ClipBoundaryType type, Point2dCollection points) { W(); ClipBoundaryType = type; clip = new Point2dCollection(points.ToArray()); }
        public void SetClipBoundaryToWholeImage() { W(); var s = ImageSize; ClipBoundaryType = ClipBoundaryType.Rect; clip = new Point2dCollection(new[] { new Point2d(-0.5, -0.5), new Point2d(s.X - 0.5, s.Y - 0.5) }); }
        public Point3dCollection GetVertices()
        {
            var m = PixelToModelTransform; var pts = new Point3dCollection();
            var c = clip.Count == 2 ? new[] { clip[0], new Point2d(clip[1].X, clip[0].Y), clip[1], new Point2d(clip[0].X, clip[1].Y) } : clip.ToArray();
            foreach (var p in c) pts.Add(new Point3d(p.X, p.Y, 0).TransformBy(m)); return pts;
        }
    }

    /// <summary>Wipeout: an image frame whose clip polygon is its boundary.</summary>
    public class Wipeout : RasterImage
    {
        public Wipeout() { }
        public void SetFrom(Point2dCollection points, Vector3d normal)
        {
            if (points == null || points.Count < 3) throw new Exception(ErrorStatus.InvalidInput);
            W(); double x0 = points.Min(p => p.X), y0 = points.Min(p => p.Y), x1 = points.Max(p => p.X), y1 = points.Max(p => p.Y); double s = Math.Max(x1 - x0, y1 - y0);
            var ocs = Matrix3d.PlaneToWorld(normal); var origin = new Point3d(x0, y0, 0).TransformBy(ocs);
            Orientation = new CoordinateSystem3d(origin, Vector3d.XAxis.TransformBy(ocs) * s, Vector3d.YAxis.TransformBy(ocs) * s);
            ClipBoundaryType = ClipBoundaryType.Poly; var m = PixelToModelTransform.Inverse();
            clip = new Point2dCollection(points.Select(p => { var q = new Point3d(p.X, p.Y, 0).TransformBy(ocs).TransformBy(m); return new Point2d(q.X, q.Y); }).ToArray());
            DisplayOptions |= ImageDisplayOptions.Clip;
        }
        internal override IEnumerable<Point3d> ExtPts() => GetVertices().Cast<Point3d>();
    }

    public class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; } = "";
        public string ActiveFileName => IsLoaded ? Database.Found(db, SourceFileName) : "";
        public bool IsLoaded { get; private set; }
        public Vector2d Size { get; private set; }
        public Vector2d ResolutionMMPerPixel { get; set; } = new Vector2d(1, 1);
        public static ObjectId CreateImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.Peek(); if (nod.Contains("ACAD_IMAGE_DICT")) return nod.GetAt("ACAD_IMAGE_DICT");
            nod.UpgradeOpen(); var d = new DBDictionary(); var id = nod.SetAt("ACAD_IMAGE_DICT", d); db.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(d, true); return id;
        }
        public static ObjectId GetImageDictionary(Database db) { var nod = (DBDictionary)db.NamedObjectsDictionaryId.Peek(); return nod.Contains("ACAD_IMAGE_DICT") ? nod.GetAt("ACAD_IMAGE_DICT") : ObjectId.Null; }
        public void Load() { W(); var s = PixelSize(Database.Found(db, SourceFileName)); IsLoaded = s != null; Size = s ?? Size; if (!IsLoaded) throw new Exception(ErrorStatus.FileNotFound, SourceFileName); }
        public void Unload(bool modifyDatabase) { W(); IsLoaded = false; }
        /// <summary>Pixel size from a PNG, BMP, GIF or JPEG header.</summary>
        internal static Vector2d? PixelSize(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null; var b = File.ReadAllBytes(path);
                if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P') return new Vector2d(BE(b, 16), BE(b, 20));
                if (b.Length > 26 && b[0] == 'B' && b[1] == 'M') return new Vector2d(BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)));
                if (b.Length > 10 && b[0] == 'G' && b[1] == 'I') return new Vector2d(BitConverter.ToUInt16(b, 6), BitConverter.ToUInt16(b, 8));
                if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
                    for (int i = 2; i + 9 < b.Length;) { if (b[i] != 0xFF) { i++; continue; } int m = b[i + 1]; int len = b[i + 2] << 8 | b[i + 3]; if (m >= 0xC0 && m <= 0xC3) return new Vector2d(b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]); i += 2 + len; }
                // An existing file in any other format ends here as one by one pixel, and Load
                // then counts it as loaded; only the header is read and no pixel data is kept,
                // while the host's image loading reads the image itself.
                return new Vector2d(1, 1);
            }
            catch (IOException) { return null; }
        }
        static int BE(byte[] b, int o) => b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];
    }

    public abstract class UnderlayDefinition : DBObject
    {
        public string SourceFileName { get; set; } = "";
        public string ItemName { get; set; } = "";
        public bool Loaded { get; private set; }
        public string ActiveFileName => Loaded ? Database.Found(db, SourceFileName) : "";
        public static string GetDictionaryKey(Type underlayDefinitionType) => underlayDefinitionType == typeof(DwfDefinition) ? "ACAD_DWFDEFINITIONS" : underlayDefinitionType == typeof(DgnDefinition) ? "ACAD_DGNDEFINITIONS" : "ACAD_PDFDEFINITIONS";
        /// <summary>
        /// The password argument is ignored and only the file's existence is checked, whereas the
        /// host opens the underlay file and uses the password for a protected PDF.
        /// </summary>
        public void Load(string password) { W(); Loaded = File.Exists(Database.Found(db, SourceFileName)); if (!Loaded) throw new Exception(ErrorStatus.FileNotFound, SourceFileName); }
        public void Unload() { W(); Loaded = false; }
    }
    public class PdfDefinition : UnderlayDefinition { }
    public class DwfDefinition : UnderlayDefinition { }
    public class DgnDefinition : UnderlayDefinition { }

    public abstract class UnderlayReference : Entity
    {
        internal Point2dCollection clip = new();
        public ObjectId DefinitionId { get; set; }
        public Point3d Position { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool IsOn { get; set; } = true;
        public bool IsClipped { get; set; }
        public byte Fade { get; set; }
        public byte Contrast { get; set; } = 20;
        public bool Monochrome { get; set; }
        public bool AdjustColorForBackground { get; set; }
        public Matrix3d Transform3d => Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Normal, Point3d.Origin) * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin);
        public Point2dCollection GetClipBoundary() => new Point2dCollection(clip.ToArray());
        public void SetClipBoundary(Point2dCollection pts) { W(); clip = new Point2dCollection(pts.ToArray()); IsClipped = clip.Count > 0; }
        internal override IEnumerable<Point3d> ExtPts() => clip.Count > 0 ? clip.Select(p => new Point3d(p.X, p.Y, 0).TransformBy(Transform3d)) : new[] { Position };
        protected internal override void Transform(Matrix3d m)
        {
            var x = Vector3d.XAxis.TransformBy(Transform3d).TransformBy(m); Position = Position.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal();
            var s = ScaleFactors.X * m.GetScale(); ScaleFactors = new Scale3d(s); Rotation = Math.Atan2(x.Y, x.X);
        }
    }
    public class PdfReference : UnderlayReference { }
    public class DwfReference : UnderlayReference { }
    public class DgnReference : UnderlayReference { }

    public partial class Database
    {
        // a reference path relative to the drawing is found beside the named drawing
        internal static string Found(Database db, string path) => string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || string.IsNullOrEmpty(db?.Filename) ? path : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(db.Filename), path));
        /// <summary>
        /// Only a block table record carrying the path is made here; unlike the host's AttachXref
        /// and OverlayXref, no drawing is read from the path, so the block gets none of the
        /// referenced content.
        /// </summary>
        ObjectId NewXref(string path, string name, bool overlay)
        {
            var bt = (BlockTable)BlockTableId.Peek(); if (bt.Has(name)) throw new Exception(ErrorStatus.DuplicateRecordName, name);
            bt.UpgradeOpen(); var r = new BlockTableRecord { Name = name, PathName = path ?? "", IsFromOverlayReference = overlay };
            var id = bt.Add(r); TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(r, true); return id;
        }
        public ObjectId AttachXref(string fileName, string blockName) => NewXref(fileName, blockName, false);
        public ObjectId OverlayXref(string fileName, string blockName) => NewXref(fileName, blockName, true);
        public void DetachXref(ObjectId xrefId)
        {
            var r = xrefId.Peek() as BlockTableRecord ?? throw new Exception(ErrorStatus.InvalidInput);
            foreach (var br in Objects.OfType<BlockReference>().Where(b => !b.IsErased && b.BlockTableRecord == xrefId).ToList()) { br.UpgradeOpen(); br.Erase(); }
            r.UpgradeOpen(); r.Erase();
        }
        /// <summary>
        /// Only the unloaded flag on each block table record is changed; the host's ReloadXrefs and
        /// UnloadXrefs read the referenced drawings again or drop their loaded contents.
        /// </summary>
        public void ReloadXrefs(ObjectIdCollection xrefIds) { foreach (ObjectId id in xrefIds) if (id.Peek() is BlockTableRecord r) { r.UpgradeOpen(); r.IsUnloaded = false; } }
        public void UnloadXrefs(ObjectIdCollection xrefIds) { foreach (ObjectId id in xrefIds) if (id.Peek() is BlockTableRecord r) { r.UpgradeOpen(); r.IsUnloaded = true; } }
    }
}
