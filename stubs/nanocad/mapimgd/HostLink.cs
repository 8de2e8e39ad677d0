// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
// The one place where Multicad objects reach the Teigha database of the drawing.
using Multicad.DatabaseServices;
using Mg = Multicad.Geometry;
using Tdb = Teigha.DatabaseServices;

namespace Multicad
{
    internal interface IMcHostProxy { McDbObject Owner { get; set; } }

    internal static class HostLink
    {
        /// <summary>The Multicad object each proxy entity stands for.</summary>
        public static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Tdb.DBObject, McDbObject> Owners = new();
        static T Read<T>(Tdb.Database db, Func<Tdb.Transaction, T> f)
        {
            using var tr = db.TransactionManager.StartTransaction(); var r = f(tr); tr.Commit(); return r;
        }
        public static Tdb.ObjectId ModelSpaceId(Tdb.Database db) => Read(db, tr => ((Tdb.BlockTable)tr.GetObject(db.BlockTableId, Tdb.OpenMode.ForRead))[Tdb.BlockTableRecord.ModelSpace]);
        public static Tdb.ObjectId CurrentSpaceId(Tdb.Database db) => db.CurrentSpaceId;
        public static string FileName(Tdb.Database db) => db.Filename;
        public static void SaveAs(Tdb.Database db, string path) => db.SaveAs(path, Tdb.DwgVersion.AC1032);
        public static bool IsLayout(Tdb.DBObject o) => o is Tdb.BlockTableRecord b && b.IsLayout && b.Name != Tdb.BlockTableRecord.ModelSpace;
        public static Tdb.ObjectId FindHandle(Tdb.Database db, long handle) => db.TryGetObjectId(new Tdb.Handle(handle), out var id) ? id : Tdb.ObjectId.Null;
        public static Tdb.DBObject Open(Tdb.ObjectId id) => id.IsNull || id.Database == null ? null : Read(id.Database, tr => tr.GetObject(id, Tdb.OpenMode.ForRead, true));
        public static void Erase(Tdb.ObjectId id)
        {
            if (id.IsNull || id.IsErased || id.Database == null) return;
            Read(id.Database, tr => { tr.GetObject(id, Tdb.OpenMode.ForWrite).Erase(); return 0; });
        }
        public static Tdb.ObjectId Append(Tdb.Database db, Tdb.ObjectId space, Tdb.Entity entity)
            => Read(db, tr => { var btr = (Tdb.BlockTableRecord)tr.GetObject(space, Tdb.OpenMode.ForWrite); var id = btr.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true); return id; });
        static Mg.Point3d P(Teigha.Geometry.Point3d p) => new(p.X, p.Y, p.Z);
        static Mg.Vector3d V(Teigha.Geometry.Vector3d p) => new(p.X, p.Y, p.Z);
        /// <summary>Geometry of a plain drawing entity (line, arc, circle, polyline of straight segments).</summary>
        public static Mg.EntityGeometry Geometry(Tdb.Entity e) => e switch
        {
            Tdb.Line l => new Mg.EntityGeometry(new Mg.LineSeg3d(P(l.StartPoint), P(l.EndPoint))),
            Tdb.Arc a => new Mg.EntityGeometry(new Mg.CircArc3d(P(a.Center), V(a.Normal), Mg.Vector3d.XAxis, a.Radius, a.StartAngle, a.EndAngle)),
            Tdb.Circle c => new Mg.EntityGeometry(new Mg.CircArc3d(P(c.Center), V(c.Normal), c.Radius)),
            Tdb.Polyline p => new Mg.EntityGeometry(new Mg.Polyline3d(Enumerable.Range(0, p.NumberOfVertices).Select(i => P(p.GetPoint3dAt(i))), p.Closed)),
            _ => null,
        };
    }
}
