/*
 * Turns a batch of modify operations into one Resolved record by walking every handle each
 * operation references, in operation order, inside the caller's transaction. Each distinct handle
 * is parsed as hex, looked up and required to be a live entity, then sorted once: point-cloud
 * insertions, block references other than tables, or 3D solids whose group membership is captured.
 * Once all handles are known, each non-point-cloud entity goes to the hatch collector together
 * with every operation that names it. Finally the legacy polyline and single-solid replacement
 * plans are prepared from the record built so far.
 */
using System.Globalization;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class CadModifier
{
    /// <summary>
    /// Resolves every handle an edit batch references (targets, boundaries and tools) to a live
    /// entity of this drawing, the layer and linetype named by property edits, the block
    /// insertions to move with their attributes, the point clouds left to their own route, the
    /// group memberships and curve-following hatches to verify, and the legacy polyline and solid
    /// replacement plans.
    /// </summary>
    public static Resolved Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var model = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var sources = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
        var properties = new Dictionary<int, PropertyIds>();
        var blocks = new Dictionary<string, CadBlockMover.Resolved>(StringComparer.Ordinal);
        var pointClouds = new HashSet<string>(StringComparer.Ordinal);
        var groups = new CadSolidGroupMembership();
        var hatches = new CadCurveHatchFollowers();
        // A null name means the property is unchanged and gives a null id; a missing or dependent
        // (xref-bound) record throws with the caller's code.
        ObjectId Symbol(ObjectId tableId, string? name, string code)
        {
            if (name is null) return ObjectId.Null;
            var table = (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead);
            if (!table.Has(name)) throw new DomainException(code, "The named record does not exist in this drawing.", false, new { name });
            var id = table[name];
            if (((SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead)).IsDependent) throw new DomainException(code, "Dependent records cannot be assigned.", false, new { name });
            return id;
        }
        for (var index = 0; index < args.Operations.Length; index++)
        {
            var operation = args.Operations[index];
            foreach (var handle in EditReferences.All(operation))
            {
                cancel();
                // A handle already resolved for an earlier operation is skipped, so each entity is
                // classified and captured once.
                if (sources.ContainsKey(handle)) continue;
                // Example: handle "2A" parses to 42. A parse failure, an unknown handle, an erased
                // id or a non-entity object all give the same OBJECT_NOT_FOUND with the operation
                // index.
                if (!ulong.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var raw)
                    || !db.TryGetObjectId(new Handle(unchecked((long)raw)), out var id)
                    || id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased
                    || tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
                    throw new DomainException("OBJECT_NOT_FOUND", "A referenced entity is not a live entity of the active drawing.", false, new { operation_index = index, handle });
                sources.Add(handle, id);
                // Point clouds are tested first; Table derives from BlockReference, hence the
                // explicit exclusion from block moves.
                if (PointCloudDiscovery.IsInsertion(id)) pointClouds.Add(handle);
                else if (entity is BlockReference block && entity is not Table) blocks.Add(handle, CadBlockMover.Resolve(block, db, tr, model, cancel));
                else if (entity is Solid3d solid) groups.Capture(solid, tr, cancel);
            }
            // Keyed by operation index, so two property edits keep separate ids even when they
            // name the same layer.
            if (operation is PropertiesSpec change)
                properties[index] = new PropertyIds(Symbol(db.LayerTableId, change.Properties.Layer, "LAYER_UNAVAILABLE"),
                    Symbol(db.LinetypeTableId, change.Properties.Linetype, "LINETYPE_UNAVAILABLE"));
        }
        foreach (var source in sources)
        {
            cancel();
            // Point-cloud insertions are left out of hatch-follower collection.
            if (pointClouds.Contains(source.Key)) continue;
            hatches.Collect((Entity)tr.GetObject(source.Value, OpenMode.ForRead),
                args.Operations.Where(operation => EditReferences.All(operation).Contains(source.Key, StringComparer.Ordinal)).ToArray(), tr, cancel);
        }
        var resolved = new Resolved(model, sources, properties, blocks, new HashSet<string>(StringComparer.Ordinal), pointClouds,
            new Dictionary<string, ObjectId>(StringComparer.Ordinal), groups, hatches);
        // The legacy and solid replacement plans are attached through with-copies only when they
        // apply; the solid plan needs the batch to be exactly one SolidReplacement409 with exactly
        // one target, whose handles are already in sources.
        var legacy = CadLegacyPolyline408.Prepare(args, resolved, tr, cancel);
        if (legacy.Sources.Count > 0) resolved = resolved with { LegacyPolyline = legacy };
        if (args.Operations is [SolidReplacement409 replacement] && replacement.Targets.Length == 1)
            resolved = resolved with
            {
                SolidReplacement = CadSolidReplacement409.Prepare(replacement, db, tr, sources[replacement.Targets[0]], sources[replacement.SourceHandle], cancel)
            };
        return resolved;
    }
}

/// <summary>Entity kinds named by query summaries that need a dedicated reader.</summary>
internal enum QueryType { Unknown, PointCloud }
