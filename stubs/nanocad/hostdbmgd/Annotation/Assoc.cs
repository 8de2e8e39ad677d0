// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    public enum AssocStatus { IsUpToDateAssocStatus = 0, ChangedDirectlyAssocStatus = 1, ChangedTransitivelyAssocStatus = 2, ChangedNoDifferenceAssocStatus = 3, FailedToEvaluateAssocStatus = 4, ErasedAssocStatus = 5, SuppressedAssocStatus = 6, UnresolvedAssocStatus = 7 }
    public class AssocEvaluationCallback { }
    public enum ConstrainType { Turns = 0, Height = 1, Pitch = 2 }

    public class GeomRef : RXObject { public virtual bool IsEmpty => false; }
    public class VertexRef : GeomRef { public VertexRef(Point3d point) { Point = point; } public Point3d Point { get; } }
    public class SubentRef : GeomRef { public CompoundObjectId Entity { get; protected set; } }
    public class EdgeRef : SubentRef
    {
        public EdgeRef(Entity curveEntity) { Entity = new CompoundObjectId(curveEntity.ObjectId); Curve = curveEntity is Curve c ? c.GetGeCurve() : null; }
        public EdgeRef(Curve3d curve) { Curve = curve; }
        public Curve3d Curve { get; }
    }
    /// <summary>
    /// This stub holds a single id: IsSimpleObjectId is always true, IsExternal is always false and
    /// TopId is always LeafId. In the Teigha API a compound id can also carry a path of block
    /// references, so there TopId can differ from LeafId, and IsExternal can be true for an object
    /// reached through an external reference.
    /// </summary>
    public class CompoundObjectId : DisposableWrapper
    {
        public CompoundObjectId(ObjectId id) { LeafId = id; }
        public ObjectId LeafId { get; }
        public bool IsSimpleObjectId => true;
        public bool IsExternal => false;
        public ObjectId TopId => LeafId;
    }

    public class AssocAction : DBObject
    {
        internal readonly List<long> deps = new();
        public AssocStatus Status { get; internal set; } = AssocStatus.IsUpToDateAssocStatus;
        public ObjectId ActionBody { get; set; }
        /// <summary>
        /// Fixed to false in this stub; in the Teigha API this property is true when the action
        /// body is a proxy, as when the body's class is not loaded.
        /// </summary>
        public bool IsActionBodyAProxy => false;
        public bool IsActionEvaluationInProgress { get; internal set; }
        public ObjectId OwningNetwork => OwnerId;
        public void SetStatus(AssocStatus status, bool notifyOwningNetwork, bool setInOwnedActions)
        {
            W(); Status = status;
            if (notifyOwningNetwork && OwningNetwork.Peek() is AssocAction n && n != this && status != AssocStatus.IsUpToDateAssocStatus) n.Status = AssocStatus.ChangedTransitivelyAssocStatus;
            if (setInOwnedActions && this is AssocNetwork net) foreach (ObjectId a in net.GetActions) if (a.Peek() is AssocAction x) x.Status = status;
        }
        public ObjectIdCollection GetDependencies(bool readDependencies, bool writeDependencies)
            => new ObjectIdCollection(deps.Select(h => new ObjectId(db, h)).Where(id => id.Peek() is AssocDependency d && (d.IsReadDependency && readDependencies || d.IsWriteDependency && writeDependencies)));
        internal AssocDependency AddDependency(ObjectId on, bool read, bool write)
        {
            var d = new AssocDependency { IsReadDependency = read, IsWriteDependency = write }; db.AddObject(d, this); d.owningAction = handle; d.DependentOnObject = on; deps.Add(d.handle);
            on.Peek()?.AddPersistentReactor(d.ObjectId); return d;
        }
        public static ObjectIdCollection GetActionsDependentOnObject(DBObject obj, bool readDependenciesWanted, bool writeDependenciesWanted)
        {
            var r = new ObjectIdCollection(); if (obj?.Database == null) return r;
            foreach (ObjectId id in obj.GetPersistentReactorIds()) if (id.Peek() is AssocDependency d && !d.IsErased && (d.IsReadDependency && readDependenciesWanted || d.IsWriteDependency && writeDependenciesWanted) && !r.Contains(d.OwningAction)) r.Add(d.OwningAction);
            return r;
        }
        internal virtual void Evaluate() { }
    }
    public class AssocDependency : DBObject
    {
        internal long owningAction;
        public ObjectId OwningAction => owningAction == 0 || db == null ? ObjectId.Null : new ObjectId(db, owningAction);
        public ObjectId DependentOnObject { get; internal set; }
        public CompoundObjectId DependentOnCompoundObject => new CompoundObjectId(DependentOnObject);
        public bool IsAttachedToObject => !DependentOnObject.IsNull;
        public bool IsReadDependency { get; internal set; } = true;
        public bool IsWriteDependency { get; internal set; }
        public AssocStatus Status { get; internal set; }
    }
    public class AssocNetwork : AssocAction
    {
        internal readonly List<long> actions = new();
        public ObjectIdCollection GetActions => new ObjectIdCollection(actions.Select(h => new ObjectId(db, h)).Where(i => i.Peek() is DBObject o && !o.IsErased));
        public void AddAction(ObjectId actionId, bool alsoSetAsDatabaseOwner) { W(); if (!actions.Contains(actionId.H)) actions.Add(actionId.H); if (alsoSetAsDatabaseOwner && actionId.Peek() is DBObject o) o.OwnerId = ObjectId; }
        public void RemoveAction(ObjectId actionId, bool alsoEraseIt) { W(); actions.Remove(actionId.H); if (alsoEraseIt) actionId.Peek()?.Erase(); }
        const string Key = "ACAD_ASSOCNETWORK";
        public static ObjectId GetInstanceFromDatabase(Database db, bool createIfDoesNotExist, string dictionaryKey)
            => GetInstanceFromObject(db.ModelSpaceId, createIfDoesNotExist, true, dictionaryKey);
        /// <summary>
        /// The addToTopLevelNetwork flag is ignored in this stub, so a network created for an
        /// object is never added to the database's top-level network. In the Teigha API, passing
        /// true adds it there.
        /// </summary>
        public static ObjectId GetInstanceFromObject(ObjectId owner, bool createIfDoesNotExist, bool addToTopLevelNetwork, string dictionaryKey)
        {
            var o = owner.Peek() ?? throw new Exception(ErrorStatus.NullObjectId);
            var key = string.IsNullOrEmpty(dictionaryKey) ? Key : dictionaryKey;
            if (!o.ExtensionDictionary.IsNull && o.ExtensionDictionary.Peek() is DBDictionary d && d.Contains(key)) return d.GetAt(key);
            if (!createIfDoesNotExist) return ObjectId.Null;
            if (o.ExtensionDictionary.IsNull) o.CreateExtensionDictionary();
            var dict = (DBDictionary)o.ExtensionDictionary.Peek(); var n = new AssocNetwork(); return dict.SetAt(key, n);
        }
        internal override void Evaluate() { foreach (ObjectId a in GetActions) if (a.Peek() is AssocAction x && x.Status != AssocStatus.IsUpToDateAssocStatus) { x.Evaluate(); x.Status = AssocStatus.IsUpToDateAssocStatus; } }
    }
    public class AssocVariable : AssocAction
    {
        public string Name { get; set; } = "";
        public string Expression { get; private set; } = "";
        public ObjectId EvaluatorId { get; set; }
        public string Description { get; set; } = "";
        double value0;
        public ResultBuffer Value => new ResultBuffer(new TypedValue(40, Eval(Expression, new HashSet<long> { handle }, out var v) ? v : value0));
        /// <summary>Renames; with <paramref name="updateReferencingExpressions"/> the other variables of its network that name it follow.</summary>
        public void SetName(string name, bool updateReferencingExpressions)
        {
            W(); var old = Name; Name = name; if (!updateReferencingExpressions || string.IsNullOrEmpty(old)) return;
            foreach (var o in Siblings().Where(o => o != this)) { var e = System.Text.RegularExpressions.Regex.Replace(o.Expression, $@"\b{System.Text.RegularExpressions.Regex.Escape(old)}\b", name); if (e != o.Expression) { o.W(); o.Expression = e; } }
        }
        public ErrorStatus ValidateNameAndExpression(string name, string expression, ref string errorMessage)
        {
            errorMessage = string.IsNullOrWhiteSpace(name) || !char.IsLetter(name[0]) ? "Invalid name" : !Eval(expression, new HashSet<long> { handle }, out _) ? "Invalid expression" : "";
            return errorMessage.Length > 0 ? ErrorStatus.InvalidInput : ErrorStatus.OK;
        }
        /// <summary>
        /// This stub ignores both flags. A name that leads back to this variable makes Eval fail,
        /// so a cyclic expression always throws here, and Relink always rebuilds the read
        /// dependencies. In the Teigha API the flags decide whether cycles are checked and whether
        /// dependent objects are updated.
        /// </summary>
        public void SetExpression(string expression, ObjectId evaluatorId, bool checkForCyclicalDependencies, bool updateDependentOnObjects, ref string errorMessage)
        {
            if (!Eval(expression, new HashSet<long> { handle }, out var v)) { errorMessage = "Invalid expression"; throw new Exception(ErrorStatus.InvalidInput, errorMessage); }
            W(); Expression = expression; EvaluatorId = evaluatorId; value0 = v; errorMessage = ""; Relink();
        }
        /// <summary>Sets the expression as given (its owner has checked it).</summary>
        internal void Store(string expression) { W(); Expression = expression ?? ""; if (Eval(Expression, new HashSet<long> { handle }, out var v)) value0 = v; Relink(); }
        IEnumerable<AssocVariable> Siblings() => OwnerId.Peek() is AssocNetwork n ? n.GetActions.Cast<ObjectId>().Select(i => i.Peek()).OfType<AssocVariable>() : Enumerable.Empty<AssocVariable>();
        /// <summary>Plain arithmetic over numbers and the names of the other variables of its network.</summary>
        bool Eval(string expression, HashSet<long> seen, out double value)
        {
            value = 0; if (string.IsNullOrWhiteSpace(expression)) return false; bool ok = true; var others = Siblings().ToList();
            var text = System.Text.RegularExpressions.Regex.Replace(expression, @"[A-Za-z_][A-Za-z0-9_]*", m =>
            {
                var o = others.FirstOrDefault(x => string.Equals(x.Name, m.Value, StringComparison.OrdinalIgnoreCase));
                if (o == null || !seen.Add(o.handle) || !o.Eval(o.Expression, seen, out var x)) { ok = false; return "0"; }
                seen.Remove(o.handle); return "(" + x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ")";
            });
            return ok && Field.TryCompute(text, out value);
        }
        /// <summary>A variable reads the variables its expression names: one read dependency on each.</summary>
        void Relink()
        {
            if (db == null) return;
            foreach (var d in deps.Select(h => db.Find(h)).OfType<AssocDependency>().Where(d => !d.IsErased).ToList()) { d.Erase(); d.DependentOnObject.Peek()?.RemovePersistentReactor(d.ObjectId); deps.Remove(d.handle); }
            var names = System.Text.RegularExpressions.Regex.Matches(Expression, @"[A-Za-z_][A-Za-z0-9_]*").Select(m => m.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var o in Siblings().Where(o => o != this && names.Contains(o.Name))) AddDependency(o.ObjectId, true, false);
        }
        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            if (erasing && db != null) foreach (var d in deps.Select(h => db.Find(h)).OfType<AssocDependency>().Where(d => !d.IsErased).ToList()) d.Erase();
        }
    }
    public class Assoc2dConstraintGroup : AssocAction { public Plane WorkPlane { get; set; } = new Plane(); }

    public class AssocManager : DBObject
    {
        /// <summary>Evaluates the actions that are not up to date; true when some evaluation ran.</summary>
        public static bool EvaluateTopLevelNetwork(Database database, AssocEvaluationCallback callback, int callbackOrder)
        {
            // This stub ignores callback and callbackOrder. It evaluates each changed action in
            // the order the database lists its objects, not in dependency order. The Teigha
            // framework evaluates the top-level network in dependency order and reports its
            // progress to the callback.
            bool ran = false;
            foreach (var a in database.Objects.OfType<AssocAction>().Where(a => a is not AssocNetwork && !((DBObject)a).IsErased && a.Status != AssocStatus.IsUpToDateAssocStatus).ToList()) { a.Evaluate(); a.Status = AssocStatus.IsUpToDateAssocStatus; ran = true; }
            foreach (var n in database.Objects.OfType<AssocNetwork>().Where(n => !n.IsErased)) n.Status = AssocStatus.IsUpToDateAssocStatus;
            return ran;
        }
    }

    public struct ItemLocator
    {
        public ItemLocator(int itemIndex, int rowIndex, int levelIndex) { ItemIndex = itemIndex; RowIndex = rowIndex; LevelIndex = levelIndex; }
        public int ItemIndex { get; }
        public int RowIndex { get; }
        public int LevelIndex { get; }
        public int this[int i] => i == 0 ? ItemIndex : i == 1 ? RowIndex : LevelIndex;
        public override string ToString() => $"{ItemIndex},{RowIndex},{LevelIndex}";
    }

    public abstract class AssocArrayParameters : DBObject
    {
        internal AssocArray owner;
        public AssocArray Owner => owner;
        protected void Changed() { if (owner != null) owner.Status = AssocStatus.ChangedDirectlyAssocStatus; }
        internal abstract IEnumerable<(ItemLocator, Matrix3d)> Items(Point3d basePoint);
    }
    public abstract class AssocArrayCommonParameters : AssocArrayParameters
    {
        int items = 1, rows = 1, levels = 1; double rowSp, levelSp, rowElev;
        public int ItemCount { get => items; set { items = value; Changed(); } }
        public int RowCount { get => rows; set { rows = value; Changed(); } }
        public int LevelCount { get => levels; set { levels = value; Changed(); } }
        public double RowSpacing { get => rowSp; set { rowSp = value; Changed(); } }
        public double LevelSpacing { get => levelSp; set { levelSp = value; Changed(); } }
        public double RowElevation { get => rowElev; set { rowElev = value; Changed(); } }
        public Vector3d BaseNormal { get; set; } = Vector3d.ZAxis;
        public VertexRef BasePoint { get; set; } = new VertexRef(Point3d.Origin);
        protected AssocArrayCommonParameters(double rowSpacing, double levelSpacing, int itemCount, int rowCount, int levelCount, double rowElevation)
        { rowSp = rowSpacing; levelSp = levelSpacing; items = itemCount; rows = rowCount; levels = levelCount; rowElev = rowElevation; }
        protected IEnumerable<ItemLocator> Grid() { for (int l = 0; l < levels; l++) for (int r = 0; r < rows; r++) for (int i = 0; i < items; i++) yield return new ItemLocator(i, r, l); }
        protected Vector3d Lift(ItemLocator p) => BaseNormal.GetNormal() * (p.LevelIndex * levelSp + p.RowIndex * rowElev);
    }
    public class AssocArrayRectangularParameters : AssocArrayCommonParameters
    {
        public AssocArrayRectangularParameters(double columnSpacing, double rowSpacing, double levelSpacing, int columnCount, int rowCount, int levelCount, double rowElevation, double axesAngle)
            : base(rowSpacing, levelSpacing, columnCount, rowCount, levelCount, rowElevation) { ColumnSpacing = columnSpacing; AxesAngle = axesAngle; }
        public int ColumnCount { get => ItemCount; set => ItemCount = value; }
        public double ColumnSpacing { get; set; }
        public double AxesAngle { get; set; } = 90;
        public Vector3d XAxisDirection { get; set; } = Vector3d.XAxis;
        public Vector3d YAxisDirection { get => XAxisDirection.RotateBy(AxesAngle * Math.PI / 180, BaseNormal); set => AxesAngle = XAxisDirection.GetAngleTo(value, BaseNormal) * 180 / Math.PI; }
        internal override IEnumerable<(ItemLocator, Matrix3d)> Items(Point3d b) => Grid().Select(p => (p, Matrix3d.Displacement(XAxisDirection.GetNormal() * (p.ItemIndex * ColumnSpacing) + YAxisDirection.GetNormal() * (p.RowIndex * RowSpacing) + Lift(p))));
    }
    public class AssocArrayPolarParameters : AssocArrayCommonParameters
    {
        public enum ArcDirection { Clockwise = 0, CounterClockwise = 1 }
        public AssocArrayPolarParameters(double angleBetweenItems, double rowSpacing, double levelSpacing, int itemCount, int rowCount, int levelCount, double rowElevation)
            : base(rowSpacing, levelSpacing, itemCount, rowCount, levelCount, rowElevation) { AngleBetweenItems = angleBetweenItems; }
        public double AngleBetweenItems { get; set; }
        public double FillAngle { get => AngleBetweenItems * Math.Max(0, ItemCount - 1); set => AngleBetweenItems = ItemCount > 1 ? value / (ItemCount - 1) : value; }
        public double StartAngle { get; set; }
        public double Radius { get; set; }
        public bool RotateItems { get; set; } = true;
        public ArcDirection Direction { get; set; } = ArcDirection.CounterClockwise;
        internal override IEnumerable<(ItemLocator, Matrix3d)> Items(Point3d center)
        {
            var n = BaseNormal.GetNormal(); double sign = Direction == ArcDirection.Clockwise ? -1 : 1;
            foreach (var p in Grid())
            {
                var ang = sign * p.ItemIndex * AngleBetweenItems * Math.PI / 180; var rot = Matrix3d.Rotation(ang, n, center);
                var m = RotateItems ? rot : Matrix3d.Displacement(Point3d.Origin.TransformBy(rot) - Point3d.Origin + (center.TransformBy(rot) - center) * 0);
                if (!RotateItems) { var c0 = center + Vector3d.XAxis * Radius; m = Matrix3d.Displacement(c0.TransformBy(rot) - c0); }
                yield return (p, Matrix3d.Displacement(Lift(p)) * m);
            }
        }
    }
    public class AssocArrayPathParameters : AssocArrayCommonParameters
    {
        public enum MethodType { Divide = 0, Measure = 1 }
        public AssocArrayPathParameters(double itemSpacing, double rowSpacing, double levelSpacing, int itemCount, int rowCount, int levelCount, double rowElevation)
            : base(rowSpacing, levelSpacing, itemCount, rowCount, levelCount, rowElevation) { ItemSpacing = itemSpacing; }
        public double ItemSpacing { get; set; }
        public MethodType Method { get; set; } = MethodType.Measure;
        public EdgeRef Path { get; set; }
        public bool AlignItems { get; set; } = true;
        public bool PathDirection { get; set; } = true;
        public double StartOffset { get; set; }
        public double EndOffset { get; set; }
        internal override IEnumerable<(ItemLocator, Matrix3d)> Items(Point3d b)
        {
            var c = Path?.Curve ?? throw new Exception(ErrorStatus.InvalidInput); var iv = c.GetInterval(); double len = c.GetLength(iv.LowerBound, iv.UpperBound);
            double step = Method == MethodType.Divide ? (ItemCount > 1 ? (len - StartOffset - EndOffset) / (ItemCount - 1) : 0) : ItemSpacing;
            var start = c.EvaluatePoint(PathDirection ? iv.LowerBound : iv.UpperBound); var t0 = Tangent(c, PathDirection ? iv.LowerBound : iv.UpperBound);
            foreach (var p in Grid())
            {
                double d = StartOffset + p.ItemIndex * step; if (!PathDirection) d = len - d;
                double t = Param(c, iv, len, d); var at = c.EvaluatePoint(t); var m = Matrix3d.Displacement(at - start);
                if (AlignItems) { var tg = Tangent(c, t); var a = Math.Atan2(tg.Y, tg.X) - Math.Atan2(t0.Y, t0.X); m = Matrix3d.Displacement(at - start) * Matrix3d.Rotation(a, Vector3d.ZAxis, start); }
                var side = Tangent(c, t).CrossProduct(BaseNormal).GetNormal() * -(p.RowIndex * RowSpacing);
                yield return (p, Matrix3d.Displacement(Lift(p) + side) * m);
            }
        }
        static Vector3d Tangent(Curve3d c, double t) { var iv = c.GetInterval(); var h = (iv.UpperBound - iv.LowerBound) * 1e-6; return (c.EvaluatePoint(Math.Min(iv.UpperBound, t + h)) - c.EvaluatePoint(Math.Max(iv.LowerBound, t - h))).GetNormal(); }
        static double Param(Curve3d c, Interval iv, double len, double d)
        {
            double lo = iv.LowerBound, hi = iv.UpperBound; d = Math.Clamp(d, 0, len);
            for (int i = 0; i < 60; i++) { var mid = (lo + hi) / 2; if (c.GetLength(iv.LowerBound, mid) < d) lo = mid; else hi = mid; }
            return (lo + hi) / 2;
        }
    }

    /// <summary>Associative array: a block reference whose block holds transformed copies of the source entities.</summary>
    public class AssocArray : AssocAction
    {
        internal long root, sourceBlock; internal AssocArrayParameters parameters; internal Point3d basePoint; readonly HashSet<string> erasedItems = new();
        public ObjectId EntityId => root == 0 || db == null ? ObjectId.Null : new ObjectId(db, root);
        public ObjectIdCollection SourceEntities => new ObjectIdCollection((db?.Find(sourceBlock) as BlockTableRecord)?.Cast<ObjectId>() ?? Enumerable.Empty<ObjectId>());
        public AssocArrayParameters GetParameters() => parameters;
        public static bool IsAssociativeArray(ObjectId entityId) => GetAssociativeArray(entityId) != null;
        public static AssocArray GetAssociativeArray(ObjectId entityId)
        {
            var e = entityId.Peek(); if (e == null) return null;
            foreach (ObjectId id in e.GetPersistentReactorIds()) if (id.Peek() is AssocArray a && !((DBObject)a).IsErased && a.root == entityId.H) return a;
            return null;
        }
        public static AssocArray CreateArray(ObjectIdCollection sourceEntities, VertexRef basePoint, AssocArrayParameters parameters)
        {
            if (sourceEntities == null || sourceEntities.Count == 0 || parameters == null) throw new Exception(ErrorStatus.InvalidInput);
            var first = sourceEntities[0].Peek() as Entity ?? throw new Exception(ErrorStatus.InvalidInput); var db = first.Database; var space = first.OwnerId.Peek() as BlockTableRecord ?? throw new Exception(ErrorStatus.NotInDatabase);
            var bt = (BlockTable)db.BlockTableId.Peek(); var tr = db.TransactionManager.TopTransaction;
            string Anon() { int i = 1; while (bt.Has("*U" + i)) i++; return "*U" + i; }
            var src = new BlockTableRecord { Name = Anon() }; bt.UpgradeOpen(); bt.Add(src); tr?.AddNewlyCreatedDBObject(src, true);
            foreach (ObjectId id in sourceEntities) { var e = (Entity)id.Peek(); var c = (Entity)e.Clone(); src.AppendEntity(c); tr?.AddNewlyCreatedDBObject(c, true); e.UpgradeOpen(); e.Erase(); }
            var blk = new BlockTableRecord { Name = Anon() }; bt.Add(blk); tr?.AddNewlyCreatedDBObject(blk, true);
            var br = new BlockReference(Point3d.Origin, blk.ObjectId) { Layer = first.Layer }; space.UpgradeOpen(); space.AppendEntity(br); tr?.AddNewlyCreatedDBObject(br, true);
            var a = new AssocArray { root = br.handle, sourceBlock = src.handle, parameters = parameters, basePoint = (basePoint ?? new VertexRef(Point3d.Origin)).Point };
            var net = (AssocNetwork)AssocNetwork.GetInstanceFromDatabase(db, true, "").Peek(); net.UpgradeOpen();
            db.AddObject(a, net); tr?.AddNewlyCreatedDBObject(a, true); net.AddAction(a.ObjectId, true); a.ActionBody = br.ObjectId;
            db.AddObject(parameters, a); tr?.AddNewlyCreatedDBObject(parameters, true); parameters.owner = a;
            br.AddPersistentReactor(a.ObjectId); a.AddDependency(br.ObjectId, true, true);
            a.Evaluate(); return a;
        }
        public ItemLocator[] getItems(bool skipErased) => parameters.Items(basePoint).Select(i => i.Item1).Where(l => !skipErased || !erasedItems.Contains(l.ToString())).ToArray();
        public Matrix3d GetItemTransform(ItemLocator locator) => parameters.Items(basePoint).FirstOrDefault(i => i.Item1.ToString() == locator.ToString()).Item2;
        public new bool IsErased(ItemLocator locator) => erasedItems.Contains(locator.ToString());
        public void SetItemErased(ItemLocator locator, bool erase) { if (erase) erasedItems.Add(locator.ToString()); else erasedItems.Remove(locator.ToString()); Status = AssocStatus.ChangedDirectlyAssocStatus; }
        internal override void Evaluate()
        {
            if (db?.Find(root) is not BlockReference br || br.Btr is not BlockTableRecord blk) return;
            foreach (ObjectId id in blk.Cast<ObjectId>().ToList()) id.Peek()?.Erase();
            var sources = SourceEntities.Cast<ObjectId>().Select(i => i.Peek() as Entity).Where(e => e != null && !e.IsErased).ToList();
            foreach (var (loc, m) in parameters.Items(basePoint)) { if (erasedItems.Contains(loc.ToString())) continue; foreach (var e in sources) { var c = (Entity)e.Clone(); c.Transform(m); blk.AppendEntity(c); } }
        }
    }
}
