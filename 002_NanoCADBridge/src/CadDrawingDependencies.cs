/*
 * Reports what a selected drawing entity is linked to. A block insertion yields every direct
 * insertion of its definition. A curve yields one entry per persistent reactor, classed as an
 * associative hatch, an associated dimension, a selection group, another reactor or an unresolved
 * reactor. Every read goes through the transaction and cancel callback given at construction, and
 * the cancel callback runs before each loop item. Hatch inventories are cached on the instance, so
 * a hatch reached from several curves is scanned once.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed class CadDrawingDependencies
{
    private Transaction _transaction;
    private Action _cancel;
    /// <summary>
    /// Only complete inventories are stored here. A hatch whose loop holds an unusable boundary is
    /// not cached, so it is scanned again each time it is reached.
    /// </summary>
    private readonly Dictionary<ObjectId, HatchInventory> _hatches = [];
    public CadDrawingDependencies(Transaction tr, Action cancel) { _transaction = tr; _cancel = cancel; }

    private static string Handle(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// An id counts as usable only if all four checks pass. Nothing is opened through an id that
    /// fails them.
    /// </summary>
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;

    /// <summary>
    /// Block insertions are checked first. Any entity that is neither a block insertion nor a curve
    /// gets a not_applicable result rather than an exception.
    /// </summary>
    internal object Read(Entity entity)
    {
        if (entity is BlockReference insertion) return Block(insertion, _transaction, _cancel);
        if (entity is not Curve) return new { kind = "not_applicable", reason = "Select a drawing curve or block insertion." };
        var links = new List<object>();
        // Each link is passed to the budget before it joins the list, so the capacity check covers
        // every link that is returned.
        var budget = new SerializedCapacity357(237568, _cancel);
        using var reactors = entity.GetPersistentReactorIds();
        foreach (ObjectId id in reactors)
        {
            _cancel();
            object link;
            // An unusable reactor is recorded without a handle and is never opened.
            if (!Live(id)) link = new { kind = "unresolved_reactor", reason = "Native reactor identity is unavailable." };
            else
            {
                // Only domain errors whose code starts with UNSUPPORTED_ are turned into
                // unresolved entries, with the handle and message. Platform errors are recorded by
                // their status name, unless that name contains "Lock". Every other failure
                // propagates out of Read.
                try
                {
                    var other = _transaction.GetObject(id, OpenMode.ForRead);
                    link = ReadLink(entity, other);
                }
                catch (DomainException e) when (e.Error.code.StartsWith("UNSUPPORTED_", StringComparison.Ordinal)) { link = new { kind = "unresolved_reactor", handle = Handle(id), reason = e.Message }; }
                catch (Teigha.Runtime.Exception e) when (!e.ErrorStatus.ToString().Contains("Lock", StringComparison.OrdinalIgnoreCase)) { link = new { kind = "unresolved_reactor", handle = Handle(id), reason = e.ErrorStatus.ToString() }; }
            }
            budget.Add(link);
            links.Add(link);
        }
        return new
        {
            kind = "selected_curve_persistent_reactors",
            curve = Handle(entity.ObjectId),
            links
        };
    }

    /// <summary>
    /// Targets are classified in a fixed order: hatch, then native dimension association, then
    /// group, then any other object.
    /// </summary>
    private object ReadLink(Entity source, DBObject target)
    {
        string handle = Handle(target.ObjectId);
        if (target is Hatch hatch)
        {
            if (!_hatches.TryGetValue(hatch.ObjectId, out HatchInventory? inventory))
            {
                inventory = ReadHatch(hatch, handle);
                if (inventory is null) return new { kind = "unresolved_reactor", handle, reason = "Hatch loop contains an unavailable boundary." };
                _hatches.Add(hatch.ObjectId, inventory);
            }
            // The link must be reciprocal. The curve must be a boundary source of some loop, the
            // hatch must be associative, and both must share an owner. A hatch in another block
            // table record than the curve is unresolved even when its loop lists the curve.
            return inventory.Sources.Contains(source.ObjectId) && hatch.Associative &&
                hatch.OwnerId == source.OwnerId
                ? inventory.AssociatedLink
                : new { kind = "unresolved_reactor", handle, reason = "The Hatch has no reciprocal local associative loop for this source." };
        }
        // The binding, when one is returned, is disposed in the finally block on every return
        // path.
        var dimAssoc = CadNativeDimAssocBinding434.TryBind(target);
        try
        {
            if (dimAssoc is not null)
            {
                var dimension = dimAssoc.Value.DimObjId;
                // The dimension must be usable, must open as a Dimension and must share the
                // curve's owner before its association is captured.
                if (Live(dimension) && _transaction.GetObject(dimension, OpenMode.ForRead) is Dimension dim &&
                    dim.OwnerId == source.OwnerId)
                {
                    var snapshot = CadDimensionAssociation385.Capture(dim, source.Database, _transaction, _cancel);
                    // The captured association must be this very reactor target and must be
                    // active. Otherwise the code falls through to the unresolved result.
                    if (snapshot.Association == target.ObjectId && snapshot.Active)
                    {
                        // Only points taken from this curve are kept. An empty set also ends in
                        // the unresolved result.
                        var points = snapshot.Points.Where(p => p.Source == source.ObjectId)
                            .Select(p => new { role = p.Role, snap = p.Snap.ToString() }).ToArray();
                        if (points.Length > 0)
                            return new
                            {
                                kind = "associated_dimension",
                                dimension = Handle(dimension),
                                association = handle,
                                points,
                                radiusLeader = source is Circle && dim is DiametricDimension diameter
                                    ? (object?)CadDimensionAssociation385.CircleLabelCondition(diameter) : null
                            };
                    }
                }
                return new { kind = "unresolved_reactor", handle, reason = "No matching active whole-entity dimension point was verified." };
            }
            // Being a Group alone is not enough; OrganizationalReactor must confirm the link as
            // well.
            return target is Group && CadDrawingGroups431.OrganizationalReactor(source, target.ObjectId, _transaction, _cancel)
                ? (object)new { kind = "selection_group", handle }
                : new { kind = "other_reactor", handle, type = target.GetType().Name };
        }
        finally { dimAssoc?.Dispose(); }
    }

    /// <summary>
    /// Builds one entry per loop, listing its boundary handles, along with the union of source ids
    /// across all loops. A single unusable id makes the method return null and drop everything
    /// collected so far.
    /// </summary>
    private HatchInventory? ReadHatch(Hatch hatch, string handle)
    {
        var sources = new HashSet<ObjectId>();
        var loops = new List<object>();
        var budget = new SerializedCapacity357(237568, _cancel);
        for (int index = 0, count = hatch.NumberOfLoops; index < count; index++)
        {
            _cancel();
            using var ids = hatch.GetAssociatedObjectIdsAt(index);
            var affected = new List<string>();
            // Each loop gets its own budget for its ids, while the outer budget counts the loop
            // entries.
            var idBudget = new SerializedCapacity357(237568, _cancel);
            foreach (ObjectId id in ids)
            {
                _cancel();
                if (!Live(id)) return null;
                string peer = Handle(id); idBudget.Add(peer); affected.Add(peer); sources.Add(id);
            }
            var loop = new { index, type = hatch.GetLoopAt(index).LoopType.ToString(), objects = affected };
            budget.Add(loop);
            loops.Add(loop);
        }
        return new(sources, new { kind = "associative_hatch", hatch = handle, loops });
    }

    private sealed record HatchInventory(HashSet<ObjectId> Sources, object AssociatedLink);

    /// <summary>
    /// Lists only the direct insertions of the definition. Any reference that is unusable, is not a
    /// block insertion or points to another record throws instead of giving a partial list.
    /// </summary>
    private static object Block(BlockReference insertion, Transaction tr, Action cancel)
    {
        var definition = (BlockTableRecord)tr.GetObject(insertion.BlockTableRecord, OpenMode.ForRead);
        var direct = new List<string>(); var budget = new SerializedCapacity357(237568, cancel); bool selected = false;
        using var references = definition.GetBlockReferenceIds(true, false);
        foreach (ObjectId id in references)
        {
            cancel();
            if (!Live(id) || tr.GetObject(id, OpenMode.ForRead) is not BlockReference peer || peer.BlockTableRecord != definition.ObjectId)
                throw new DomainException("BLOCK_REFERENCE_UNAVAILABLE", "The definition's direct insertion inventory contains an unresolved reference.");
            // The selected flag records whether the chosen insertion appears among the direct
            // references, and the attributes value is derived from it.
            selected |= id == insertion.ObjectId; string handle = Handle(id); budget.Add(handle); direct.Add(handle);
        }
        return new
        {
            kind = "selected_block_insertion", insertion = Handle(insertion.ObjectId), blockTableRecord = Handle(definition.ObjectId),
            definition = definition.Name, definitionKind = insertion.IsDynamicBlock ? "evaluated_dynamic_block_table_record" : "block_table_record",
            dynamicBlockRecord = insertion.IsDynamicBlock && Live(insertion.DynamicBlockTableRecord) ? Handle(insertion.DynamicBlockTableRecord) : null,
            xref = definition.IsFromExternalReference || definition.IsFromOverlayReference,
            directReferences = direct, selectedDirectReference = selected,
            attributes = selected ? "observed_native_direct_references" : "incomplete_selected_occurrence_absent",
            limitations = "direct references reported for this block table record; nested parents and array cells are not expanded",
            derivedSubject = new { insertion = Handle(insertion.ObjectId) }
        };
    }
}
