// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    // deep clone / wblock clone: copies objects with their owned children, then maps references to the copies
    public partial class Database
    {
        /// <summary>
        /// Copies objects into the owner's database. Each source is cloned with its owned children
        /// under the given owner, and every pair is recorded in the mapping. References in the
        /// copies are then rewritten to point to the copies or, when they come from another
        /// database, to symbol records matched by name or copied in. DeepCloneObjects always uses
        /// Ignore and discards deferXlation, so unlike the host API, translation is never deferred.
        /// </summary>
        public void DeepCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping mapping, bool deferXlation) => CloneObjects(ids, owner, mapping, DuplicateRecordCloning.Ignore, false);
        /// <summary>
        /// deferTranslation is ignored here too: references are translated before this call
        /// returns, whereas the host API leaves them untranslated when the flag is true.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation) => CloneObjects(ids, owner, mapping, cloning, true);
        void CloneObjects(ObjectIdCollection ids, ObjectId ownerId, IdMapping map, DuplicateRecordCloning drc, bool wblock)
        {
            var target = ownerId.Db ?? throw new Exception(ErrorStatus.NullObjectId); var owner = target.Find(ownerId.H) ?? throw new Exception(ErrorStatus.InvalidObjectId);
            map.OriginalDatabase = this; map.DestinationDatabase = target; map.DuplicateRecordCloning = drc;
            RaiseDeepClone(map, wblock);
            var pairs = new Dictionary<long, DBObject>(); var clones = new List<DBObject>();
            owner.W();
            foreach (ObjectId id in ids) { var src = id.Peek() ?? throw new Exception(ErrorStatus.InvalidObjectId); var c = Tree(src, owner, target, map, true, pairs, clones); owner.Adopt(c); }
            foreach (var c in clones) Translate(c, target, pairs, map, drc);
        }
        static DBObject Tree(DBObject src, DBObject owner, Database target, IdMapping map, bool primary, Dictionary<long, DBObject> pairs, List<DBObject> clones)
        {
            var c = Snap.Clone(src); c.db = null; c.handle = 0; c.erased = false; c.reactors = null;
            target.AddObject(c, owner); pairs[src.handle] = c; clones.Add(c);
            map.Add(new IdPair(src.ObjectId, c.ObjectId, true, primary, true));
            foreach (var h in src.Children().ToList()) if (src.db.Find(h) is DBObject child && !child.erased) Tree(child, c, target, map, false, pairs, clones);
            return c;
        }
        static readonly HashSet<string> handleFields = new() { "xdict", "btr", "layout", "beginH", "endH", "drawOrder", "linetype", "material", "plotStyle", "btrH" };
        static void Translate(DBObject c, Database target, Dictionary<long, DBObject> pairs, IdMapping map, DuplicateRecordCloning drc)
        {
            var src = map.map.Values.First(p => p.Value.H == c.handle).Key; var srcDb = src.Db;
            long H(long h) { if (h == 0) return 0; if (pairs.TryGetValue(h, out var n)) return n.handle; return srcDb == target ? h : Foreign(srcDb.Find(h), target, pairs, map, drc)?.handle ?? 0; }
            foreach (var f in Snap.Fields(c.GetType()))
            {
                var v = f.GetValue(c);
                if (f.FieldType == typeof(long) && handleFields.Contains(f.Name)) f.SetValue(c, H((long)v));
                else if (v is List<long> l) f.SetValue(c, l.Where(h => pairs.ContainsKey(h) || srcDb == target).Select(H).ToList());
                else if (v is List<KeyValuePair<string, long>> kv) f.SetValue(c, kv.Where(p => pairs.ContainsKey(p.Value) || srcDb == target).Select(p => new KeyValuePair<string, long>(p.Key, H(p.Value))).ToList());
                else if (v is ObjectId id && id.Db == srcDb && !id.IsNull) { var h = H(id.H); f.SetValue(c, h == 0 ? ObjectId.Null : new ObjectId(target, h)); }
            }
            if (srcDb != target && c is Entity e) { Named(srcDb.LayerTable.Get(e.layer).Peek(), target.LayerTable.Get(e.layer).Peek(), target, pairs, map, drc); Named(srcDb.LinetypeTable.Get(e.linetype).Peek(), target.LinetypeTable.Get(e.linetype).Peek(), target, pairs, map, drc); }
        }
        // an entity names its layer and linetype: a same-named target record is reused (mapped, not cloned), a missing one is copied in
        static void Named(DBObject o, DBObject existing, Database target, Dictionary<long, DBObject> pairs, IdMapping map, DuplicateRecordCloning drc)
        {
            if (o == null || pairs.ContainsKey(o.handle)) return;
            if (existing == null) { Foreign(o, target, pairs, map, drc); return; }
            pairs[o.handle] = existing; map.Add(new IdPair(o.ObjectId, existing.ObjectId, false, false, true));
            if (o is LayerTableRecord l && l.LinetypeObjectId.Peek() is LinetypeTableRecord lt) Named(lt, target.LinetypeTable.Get(lt.name).Peek(), target, pairs, map, drc);
        }
        // a referenced object of another database: a symbol record is matched by name or copied in (with its content)
        static DBObject Foreign(DBObject o, Database target, Dictionary<long, DBObject> pairs, IdMapping map, DuplicateRecordCloning drc)
        {
            if (o == null) return null; if (pairs.TryGetValue(o.handle, out var done)) return done;
            if (o is not SymbolTableRecord r || o.Owner is not SymbolTable st) return null;
            var table = (SymbolTable)target.Find(st is BlockTable ? target.bt : st is LayerTable ? target.lt : st is LinetypeTable ? target.ltt : st is TextStyleTable ? target.tst : st is DimStyleTable ? target.dst : st is RegAppTable ? target.rat : 0);
            if (table == null) return null;
            var existing = table.Get(r.name).Peek();
            if (existing != null && (drc == DuplicateRecordCloning.Ignore || drc == DuplicateRecordCloning.NotApplicable || r is BlockTableRecord b && b.IsLayout)) { pairs[o.handle] = existing; map.Add(new IdPair(o.ObjectId, existing.ObjectId, false, false, true)); return existing; }
            var clones = new List<DBObject>(); table.W();
            var c = Tree(o, table, target, map, false, pairs, clones); var cr = (SymbolTableRecord)c;
            if (existing != null) { if (drc == DuplicateRecordCloning.Replace) existing.erased = true; else { int i = 0; var n = r.name; while (table.Has(cr.name = "$" + i + "$" + n)) i++; } }
            table.recs.Add(c.handle);
            foreach (var x in clones) Translate(x, target, pairs, map, drc);
            return c;
        }
    }
}
