/*
 * Captures chosen paper-layout decorations (frame curves, text and static title-block inserts) and
 * copies them into another paper-space record, checking both sides against a JSON snapshot.
 * Resolve runs Observe on each handle and produces Items in selection order. Project builds the
 * copy references before anything is written. Prepare makes detached copies and adds them to the
 * caller's owned list. Copy appends those copies, in the same order as the Items, then observes
 * source and copy again and requires the target record to hold nothing but the new roots.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using Entity = Teigha.DatabaseServices.Entity;
using Transaction = Teigha.DatabaseServices.Transaction;

namespace NanoCADBridge;

/// <summary>Independent static sheet decoration retained on both sides of a paper copy.</summary>
internal static class CadLayoutDecoration
{
    /// <summary>
    /// Every failed precondition here becomes the same LAYOUT_DECORATION_UNAVAILABLE domain error,
    /// so callers can branch on one code.
    /// </summary>
    private static void Need(bool ok, string message)
    {
        if (!ok) throw new DomainException("LAYOUT_DECORATION_UNAVAILABLE", message);
    }

    /// <summary>
    /// Rejects an entity that carries fields, any annotative state other than False, any xdata,
    /// persistent reactors, or an extension dictionary that is not empty and self-owned. The error
    /// details list only the xdata values with group code 1001 and the reactor handles.
    /// </summary>
    private static void Independent(Entity entity, Transaction tr, string role)
    {
        using var data = entity.XData;
        using var reactors = entity.GetPersistentReactorIds();
        var dictionary = entity.ExtensionDictionary.IsNull ? null :
            tr.GetObject(entity.ExtensionDictionary, Teigha.DatabaseServices.OpenMode.ForRead) as Teigha.DatabaseServices.DBDictionary;
        // True when there is no dictionary, or the dictionary is empty and owned by this entity.
        // If the id opens as something other than a DBDictionary, dictionary is null and the
        // entity is rejected.
        bool ownDictionary = entity.ExtensionDictionary.IsNull ||
            dictionary is not null && dictionary.Count == 0 && dictionary.OwnerId == entity.ObjectId;
        if (entity.HasFields || entity.Annotative != Teigha.DatabaseServices.AnnotativeStates.False || data is not null || !ownDictionary || reactors.Count > 0)
            throw new DomainException("LAYOUT_DECORATION_UNAVAILABLE", "The sheet item has attached data requiring its owning operation.", false,
                new
                {
                    role,
                    handle = entity.Handle.ToString(),
                    owner = entity.OwnerId.Handle.ToString(),
                    type = entity.GetType().Name,
                    entity.HasFields,
                    annotative = entity.Annotative.ToString(),
                    dictionaryCount = dictionary?.Count,
                    xdata = data?.AsArray().Where(v => v.TypeCode == 1001).Select(v => v.Value?.ToString()).ToArray(),
                    reactors = reactors.Cast<Teigha.DatabaseServices.ObjectId>().Select(id => id.IsNull ? null : id.Handle.ToString()).ToArray()
                });
    }

    /// <summary>
    /// Snapshot of one decoration: its id, its extension dictionary id (null when it has none), the
    /// serialized state, and attribute snapshots in AttributeCollection order.
    /// </summary>
    internal sealed record Item(
        Teigha.DatabaseServices.ObjectId Id,
        Teigha.DatabaseServices.ObjectId Dictionary,
        JsonElement State,
        Attribute[] Attributes);

    internal sealed record Attribute(
        Teigha.DatabaseServices.ObjectId Id,
        Teigha.DatabaseServices.ObjectId Dictionary,
        string Tag,
        JsonElement State);

    /// <summary>
    /// Opens the object read-only and requires its direct owner to equal the given record. It then
    /// checks the class and the attached data, and serializes the state so it can be compared
    /// later.
    /// </summary>
    private static Item Observe(
        Teigha.DatabaseServices.ObjectId id,
        Teigha.DatabaseServices.ObjectId owner,
        string role,
        Transaction tr,
        Action cancel)
    {
        cancel();
        if (tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is not Entity entity
            || entity.OwnerId != owner || !id.IsValid || id.IsErased || id.IsEffectivelyErased)
            throw new DomainException("OUT_OF_SCOPE", "Every selected decoration must belong directly to the base paper layout.");
        var type = entity.GetType();
        // Compares exact runtime types, so a subclass of any listed type is rejected.
        Need(type == typeof(Teigha.DatabaseServices.Line)
             || type == typeof(Teigha.DatabaseServices.Polyline)
             || type == typeof(Teigha.DatabaseServices.Arc)
             || type == typeof(Teigha.DatabaseServices.Circle)
             || type == typeof(Teigha.DatabaseServices.DBText)
             || type == typeof(Teigha.DatabaseServices.MText)
             || type == typeof(Teigha.DatabaseServices.BlockReference),
             "Select frame curves, ordinary text or a static local title-block insertion.");
        // A second exactness check on the native class, applied after the managed type has passed.
        Need(CadLibraryBlockDwg.ExactNativeClass(entity, type), "The selected decoration is a custom native object.");
        Independent(entity, tr, role);
        var attributes = new List<Attribute>();
        object geometry;
        if (entity is Teigha.DatabaseServices.BlockReference insert)
        {
            var definition = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(
                insert.BlockTableRecord, Teigha.DatabaseServices.OpenMode.ForRead);
            // Only plain named block definitions owned by this drawing's block table are accepted:
            // no layouts, anonymous or dynamic blocks, dependent or externally referenced
            // definitions.
            Need(!definition.IsLayout && !definition.IsAnonymous && !definition.IsDynamicBlock
                 && !insert.IsDynamicBlock && definition.OwnerId == entity.Database.BlockTableId
                 && !definition.IsDependent && !definition.IsFromExternalReference && !definition.IsFromOverlayReference,
                 "The title block must use a local static definition in this drawing.");
            foreach (Teigha.DatabaseServices.ObjectId wid in insert.AttributeCollection)
            {
                cancel();
                // Each attribute must open as an AttributeReference of the exact native class,
                // owned directly by this insert.
                if (tr.GetObject(wid, Teigha.DatabaseServices.OpenMode.ForRead) is not Teigha.DatabaseServices.AttributeReference attribute
                    || attribute.OwnerId != id
                    || !CadLibraryBlockDwg.ExactNativeClass(attribute, typeof(Teigha.DatabaseServices.AttributeReference)))
                    throw new DomainException("LAYOUT_DECORATION_UNAVAILABLE", "A selected title-block attribute has an unexpected native class or owner.");
                Independent(attribute, tr, role + "_attribute");
                attributes.Add(new Attribute(wid, attribute.ExtensionDictionary, attribute.Tag,
                    Wire.Element(CadBlockMover.AttributeSnapshot(attribute, cancel))));
            }
            // An insert's geometry is its definition handle plus its block transform. Attribute
            // values are captured separately in the Attribute snapshots.
            geometry = new { definition = insert.BlockTableRecord.Handle.ToString(), matrix = insert.BlockTransform.ToArray() };
        }
        else
        {
            geometry = CadBlockDefinitionGeometry388.StoredGeometry(entity, cancel);
        }
        // The combined state (geometry, layer and linetype handles, preserved properties and
        // visibility) is serialized to a JsonElement so later observations can be compared value
        // by value.
        var state = new
        {
            geometry,
            layer = entity.LayerId.Handle.ToString(),
            linetype = entity.LinetypeId.Handle.ToString(),
            properties = CadBlockMover.PreservedProperties(entity),
            visible = entity.Visible
        };
        return new Item(id, entity.ExtensionDictionary, Wire.Element(state), attributes.ToArray());
    }

    /// <summary>Resolves selected decorations and inspects every native class, ownership and dependency edge.</summary>
    internal static Item[] Resolve(string[] handles, Teigha.DatabaseServices.ObjectId owner,
        Teigha.DatabaseServices.Database db, Transaction tr, Action cancel) =>
        (handles ?? []).Select(h => Observe(CadStructureWriter.Find(db, h), owner, "source", tr, cancel)).ToArray();

    /// <summary>
    /// Keeps every other field of the context and replaces only the handle, normalized through
    /// Validation.
    /// </summary>
    private static EntityRef Ref(EntityRef context, Teigha.DatabaseServices.ObjectId id) =>
        context with { handle = Validation.NormalizeHandle(id.Handle.ToString()) };

    /// <summary>Prospective-only identity projection. No paper-space object is opened for writing here.</summary>
    internal static LayoutDecorationCopy[]? Project(Item[] items, EntityRef context)
    {
        // No selection yields null rather than an empty array, the same result Copy gives.
        if (items.Length == 0) return null;
        // Every target reference uses this one fixed handle, while each source reference carries
        // the real handle of its item or attribute.
        var future = context with { handle = "FFFFFFFFFFFFFFFF" };
        return items.Select(item => new LayoutDecorationCopy(
            Ref(context, item.Id), future,
            item.Attributes.Select(attribute => new LayoutDecorationAttribute(
                Ref(context, attribute.Id), future, attribute.Tag)).ToArray())).ToArray();
    }

    internal sealed record Prepared(Entity Entity, Teigha.DatabaseServices.AttributeReference[] Attributes);

    /// <summary>
    /// Returns one detached copy per Item, in the same order. Each copy goes into the caller's
    /// owned list before the detachment check, so it is already recorded there if that check
    /// throws.
    /// </summary>
    internal static Prepared[] Prepare(Item[] items, Transaction tr, List<Teigha.DatabaseServices.DBObject> owned, Action cancel)
    {
        return items.Select(item =>
        {
            cancel();
            var source = (Entity)tr.GetObject(item.Id, Teigha.DatabaseServices.OpenMode.ForRead);
            Prepared copy;
            if (source is Teigha.DatabaseServices.BlockReference insert)
            {
                // Block references go through Detached, which supplies the reference and its
                // attribute copies. Every other entity is a plain Clone with no attributes.
                var detached = CadLibraryBlockDwg.Detached(insert, tr, cancel);
                copy = new Prepared(detached.Reference, detached.Attributes);
            }
            else copy = new Prepared((Entity)source.Clone(), []);
            owned.Add(copy.Entity); owned.AddRange(copy.Attributes);
            // A detached copy has no object id or owner yet, and it must keep the source's exact
            // runtime type.
            Need(copy.Entity.ObjectId.IsNull && copy.Entity.OwnerId.IsNull
                 && copy.Entity.GetType() == source.GetType()
                 && copy.Attributes.All(a => a.ObjectId.IsNull && a.OwnerId.IsNull),
                 "A selected sheet copy is not detached.");
            return copy;
        }).ToArray();
    }

    /// <summary>
    /// Runs after the copy is in the database, because the new dictionary must be owned by the
    /// copy's ObjectId. A source with no dictionary leaves the copy unchanged.
    /// </summary>
    private static void PreserveEmptyDictionary(Teigha.DatabaseServices.ObjectId original, Teigha.DatabaseServices.DBObject copy, Transaction tr)
    {
        if (original.IsNull) return;
        if (copy.ExtensionDictionary.IsNull) copy.CreateExtensionDictionary();
        // The copy's dictionary must be a new, empty one owned by the copy, never the source's own
        // dictionary.
        Need(copy.ExtensionDictionary != original
             && tr.GetObject(copy.ExtensionDictionary, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.DBDictionary dictionary
             && dictionary.Count == 0 && dictionary.OwnerId == copy.ObjectId, "An empty decoration dictionary must belong to its new object.");
    }

    /// <summary>
    /// Relies on index alignment: prepared[i] matches items[i], and prepared attributes match
    /// expected.Attributes position by position.
    /// </summary>
    internal static LayoutDecorationCopy[]? Copy(Item[] items, Prepared[] prepared,
        Teigha.DatabaseServices.ObjectId sourceOwner, Teigha.DatabaseServices.BlockTableRecord target,
        EntityRef context, Transaction tr, Action cancel)
    {
        if (items.Length == 0) return null;
        var result = new List<LayoutDecorationCopy>();
        var created = new HashSet<Teigha.DatabaseServices.ObjectId>();
        for (int i = 0; i < items.Length; i++)
        {
            cancel();
            var expected = items[i];
            var source = prepared[i];
            var rootId = target.AppendEntity(source.Entity);
            // Registers the appended entity with the transaction so it commits or aborts with the
            // rest of the copy.
            tr.AddNewlyCreatedDBObject(source.Entity, true);
            // created.Add returns false for an id already seen, so a duplicate root fails here.
            Need(!rootId.IsNull && rootId != expected.Id && source.Entity.OwnerId == target.ObjectId && created.Add(rootId),
                 "A copied sheet root has an unexpected identity or paper-space owner.");
            PreserveEmptyDictionary(expected.Dictionary, source.Entity, tr);
            var childIds = new List<Teigha.DatabaseServices.ObjectId>();
            if (source.Entity is Teigha.DatabaseServices.BlockReference insert)
            {
                for (int a = 0; a < source.Attributes.Length; a++)
                {
                    cancel();
                    var attribute = source.Attributes[a];
                    // Appending through AttributeCollection makes the insert the owner, which the
                    // owner check below expects to equal rootId.
                    var id = insert.AttributeCollection.AppendAttribute(attribute);
                    tr.AddNewlyCreatedDBObject(attribute, true);
                    Need(!id.IsNull && id != expected.Attributes[a].Id && attribute.OwnerId == rootId,
                         "A copied attribute has an unexpected identity or owner.");
                    PreserveEmptyDictionary(expected.Attributes[a].Dictionary, attribute, tr);
                    childIds.Add(id);
                }
            }
            // Observes the source again against its original owner to prove it is unchanged, and
            // observes the copy against the target record.
            var sourceState = Observe(expected.Id, sourceOwner, "retained_source", tr, cancel);
            var copyState = Observe(rootId, target.ObjectId, "new_sheet", tr, cancel);
            // Source and copy must match the original snapshot, the source's attribute count must
            // be unchanged, and the copy's attributes must be exactly the appended ids in order.
            Need(expected.Dictionary == sourceState.Dictionary
                 && BlockMoveGeometry.SameProperties(expected.State, sourceState.State)
                 && BlockMoveGeometry.SameProperties(expected.State, copyState.State)
                 && expected.Attributes.Length == sourceState.Attributes.Length
                 && childIds.SequenceEqual(copyState.Attributes.Select(a => a.Id)),
                 "Sheet geometry, display properties or attribute membership changed during copying.");
            var refs = new List<LayoutDecorationAttribute>();
            for (int a = 0; a < expected.Attributes.Length; a++)
            {
                var before = expected.Attributes[a];
                var source0 = sourceState.Attributes[a];
                var copy = copyState.Attributes[a];
                // For each attribute, the source must keep its id, its dictionary and its state,
                // and the copy must keep the tag and the state.
                Need(source0.Id == before.Id && source0.Dictionary == before.Dictionary
                     && before.Tag == copy.Tag
                     && BlockMoveGeometry.SameProperties(before.State, source0.State)
                     && BlockMoveGeometry.SameProperties(before.State, copy.State),
                     "The title-block copy lost an owned attribute or its value.");
                refs.Add(new LayoutDecorationAttribute(Ref(context, before.Id), Ref(context, copy.Id), before.Tag));
            }
            result.Add(new LayoutDecorationCopy(Ref(context, expected.Id), Ref(context, rootId), refs.ToArray()));
        }
        // The target's entity ids must equal the set of created roots. Attributes belong to their
        // inserts, not to the record. For example, two appended roots and no other entity passes,
        // while any third entity in the record fails.
        Need(target.Cast<Teigha.DatabaseServices.ObjectId>().ToHashSet().SetEquals(created),
             "The new paper space contains unselected objects.");
        return result.ToArray();
    }
}
