/*
 * Captures and checks the native state of an extruded part whose sketch profile elements are about
 * to be edited, and compares the selected profile with the intended design. Capture validates the
 * body's solid representation, its layer, the profile's consumers and dependents, and the health
 * of its history. It then collects every retained drawing source once, with its geometry, metadata
 * and reactor observations, and returns everything in a Snapshot record. Metadata,
 * SourceReactors/ReactorObservation and DrawingMembership build the JSON fragments that Capture
 * stores. Every step calls cancel often and feeds what it builds to a ModelInventoryBudget. Each
 * failed check throws DomainException through Need.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Mc3D;
using Multicad.AplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using static NanoCAD.Contracts.Validation;
using DbException = Teigha.Runtime.Exception;
using Entity = Teigha.DatabaseServices.Entity;

namespace NanoCADBridge;

internal static partial class ModelProfileElementsState358
{
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable analysis treat the condition as true
    /// after the call, so later code can dereference values such as loft! or revolution! that the
    /// condition already checked.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool ok, string code, string message)
    {
        // A false condition always ends the operation with a DomainException carrying the given
        // code and message; there is no soft failure path.
        if (!ok) throw new DomainException(code, message);
    }

    /// <summary>
    /// The string form of an McObjectId is the key used throughout this class for source ids,
    /// expected profile uses, feature order and dependents, so any comparison of these keys depends
    /// on this one format.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();

    /// <summary>
    /// Structural JSON comparison is delegated to ModelProfileRebindState349.Equivalent;
    /// VerifySelected uses it to compare region designs.
    /// </summary>
    internal static bool Equal(JsonElement a, JsonElement b, Action cancel) =>
        ModelProfileRebindState349.Equivalent(a, b, cancel);

    /// <summary>
    /// Builds a JSON object with a "root" record for the object itself and an "owned" array
    /// captured by NativeOwnedMetadata. When body is true, the root owner is left null and owned
    /// entries naming the object's own handle are rewritten to a placeholder. This keeps the
    /// captured metadata independent of which solid currently represents the body. When
    /// observeNativeProxy is set and the object is exactly a ProxyObject, a
    /// native_proxy_observation is added to the root.
    /// </summary>
    internal static JsonElement Metadata(
        DBObject value,
        Transaction tx,
        Action cancel,
        bool body,
        bool observeNativeProxy = false)
    {
        using ResultBuffer? buffer = value.XData;
        using ObjectIdCollection observedReactors = value.GetPersistentReactorIds();
        // One budget spans the reactor list, the xdata buffer and the final element, so the whole
        // metadata for one object is measured together.
        var budget = new ModelInventoryBudget(cancel);
        var reactors = new List<string?>();
        foreach (ObjectId id in observedReactors)
        {
            cancel();
            // Null reactor ids are kept as null entries rather than skipped, so the recorded
            // reactor count still matches the native collection.
            string? reactor = id.IsNull ? null : id.Handle.ToString();
            budget.Add(new { id = reactor });
            reactors.Add(reactor);
        }
        // Objects without xdata get a null xdata field; otherwise the buffer is converted entry by
        // entry, with each entry also passed to the budget.
        object? owned = buffer is null ? null : NativeOwnedMetadata.Buffer(buffer, cancel, budget.Add);
        JsonElement stored = NativeOwnedMetadata.Capture(
            value, tx, cancel, true, null, observeNativeProxy);
        // JsonElement is read-only, so the captured owned records are re-parsed into a mutable
        // JsonArray before owner handles are rewritten.
        JsonArray entries = JsonNode.Parse(stored.GetRawText())!.AsArray();
        if (body)
            foreach (JsonNode? node in entries)
            {
                cancel();
                // Only an owned record whose common.owner_handle equals the normalized handle of
                // this same object is rewritten; records owned by anything else keep their real
                // handle.
                if (node!["common"] is JsonObject common &&
                    common["owner_handle"]?.GetValue<string>() ==
                    NormalizeHandle(value.Handle.ToString()))
                    common["owner_handle"] = "$CURRENT_BODY_REPRESENTATION";
            }
        // The object's own record is "root" and its owned records are "owned", the names every
        // reader of this metadata reads (ModelFeatureDeletionMetadata383.BodyShadow and the
        // assoc_manager_observation scans).
        JsonElement withCommon = Wire.Element(new
        {
            root = new
            {
                type = value.GetType().FullName,
                owner = body ? null : value.OwnerId.Handle.ToString(),
                has_fields = value.HasFields,
                extension =
                    value.ExtensionDictionary.IsNull ? null : value.ExtensionDictionary.Handle.ToString(),
                xdata = owned,
                reactors = reactors.OrderBy(id => id, StringComparer.Ordinal).ToArray()
            },
            owned = entries
        });
        // The exact type comparison excludes subclasses of ProxyObject; the pattern afterwards
        // only gives a typed variable for the observation call.
        if (observeNativeProxy && value.GetType() == typeof(ProxyObject) &&
            (value as ProxyObject) is { } nativeProxy)
        {
            // The serialized element is parsed back into a mutable object because the proxy
            // observation has to be inserted inside "root".
            var common = JsonNode.Parse(withCommon.GetRawText())!.AsObject();
            common["root"]!["native_proxy_observation"] =
                JsonSerializer.SerializeToNode(
                    NativeOwnedMetadata.NativeProxyObservation(
                        nativeProxy, value, tx, cancel, budget.Add), Wire.Json);
            withCommon = Wire.Element(common);
        }
        // The final element is added after the proxy observation, so the budget also counts that
        // added data.
        budget.Add(withCommon);
        return withCommon;
    }

    /// <summary>
    /// Convenience overload that takes the sketch id and projection ids from a reader snapshot, so
    /// the anchors match the selected profile.
    /// </summary>
    private static JsonElement SourceReactors(
        Entity entity, McObjectId native, McDocument drawing, McDocument owner,
        ModelProfileElementsReader358.Snapshot selected,
        Transaction tx, Action cancel) =>
        SourceReactors(
            entity, native, drawing, owner, selected.Sketch.ID, selected.Projections.Ids,
            tx, cancel);

    /// <summary>
    /// Resolves the native McObjectId to a DbGeometry and uses its reactors as native links. When
    /// nothing resolves, nativeLinks stays null, and ReactorObservation then reports
    /// observed_cad_reactor_handles as null rather than as an empty list.
    /// </summary>
    internal static JsonElement SourceReactors(
        Entity entity, McObjectId native, McDocument drawing, McDocument owner,
        McObjectId sketch, McObjectId[] projections,
        Transaction tx, Action cancel)
    {
        DbGeometry? geometry = native.GetObjectOfType<DbGeometry>();
        List<McObjectId>? nativeLinks = geometry?.DbEntity.GetReactors();
        // A resolved geometry whose ID differs from the requested one is rejected, so reactors are
        // never read from a different native object.
        Need(geometry is null || geometry.ID == native, "OBJECT_IDENTITY_MISMATCH",
            "The source reactor read resolved another native object.");
        return ReactorObservation(
            entity, drawing, owner, sketch, projections, nativeLinks, tx, cancel);
    }

    /// <summary>
    /// Lists each persistent reactor of the entity with its handle, type, owner and, when one
    /// applies, the native anchor it corresponds to. Both arrays in the result are sorted
    /// case-insensitively, so the output does not depend on the native enumeration order.
    /// </summary>
    internal static JsonElement ReactorObservation(
        DBObject entity, McDocument drawing, McDocument owner, McObjectId sketch,
        McObjectId[] projections, IEnumerable<McObjectId>? nativeLinks, Transaction tx,
        Action cancel)
    {
        // The native link list is checked against the inventory budget before it is used to build
        // anchors.
        if (nativeLinks is not null) ModelInventoryBudget.Ids(nativeLinks, cancel);
        // Anchors are the native links, the projection ids and the sketch id, with null ids
        // removed and duplicates collapsed, so each candidate is tested once per reactor.
        McObjectId[] anchors = (nativeLinks ?? Array.Empty<McObjectId>())
            .Concat(projections)
            .Append(sketch)
            .Where(id => !id.IsNull)
            .Distinct()
            .ToArray();
        var links = new List<object>();
        var linkBudget = new ModelInventoryBudget(cancel);
        using (ObjectIdCollection persistent = entity.GetPersistentReactorIds())
            foreach (ObjectId id in persistent)
            {
                cancel();
                // Null, invalid or erased reactor ids are still recorded by handle, but with null
                // type, owner and anchor, because they are never opened.
                DBObject? relation = id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased
                    ? null
                    : tx.GetObject(id, OpenMode.ForRead);
                string? native = null;
                if (relation is not null)
                    foreach (McObjectId anchor in anchors)
                    {
                        cancel();
                        // An anchor with handle 0 cannot match any real reactor handle, so it is
                        // skipped.
                        if (anchor.Handle == 0) continue;
                        var relative = id.Handle.Value;
                        if (relative != anchor.Handle) continue;
                        // Equal handles alone are not enough, because the same handle can exist in
                        // another document. The anchor must equal the McObjectId rebuilt from that
                        // handle in either the owner or the drawing document. For example, a
                        // reactor with handle 2A matches an anchor with handle 2A only if
                        // FromHandle(2A, owner.ID) or FromHandle(2A, drawing.ID) equals that
                        // anchor.
                        if (anchor != McObjectId.FromHandle(relative, owner.ID) &&
                            anchor != McObjectId.FromHandle(relative, drawing.ID)) continue;
                        native = Key(anchor);
                        break;
                    }
                var observed = new
                {
                    handle = id.IsNull ? null : id.Handle.ToString(),
                    nanocad_type = relation?.GetType().FullName,
                    owner_handle = relation is null || relation.OwnerId.IsNull
                        ? null : relation.OwnerId.Handle.ToString(),
                    native_anchor_id = native
                };
                linkBudget.Add(observed);
                links.Add(observed);
            }
        // Reactor rows are ordered by their serialized handle; rows with a null handle sort first
        // under the string comparer.
        JsonElement value = Wire.Element(new
        {
            observed_cad_reactor_handles = nativeLinks is null
                ? null : nativeLinks.Select(Key).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            reactors = links.OrderBy(link =>
                Wire.Element(link).GetProperty("handle").GetString(),
                StringComparer.OrdinalIgnoreCase).ToArray()
        });
        linkBudget.Add(value);
        return value;
    }

    /// <summary>
    /// Produces one row for each object in the Model Space inventory, in case-insensitive handle
    /// order. Rows whose handle, seen as an McObjectId in the drawing document (or else in a
    /// different owner document), is one of the selected projection ids also get source_id and
    /// native_parent_id.
    /// </summary>
    private static JsonElement DrawingMembership(
        HashSet<ObjectId> inventory, McDocument drawing, McDocument owner,
        ModelProfileElementsReader358.Snapshot selected, Transaction tx, Action cancel)
    {
        var sources = selected.Projections.Ids.ToHashSet();
        var items = new List<object>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (ObjectId id in inventory.OrderBy(id => id.Handle.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            DBObject value = tx.GetObject(id, OpenMode.ForRead);
            string? sourceId = null;
            string? nativeParent = null;
            var drawingMc = McObjectId.FromHandle(id.Handle.Value, drawing.ID);
            // The drawing document is tried first; the owner document is tried only when it
            // differs, so the same id is never reported twice.
            if (sources.Contains(drawingMc))
            {
                sourceId = Key(drawingMc);
                nativeParent = Key(drawing.ID);
            }
            else if (owner.ID != drawing.ID)
            {
                var ownerMc = McObjectId.FromHandle(id.Handle.Value, owner.ID);
                if (sources.Contains(ownerMc))
                {
                    sourceId = Key(ownerMc);
                    nativeParent = Key(owner.ID);
                }
            }
            var row = new
            {
                handle = id.Handle.ToString(),
                nanocad_type = value.GetType().FullName,
                owner_handle = value.OwnerId.IsNull ? null : value.OwnerId.Handle.ToString(),
                source_id = sourceId,
                native_parent_id = nativeParent
            };
            budget.Add(row);
            items.Add(row);
        }
        JsonElement result = Wire.Element(items);
        budget.Add(result);
        return result;
    }

    /// <summary>
    /// Collects and validates everything needed to edit the selected profile of this body, in a
    /// fixed order: representation and layer, parameters, profile consumers, sources, history,
    /// dependents, then B-rep validity. Any violated rule throws before the snapshot is built.
    /// includeStandalone is passed to view follower resolution. retainedSourceHandles adds more
    /// drawing sources to capture.
    /// </summary>
    internal static ModelProfileElementsState358.Snapshot Capture(
        Mc3dSolid body, ModelProfileElementsSpec358 edit, ModifyArguments args,
        DocumentState state, Transaction tx, Action cancel, bool includeStandalone = false,
        string[]? retainedSourceHandles = null)
    {
        // The drawing document, in which handles are resolved, and the document that owns the
        // profile can be different documents; later id comparisons try both.
        McDocument drawing = ModelFeatureReorderState345.Scope(state, tx);
        McDocument owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        ObjectId representation = ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel);
        Solid3d? naturalSolid = tx.GetObject(representation, OpenMode.ForRead) as Solid3d;
        // The representation must be exactly a Solid3d, not a subclass, and must lie in the
        // drawing's Model Space.
        Need(naturalSolid is not null &&
            naturalSolid.GetType() == typeof(Solid3d) &&
            naturalSolid.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx) &&
            !naturalSolid.IsNull, "INVALID_GEOMETRY",
            "The existing part has no unique nonempty ordinary native solid representation.");
        var layer = (LayerTableRecord)tx.GetObject(((Entity)naturalSolid).LayerId, OpenMode.ForRead);
        // A locked, hidden, frozen or dependent layer blocks the edit before any history is read.
        Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE", "Body layer is unavailable.");
        McObjectId[] contents = ModelInventoryBudget.History(body, cancel).ToArray();
        // Parameters are snapshotted for the current representation handle and must pass
        // ModelParameterSnapshot.Healthy; later checks look up history ids in their "nodes" array.
        JsonElement parameters = ModelParameterSnapshot.Capture(new(
            args.BridgeId, args.DocumentId, args.ExpectedRevision, args.OperationId,
            args.Units, representation.Handle.ToString(), "", "", 0),
            state, cancel);
        ModelParameterSnapshot.Healthy(parameters);
        SketchProfile profile = ModelProfileDiscovery348.Resolve(edit.ProfileId, owner, cancel);
        McObjectId consumerId = profile.Dependent3dFeatureID;
        ExtrudeFeature? actualConsumer = consumerId.IsNull
            ? null : consumerId.GetObjectOfType<ExtrudeFeature>();
        consumerId = profile.Dependent3dFeatureID;
        // When the profile reports a dependent 3D feature, that feature must be an extrusion of
        // this exact profile, hosted on this body, in the owner document and in the body's
        // history, with status Ok, not suppressed and not beyond the end of the part. A profile
        // with no dependent passes this check.
        Need(consumerId.IsNull || actualConsumer is not null &&
            actualConsumer.ProfileID == profile.ID &&
            actualConsumer.HostSolidID == body.ID &&
            actualConsumer.DbEntity.Document?.ID == owner.ID && contents.Contains(actualConsumer.ID) &&
            actualConsumer.Status.ToString() == "Ok" && !actualConsumer.IsSuppressed &&
            !actualConsumer.IsBeyondEndOfPart,
            "PROFILE_OWNERSHIP_MISMATCH",
            "Use unused actual-owner construction or this part's retained healthy extrusion profile; no ownership transfer is implied.");
        var selection = ModelProfileElementsReader358.Capture(body, profile, state, tx, cancel);
        // Every profile id in the owner document must resolve, because the following
        // one-profile-per-sketch count would be wrong if any were missing.
        SketchProfile[] profiles = ModelProfileDiscovery348.Ids<SketchProfile>(owner, cancel)
            .Select(id => id.GetObjectOfType<SketchProfile>()).ToArray();
        Need(profiles.All(peer => peer is not null), "PROFILE_DISCOVERY_UNAVAILABLE",
            "Native same-document profile inventory is unavailable.");
        // Exactly one profile may use the selected sketch; a sketch shared by several profiles is
        // rejected.
        Need(profiles.Count(peer => peer!.ParentSketchID == selection.Sketch.ID) == 1,
            "OUT_OF_SCOPE", "A sketch shared by multiple profiles needs its joint selected-region adapter.");
        // Every extrusion in the owner document that uses this profile is recorded; the check at
        // the end of the consumer scan compares this list with the actual consumer.
        var expectedProfileUses = new List<string>();
        foreach (McObjectId id in ModelProfileDiscovery348.Ids<ExtrudeFeature>(owner, cancel))
        {
            cancel();
            ExtrudeFeature? extrusion = id.GetObjectOfType<ExtrudeFeature>();
            Need(extrusion is not null, "PROFILE_DISCOVERY_UNAVAILABLE",
                "Native extrusion inventory is unavailable.");
            if (extrusion!.ProfileID == profile.ID)
                expectedProfileUses.Add(Key(extrusion.ID));
        }
        // Revolutions, sweeps and lofts may not use this profile at all; one of these consumers
        // fails the whole capture with OUT_OF_SCOPE.
        foreach (McObjectId id in ModelProfileDiscovery348.Ids<RevolveFeature>(owner, cancel))
        {
            cancel();
            RevolveFeature? revolution = id.GetObjectOfType<RevolveFeature>();
            Need(revolution is not null, "PROFILE_DISCOVERY_UNAVAILABLE",
                "Native revolution inventory is unavailable.");
            Need(revolution!.ProfileID != profile.ID,
                "OUT_OF_SCOPE", "The profile also has a revolution consumer.");
        }
        foreach (McObjectId id in ModelProfileDiscovery348.Ids<ExtrudeAlongPathFeature>(owner, cancel))
        {
            cancel();
            ExtrudeAlongPathFeature? sweep = id.GetObjectOfType<ExtrudeAlongPathFeature>();
            Need(sweep is not null, "PROFILE_DISCOVERY_UNAVAILABLE",
                "Native sweep inventory is unavailable.");
            Need(sweep!.ProfileID != profile.ID,
                "OUT_OF_SCOPE", "The profile also has a sweep consumer.");
        }
        foreach (McObjectId id in ModelProfileDiscovery348.Ids<LoftFeature>(owner, cancel))
        {
            cancel();
            LoftFeature? loft = id.GetObjectOfType<LoftFeature>();
            // For lofts, the null check and the profile check share one Need; every section is
            // also tested, because a profile can be used as a loft section without being the
            // loft's main profile.
            Need(loft is not null && loft.ProfileID != profile.ID,
                "OUT_OF_SCOPE", "The profile also has a loft consumer.");
            for (int index = 0; index < loft!.SectionsCount; index++)
            {
                cancel();
                SketchProfile? section = loft.GetSection(index);
                Need(section is not null && section.ID != profile.ID,
                    "OUT_OF_SCOPE", "The profile is also a loft section.");
            }
        }
        // With no actual consumer, no extrusion may use the profile. With one, it must be the only
        // extrusion using it. For example, two extrusions on the same profile fail even if one of
        // them is the actual consumer.
        Need(actualConsumer is null
                ? expectedProfileUses.Count == 0
                : expectedProfileUses.Count == 1 && expectedProfileUses[0] == Key(actualConsumer.ID),
            "PROFILE_OWNERSHIP_MISMATCH",
            "Actual document native consumers do not identify exactly this selected extrusion.");
        var otherProfiles = new List<JsonElement>();
        // Sources are keyed by handle, case-insensitively; Add ignores a handle it has already
        // seen, so a source reached by several routes is captured only once, by the first route
        // that reaches it.
        var sources = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var budget = new ModelInventoryBudget(cancel);
        void Add(string handle)
        {
            cancel();
            if (sources.ContainsKey(handle)) return;
            // Each source handle must resolve to an Entity directly owned by Model Space; anything
            // else fails with PROFILE_SOURCE_UNAVAILABLE.
            ObjectId sourceId = CadStructureWriter.Find(state.Document.Database, handle);
            Entity source = tx.GetObject(sourceId, OpenMode.ForRead) as Entity
                ?? throw new DomainException(
                    "PROFILE_SOURCE_UNAVAILABLE",
                    "A retained drawing source is not present in ordinary Model Space.");
            Need(source.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx),
                "PROFILE_SOURCE_UNAVAILABLE", "A retained drawing source is not present in ordinary Model Space.");
            JsonElement detail = Wire.Element(EntityAdapter.Detail(
                source, EntityAdapter.Summary(source, source.OwnerId, "", "", false),
                CancellationToken.None, false, true, true));
            cancel();
            // documentAssigned is true only when the same handle, taken in the drawing document,
            // resolves to a DbGeometry with that exact ID and an assigned document; it then turns
            // on native proxy observation for the source's metadata.
            var drawingMc = McObjectId.FromHandle(sourceId.Handle.Value, drawing.ID);
            DbGeometry? drawingMember = drawingMc.IsNull ? null : drawingMc.GetObjectOfType<DbGeometry>();
            bool documentAssigned =
                drawingMember is not null && drawingMember.ID == drawingMc &&
                drawingMember.DbEntity.Document is not null;
            JsonElement stored = Wire.Element(new
            {
                handle,
                drawing_mc_id = Key(drawingMc),
                geometry = detail.GetProperty("geometry"),
                properties = EntityAdapter.StoredProperties(source),
                metadata = Metadata(source, tx, cancel, false, documentAssigned),
                reactors = SourceReactors(source, drawingMc, drawing, owner, selection, tx, cancel)
            });
            budget.Add(stored);
            sources.Add(handle, stored);
        }
        // Other profiles in the body's history are captured in full, and their projection sources
        // are added so that those sources are preserved too.
        foreach (McObjectId id in contents)
        {
            cancel();
            SketchProfile? peer = id.GetObjectOfType<SketchProfile>();
            if (peer is null || peer.ID == profile.ID) continue;
            ModelProfileElementsReader358.Snapshot other =
                ModelProfileElementsReader358.Capture(body, peer, state, tx, cancel);
            budget.Add(other.Stored);
            otherProfiles.Add(other.Stored);
            foreach (ProjectedHistorySources.Source source in other.Projections.Sources)
                Add(source.handle);
        }
        // Sources are gathered in order: other profiles' projections, the body's projected
        // history, the selected profile's projections, handles added by the edit, then retained
        // handles. Because only the first capture of a handle is kept, this order decides which
        // route captures it.
        foreach (string handle in ProjectedHistorySources.Read(body, contents, state, tx, cancel)
            .Select(source => source.handle))
            Add(handle);
        foreach (ProjectedHistorySources.Source source in selection.Projections.Sources)
            Add(source.handle);
        foreach (string handle in edit.AddSourceHandles)
            Add(handle);
        foreach (string handle in retainedSourceHandles ?? [])
            Add(handle);
        // Converts a native id to a drawing handle and adds it as a source only if that handle is
        // a live Curve in Model Space and rebuilding the id from it in the drawing document gives
        // back the same native id. Ids that do not map back this way are skipped silently.
        void AddNative(McObjectId native)
        {
            cancel();
            if (native.IsNull || native.Handle == 0) return;
            if (!state.Document.Database.TryGetObjectId(new Handle(native.Handle), out ObjectId id) ||
                id.IsNull || id.IsErased || id.IsEffectivelyErased) return;
            if (tx.GetObject(id, OpenMode.ForRead) is not Curve value ||
                value.OwnerId != ModelFeatureReorderState345.Model(state.Document.Database, tx)) return;
            if (McObjectId.FromHandle(id.Handle.Value, drawing.ID) == native)
                Add(id.Handle.ToString());
        }
        // Sweep paths, loft paths of path-type lofts and every loft guide rail are added as
        // sources, because these curves come from the drawing and must be preserved.
        foreach (McObjectId native in contents)
        {
            cancel();
            if (native.GetObjectOfType<ExtrudeAlongPathFeature>() is { } sweep)
                foreach (McGeomParam parameter in sweep.GetPath() ?? [])
                    AddNative(parameter.ID);
            if (native.GetObjectOfType<LoftFeature>() is not { } loft) continue;
            if (loft.LoftType == LoftType.Path && loft.Path is not null)
                AddNative(loft.Path.ID);
            for (int index = 0; index < loft.GuideRailsCount; index++)
            {
                cancel();
                foreach (McGeomParam rail in loft.GetGuideRailsParams(index) ?? [])
                    AddNative(rail.ID);
            }
        }
        var nativePathSources = NativePathSources.Read(contents, cancel);
        // The projected history sources are read again and checked for health only after every
        // source has been captured.
        ProjectedHistorySources.Healthy(
            contents, ProjectedHistorySources.Read(body, contents, state, tx, cancel), null, null);
        var feature = new List<ModelSequenceLink>();
        var forming = new List<string>();
        JsonElement[] parameterNodes =
            parameters.GetProperty("nodes").EnumerateArray().ToArray();
        foreach (McObjectId id in contents)
        {
            cancel();
            HistoryItem? item = id.GetObjectOfType<HistoryItem>();
            // A history id that is not a HistoryItem must either have a parameter node with the
            // same mc_id and no detail_unavailable_reason (or a null one), or be a known native
            // path source.
            if (item is null)
                Need(parameterNodes.Any(node => node.GetProperty("mc_id").GetString() == Key(id) &&
                    (!node.TryGetProperty("detail_unavailable_reason", out JsonElement unavailableIds) ||
                     unavailableIds.ValueKind == JsonValueKind.Null)) ||
                    nativePathSources.Contains(Key(id)), "HISTORY_UNAVAILABLE",
                    "Native source/support preservation has no complete typed adapter.");
            // Every HistoryItem must be this same id, hosted on this body, with status Ok, not
            // suppressed and not beyond the end of the part.
            Need(item is null || item.ID == id && item.HostSolidID == body.ID &&
                item.Status.ToString() == "Ok" && !item.IsSuppressed && !item.IsBeyondEndOfPart,
                "MODEL_STATE_UNAVAILABLE", "Retained native history is inactive, foreign or unhealthy.");
            // Each link records the item and the item ordered before it; a missing or null
            // predecessor is stored as null.
            feature.Add(new(Key(id), item?.OrderObjBefore.IsNull == false ? Key(item.OrderObjBefore) : null));
            if (ModelFeatureReorderState345.Forming(id))
            {
                forming.Add(Key(id));
                // Single requires exactly one parameter node per forming item and throws if there
                // are none or several; that node must then carry a parameters object.
                JsonElement node = parameterNodes.Single(node =>
                    node.GetProperty("mc_id").GetString() == Key(id));
                node = node.GetProperty("parameters");
                Need(node.ValueKind == JsonValueKind.Object, "MODEL_PARAMETERS_UNAVAILABLE",
                    "A retained forming item requires its complete parameter adapter.");
            }
        }
        ModelViewFollowers.Snapshot views = ModelViewFollowers.Resolve(body, contents, cancel, includeStandalone);
        // The feature order is planned from the links, the forming items and the last model item
        // that the view followers know of.
        string[] order = NanoCAD.Contracts.ModelFeatureReorderPlanning345.FeatureOrder(
            feature.ToArray(), forming.ToArray(), Key(views.LastModelItem), cancel);
        // Dependents come from the actual extrusion when there is one, and from the profile itself
        // otherwise.
        List<McObjectId>? direct = actualConsumer?.GetDependent() ?? profile.GetDependent();
        List<McObjectId>? downstream = actualConsumer?.GetAllDependent(false) ??
            profile.GetAllDependent(false);
        Need(direct is not null && downstream is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
            "Actual direct/transitive downstream inventory is unavailable.");
        ModelInventoryBudget.Ids(direct, cancel);
        ModelInventoryBudget.Ids(downstream, cancel);
        // Every direct or transitive dependent must be the body, an item in its history, or a
        // dependent owned by its view followers.
        Need(direct.Concat(downstream).All(id => id == body.ID ||
            contents.Contains(id) || ModelViewFollowers.OwnsDependent(views, id)), "OUT_OF_SCOPE",
            "A dependent is outside this retained native part.");
        var warnings = new List<string>();
        warnings.AddRange(ModelSketchConstraintObservation353.Warnings(
            new[] { selection.Constraints }));
        ModelFeatureOracle.Read(naturalSolid);
        cancel();
        // A B-rep that reports itself invalid fails the capture. A check that is not implemented
        // or not supported gives no answer, and a warning is added instead.
        using (var brep = new Brep(naturalSolid))
        {
            Need(!brep.IsNull, "INVALID_GEOMETRY", "Native B-rep is unavailable.");
            bool? valid;
            try { valid = brep.CheckEntity(); }
            catch (DbException caught) when (
                caught.ErrorStatus.ToString() is "NotImplemented" or "NotImplementedYet")
            { valid = null; }
            catch (NotSupportedException) { valid = null; }
            cancel();
            Need(valid != false, "INVALID_GEOMETRY", "Native B-rep validation found an invalid rebuilt part.");
            if (valid is null)
                warnings.Add("NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");
        }
        // The body metadata uses the body placeholder, so it stays independent of the
        // representation handle, and always observes native proxies.
        JsonElement bodyMetadata = Metadata(naturalSolid, tx, cancel, true, true);
        JsonElement display = Wire.Element(new
        {
            layer_handle = naturalSolid.LayerId.Handle.ToString(),
            linetype_handle = naturalSolid.LinetypeId.Handle.ToString(),
            properties = EntityAdapter.StoredProperties(naturalSolid)
        });
        // Source rows are ordered by handle, case-insensitively, so that the stored snapshot keeps
        // a fixed row order.
        JsonElement sourceRows = Wire.Element(sources
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => pair.Value).ToArray());
        // Metadata that reports any assoc_manager_observation, on the body or on a source, adds a
        // warning that private solver state was not fully captured.
        if (bodyMetadata.GetProperty("owned").EnumerateArray().Any(entry =>
            entry.TryGetProperty("assoc_manager_observation", out _)) ||
            sourceRows.EnumerateArray().Any(value => value.GetProperty("metadata")
                .GetProperty("owned").EnumerateArray().Any(entry =>
                    entry.TryGetProperty("assoc_manager_observation", out _))))
            warnings.Add("ASSOC_MANAGER_PRIVATE_STATE_UNOBSERVED: Element lifecycle retains exact resident manager anchors and all readable root/owned metadata, actual MCS variables/dependencies and available sketch constraints; private solver internals are not enumerated, initialized or claimed completely preserved.");
        warnings.AddRange(NativeOwnedMetadata.NativeProxyWarnings([
            bodyMetadata, sourceRows, selection.Stored,
            Wire.Element(otherProfiles)
        ]));
        // The combined payload is added to the budget before the Model Space inventory is read, so
        // an oversized part fails early.
        budget.Add(new {
            parameters,
            profile = selection.Stored,
            other_profiles = otherProfiles,
            sources = sourceRows,
            body = bodyMetadata,
            display,
            downstream
        });
        HashSet<ObjectId> inventory = ModelFeatureReorderState345.Inventory(state, tx, cancel);
        JsonElement drawingInventory = DrawingMembership(inventory, drawing, owner, selection, tx, cancel);
        // Other profiles are ordered by profile_id, and direct and downstream ids are made
        // distinct and sorted, so that two snapshots of the same state compare equal. The Owners
        // slot receives the extrusions found using the profile.
        return new(
            body, actualConsumer, representation, Key(drawing.ID), Key(owner.ID), contents,
            ModelProfileDiscovery348.ConstructionIds(owner, cancel),
            parameters, selection,
            Wire.Element(otherProfiles
                .OrderBy(value => value.GetProperty("profile_id").GetString(), StringComparer.OrdinalIgnoreCase)
                .ToArray()),
            sourceRows,
            bodyMetadata, display, inventory, views, order,
            direct.Select(Key).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            downstream.Select(Key).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            expectedProfileUses.ToArray(), warnings.ToArray(), drawingInventory);
    }

    /// <summary>
    /// Normalizes a parameter node for comparison. On the sketch or profile node it drops
    /// dependency edges that are in the changing set, sorts the dependency edges, replaces edge_ids
    /// with a count, and removes changing ids from projected_source projection lists. For example,
    /// dependencies [B, a, C] on the sketch node with changing {C} become [a, B].
    /// </summary>
    private static JsonElement CanonicalNode(
        JsonElement source, string sketch, string profile, HashSet<string> changing, Action cancel)
    {
        JsonObject node = JsonNode.Parse(source.GetRawText())!.AsObject();
        string id = node["mc_id"]!.GetValue<string>();
        if (node["dependencies"] is JsonArray dependencies)
        {
            string[] retained = dependencies
                .Select(item => item!.GetValue<string>())
                .Where(edge => !((id.Equals(sketch, StringComparison.OrdinalIgnoreCase) ||
                    id.Equals(profile, StringComparison.OrdinalIgnoreCase)) && changing.Contains(edge)))
                .OrderBy(edge => edge, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            node["dependencies"] = JsonSerializer.SerializeToNode(retained, Wire.Json);
        }
        if (node["parameters"] is JsonObject parameters)
        {
            if (parameters["edge_ids"] is JsonArray ids)
            {
                parameters["edge_count"] = ids.Count;
                parameters.Remove("edge_ids");
            }
            if (parameters["kind"]?.GetValue<string>() == "projected_source" &&
                parameters["projection_ids"] is JsonArray projections)
                parameters["projection_ids"] = JsonSerializer.SerializeToNode(
                    projections
                        .Select(item => { cancel(); return item!.GetValue<string>(); })
                        .Where(edge => !changing.Contains(edge))
                        .OrderBy(edge => edge, StringComparer.OrdinalIgnoreCase)
                        .ToArray(), Wire.Json);
        }
        return Wire.Element(node);
    }

    /// <summary>
    /// Returns a copy of the profile without its constraints, leaving every other field as
    /// captured.
    /// </summary>
    private static JsonElement UnchangedProfile(JsonElement value)
    {
        JsonObject profile = JsonNode.Parse(value.GetRawText())!.AsObject();
        profile.Remove("constraints");
        return Wire.Element(profile);
    }

    /// <summary>
    /// Checks that the native selected profile matches the surviving design. Without regions, the
    /// profile must be one outer contour with no holes, and the same boundary as the desired
    /// curves. With regions, each native outer and hole boundary must match exactly one desired
    /// circle, and the rebuilt regions must equal the given ones.
    /// </summary>
    internal static void VerifySelected(
        ModelProfileElementsReader358.Snapshot selected,
        SketchConstraintCurve[] desired,
        ModelCircleRegion350[]? regions,
        Action cancel)
    {
        if (regions is null)
        {
            Need(selected.Outer.Length == 1 && selected.Holes.Length == 1 &&
                selected.Holes[0].Length == 0 &&
                ModelProfileElementGeometry358.SameBoundary(desired, selected.Outer[0], cancel),
                "PROFILE_GEOMETRY_MISMATCH",
                "Actual selected native profile is not the surviving single complete design contour.");
            return;
        }
        // Desired curves are indexed by id, case-insensitively; ToDictionary throws if two ids
        // differ only in case.
        var circles = desired.ToDictionary(curve => curve.Id, StringComparer.OrdinalIgnoreCase);
        string Match(SketchConstraintCurve[] curves)
        {
            cancel();
            string[] matches = circles
                .Where(pair => ModelProfileElementGeometry358.SameBoundary(
                    [pair.Value], curves, cancel))
                .Select(pair => pair.Key).ToArray();
            // A boundary matching no circle, or several circles, fails; for example, two identical
            // desired circles make every match ambiguous.
            Need(matches.Length == 1, "PROFILE_GEOMETRY_MISMATCH",
                "Actual native selected Circle boundary does not match one exact surviving element.");
            return matches[0];
        }
        var actual = new List<ModelCircleRegion350>();
        // Outer and hole boundaries are matched by the same index, and each region's hole ids are
        // sorted. For example, an outer matching A with a hole matching B gives region (A, [B]).
        for (int index = 0; index < selected.Outer.Length; index++)
        {
            cancel();
            actual.Add(new(
                Match(selected.Outer[index]),
                selected.Holes[index].Select(Match)
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray()));
        }
        // Both region lists are sorted by outer id before the comparison, so the order in which
        // regions were given does not matter.
        Need(Equal(
            Wire.Element(regions.OrderBy(region => region.outer_element_id, StringComparer.OrdinalIgnoreCase).ToArray()),
            Wire.Element(actual.OrderBy(region => region.outer_element_id, StringComparer.OrdinalIgnoreCase).ToArray()),
            cancel), "PROFILE_GEOMETRY_MISMATCH",
            "Actual native selected Circle areas/holes differ from the explicit surviving region design.");
    }

    /// <summary>
    /// Holds everything Capture validated: the body, its actual extrusion or null, the
    /// representation, document keys, history and construction ids, JSON fragments, the Model Space
    /// inventory, view followers, planned feature order, sorted dependents, the extrusions using
    /// the profile as Owners, warnings and drawing membership rows.
    /// </summary>
    internal sealed record Snapshot(
        Mc3dSolid Body, ExtrudeFeature? Feature, ObjectId Representation,
        string DrawingDocument, string OwnerDocument, McObjectId[] Contents,
        McObjectId[] Construction, JsonElement Parameters,
        ModelProfileElementsReader358.Snapshot Selected, JsonElement OtherProfiles,
        JsonElement Sources, JsonElement BodyMetadata,
        JsonElement Display, HashSet<ObjectId> Inventory, ModelViewFollowers.Snapshot Views, string[] FeatureOrder,
        string[] DirectDownstream, string[] Downstream, string[] Owners,
        string[] Warnings, JsonElement DrawingInventory);
}
