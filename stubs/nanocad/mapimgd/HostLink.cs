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
        /// <summary>A new block of the drawing (an edited sketch's own sheet).</summary>
        public static Tdb.ObjectId NewBlock(Tdb.Database db, string name) => Read(db, tr => { var bt = (Tdb.BlockTable)tr.GetObject(db.BlockTableId, Tdb.OpenMode.ForWrite); var r = new Tdb.BlockTableRecord { Name = name }; var id = bt.Add(r); tr.AddNewlyCreatedDBObject(r, true); return id; });
        /// <summary>Gives a Section entity a settings object of its own, owned by the section.</summary>
        public static void NewSectionSettings(Tdb.Database db, Tdb.ObjectId section) => Read(db, tr =>
        {
            var st = new Tdb.SectionSettings(); db.AddDBObject(st); tr.AddNewlyCreatedDBObject(st, true); st.OwnerId = section;
            ((Tdb.Section)tr.GetObject(section, Tdb.OpenMode.ForWrite)).Settings = st.ObjectId; return 0;
        });
        /// <summary>Handles of the Model solids a Section entity processes (its settings' selected sources for the current kind, else every
        /// Model solid) whose extents the plane through the point with the given normal passes strictly through.</summary>
        public static List<long> SectionedSolids(Tdb.ObjectId section, Mg.Point3d point, Mg.Vector3d normal) => section.IsNull ? new() : Read(section.Database, tr =>
        {
            var db = section.Database; var settings = (Tdb.SectionSettings)tr.GetObject(((Tdb.Section)tr.GetObject(section, Tdb.OpenMode.ForRead)).Settings, Tdb.OpenMode.ForRead); var kind = settings.CurrentSectionType;
            var ids = new Tdb.ObjectIdCollection();
            if ((settings.GenerationOptions(kind) & Tdb.SectionGeneration.SourceSelectedObjects) != 0) settings.GetSourceObjects(kind, ids);
            else foreach (Tdb.ObjectId id in (Tdb.BlockTableRecord)tr.GetObject(ModelSpaceId(db), Tdb.OpenMode.ForRead)) ids.Add(id);
            var result = new List<long>();
            foreach (Tdb.ObjectId id in ids)
            {
                if (id.IsErased || tr.GetObject(id, Tdb.OpenMode.ForRead) is not Tdb.Solid3d solid) continue;
                var e = solid.GeometricExtents; double lower = 0, upper = 0;
                foreach (var (lo, hi, o, n) in new[] { (e.MinPoint.X, e.MaxPoint.X, point.X, normal.X), (e.MinPoint.Y, e.MaxPoint.Y, point.Y, normal.Y), (e.MinPoint.Z, e.MaxPoint.Z, point.Z, normal.Z) })
                { var a = (lo - o) * n; var b = (hi - o) * n; lower += Math.Min(a, b); upper += Math.Max(a, b); }
                if (lower < 0 && upper > 0) result.Add(id.Handle.Value);
            }
            return result;
        });
        /// <summary>Puts an entity on the named layer if the drawing has that layer.</summary>
        public static void OnLayerIfPresent(Tdb.ObjectId id, string layer) => Read(id.Database, tr =>
        {
            if (((Tdb.LayerTable)tr.GetObject(id.Database.LayerTableId, Tdb.OpenMode.ForRead)).Has(layer)) ((Tdb.Entity)tr.GetObject(id, Tdb.OpenMode.ForWrite)).Layer = layer; return 0;
        });
        /// <summary>Changes a drawing object (in a transaction of its own, nested in the running one).</summary>
        public static void Edit(Tdb.ObjectId id, Action<Tdb.DBObject> change) { if (id.IsNull || id.IsErased || id.Database == null) return; Read(id.Database, tr => { change(tr.GetObject(id, Tdb.OpenMode.ForWrite)); return 0; }); }
        // The drawing's variables and its constraint group live in the association network of the model space.
        static Tdb.ObjectId Network(Tdb.Database db, bool create) => create ? Read(db, tr => Tdb.AssocNetwork.GetInstanceFromObject(ModelSpaceId(db), true, true, "")) : Tdb.AssocNetwork.GetInstanceFromObject(ModelSpaceId(db), false, true, "");
        static IEnumerable<Tdb.DBObject> Actions(Tdb.Database db) => Network(db, false).Peek() is Tdb.AssocNetwork n ? n.GetActions.Cast<Tdb.ObjectId>().Select(i => i.Peek()).ToList() : new List<Tdb.DBObject>();
        public static List<long> Variables(Tdb.Database db) => Actions(db).OfType<Tdb.AssocVariable>().Select(v => v.Handle.Value).ToList();
        public static Tdb.AssocVariable NewVariable(Tdb.Database db, string name, string expression) => Read(db, tr =>
        {
            var net = (Tdb.AssocNetwork)tr.GetObject(Network(db, true), Tdb.OpenMode.ForWrite); var v = new Tdb.AssocVariable(); db.AddDBObject(v); tr.AddNewlyCreatedDBObject(v, true);
            net.AddAction(v.ObjectId, true); v.SetName(name, false); v.Store(expression); return v;
        });
        /// <summary>Handle of the drawing's constraint group (0: none yet); made when asked to.</summary>
        public static long Group(Tdb.Database db, bool create)
        {
            if (Actions(db).OfType<Tdb.Assoc2dConstraintGroup>().FirstOrDefault() is { } g) return g.Handle.Value; if (!create) return 0;
            return Read(db, tr => { var net = (Tdb.AssocNetwork)tr.GetObject(Network(db, true), Tdb.OpenMode.ForWrite); var n = new Tdb.Assoc2dConstraintGroup(); db.AddDBObject(n); tr.AddNewlyCreatedDBObject(n, true); net.AddAction(n.ObjectId, true); return n.Handle.Value; });
        }
        /// <summary>The constraint group reads the variable that drives one of its dimensions.</summary>
        public static void Drives(Tdb.AssocVariable v) { var db = v.Database; var g = FindHandle(db, Group(db, true)); Edit(g, o => ((Tdb.Assoc2dConstraintGroup)o).AddDependency(v.ObjectId, true, false)); }
        static Mg.Point3d P(Teigha.Geometry.Point3d p) => new(p.X, p.Y, p.Z);
        static Mg.Vector3d V(Teigha.Geometry.Vector3d p) => new(p.X, p.Y, p.Z);
        /// <summary>Geometry of a plain drawing entity (line, arc, circle, polyline or 3d polyline of straight segments).</summary>
        public static Mg.EntityGeometry Geometry(Tdb.Entity e) => e switch
        {
            Tdb.Line l => new Mg.EntityGeometry(new Mg.LineSeg3d(P(l.StartPoint), P(l.EndPoint))),
            // a drawing arc runs counterclockwise from its start angle through its total angle (its end angle may be the smaller number)
            Tdb.Arc a => new Mg.EntityGeometry(new Mg.CircArc3d(P(a.Center), V(a.Normal), Mg.Vector3d.XAxis, a.Radius, a.StartAngle, a.StartAngle + a.TotalAngle)),
            Tdb.Circle c => new Mg.EntityGeometry(new Mg.CircArc3d(P(c.Center), V(c.Normal), c.Radius)),
            Tdb.Polyline p => new Mg.EntityGeometry(new Mg.Polyline3d(Enumerable.Range(0, p.NumberOfVertices).Select(i => P(p.GetPoint3dAt(i))), p.Closed)),
            Tdb.Polyline3d p => new Mg.EntityGeometry(new Mg.Polyline3d(p.Pts.Select(P), p.Closed)),
            _ => null,
        };
        static Teigha.Geometry.Point3d T(Mg.Point3d p) => new(p.X, p.Y, p.Z);
        static Teigha.Geometry.Vector3d T(Mg.Vector3d v) => new(v.X, v.Y, v.Z);
        // Arc angles are read back from the X axis (Geometry above), so they are written from it: the arc's own reference direction turns them.
        static double Turn(Mg.CircArc3d a) => Math.Atan2(a.RefVector.DotProduct(a.Normal.CrossProduct(Mg.Vector3d.XAxis)), a.RefVector.DotProduct(Mg.Vector3d.XAxis));
        /// <summary>The drawing entity a line or circular-arc geometry object is stored as (a line, a circle, an arc); null for other geometry.</summary>
        public static Tdb.Entity Curve(Mg.EntityGeometry g) => g?.LineSeg is { } l ? new Tdb.Line(T(l.StartPoint), T(l.EndPoint))
            : g?.CircArc is { } a ? (a.IsClosed() ? new Tdb.Circle(T(a.Center), T(a.Normal), a.Radius) : new Tdb.Arc(T(a.Center), T(a.Normal), a.Radius, Turn(a) + a.StartAng, Turn(a) + a.EndAng)) : null;
        /// <summary>Stores new geometry of the same kind in a drawing line, circle or arc; false when the entity is not one of these or the kind differs.</summary>
        public static bool SetCurve(Tdb.ObjectId id, Mg.EntityGeometry g)
        {
            if (id.IsNull || id.IsErased || id.Database == null || g == null || Curve(g) is not { } c || Open(id)?.GetType() != c.GetType()) return false;
            Edit(id, o =>
            {
                if (o is Tdb.Line l && c is Tdb.Line n) { l.StartPoint = n.StartPoint; l.EndPoint = n.EndPoint; }
                else if (o is Tdb.Circle ci && c is Tdb.Circle nc) { ci.Center = nc.Center; ci.Normal = nc.Normal; ci.Radius = nc.Radius; }
                else if (o is Tdb.Arc a && c is Tdb.Arc na) { a.Center = na.Center; a.Normal = na.Normal; a.Radius = na.Radius; a.StartAngle = na.StartAngle; a.EndAngle = na.EndAngle; }
            });
            return true;
        }
    }
}
