/*
 * Plans, performs and checks the retirement of selected drawing views together with explicitly
 * named Sections and the 2D breaks attached to those views. Prepare grows a set of retired native
 * ids and rejects the request if any retained native object, reactor or stored user data still
 * reaches into that set. It then snapshots, as JSON, every retained native construction item,
 * retained drawing root and retained break, and returns it all in a Plan. EraseBreaks and
 * EraseSections erase the planned native owners, and Changes reports them. Verify takes a fresh
 * snapshot and requires every target gone and every retained object equal to its planned state
 * once retired ids are removed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Mapinet;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Section = Multicad.Mc3D.Section;
namespace NanoCADBridge;

internal static class CadDrawingViewRetirement269
{
    /// <summary>
    /// Throws a DomainException carrying the given code and details when the condition is false.
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true on the following lines,
    /// so null checks made inside a call narrow nullability for the code after it.
    /// </summary>
    static void Require(
        [DoesNotReturnIf(false)] bool condition,
        string message,
        string code = "DRAWING_VIEW_DEPENDENTS",
        object? details = null)
    {
        if (!condition)
            throw new DomainException(code, message, details: details);
    }

    /// <summary>
    /// Produces the handle text of a physical ObjectId through Validation.NormalizeHandle. Every
    /// handle string this class stores in JSON, in details or in the ordinal handle sets comes from
    /// here, so those strings compare consistently.
    /// </summary>
    static string H(ObjectId id)
    {
        return Validation.NormalizeHandle(id.Handle.ToString());
    }

    /// <summary>
    /// A native retirement target, either a Section or a break, as captured at planning time. The
    /// erase methods compare Document and Parent against the live object again before erasing.
    /// Physical is its resident database object, and Kind and Name are what Changes reports.
    /// </summary>
    internal sealed record Owner(
        McObjectId Id,
        McDbEntity Native,
        McObjectId Document,
        McObjectId Parent,
        ObjectId Physical,
        string Kind,
        string Name);

    /// <summary>
    /// A retained native object's serialized state, keyed by its native id, which Verify compares
    /// with the state read after erasure.
    /// </summary>
    internal sealed record NativeState(McObjectId Id, JsonElement Data);

    /// <summary>
    /// A retained physical entity. OriginalReactors lists every persistent reactor seen at planning
    /// time. RetiredReactors is the subset pointing at retirement targets this root may
    /// legitimately reference; Verify strips their handles from the expected data and permits them
    /// as erased entries.
    /// </summary>
    internal sealed record RootState(
        ObjectId Id,
        JsonElement Data,
        ObjectId[] OriginalReactors,
        ObjectId[] RetiredReactors);

    /// <summary>
    /// One persistent reactor of a root, with its exclusion as a known erased reference and the
    /// observation facts quoted in mismatch details.
    /// </summary>
    sealed record ReactorEntry(ObjectId Id, bool Excluded, object Facts);

    /// <summary>
    /// Result of Root: Data lists only the handles of reactors that were not excluded, and
    /// ExcludedErased counts the excluded ones.
    /// </summary>
    sealed record RootObservation(
        JsonElement Data,
        ObjectId[] Reactors,
        ReactorEntry[] Entries,
        int ExcludedErased);

    static bool Erased(McDbEntity entity) =>
        entity.StatusFlags.HasFlag(McdObjectFlags.IsErased);

    /// <summary>
    /// An item counts as live only when its history status text is not "Erased" and its entity does
    /// not carry the erased flag; both must agree.
    /// </summary>
    static bool Live(Multicad.Mc3D.HistoryItem item)
    {
        return item.Status.ToString() != "Erased" && !Erased(item.DbEntity);
    }

    /// <summary>
    /// Returns true when the edit names Sections or any view has a section id, a slice or section
    /// role, a slice dependency or attached breaks. The pattern `is not { Length: 0 }` is also true
    /// when Attached2dBreaks is null, so a view whose break inventory cannot be read still takes
    /// this path, where Prepare then rejects it.
    /// </summary>
    internal static bool Needed(
        DeleteDrawingViewsEdit edit,
        CadDrawingViewEditState.View[] views)
    {
        return edit.Sections.Length > 0 || views.Any(view =>
            !view.Native.SectionID.IsNull ||
            view.Native.IsSlice ||
            view.Native.IsBasedOnSection ||
            view.Native.IsRootSectionView ||
            view.Native.DependsOnSlice ||
            view.Native.Attached2dBreaks is not { Length: 0 });
    }

    /// <summary>
    /// Maps each native id to its single resident ObjectId by walking every local block table
    /// record, model and paper spaces and block definitions alike. A native id is derived from an
    /// entity's handle value within the drawing context. Two resident objects mapping to one native
    /// id fail with OBJECT_IDENTITY_MISMATCH rather than one silently winning. Both Prepare and
    /// Verify rebuild this map, because erasure changes residency.
    /// </summary>
    static Dictionary<McObjectId, ObjectId> Representations(
        DocumentState state, Transaction tx, Action cancel)
    {
        var database = state.Document.Database;
        var drawing = CadDrawingViewEditState.Context(state);
        var map = new Dictionary<McObjectId, ObjectId>();
        foreach (ObjectId recordId in (BlockTable)tx.GetObject(
            database.BlockTableId, OpenMode.ForRead))
        {
            cancel();
            var record = (BlockTableRecord)tx.GetObject(recordId, OpenMode.ForRead);
            // Dependent, external-reference and overlay records are skipped, so only objects
            // stored in this drawing can represent a native id.
            if (record.IsDependent || record.IsFromExternalReference ||
                record.IsFromOverlayReference) continue;
            foreach (ObjectId id in record)
            {
                cancel();
                // Objects already gone are skipped so an erased object cannot claim a native
                // identity.
                if (CadDrawingViewEditState.Gone(id)) continue;
                // Handles with no native counterpart come back null and are left out of the map.
                var native = McObjectId.FromHandle(id.Handle.Value, drawing.ID);
                if (native.IsNull) continue;
                Require(map.TryAdd(native, id),
                    "A native identity has ambiguous current resident representations.",
                    "OBJECT_IDENTITY_MISMATCH");
            }
        }
        return map;
    }

    /// <summary>
    /// Lazily yields every document that may hold native objects related to the snapshot: the
    /// drawing context, its top document, each view's document, each body solid's document, and the
    /// document of each snapshot Section's source. The same document can be yielded several times;
    /// callers group by document ID.
    /// </summary>
    static IEnumerable<McDocument> Documents(
        CadDrawingViewEditState.Snapshot snapshot, DocumentState state)
    {
        var drawing = CadDrawingViewEditState.Context(state);
        yield return drawing;
        if (drawing.TopDoc != null) yield return drawing.TopDoc;
        foreach (var view in snapshot.Views)
        {
            var doc = view.Native.DbEntity.Document;
            if (doc != null) yield return doc;
        }
        foreach (var body in snapshot.Bodies)
        {
            // Bodies with a null id, or whose id does not resolve to a solid, add nothing.
            if ((body.Id.IsNull ? null : body.Id.GetObjectOfType<Mc3dSolid>())?.DbEntity.Document is { } doc)
                yield return doc;
        }
        foreach (var section in snapshot.Sections.EnumerateArray())
        {
            // A snapshot section is tied to its source by comparing each view's SectionID string
            // with the section's "id"; a section whose id matches no view contributes nothing.
            var sourceId = snapshot.Views.Select(view => view.Native.SectionID)
                .FirstOrDefault(id =>
                    id.ToString() == section.GetProperty("id").GetString());
            if (sourceId.IsNull) continue;
            var source = sourceId.GetObjectOfType<Section>();
            if (source?.DbEntity.Document is { } doc) yield return doc;
        }
    }

    /// <summary>
    /// Collects every live native history item that the retirement checks must consider. The ids
    /// are the union of all history items found in each distinct document, the selected views and
    /// any body contents that resolve to history items; the HashSet removes ids reached through
    /// several documents. Each id must resolve to an item reporting the same ID, otherwise
    /// DEPENDENCY_INVENTORY_UNAVAILABLE is raised. Items that are not live are dropped rather than
    /// failing.
    /// </summary>
    static Multicad.Mc3D.HistoryItem[] Items(
        CadDrawingViewEditState.Snapshot snapshot, DocumentState state, Action cancel)
    {
        var ids = Documents(snapshot, state)
            .GroupBy(document => document.ID)
            .Select(group => group.First())
            .SelectMany(document => ModelProfileDiscovery348.Ids<Multicad.Mc3D.HistoryItem>(
                document, cancel))
            .ToHashSet();
        // Views and body contents are added explicitly, so they are covered even if document
        // discovery does not list them.
        foreach (var view in snapshot.Views) ids.Add(view.Id);
        foreach (var body in snapshot.Bodies)
            foreach (var id in body.Contents)
                if (id.GetObjectOfType<Multicad.Mc3D.HistoryItem>() != null) ids.Add(id);
        var items = new List<Multicad.Mc3D.HistoryItem>();
        foreach (var id in ids)
        {
            cancel();
            var item = id.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
            Require(item != null && item.ID == id,
                "An actual native construction identity is unavailable.",
                "DEPENDENCY_INVENTORY_UNAVAILABLE");
            if (Live(item)) items.Add(item);
        }
        return items.ToArray();
    }

    /// <summary>
    /// Requires that nothing live consumes the item from outside the retirement set. Each dependent
    /// id must either be in deleted or resolve to a history item with the same ID that is no longer
    /// live; a live outside dependent fails with both ids in the details. A null inventory is
    /// treated as unknown and fails rather than counting as empty.
    /// </summary>
    static void Dependencies(
        Multicad.Mc3D.HistoryItem item,
        HashSet<McObjectId> deleted,
        Action cancel)
    {
        cancel();
        var dependents = item.GetAllDependent(false);
        Require(dependents != null,
            "The actual native dependent inventory is unavailable.",
            "DEPENDENCY_INVENTORY_UNAVAILABLE");
        foreach (var id in dependents)
        {
            cancel();
            // Dependents that are themselves being retired are allowed, which is why callers must
            // add all section and break ids to deleted before calling this.
            if (deleted.Contains(id)) continue;
            var other = id.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
            Require(other != null && other.ID == id && !Live(other),
                "A native retirement target has a retained dependent outside the explicit owned group.",
                "DRAWING_VIEW_DEPENDENTS",
                new { owner = item.ID.ToString(), dependent = id.ToString() });
        }
    }

    /// <summary>
    /// A single read path for local cut data, so serialization in CutData and the stale-endpoint
    /// check in Prepare see identical values.
    /// </summary>
    static CadDrawingViewLocalCutDataReader.Data ReadCutData(
        PlanarSketch sketch,
        DocumentState state,
        Transaction tx,
        IReadOnlyDictionary<McObjectId, ObjectId> representations,
        Action cancel)
    {
        return CadDrawingViewLocalCutDataReader.Read(
            sketch, state, tx, representations, cancel);
    }

    /// <summary>
    /// Returns null for a sketch that is not a local cut; otherwise projects its cut data to id
    /// strings, a three-element depth point and the depth value, so it serializes into Native's
    /// JSON.
    /// </summary>
    static object? CutData(
        PlanarSketch sketch,
        DocumentState state,
        Transaction tx,
        IReadOnlyDictionary<McObjectId, ObjectId> representations,
        Action cancel)
    {
        if (!sketch.IsLocalCutSketch) return null;
        var data = ReadCutData(sketch, state, tx, representations, cancel);
        return new
        {
            targetView = CadDrawingViewEditState.Id(data.TargetView),
            depthView = CadDrawingViewEditState.Id(data.DepthView),
            depthPoint = new[] { data.DepthPoint.X, data.DepthPoint.Y, data.DepthPoint.Z },
            depth = data.Depth
        };
    }

    /// <summary>
    /// Serializes a live native item into the JSON that Prepare stores and Verify recomputes. The
    /// same function runs on both sides of the comparison, so a field added here is compared
    /// automatically. Inputs, critical inputs and direct dependents must all be readable; a null
    /// dependent list gets one narrow recovery, described below. Sketch items add planar support,
    /// profiles, members, cut data and geometry. The result is size-checked before being returned.
    /// </summary>
    static JsonElement Native(
        Multicad.Mc3D.HistoryItem item,
        DocumentState state,
        Transaction tx,
        IReadOnlyDictionary<McObjectId, ObjectId> representations,
        Action cancel)
    {
        cancel();
        var inputs = item.GetDependsOn(false, false);
        var critical = item.GetCriticalDependsOn();
        var dependents = item.GetDependent();
        bool dependentsAvailable = dependents != null;
        object? dependentDiagnostics = null;
        // When GetDependent returns null, reflection records which classes declare GetDependent()
        // and GetAllDependent(bool) on this runtime type. These names also go into the failure
        // details.
        if (!dependentsAvailable)
        {
            var runtimeType = item.GetType();
            var actualDependent = runtimeType.GetMethod("GetDependent",
                Type.EmptyTypes)?.DeclaringType;
            var actualInventory = runtimeType.GetMethod("GetAllDependent",
                new[] { typeof(bool) })?.DeclaringType;
            // Example: GetDependent declared by McCustom3dFeature and GetAllDependent by
            // HistoryItem sets customNoOp. If the full inventory then has 0 entries, dependents
            // becomes an empty list and the check passes. With 3 entries, dependents stays null
            // and the call fails, reporting a count of 3.
            var customNoOp = actualDependent == typeof(Multicad.Mc3D.McCustom3dFeature) &&
                actualInventory == typeof(Multicad.Mc3D.HistoryItem);
            List<McObjectId>? inventory = null;
            if (customNoOp)
            {
                cancel();
                inventory = item.GetAllDependent(false);
            }
            // Only a successfully read inventory with zero entries counts as empty; a null
            // inventory leaves dependents null.
            bool empiricallyEmpty = inventory is { Count: 0 };
            if (empiricallyEmpty) dependents = new List<McObjectId>();
            dependentDiagnostics = new
            {
                actualDependent = actualDependent?.FullName,
                actualInventory = actualInventory?.FullName,
                customHostObserved = customNoOp,
                customGetAllDependentObserved = customNoOp,
                customGetAllDependentSucceeded = inventory is not null,
                customGetAllDependentCount = inventory?.Count,
                emptyDependentClassified = empiricallyEmpty
            };
        }
        // All three inventories must exist; the details show which one was unavailable and the
        // dependent-lookup diagnostics, if any.
        Require(inputs != null && critical != null && dependents != null,
            "Native reference inventories are unavailable.",
            "DEPENDENCY_INVENTORY_UNAVAILABLE",
            new
            {
                owner = item.ID.ToString(),
                runtimeType = item.GetType().FullName,
                inputsAvailable = inputs != null,
                criticalAvailable = critical != null,
                dependentsAvailable,
                dependentLookup = dependentDiagnostics
            });
        var sketch = item as PlanarSketch;
        // Geometry is read only for sketches; other items serialize geometry as null.
        object? sketchData = sketch == null ? null : SketchGeometryReader.Read(
            sketch, cancel, null);
        // Ids are rendered through CadDrawingViewEditState.Id and Ids, so null ids and list
        // ordering follow those helpers on both planning and verification.
        var data = Wire.Element(new
        {
            id = item.ID.ToString(),
            typeName = item.GetType().FullName,
            documentId = CadDrawingViewEditState.Id(item.DbEntity.DocumentID),
            parentId = CadDrawingViewEditState.Id(item.DbEntity.ParentId),
            children = CadDrawingViewEditState.Ids(
                item.DbEntity.ChildrenIds, "Native children"),
            hostSolidId = CadDrawingViewEditState.Id(item.HostSolidID),
            previous = CadDrawingViewEditState.Id(item.OrderObjBefore),
            status = item.Status.ToString(),
            isSuppressed = item.IsSuppressed,
            inputsId = CadDrawingViewEditState.Ids(inputs, "Native inputs"),
            criticalInputsId = CadDrawingViewEditState.Ids(
                critical, "Critical native inputs"),
            dependents = CadDrawingViewEditState.Ids(dependents, "Native dependents"),
            planarEntityId = sketch == null ? null :
                CadDrawingViewEditState.Id(sketch.PlanarEntityID),
            profilesId = sketch == null ? null : CadDrawingViewEditState.Ids(
                sketch.GetProfiles(), "Sketch profiles"),
            autoEraseObjects = sketch?.AutoeraseOfInclObjects,
            containerIds = sketch == null ? null : CadDrawingViewEditState.Ids(
                sketch.GetContainingObjects(true, true, true), "Sketch members"),
            cutData = sketch == null ? null : CutData(sketch, state, tx, representations, cancel),
            outerCutViewId = sketch == null ? null :
                CadDrawingViewEditState.Id(sketch.ViewIdForOuterCut),
            geometry = sketchData
        });
        // Serialized size is bounded with the same fixed limit used for every snapshot in this
        // class; cancel is passed through.
        CadDrawingViewLifecycleState345.Bytes(data, cancel, 8388608);
        return data;
    }

    /// <summary>
    /// Rewrites a planned item's JSON into what it should look like after retirement. Retired ids
    /// are dropped from "children" and "dependents", and a "previous" that names a retired item is
    /// replaced by the id CadDrawingViewEditState.Skip derives from the retired set and the planned
    /// predecessor map. All other fields are kept as planned, so any other change shows up as a
    /// mismatch in Verify.
    /// </summary>
    static JsonElement NormalizeNative(
        JsonElement data,
        HashSet<McObjectId> deleted,
        Dictionary<McObjectId, McObjectId> previous)
    {
        // Ids are compared as their string forms with ordinal comparison, matching how Native
        // wrote them.
        var removed = deleted.Select(id => id.ToString()).ToHashSet(
            StringComparer.Ordinal);
        // A mutable node is needed because JsonElement is read-only; the original element is still
        // used to read values.
        var node = JsonNode.Parse(data.GetRawText())!.AsObject();
        foreach (var name in new[] { "children", "dependents" })
            node[name] = JsonSerializer.SerializeToNode(data.GetProperty(name)
                .EnumerateArray()
                .Where(value => !removed.Contains(value.GetString()!))
                .ToArray(), Wire.Json);
        // A null "previous" is kept as is, and a predecessor that was not retired is kept
        // unchanged.
        var current = data.GetProperty("previous").GetString();
        if (current != null)
        {
            var id = deleted.FirstOrDefault(value => value.ToString() == current);
            if (!id.IsNull)
                node["previous"] = CadDrawingViewEditState.Id(
                    CadDrawingViewEditState.Skip(id, deleted, previous));
        }
        return Wire.Element(node);
    }

    /// <summary>
    /// Observes a physical entity as JSON: owned metadata, xdata, stored properties, display
    /// geometry where supported, and the persistent reactors that were not excluded. Each reactor
    /// is classified by NativePersistentReferences.ExcludeKnownErased against permittedOriginal.
    /// Prepare passes nothing, so the permitted set is empty. Verify passes the root's
    /// RetiredReactors, so entries for retired targets may be excluded as erased.
    /// </summary>
    static RootObservation Root(
        Entity entity,
        Transaction tx,
        Action cancel,
        bool nativeBody,
        IReadOnlySet<ObjectId>? permittedOriginal = null)
    {
        // One budget is shared by the xdata serialization through budget.Add.
        cancel(); var budget = new ModelInventoryBudget(cancel);
        var metadata = NativeOwnedMetadata.Capture(
            entity, tx, cancel, nativeBody, null, nativeBody, null);
        // Both the xdata buffer and the reactor id collection are disposed when the method
        // returns.
        using var buffer = entity.XData;
        using var reactors = entity.GetPersistentReactorIds();
        var refusals = new List<string>();
        var reactorIds = new List<ObjectId>();
        var entries = new List<ReactorEntry>();
        int excludedErased = 0;
        var permitted = permittedOriginal ?? new HashSet<ObjectId>();
        foreach (ObjectId id in reactors)
        {
            cancel();
            var observation = CadPersistentReferenceObservation.Read(entity, id, tx, cancel);
            bool excluded;
            // A classification failure is rethrown as DRAWING_VIEW_DEPENDENTS, carrying the
            // reactor's observed facts and the original error.
            try { excluded = NativePersistentReferences.ExcludeKnownErased(
                id, observation.State, permitted); }
            catch (DomainException error)
            {
                throw new DomainException("DRAWING_VIEW_DEPENDENTS",
                    "A retained root has an unavailable, foreign or unpermitted erased persistent reference.",
                    details: new { reactor = observation.Facts, error = error.Error });
            }
            reactorIds.Add(id);
            entries.Add(new(id, excluded, observation.Facts));
            // Excluded entries are only counted; every other reactor's handle goes into the
            // "reactors" list that is compared.
            if (excluded) excludedErased++; else refusals.Add(H(id));
        }
        object? displayData = null;
        // The block table is indexed for the model space record that Summary takes.
        var modelSpace = (BlockTable)tx.GetObject(entity.Database.BlockTableId, OpenMode.ForRead);
        var summary = EntityAdapter.Summary(entity,
            modelSpace[BlockTableRecord.ModelSpace],
            "retirement", "current",
            false);
        // Display geometry is captured only when Summary reports supported detail and the entity
        // is not a Solid3d; otherwise it stays null.
        if (summary.detail_support == "supported" && entity is not Solid3d)
        {
            displayData = EntityAdapter.Detail(entity, summary, CancellationToken.None,
                false, false, true).geometry;
        }
        // Reactor handles are sorted ordinally so the comparison does not depend on the order in
        // which the reactors were returned.
        var value = Wire.Element(new
        {
            id = H(entity.ObjectId),
            ownerId = H(entity.OwnerId),
            runtimeType = entity.GetType().FullName,
            properties = EntityAdapter.StoredProperties(entity),
            displayGeometry = displayData,
            hasFields = entity.HasFields,
            owned = metadata,
            xdata = buffer == null ? null : NativeOwnedMetadata.Buffer(
                buffer, cancel, budget.Add<object>, "buffer"),
            reactors = refusals.OrderBy(handle => handle, StringComparer.Ordinal).ToArray()
        });
        CadDrawingViewLifecycleState345.Bytes(value, cancel, 8388608);
        return new(value, reactorIds.ToArray(), entries.ToArray(), excludedErased);
    }

    /// <summary>
    /// Removes the given handles from the "reactors" array and leaves every other field unchanged.
    /// Verify uses it to build a root's expected data. Example: reactors ["1A", "2B"] with removed
    /// ["2B"] gives ["1A"].
    /// </summary>
    static JsonElement WithoutRootReactors(JsonElement data, IEnumerable<string> removed)
    {
        var ownerRemoved = removed.ToHashSet(StringComparer.Ordinal);
        var raw = JsonNode.Parse(data.GetRawText())!.AsObject();
        raw["reactors"] = JsonSerializer.SerializeToNode(data.GetProperty("reactors")
            .EnumerateArray().Where(value => !ownerRemoved.Contains(value.GetString()!))
            .ToArray(), Wire.Json);
        return Wire.Element(raw);
    }

    /// <summary>
    /// Walks arrays and object properties recursively, looking for typed handle references in three
    /// shapes. The first is an object whose native_type is "ObjectId" and that has a string handle.
    /// The second is an entry with numeric code 1005 whose value is either a string or a "Handle"
    /// object. The third is an object with owned false, runtime_type, owner_handle and a string
    /// handle. A later shape in the same object overwrites an earlier one. Each handle found must
    /// not name a retirement target.
    /// </summary>
    static void RetainedReferences(JsonElement data, HashSet<string> removed)
    {
        if (data.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in data.EnumerateArray()) RetainedReferences(element, removed);
            return;
        }
        // Scalars carry no references and end the walk on that branch.
        if (data.ValueKind != JsonValueKind.Object) return;
        string? referenced = null;
        if (data.TryGetProperty("native_type", out var nativeType) &&
            nativeType.ValueKind == JsonValueKind.String &&
            nativeType.GetString() == "ObjectId" &&
            data.TryGetProperty("handle", out var handle) &&
            handle.ValueKind == JsonValueKind.String) referenced = handle.GetString();
        if (data.TryGetProperty("code", out var code) &&
            code.ValueKind == JsonValueKind.Number &&
            code.TryGetInt32(out var typedCode) && typedCode == 1005 &&
            data.TryGetProperty("value", out var value))
        {
            if (value.ValueKind == JsonValueKind.String) referenced = value.GetString();
            else if (value.ValueKind == JsonValueKind.Object &&
                value.TryGetProperty("native_type", out var valueType) &&
                valueType.ValueKind == JsonValueKind.String && valueType.GetString() == "Handle" &&
                value.TryGetProperty("handle", out var valueHandle) &&
                valueHandle.ValueKind == JsonValueKind.String) referenced = valueHandle.GetString();
        }
        if (data.TryGetProperty("owned", out var owned) && owned.ValueKind == JsonValueKind.False &&
            data.TryGetProperty("runtime_type", out _) && data.TryGetProperty("owner_handle", out _) &&
            data.TryGetProperty("handle", out var foreignHandle) &&
            foreignHandle.ValueKind == JsonValueKind.String) referenced = foreignHandle.GetString();
        if (referenced != null)
        {
            // A found handle must be 1 to 16 hex digits that parse as ulong; anything else fails
            // instead of being ignored.
            Require(referenced.Length is > 0 and <= 16 &&
                    referenced.All(Uri.IsHexDigit) &&
                    ulong.TryParse(referenced, NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out _),
                "An actual typed native handle reference is unavailable.");
            // The handle is re-rendered as uppercase hex without leading zeros before lookup.
            // Example: "002b" parses to 43 and is looked up as "2B". Zero is allowed and never
            // matches.
            var numeric = ulong.Parse(referenced, NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture);
            Require(numeric == 0 || !removed.Contains(numeric.ToString("X",
                    CultureInfo.InvariantCulture)),
                "Retained native user data contains an actual typed reference to a retirement target; its owning relationship must be handled explicitly.",
                "DRAWING_VIEW_DEPENDENTS");
        }
        // The walk continues into child properties even after a match, so nested references are
        // also checked.
        foreach (var property in data.EnumerateObject()) RetainedReferences(property.Value, removed);
    }

    /// <summary>
    /// Requires the entity's native permanent reactor list to be readable and each reactor to be in
    /// allowed; the first foreign reactor fails, naming the owner and the reactor.
    /// </summary>
    static void NativeReactors(
        McDbEntity entity, HashSet<McObjectId> allowed, Action cancel)
    {
        cancel();
        var reactors = entity.GetReactors();
        Require(reactors != null,
            "The actual native permanent-reactor inventory is unavailable.",
            "DEPENDENCY_INVENTORY_UNAVAILABLE");
        foreach (var id in reactors)
        {
            cancel();
            Require(allowed.Contains(id),
                "A documentation owner has a foreign/unselected native permanent reactor.",
                "DRAWING_VIEW_DEPENDENTS",
                new { owner = entity.Entity.ID.ToString(), reactor = id.ToString() });
        }
    }

    /// <summary>
    /// Turns every break attached to a selected view into an Owner, rejecting any break that is not
    /// exactly local to its view. The break must be an exact Break2d that names the view as its
    /// target and is not erased. It must share the view's document, have no parent other than the
    /// view, and have no children. Its one resident representation must sit in the view's Space, it
    /// must appear only once across all views, and its sole dependency must be the view.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Owner[] BreakOwners(
        CadDrawingViewEditState.View[] selected,
        Dictionary<McObjectId, ObjectId> representations,
        DocumentState state,
        Transaction tx,
        Action cancel)
    {
        var owners = new List<Owner>();
        foreach (var view in selected)
            foreach (var id in view.Native.Attached2dBreaks)
            {
                cancel();
                var item = id.GetObjectOfType<Break2d>();
                Require(item != null && item.ID == id &&
                        item.GetType() == typeof(Break2d) &&
                        item.TargetDrawingViewId == view.Id &&
                        !Erased(item.DbEntity) &&
                        item.DbEntity.DocumentID == view.Native.DbEntity.DocumentID &&
                        (item.DbEntity.ParentId.IsNull || item.DbEntity.ParentId == view.Id) &&
                        item.DbEntity.ChildrenIds.Count == 0,
                    "A break lacks the exact supported native adapter, reciprocal target or local ownership.",
                    "DRAWING_VIEW_BREAK_OWNERSHIP");
                // The representation lookup ties the native break to a resident object, which
                // later becomes the Physical target that Verify requires to be gone.
                Require(representations.TryGetValue(id, out var physical) &&
                        tx.GetObject(physical, OpenMode.ForRead).OwnerId == view.Space,
                    "The native break is not uniquely resident in its target view's actual local sheet.",
                    "DRAWING_VIEW_BREAK_OWNERSHIP");
                Require(!owners.Any(owner => owner.Id == id),
                    "A native break is attached more than once.",
                    "DRAWING_VIEW_BREAK_OWNERSHIP");
                var breakInputs = item.GetDependsOn(false, false);
                Require(breakInputs != null && breakInputs.Count == 1 &&
                        breakInputs[0] == view.Id,
                    "The actual supported break dependency differs from its target.",
                    "DRAWING_VIEW_BREAK_OWNERSHIP");
                owners.Add(new Owner(id, item.DbEntity, item.DbEntity.DocumentID,
                    item.DbEntity.ParentId, physical, "drawing_view_break", ""));
            }
        return owners.ToArray();
    }

    /// <summary>
    /// Snapshots every retained, non-erased Break2d in the candidate documents, including those on
    /// views that are not retired. A retained break must not target a retired view. Its shifted
    /// lines must be readable, and each must be a line, an arc or a polyline; any other kind throws
    /// instead of being serialized as empty. Results are sorted by id string, so Prepare and Verify
    /// produce lists that can be compared item by item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static NativeState[] RetainedBreaks(CadDrawingViewEditState.Snapshot snapshot,
        DocumentState state, HashSet<McObjectId> deleted, Action cancel)
    {
        // Dictionary keyed by native id, so a break reached twice is stored once.
        var owners = new Dictionary<McObjectId, NativeState>();
        var documents = Documents(snapshot, state)
            .GroupBy(document => document.ID)
            .Select(group => group.First());
        foreach (var document in documents)
        {
            foreach (var id in ModelProfileDiscovery348.Ids<Break2d>(document, cancel))
            {
                cancel();
                // Retired breaks are skipped here; BreakOwners already holds them.
                if (deleted.Contains(id)) continue;
                var item = id.GetObjectOfType<Break2d>();
                Require(item != null && item.ID == id,
                    "A retained break's actual native identity is unavailable.",
                    "DEPENDENCY_INVENTORY_UNAVAILABLE");
                if (Erased(item.DbEntity)) continue;
                Require(!deleted.Contains(item.TargetDrawingViewId),
                    "A retained break targets a retired view.",
                    "DRAWING_VIEW_DEPENDENTS");
                // The Require rules out a null list before the try block, so the finally clause
                // can always enumerate it.
                var lines = item.GetShiftedBreakLines();
                Require(lines != null,
                    "A retained supported break has no complete shifted-line geometry.",
                    "DRAWING_VIEW_STATE_UNAVAILABLE");
                try
                {
                    var geometries = new List<object?>();
                    foreach (var geometry in lines)
                    {
                        cancel();
                        Require(geometry != null,
                            "A retained break returned an unavailable shifted line.",
                            "DRAWING_VIEW_DEPENDENTS");
                        if (geometry!.GeometryType == McpGeometryType.LineSeg)
                        {
                            using var geometryOwnerLine = geometry.LineSeg;
                            geometries.Add(SketchGeometryReader.Line(geometryOwnerLine));
                        }
                        else if (geometry.GeometryType == McpGeometryType.CircArc)
                        {
                            using var geometryOwnerArc = geometry.CircArc;
                            geometries.Add(SketchGeometryReader.Arc(geometryOwnerArc));
                        }
                        else if (geometry.GeometryType == McpGeometryType.Polyline)
                            geometries.Add(BreakPolyline(geometry, cancel));
                        else throw new DomainException("DRAWING_VIEW_STATE_UNAVAILABLE",
                            "A retained break's actual shifted-line geometry needs its supported serializer; no empty geometry was inferred.");
                    }
                    // The break's type, gap, skew vector and serialized shifted lines are all
                    // captured, so Verify detects any change in break parameters or geometry.
                    var skew = item.VectSkew;
                    var data = Wire.Element(new
                    {
                        id = id.ToString(),
                        targetDrawingViewId = CadDrawingViewEditState.Id(item.TargetDrawingViewId),
                        parentId = CadDrawingViewEditState.Id(item.DbEntity.ParentId),
                        documentId = CadDrawingViewEditState.Id(item.DbEntity.DocumentID),
                        childrenIds = CadDrawingViewEditState.Ids(
                            item.DbEntity.ChildrenIds, "Break children"),
                        breakType = item.BreakType.ToString(),
                        breakTypeIndex = item.BreakTypeIndex,
                        gapBetweenLines = item.GapBetweenLines,
                        vectorSkew = new[] { skew.X, skew.Y, skew.Z },
                        shiftedLineSemantics = "native_shifted_break_lines_DV_LCS",
                        shiftedLines = geometries
                    });
                    CadDrawingViewLifecycleState345.Bytes(data, cancel, 8388608);
                    owners[id] = new NativeState(id, data);
                }
                finally
                {
                    // Runs even when a Require inside the loop throws. Distinct by reference
                    // ensures a geometry object that appears twice is disposed only once.
                    foreach (var value in lines.Distinct(
                        ReferenceEqualityComparer.Instance).OfType<IDisposable>())
                        value.Dispose();
                }
            }
        }
        return owners.Values.OrderBy(item => item.Id.ToString(), StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Serializes a break polyline segment by segment: lines and arcs go through
    /// SketchGeometryReader, splines and ellipses through NativeSketchCurveGeometry445. Any other
    /// segment type throws. Each {index, value} entry is passed to a ModelInventoryBudget before
    /// being kept, and closure is recorded with the segments.
    /// </summary>
    static object BreakPolyline(EntityGeometry geometry, Action cancel)
    {
        using var polyline = geometry.Polyline;
        using var segments = polyline.Segments;
        Require(segments.Count >= 0, "A native break polyline has an invalid segment inventory.",
            "DRAWING_VIEW_DEPENDENTS");
        var values = new List<object>();
        var budget = new ModelInventoryBudget(cancel);
        // Segments are indexed with uint because the segment accessors take uint indices.
        for (uint i = 0; i < segments.Count; i++)
        {
            cancel();
            object value;
            switch (segments.SegType(i))
            {
                case SegPlType.Line:
                    using (var line = segments.GetLineSegAt(i))
                        value = SketchGeometryReader.Line(line);
                    break;
                case SegPlType.Arc:
                    using (var arc = segments.GetArcSegAt(i))
                        value = SketchGeometryReader.Arc(arc);
                    break;
                case SegPlType.Spline:
                    using (var spline = segments.GetNurbSegAt(i))
                        value = NativeSketchCurveGeometry445.Spline(spline, cancel);
                    break;
                case SegPlType.Ellipse:
                    using (var ellipse = segments.GetEllipsSegAt(i))
                        value = NativeSketchCurveGeometry445.Ellipse(ellipse, cancel);
                    break;
                default:
                    throw new DomainException("DRAWING_VIEW_STATE_UNAVAILABLE",
                        "A native break polyline segment has no supported geometry serializer.");
            }
            var entry = new { index = i, value };
            budget.Add(entry);
            values.Add(entry);
        }
        return new
        {
            kind = "polyline",
            closed = polyline.IsClosed(),
            segments = values
        };
    }

    /// <summary>
    /// Everything Verify and the erase methods need. Deleted is the full set of retired native ids,
    /// and Previous maps every item, retired or not, to its predecessor. Native, Roots and
    /// BreakStates are the planned retained states. Settings is the section inventory and
    /// FormerSettings the settings records of retired Sections. Physical is every resident object
    /// that must disappear, and Warnings come from retained roots.
    /// </summary>
    internal sealed record Plan(
        HashSet<McObjectId> Deleted,
        Owner[] Sections,
        Owner[] Breaks,
        Dictionary<McObjectId, McObjectId> Previous,
        NativeState[] Native,
        RootState[] Roots,
        JsonElement Settings,
        ObjectId[] FormerSettings,
        HashSet<ObjectId> Physical,
        NativeState[] BreakStates,
        string[] Warnings);

    /// <summary>
    /// Builds the retirement Plan inside the caller's transaction, checking as it goes and throwing
    /// a DomainException as soon as a check fails. The order matters: explicit Sections and
    /// attached breaks are added to deleted before any dependency check, so they count as part of
    /// the retired group. Only after every consumer check passes are retained states serialized.
    /// The combined serialized plan is size-checked before it is returned.
    /// </summary>
    internal static Plan Prepare(
        DeleteDrawingViewsEdit edit,
        CadDrawingViewEditState.Snapshot snapshot,
        CadDrawingViewEditState.View[] selected,
        DocumentState state,
        Transaction tx,
        Action cancel)
    {
        // Starts as the selected view ids and grows with Section and break ids.
        var deleted = selected.Select(view => view.Id).ToHashSet();
        var sections = new List<Owner>();
        // Built once and shared by break ownership, cut-data reads and the physical target set.
        var representations = Representations(state, tx, cancel);
        // Captured as Plan.Settings; Verify recomputes it and compares it after dropping retired
        // Section rows.
        var sectionPath = SectionSourceSelection357.Inventory(state.Document, tx, cancel);
        var settingIds = new List<ObjectId>();
        foreach (var target in edit.Sections)
        {
            cancel();
            // Views are matched to the requested Section id case-insensitively. At least one
            // current view must reference it.
            var owners = snapshot.Views
                .Where(view => view.Native.SectionID.ToString()
                    .Equals(target.SectionId, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            Require(owners.Length != 0,
                "The explicit Section has no current associated view.",
                "SECTION_NOT_FOUND");
            var sectionId = owners[0].Native.SectionID;
            var item = sectionId.GetObjectOfType<Section>();
            Require(item != null && item.ID == owners[0].Native.SectionID,
                "The explicit Section identity is unavailable.",
                "OBJECT_IDENTITY_MISMATCH");
            var current = CadSectionCutState351.Section(item, state, tx, cancel);
            // A token mismatch means the Section changed since it was last read, and the request
            // fails with PRECONDITION_FAILED.
            Require(current.Token == target.SectionToken,
                "Section state changed; refresh section_cut before retirement.",
                "PRECONDITION_FAILED");
            // The Section's own view list must equal the matched views and all of them must be
            // selected. Example: views {V1, V2} with both selected passes; {V1, V2, V3} with V3
            // unselected fails with SECTION_DEPENDENTS.
            var referencedViews = item.GetViews();
            Require(referencedViews != null &&
                    referencedViews.ToHashSet().SetEquals(owners.Select(view => view.Id)) &&
                    referencedViews.All(deleted.Contains),
                "Explicit Section retirement must include its complete reciprocal view group.",
                "SECTION_DEPENDENTS");
            // Only a Section with no parent and no host solid can be retired here; one owned by a
            // body or support is out of scope.
            Require(item.DbEntity.ParentId.IsNull &&
                    item.HostSolidID.IsNull,
                "Retire an explicitly selected independent Section; a body/support-owned Section requires its owning history route.",
                "OUT_OF_SCOPE");
            // Single throws if the inventory has no row, or more than one row, for this Section's
            // handle.
            var row = sectionPath.EnumerateArray().Single(value =>
                value.GetProperty("section_handle").GetString() == H(current.Entity));
            var settings = row.GetProperty("settings_handle").GetString();
            // A Section without a settings handle adds nothing to FormerSettings.
            if (settings != null) settingIds.Add(CadStructureWriter.Find(
                state.Document.Database, settings));
            sections.Add(new Owner(item.ID, item.DbEntity, item.DbEntity.DocumentID,
                item.DbEntity.ParentId, current.Entity, "section", item.Name));
            // Add returns false for a Section requested twice, which fails as INVALID_ARGUMENT.
            Require(deleted.Add(item.ID), "A Section retirement target is repeated.",
                "INVALID_ARGUMENT");
        }

        // Each selected view must have a readable break list and must bring all its child views
        // along. Its parent must be null, retired, another snapshot view, or a snapshot body that
        // the view itself shows.
        foreach (var view in selected)
        {
            cancel();
            Require(view.Native.Attached2dBreaks != null,
                "Native break inventory is unavailable.",
                "DRAWING_VIEW_DEPENDENTS");
            Require(view.Native.ChildViews.All(deleted.Contains),
                "Explicit deletion must include every view descendant.",
                "DRAWING_VIEW_DEPENDENTS");
            var parent = view.Native.DbEntity.ParentId;
            Require(parent.IsNull || deleted.Contains(parent) ||
                    snapshot.Views.Any(item => item.Id == parent) ||
                    (snapshot.Bodies.Any(body => body.Id == parent) &&
                        view.Native.GetTop3dEntitiesInView().Contains(parent)),
                "The selected view has an unclassified external native owner.",
                "DRAWING_VIEW_DEPENDENTS");
        }
        var breakOwners = Array.Empty<Owner>();
        // The break adapter is touched only when some view has breaks, and only if the mapinet
        // assembly is already loaded in the current AppDomain.
        if (selected.Any(view => view.Native.Attached2dBreaks.Length != 0))
        {
            Require(AppDomain.CurrentDomain.GetAssemblies().Any(
                    assembly => assembly.GetName().Name == "mapinet"),
                "The actual native break adapter is not already loaded.",
                "CAPABILITY_UNAVAILABLE");
            breakOwners = BreakOwners(selected, representations, state, tx, cancel);
            // Break ids are added to deleted before the dependency checks below, so the
            // view-to-break links are accepted.
            foreach (var owner in breakOwners) deleted.Add(owner.Id);
        }

        // Runs after deleted is complete for Sections and breaks. It gathers every live item in
        // the related documents, which the retained-consumer checks below use.
        var items = Items(snapshot, state, cancel);
        foreach (var view in selected)
        {
            // Every native child of a selected view must itself be retired, and no live outside
            // dependent may remain.
            Require(view.Native.DbEntity.ChildrenIds.All(deleted.Contains),
                "A selected view owns an unselected native child.",
                "DRAWING_VIEW_DEPENDENTS");
            Dependencies(view.Native, deleted, cancel);
        }
        foreach (var section in sections)
        {
            // Explicit Sections face the same child and dependent rules as views.
            Require(section.Native.ChildrenIds.All(deleted.Contains),
                "A selected Section owner has an unclassified native child outside the retirement closure.",
                "DRAWING_VIEW_DEPENDENTS");
            Dependencies(section.Id.GetObjectOfType<Multicad.Mc3D.HistoryItem>()!,
                deleted, cancel);
        }
        // The native ids a retirement target may have as a reactor: everything retired plus what
        // the selected views show, their Sections, parent views and root views, with null ids
        // removed.
        var ownerIds = deleted.Concat(selected.SelectMany(view =>
            view.Native.GetTop3dEntitiesInView()))
            .Concat(selected.Select(view => view.Native.SectionID))
            .Concat(selected.Select(view => view.Native.ParentViewID))
            .Concat(selected.Select(view => view.Native.RootViewID))
            .Where(id => !id.IsNull).ToHashSet();
        foreach (var view in selected)
            NativeReactors(view.Native.DbEntity, ownerIds, cancel);
        foreach (var owner in sections.Concat(breakOwners))
            NativeReactors(owner.Native, ownerIds, cancel);
        // An id is stale when it, its parent, or its host feature or parent is retired. Example: a
        // profile whose parent sketch belongs to a retired view is stale through GetParentId.
        bool StaleEndpoint(McObjectId id)
        {
            return !id.IsNull && (deleted.Contains(id) || deleted.Contains(id.GetParentId(false)) ||
                deleted.Contains(id.GetHostFeatureOrParentId(false)));
        }
        // Every retained live item must have readable inputs and critical inputs, and none of them
        // may be stale.
        foreach (var item in items.Where(item => !deleted.Contains(item.ID)))
        {
            cancel();
            var inputs = item.GetDependsOn(false, false);
            var critical = item.GetCriticalDependsOn();
            Require(inputs != null && critical != null,
                "A retained native input inventory is unavailable.",
                "DEPENDENCY_INVENTORY_UNAVAILABLE");
            Require(!inputs.Concat(critical).Any(StaleEndpoint),
                "A retained native object consumes the selected retirement group.",
                "DRAWING_VIEW_DEPENDENTS",
                new { id = item.ID.ToString() });
            // Sketch endpoints and cut metadata must not refer to retired documentation.
            if (item is PlanarSketch sketch)
            {
                // Local cut data is read only for local cut sketches; for other sketches the cut
                // endpoints are not checked.
                var cut = sketch.IsLocalCutSketch
                    ? ReadCutData(sketch, state, tx, representations, cancel) : null;
                Require(!StaleEndpoint(sketch.PlanarEntityID) &&
                        !StaleEndpoint(sketch.ViewIdForLocalCut) &&
                        !StaleEndpoint(sketch.ViewIdForOuterCut) &&
                        (cut == null || (!StaleEndpoint(cut.TargetView) &&
                        !StaleEndpoint(cut.DepthView))),
                    "A retained sketch uses a retired view, depth-reference view or support.",
                    "DRAWING_VIEW_DEPENDENTS",
                    new { id = item.ID.ToString() });
            }
            // Profiles and projections are checked through their parent sketch, dependent feature
            // and projection source.
            if (item is SketchProfile profile)
                Require(!StaleEndpoint(profile.ParentSketchID) &&
                        !StaleEndpoint(profile.Dependent3dFeatureID),
                    "A retained profile uses the retirement group.",
                    "DRAWING_VIEW_DEPENDENTS");
            if (item is ProjectionSketchEnt projection)
                Require(!StaleEndpoint(projection.SrcObjectID),
                    "A retained projection uses the retirement group.",
                    "DRAWING_VIEW_DEPENDENTS");
        }

        // Retained breaks are captured only when mapinet is loaded; otherwise BreakStates is
        // empty, and Verify then skips its break comparison.
        var breakStates = AppDomain.CurrentDomain.GetAssemblies().Any(
            assembly => assembly.GetName().Name == "mapinet")
            ? RetainedBreaks(snapshot, state, deleted, cancel)
            : Array.Empty<NativeState>();
        // Every resident object that must disappear: view entities, Section and break
        // representations, plus any resident representation of another retired native id.
        var physical = selected.Select(view => view.Entity)
            .Concat(sections.Select(owner => owner.Physical))
            .Concat(breakOwners.Where(owner => !owner.Physical.IsNull)
                .Select(owner => owner.Physical)).ToHashSet();
        foreach (var id in deleted)
            if (representations.TryGetValue(id, out var current)) physical.Add(current);
        // Every persistent reactor of a target must itself be a target or map to an allowed native
        // owner id; anything else is a foreign association and fails.
        foreach (var id in physical)
        {
            using var reactors = tx.GetObject(id, OpenMode.ForRead).GetPersistentReactorIds();
            foreach (ObjectId link in reactors)
            {
                cancel();
                var native = McObjectId.FromHandle(link.Handle.Value,
                    CadDrawingViewEditState.Context(state).ID);
                Require(physical.Contains(link) ||
                    (!native.IsNull && ownerIds.Contains(native)),
                    "A retirement root has a foreign/unselected persistent association.",
                    "DRAWING_VIEW_DEPENDENTS",
                    new { owner = H(id), @object = H(link) });
            }
        }
        // Includes retired items, so NormalizeNative can walk predecessor chains through them.
        var previous = items.ToDictionary(item => item.ID, item => item.OrderObjBefore);
        var retainedNative = items.Where(item => !deleted.Contains(item.ID))
            .Select(item => new NativeState(item.ID,
                Native(item, state, tx, representations, cancel)))
            .ToArray();
        var retainedRoots = new List<RootState>();
        // Snapshot bodies with a native id are flagged, so Root captures their metadata as native
        // bodies.
        var nativeBodyIds = snapshot.Bodies.Where(body => !body.Id.IsNull)
            .Select(body => body.Entity).ToHashSet();
        // Handles of all physical targets, in H form, which RetainedReferences checks against.
        var removed = physical.Select(H).ToHashSet(StringComparer.Ordinal);
        // Every snapshot entity that is not a target becomes a retained root and is checked before
        // its state is recorded.
        foreach (var entity in snapshot.Entities.EnumerateArray())
        {
            cancel();
            var id = CadStructureWriter.Find(state.Document.Database,
                entity.GetProperty("id").GetString()!);
            if (physical.Contains(id)) continue;
            var value = (Entity)tx.GetObject(id, OpenMode.ForRead);
            var nativeId = McObjectId.FromHandle(id.Handle.Value,
                CadDrawingViewEditState.Context(state).ID);
            // The targets this root may have as a persistent reactor. A selected view's entity
            // qualifies when the root is among its top 3D entities, is its parent view, or is its
            // Section and that Section lists the view. A Section's representation qualifies when
            // the root is among its sectioning entities.
            var allowedOriginal = physical.Where(link => selected.Any(view =>
                view.Entity == link && (view.Native.GetTop3dEntitiesInView().Contains(nativeId) ||
                    view.Native.ParentViewID == nativeId ||
                    (view.Native.SectionID == nativeId && nativeId.GetObjectOfType<Section>()!
                        .GetViews().Contains(view.Id))))
                || sections.Any(section => section.Physical == link &&
                    section.Id.GetObjectOfType<Section>()!
                        .GetTop3dEntitiesForSectioning().Contains(nativeId))
            ).ToHashSet();
            var observation = Root(value, tx, cancel, nativeBodyIds.Contains(id));
            // Neither the owned metadata nor the xdata of a retained root may hold a typed handle
            // to a target.
            RetainedReferences(observation.Data.GetProperty("owned"), removed);
            RetainedReferences(observation.Data.GetProperty("xdata"), removed);
            // Any reactor that is a target must be one of the allowed ones above; those become
            // RetiredReactors.
            Require(observation.Reactors.All(changed => !physical.Contains(changed) ||
                    allowedOriginal.Contains(changed)),
                "A retained object has an unclassified persistent link to a retirement target.",
                "DRAWING_VIEW_DEPENDENTS", new { id = H(id) });
            retainedRoots.Add(new RootState(id, observation.Data,
                observation.Reactors,
                observation.Reactors.Where(allowedOriginal.Contains).ToArray()));
        }
        // Proxy warnings are computed from the planned root data and returned in the Plan.
        var warnings = NativeOwnedMetadata.NativeProxyWarnings(retainedRoots.Select(root =>
            root.Data).ToArray()).ToList();
        var roots = retainedRoots.ToArray();
        CadDrawingViewLifecycleState345.Bytes(new
        {
            roots = roots.Select(root => root.Data),
            native = retainedNative.Select(item => item.Data),
            settings = sectionPath,
            deleted = deleted.Select(id => id.ToString())
        }, cancel, 8388608);
        // Settings records shared by several Sections are listed once.
        return new(deleted, sections.ToArray(), breakOwners, previous, retainedNative,
            roots, sectionPath, settingIds.Distinct().ToArray(), physical,
            breakStates, warnings.ToArray());
    }

    /// <summary>
    /// Erases each planned break only after re-reading it and finding the same exact type, id,
    /// non-erased state, document and parent as planned. A false result from Erase fails with
    /// NATIVE_ERASE_FAILED.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void EraseBreaks(Plan plan, DocumentState state, Action cancel)
    {
        foreach (var owner in plan.Breaks)
        {
            cancel();
            _ = CadDrawingViewEditState.Context(state);
            var item = owner.Id.GetObjectOfType<Break2d>();
            Require(item != null && item.GetType() == typeof(Break2d) &&
                item.ID == owner.Id && !Erased(item.DbEntity) &&
                item.DbEntity.DocumentID == owner.Document &&
                item.DbEntity.ParentId == owner.Parent,
                "The selected native break changed identity/owner before erasure.",
                "OBJECT_IDENTITY_MISMATCH");
            Require(item.DbEntity.Erase(),
                "Native erase refused the explicitly attached supported break.",
                "NATIVE_ERASE_FAILED");
        }
    }

    /// <summary>
    /// Erases each planned Section. One already erased is skipped. The native erase is attempted
    /// only while the Section has no representation or its representation is still resident; if the
    /// representation is already gone, nothing is erased here. The parent may match the planned one
    /// or have become null.
    /// </summary>
    internal static void EraseSections(Plan plan, DocumentState state, Action cancel)
    {
        foreach (var owner in plan.Sections)
        {
            cancel();
            _ = CadDrawingViewEditState.Context(state);
            if (Erased(owner.Native)) continue;
            if (owner.Physical.IsNull || !CadDrawingViewEditState.Gone(owner.Physical))
            {
                var item = owner.Id.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
                Require(item is Section && item.ID == owner.Id && Live(item) &&
                    item.DbEntity.DocumentID == owner.Document &&
                    (item.DbEntity.ParentId == owner.Parent || item.DbEntity.ParentId.IsNull),
                    "An originally owned retirement target lost its exact native identity/context.",
                    "OBJECT_IDENTITY_MISMATCH");
                Require(item.DbEntity.Erase(),
                    "Native erase refused an explicitly selected/proven-owned documentation owner.",
                    "NATIVE_ERASE_FAILED");
            }
        }
    }

    /// <summary>
    /// Derives the expected section list after retirement. Retired Sections are dropped, and
    /// retired view ids are removed from each remaining Section's "views". Example: Section S with
    /// views ["V1", "V2"] and V1 retired becomes ["V2"].
    /// </summary>
    internal static JsonElement ExpectedSections(Plan plan, JsonElement before)
    {
        var removed = plan.Deleted.Select(id => id.ToString()).ToHashSet(StringComparer.Ordinal);
        return Wire.Element(before.EnumerateArray()
            .Where(section => !removed.Contains(section.GetProperty("id").GetString()!))
            .Select(section =>
            {
                var node = JsonNode.Parse(section.GetRawText())!.AsObject();
                node["views"] = JsonSerializer.SerializeToNode(section.GetProperty("views")
                    .EnumerateArray().Where(id => !removed.Contains(id.GetString()!)).ToArray(), Wire.Json);
                return node;
            }).ToArray());
    }

    /// <summary>
    /// Checks the document after erasure against the Plan and returns warnings. It fails with a
    /// DomainException on the first difference. Every physical target must be gone and every native
    /// owner must report erased. The section inventory without retired rows must be unchanged.
    /// Retained native items, roots and breaks must each match their planned state after retired
    /// references are removed.
    /// </summary>
    internal static string[] Verify(
        Plan plan,
        CadDrawingViewEditState.Snapshot after,
        DocumentState state,
        Transaction tx,
        Action cancel)
    {
        foreach (var id in plan.Physical)
        {
            cancel();
            Require(CadDrawingViewEditState.Gone(id),
                "A retired documentation object remains resident.",
                "NATIVE_ERASE_FAILED",
                new { @object = H(id) });
        }
        foreach (var section in plan.Sections.Concat(plan.Breaks))
        {
            cancel();
            bool erased = Erased(section.Native);
            Require(erased,
                "A retired native documentation owner did not report its erased state.",
                "NATIVE_ERASE_FAILED", new { id = section.Id.ToString() });
        }
        // Rebuilt because erasure changed residency; Native uses it to read cut data.
        var representations = Representations(state, tx, cancel);
        // Retired Section rows are removed from the planned inventory by their representation
        // handles before the comparison.
        var removedSections = plan.Sections.Select(section => H(section.Physical))
            .ToHashSet(StringComparer.Ordinal);
        Require(NativeMetadataEquality.Same(
                Wire.Element(plan.Settings.EnumerateArray()
                    .Where(row => !removedSections.Contains(
                        row.GetProperty("section_handle").GetString()!)).ToArray()),
                SectionSourceSelection357.Inventory(
                    state.Document, tx, cancel)),
            "Native retirement changed retained Section/settings membership, ownership or user data.",
            "DRAWING_VIEW_UPDATE_MISMATCH");
        // Counting first catches retained items that were added or removed; the per-id loop then
        // catches changed content.
        var byId = Items(after, state, cancel).Where(item => !plan.Deleted.Contains(item.ID))
            .ToDictionary(item => item.ID);
        Require(byId.Count == plan.Native.Length,
            "Native retirement added/removed an independent construction object.",
            "DRAWING_VIEW_UPDATE_MISMATCH");
        foreach (var expected in plan.Native)
        {
            cancel();
            Require(byId.TryGetValue(expected.Id, out var item),
                "An independent native construction identity disappeared.",
                "DRAWING_VIEW_UPDATE_MISMATCH");
            // The planned data is normalized for retired ids and predecessors, and the current
            // data is serialized by the same Native routine.
            Require(NativeMetadataEquality.Same(NormalizeNative(expected.Data, plan.Deleted, plan.Previous),
                Native(item, state, tx, representations, cancel)),
                "Native retirement changed an independent object's geometry, inputs, driver or owner.",
                "DRAWING_VIEW_UPDATE_MISMATCH", new { id = expected.Id.ToString() });
        }
        var bodies = after.Bodies.Where(body => !body.Id.IsNull)
            .Select(body => body.Entity).ToHashSet();
        int excludedErased = 0;
        // Each retained root must still be resident and, once its retired reactor handles are
        // removed, must serialize identically. Retired reactors are permitted to appear as erased
        // entries, and those are counted for the warning.
        foreach (var before in plan.Roots)
        {
            cancel();
            Require(!CadDrawingViewEditState.Gone(before.Id),
                "A retained drawing root disappeared.",
                "DRAWING_VIEW_UPDATE_MISMATCH");
            var value = (Entity)tx.GetObject(before.Id, OpenMode.ForRead);
            var observation = Root(value, tx, cancel, bodies.Contains(before.Id),
                before.RetiredReactors.ToHashSet());
            excludedErased += observation.ExcludedErased;
            var expected = WithoutRootReactors(before.Data,
                before.RetiredReactors.Select(H));
            // On a mismatch, reactor counts are compared only to enrich the error details; the
            // method throws in every mismatch case.
            if (!NativeMetadataEquality.Same(expected, observation.Data))
            {
                var expectedIds = before.OriginalReactors
                    .Where(id => !before.RetiredReactors.Contains(id))
                    .GroupBy(id => id).ToDictionary(group => group.Key, group => group.Count());
                var entries = observation.Entries.Where(entry => !entry.Excluded).ToArray();
                var counts = entries.GroupBy(entry => entry.Id)
                    .ToDictionary(group => group.Key, group => group.Count());
                // Looks for an unexpected or surplus reactor first. Example: original [A, B],
                // retired [B], observed [A, A] gives A a count of 2 against an expected 1, so the
                // first A entry supplies the facts.
                var mismatch = entries.FirstOrDefault(entry =>
                    !expectedIds.TryGetValue(entry.Id, out var count) || counts[entry.Id] > count);
                object? facts = mismatch?.Facts;
                bool? structuralMatch = mismatch is not null ? true : null;
                if (mismatch is null)
                {
                    // Otherwise an expected reactor seen fewer times is read for facts.
                    // Cancellation propagates, while a DomainException's details become the facts.
                    var missing = expectedIds.Keys.FirstOrDefault(id => !counts.TryGetValue(id, out var count)
                        || count < expectedIds[id]);
                    if (!missing.IsNull)
                        try { facts = CadPersistentReferenceObservation.Read(
                                value, missing, tx, cancel).Facts; structuralMatch = false; }
                        catch (OperationCanceledException) { throw; }
                        catch (DomainException error) { facts = error.Error.details; structuralMatch = false; }
                }
                throw new DomainException("DRAWING_VIEW_UPDATE_MISMATCH",
                    "Native retirement changed an independent drawing root's geometry, properties or user data.",
                    details: new
                    {
                        root = H(before.Id),
                        firstDifference = LibraryBlockMetadataComparison.FirstDifference(expected, observation.Data),
                        structuralMatch,
                        facts
                    });
            }
        }
        // Planned break states are recomputed only when some existed. The counts must match and
        // each planned break must reappear with equal data.
        var breakStates = plan.BreakStates.Length == 0
            ? Array.Empty<NativeState>()
            : RetainedBreaks(after, state, plan.Deleted, cancel);
        Require(breakStates.Length == plan.BreakStates.Length &&
                plan.BreakStates.All(before => breakStates.Any(actual =>
                    actual.Id == before.Id &&
                    NativeMetadataEquality.Same(before.Data, actual.Data))),
            "Native retirement changed a retained break's actual identity, target, parameters or shifted-line geometry.",
            "DRAWING_VIEW_UPDATE_MISMATCH");
        // Former settings records still resident are reported as a warning rather than an error;
        // they are not erased here.
        int retained = plan.FormerSettings.Count(id => !CadDrawingViewEditState.Gone(id));
        var warnings = new List<string>();
        if (retained != 0)
            warnings.Add($"NATIVE_SECTION_SETTINGS_STORAGE_RETAINED: Native erase retained {retained} former settings record(s); all surviving Section/settings consumers and their data remain checked. No settings/manager record was manually erased.");
        // Reports how many reactor entries were excluded as erased retirement targets across all
        // roots.
        if (excludedErased != 0) warnings.Add($"NATIVE_ERASED_REACTOR_ENTRIES_OBSERVED: {excludedErased} stored entries refer only to exact originally attached, permitted retirement targets with actual local valid erased states. Reactor storage was not modified.");
        return warnings.ToArray();
    }

    /// <summary>
    /// Reports one delete_drawing_views change for every Section and for every break with a
    /// resident representation, using the representation handle and the owner's Kind and Name.
    /// </summary>
    internal static StructureChange[] Changes(Plan plan, StructureWriteArguments args)
    {
        return plan.Sections.Concat(plan.Breaks.Where(owner => !owner.Physical.IsNull)).Select(owner =>
            new StructureChange(0, "delete_drawing_views",
                new EntityRef(args.BridgeId, args.DocumentId, H(owner.Physical)),
                owner.Kind, owner.Name, false)).ToArray();
    }
}
