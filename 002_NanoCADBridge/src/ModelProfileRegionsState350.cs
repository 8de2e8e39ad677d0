/*
 * Gathers and checks, inside one open transaction, what an edit of an extrusion's selected sketch
 * profile relies on: the body's native solid, its layer, parameters, profile ownership and
 * consumers, peer profiles, Model Space sources, history health and dependents. Capture returns
 * all of this as one Snapshot record. Each check goes through Need, so the first failed condition
 * throws a coded DomainException and stops the capture. The cancel delegate is called inside every
 * loop, and ModelInventoryBudget instances receive the captured payloads. Metadata serialises one
 * database object's common metadata, and Node rewrites a parameter node's JSON into a comparable
 * form.
 */
namespace NanoCADBridge;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;
using Entity = Teigha.DatabaseServices.Entity;

internal static partial class ModelProfileRegionsState350 {
    /// <summary>
    /// Throws a DomainException with the given code when ok is false. DoesNotReturnIf(false) tells
    /// the compiler that ok is true after the call, so values null-checked inside the condition,
    /// such as representation in Capture, count as non-null afterwards.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) {
        if (!ok) throw new DomainException(code, message);
    }

    /// <summary>
    /// The string form of an McObjectId serves as identity for consumers, history links, forming
    /// items and dependents, so all those comparisons are string comparisons.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();

    internal static bool Equal(JsonElement a, JsonElement b, Action cancel) =>
        ModelProfileRebindState349.Equivalent(a, b, cancel);

    /// <summary>
    /// Builds the metadata element: class name, owner handle, extension dictionary handle, xdata
    /// buffer, reactor handles and the attached records from NativeOwnedMetadata.Capture. When body
    /// is true, the owner handle is written as null. Attached records owned by this object get the
    /// "$CURRENT_BODY_REPRESENTATION" placeholder, so the result does not name this
    /// representation's own handle.
    /// </summary>
    private static JsonElement Metadata(DBObject value, Transaction tx, Action cancel, bool body) {
        using var xdictionary = value.XData;
        using var reactorsPayload = value.GetPersistentReactorIds();

        // A budget scoped to this call; each reactor entry and the final result are added to it.
        var budget = new ModelInventoryBudget(cancel);
        var reactors = new List<string>();
        foreach (ObjectId id in reactorsPayload) {
            cancel();
            // A null reactor id is kept as a null entry rather than skipped, so the list length
            // matches the native reactor collection.
            var reactor = id.IsNull ? null : id.Handle.ToString();
            budget.Add(new { id = reactor });
            reactors.Add(reactor);
        }

        object? xdata = xdictionary is null
            ? null
            : NativeOwnedMetadata.Buffer(xdictionary, cancel, budget.Add, "buffer");

        var attachedResult = NativeOwnedMetadata.Capture(value, tx, cancel);
        // Reparsed into a mutable JsonArray so owner_handle values can be replaced in place.
        var attached = JsonNode.Parse(attachedResult.GetRawText())!.AsArray();
        if (body) {
            foreach (JsonNode? record in attached) {
                cancel();
                if (record!["common"] is not JsonObject common) continue;
                var owner = common["owner_handle"]?.GetValue<string>();
                // Only the object's own handle is normalised before comparing; the owner string
                // from the captured record is compared as it stands.
                if (owner == NanoCAD.Contracts.Validation.NormalizeHandle(value.Handle.ToString()))
                    common["owner_handle"] = "$CURRENT_BODY_REPRESENTATION";
            }
        }
        var result = NanoCAD.Contracts.Wire.Element(new {
            common = new {
                class_name = value.GetType().FullName,
                owner_handle = body ? null : value.OwnerId.Handle.ToString(),
                has_xdata = value.HasFields,
                extension_handle = value.ExtensionDictionary.IsNull
                    ? null
                    : value.ExtensionDictionary.Handle.ToString(),
                xdata,
                reactors = reactors.OrderBy(id => id, StringComparer.Ordinal).ToArray()
            },
            attached
        });
        budget.Add(result);
        return result;
    }

    /// <summary>
    /// Steps run in a fixed order: representation, layer, parameters, profile ownership, consumers,
    /// sources, history, dependents, then B-rep. A failure throws before any later inventory is
    /// read. includeStandalone is passed through to ModelViewFollowers.Resolve only.
    /// </summary>
    internal static Snapshot Capture(Mc3dSolid body, ExtrudeFeature feature, ModelProfileRegionsSpec350 edit,
        ModifyArguments args, DocumentState state, Transaction tx, Action cancel, bool includeStandalone = false) {
        var drawing = ModelFeatureReorderState345.Scope(state, tx);
        var owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        var representationId = ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel);
        var representationObject = tx.GetObject(representationId, OpenMode.ForRead);
        var representation = representationObject as Solid3d;
        // The GetType equality rejects types derived from Solid3d. The owner must be the Model
        // Space block, and an empty solid is refused.
        Need(representation != null && representationObject.GetType() == typeof(Solid3d) &&
            representation.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx) && !representation.IsNull,
            "INVALID_GEOMETRY", "The existing part has no unique nonempty ordinary native solid representation.");
        var layer = (LayerTableRecord)tx.GetObject(representation.LayerId, OpenMode.ForRead);
        // A locked, off, frozen or xref-dependent layer is refused.
        Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE",
            "Body layer is unavailable.");
        var contents = ModelInventoryBudget.History(body, cancel).ToArray();

        // The parameter snapshot is keyed to the representation's handle. Its nodes array is used
        // later to vouch for history entries that are not HistoryItems.
        var parameters = ModelParameterSnapshot.Capture(new ModelParameterArguments(
            args.BridgeId, args.DocumentId, args.ExpectedRevision, args.OperationId,
            args.Units, representation.Handle.ToString(), "", "", 0), state, cancel);
        ModelParameterSnapshot.Healthy(parameters);

        var selected = ModelProfileDiscovery348.Resolve(edit.ProfileId, owner, cancel);
        // The feature id is compared to the requested id as text, case-insensitively. The link
        // must hold in both directions: the feature names the profile and host body, and the
        // profile's Dependent3dFeatureID names the feature back.
        Need(feature.ID.ToString().Equals(edit.FeatureId, StringComparison.OrdinalIgnoreCase) &&
            feature.ProfileID == selected.ID && feature.HostSolidID == body.ID &&
            feature.DbEntity.Document != null && feature.DbEntity.Document.ID == owner.ID &&
            selected.Dependent3dFeatureID == feature.ID,
            "PROFILE_OWNERSHIP_MISMATCH",
            "The exact profile lacks this one retained extrusion relationship in the actual owner document.");
        var snapshot = ModelProfileRegionsReader350.Capture(body, selected, state, tx, cancel);
        // The null-forgiving operator only silences the compiler. A null lookup still reaches the
        // array and is caught by the Need that follows.
        var profiles = ModelProfileDiscovery348.Ids<SketchProfile>(owner, cancel)
            .Select(id => id.GetObjectOfType<SketchProfile>()!).ToArray();
        Need(profiles.All(peer => peer != null), "PROFILE_DISCOVERY_UNAVAILABLE",
            "Native same-document profile inventory is unavailable.");
        // Exactly one profile in the owner document may sit on the selected sketch. For example, a
        // sketch with two profiles gives a count of 2 and fails as OUT_OF_SCOPE.
        Need(profiles.Count(peer => peer.ParentSketchID == snapshot.Sketch.ID) == 1, "OUT_OF_SCOPE",
            "A sketch shared by multiple profiles needs its joint selected-region adapter.");
        // Every extrusion using the selected profile is collected, while any revolve, sweep or
        // loft use fails at once. For example, if a second extrusion shares the profile, consumers
        // holds two keys and the check after the loops fails.
        var consumers = new List<string>();
        foreach (var id in ModelProfileDiscovery348.Ids<ExtrudeFeature>(owner, cancel)) {
            cancel();
            var candidate = id.GetObjectOfType<ExtrudeFeature>();
            Need(candidate != null, "PROFILE_DISCOVERY_UNAVAILABLE", "Native extrusion inventory is unavailable.");
            if (candidate.ProfileID == selected.ID) consumers.Add(Key(candidate.ID));
        }
        foreach (var id in ModelProfileDiscovery348.Ids<RevolveFeature>(owner, cancel)) {
            cancel();
            var candidate = id.GetObjectOfType<RevolveFeature>();
            Need(candidate != null, "PROFILE_DISCOVERY_UNAVAILABLE", "Native revolution inventory is unavailable.");
            Need(candidate.ProfileID != selected.ID, "OUT_OF_SCOPE", "The profile also has a revolution consumer.");
        }
        foreach (var id in ModelProfileDiscovery348.Ids<ExtrudeAlongPathFeature>(owner, cancel)) {
            cancel();
            var candidate = id.GetObjectOfType<ExtrudeAlongPathFeature>();
            Need(candidate != null, "PROFILE_DISCOVERY_UNAVAILABLE", "Native sweep inventory is unavailable.");
            Need(candidate.ProfileID != selected.ID, "OUT_OF_SCOPE", "The profile also has a sweep consumer.");
        }
        foreach (var id in ModelProfileDiscovery348.Ids<LoftFeature>(owner, cancel)) {
            cancel();
            var candidate = id.GetObjectOfType<LoftFeature>();
            // A null loft also fails here, under OUT_OF_SCOPE rather than
            // PROFILE_DISCOVERY_UNAVAILABLE.
            Need(candidate != null && candidate.ProfileID != selected.ID, "OUT_OF_SCOPE",
                "The profile also has a loft consumer.");
            // Loft sections are checked one by one, because a profile can feed a loft as a section
            // without being its ProfileID.
            for (var i = 0; i < candidate.SectionsCount; i++) {
                cancel();
                var section = candidate.GetSection(i);
                Need(section != null && section.ID != selected.ID, "OUT_OF_SCOPE",
                    "The profile is also a loft section.");
            }
        }
        Need(consumers.Count == 1 && consumers[0] == Key(feature.ID), "PROFILE_OWNERSHIP_MISMATCH",
            "Actual document native consumers do not identify exactly this selected extrusion.");

        var peers = new List<JsonElement>();
        // Sources are keyed case-insensitively by handle, so "1A" and "1a" are captured once.
        // Together with the final sort, this makes the result independent of the order in which
        // sources are discovered.
        var sources = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var budget = new ModelInventoryBudget(cancel);
        // Every handle, including caller-supplied AddSourceHandles, must resolve to an Entity
        // owned by Model Space or the capture fails. The stored element combines geometry from
        // EntityAdapter.Detail with stored properties and non-body metadata.
        void addSource(string handle) {
            cancel();
            if (sources.ContainsKey(handle))
                return;
            var sourceId = CadStructureWriter.Find(state.Document.Database, handle);
            var source = tx.GetObject(sourceId, OpenMode.ForRead) as Entity;
            Need(source != null && source.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx),
                "PROFILE_SOURCE_UNAVAILABLE", "A retained drawing source is not present in ordinary Model Space.");
            // Detail gets no cancellation token, so cancel is polled right after it returns.
            var detail = NanoCAD.Contracts.Wire.Element(EntityAdapter.Detail(source,
                EntityAdapter.Summary(source, source.OwnerId, "", ""), System.Threading.CancellationToken.None));
            cancel();
            var element = NanoCAD.Contracts.Wire.Element(new {
                source_handle = handle,
                mc_id = Key(McObjectId.FromHandle(sourceId.Handle.Value, drawing.ID)),
                geometry = detail.GetProperty("geometry"),
                cad_properties = EntityAdapter.StoredProperties(source),
                cad_metadata = Metadata(source, tx, cancel, false)
            });
            budget.Add(element);
            sources.Add(handle, element);
        }
        // Unlike addSource, this ignores ids it cannot use: null, zero handle, unresolvable,
        // erased, not a Curve, or outside Model Space. A curve is added only when its handle,
        // rebuilt in the drawing document, equals the original id, so ids from another document
        // are skipped.
        void addNative(McObjectId native) {
            cancel();
            if (native.IsNull || native.Handle == 0L ||
                !state.Document.Database.TryGetObjectId(new Teigha.DatabaseServices.Handle(native.Handle), out var objectId) ||
                objectId.IsNull || objectId.IsErased || objectId.IsEffectivelyErased)
                return;
            var curve = tx.GetObject(objectId, OpenMode.ForRead) as Teigha.DatabaseServices.Curve;
            if (curve == null || curve.OwnerId != ModelFeatureReorderState345.Model(state.Document.Database, tx))
                return;
            if (McObjectId.FromHandle(objectId.Handle.Value, drawing.ID) == native)
                addSource(objectId.Handle.ToString());
        }
        // Every other profile in the body's history is stored with its sources. The selected
        // profile is skipped because its data comes from the reader snapshot.
        foreach (var id in contents) {
            cancel();
            var peer = id.GetObjectOfType<SketchProfile>();
            if (peer == null || peer.ID == selected.ID) continue;
            var stored = ModelProfileLifecycleState340.Capture(peer, body, state, tx, cancel,
                true, owner, true);
            budget.Add(stored.Stored);
            peers.Add(stored.Stored);
            foreach (var source in stored.Sources) addSource(source.handle);
        }
        foreach (var source in ProjectedHistorySources.Read(body, contents, state, tx, cancel))
            addSource(source.handle);
        // Caller-requested sources join after peer and projected sources; duplicates are dropped
        // silently by addSource.
        foreach (var handle in edit.AddSourceHandles) addSource(handle);
        // Sweep paths, along-path loft paths and loft guide rails are added through addNative, so
        // unusable curves among them do not fail the capture.
        foreach (var id in contents) {
            cancel();
            var extrude = id.GetObjectOfType<ExtrudeAlongPathFeature>();
            if (extrude != null)
                foreach (var path in extrude.GetPath() ?? new List<McGeomParam>()) addNative(path.ID);
            var loft = id.GetObjectOfType<LoftFeature>();
            if (loft != null) {
                if (loft.LoftType == LoftType.AlongPath && loft.Path != null) addNative(loft.Path.ID);
                for (var i = 0; i < loft.GuideRailsCount; i++) {
                    cancel();
                    foreach (var rail in loft.GetGuideRailsParams(i) ?? new List<McGeomParam>())
                        addNative(rail.ID);
                }
            }
        }
        var unmodifiedSources = NativePathSources.Read(contents, cancel);
        // The projected sources are read again here and passed to the health check together with
        // the history contents.
        ProjectedHistorySources.Healthy(contents, ProjectedHistorySources.Read(body, contents, state, tx, cancel));
        var links = new List<ModelSequenceLink>();
        var forming = new List<string>();
        var nodes = parameters.GetProperty("nodes").EnumerateArray().ToArray();
        foreach (var id in contents) {
            cancel();
            var item = id.GetObjectOfType<HistoryItem>();
            // A non-HistoryItem entry passes if its parameter node has no
            // detail_unavailable_reason (missing or JSON null), or if NativePathSources reported
            // it.
            if (item == null) {
                Need(nodes.Any(node => node.GetProperty("mc_id").GetString() == Key(id) &&
                        (!node.TryGetProperty("detail_unavailable_reason", out var reason) ||
                            reason.ValueKind == JsonValueKind.Null)) || unmodifiedSources.Contains(Key(id)), "HISTORY_UNAVAILABLE",
                    "Native source/support preservation has no complete typed adapter.");
            } else Need(item.ID == id && item.HostSolidID == body.ID &&
                    item.Status.ToString() == "Ok" && !item.IsSuppressed && !item.IsBeyondEndOfPart,
                "MODEL_STATE_UNAVAILABLE", "Retained native history is inactive, foreign or unhealthy.");
            // Each entry is linked to its OrderObjBefore key, or null. These links are the chain
            // that FeatureOrder orders.
            links.Add(new(Key(id), item != null && !item.OrderObjBefore.IsNull
                ? Key(item.OrderObjBefore) : null));
            if (!ModelFeatureReorderState345.Forming(id)) continue;
            forming.Add(Key(id));
            // Single throws unless exactly one parameter node carries this id, so a forming item
            // with no node or with duplicate nodes aborts the capture.
            var node = nodes.Single(node => node.GetProperty("mc_id").GetString() == Key(id));
            var values = node.GetProperty("parameters");
            Need(values.ValueKind == JsonValueKind.Object, "MODEL_PARAMETERS_UNAVAILABLE",
                "A retained forming item requires its complete parameter adapter.");
        }
        var views = ModelViewFollowers.Resolve(body, contents, cancel, includeStandalone);
        var featureOrder = NanoCAD.Contracts.ModelFeatureReorderPlanning345.FeatureOrder(
            links.ToArray(), forming.ToArray(), Key(views.LastModelItem), cancel);
        // Direct and transitive dependents must each be the body, a history entry, or a dependent
        // owned by a view follower; anything else is OUT_OF_SCOPE.
        var direct = feature.GetDependent();
        var downstream = feature.GetAllDependent(false);
        Need(direct != null && downstream != null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
            "Actual direct/transitive downstream inventory is unavailable.");
        ModelInventoryBudget.Ids(direct, cancel);
        ModelInventoryBudget.Ids(downstream, cancel);
        Need(direct.Concat(downstream).All(id => id == body.ID || contents.Contains(id) ||
                ModelViewFollowers.OwnsDependent(views, id)), "OUT_OF_SCOPE",
            "A dependent is outside this retained native part.");
        var warnings = new List<string>();
        // The constraints element is wrapped as a one-item sequence for the warning observer.
        warnings.AddRange(ModelSketchConstraintObservation353.Warnings(
            new ArrayElements<JsonElement>(snapshot.Constraints)));
        ModelFeatureOracle.Read(representation);
        // A B-rep that is null or fails CheckEntity is rejected. If building or checking it throws
        // Teigha.Runtime.Exception or NotSupportedException, the capture continues with a warning
        // instead.
        try {
            using var brep = new Brep(representation);
            Need(!brep.IsNull && brep.CheckEntity(), "INVALID_GEOMETRY",
                "Native B-rep validation found an invalid rebuilt part.");
        } catch (Teigha.Runtime.Exception) {
            warnings.Add("NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");
        } catch (NotSupportedException) {
            warnings.Add("NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");
        }
        var bodyMetadata = Metadata(representation, tx, cancel, true);
        var display = NanoCAD.Contracts.Wire.Element(new {
            layer_id = representation.LayerId.Handle.ToString(),
            linetype_id = representation.LinetypeId.Handle.ToString(),
            properties = EntityAdapter.StoredProperties(representation)
        });
        // Sources are emitted sorted case-insensitively by handle.
        var sourceElements = NanoCAD.Contracts.Wire.Element(sources.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => pair.Value).ToArray());
        budget.Add(new {
            parameters, selectedStored = snapshot.Stored, peers, sourceElements, bodyMetadata, display, contents = downstream
        });
        // Peers are sorted by profile_id, and dependent keys are de-duplicated and sorted
        // case-insensitively, so repeated captures of an unchanged part give the same arrays. The
        // consumer list, which holds exactly one key at this point, becomes Owners.
        return new Snapshot(body, feature, representationObject.Id, Key(drawing.ID), Key(owner.ID),
            contents, ModelProfileDiscovery348.ConstructionIds(owner, cancel), parameters, snapshot,
            NanoCAD.Contracts.Wire.Element(peers.OrderBy(value => value.GetProperty("profile_id").GetString(),
                StringComparer.OrdinalIgnoreCase).ToArray()), sourceElements, bodyMetadata,
            display, ModelFeatureReorderState345.Inventory(state, tx, cancel), views, featureOrder,
            direct.Select(Key).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            downstream.Select(Key).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            consumers.ToArray(), warnings.ToArray());
    }

    /// <summary>
    /// Copies one parameter node into comparable form. For the sketch or profile node, dependencies
    /// found in added are removed, back to front so earlier indexes stay valid. All dependencies
    /// are then sorted case-insensitively, and edge_ids is replaced by its count. Example: a sketch
    /// node with ["B","a","C"] and added {"C"} yields ["a","B"], and five edge ids become
    /// edge_count 5.
    /// </summary>
    private static JsonElement Node(JsonElement source, string sketch, string profile,
        HashSet<string> added, Action cancel) {
        var value = JsonNode.Parse(source.GetRawText())!.AsObject();
        var id = value["mc_id"]!.GetValue<string>();
        if ((id.Equals(sketch, StringComparison.OrdinalIgnoreCase) ||
                id.Equals(profile, StringComparison.OrdinalIgnoreCase)) &&
            value["dependencies"] is JsonArray dependent) {
            for (var i = dependent.Count - 1; i >= 0; i--) {
                cancel();
                if (added.Contains(dependent[i]!.GetValue<string>())) dependent.RemoveAt(i);
            }
        }
        if (value["dependencies"] is JsonArray dependencies) {
            value["dependencies"] = new JsonArray(dependencies.Select(item => item!.GetValue<string>())
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase).Select(item =>
                    (JsonNode?)JsonValue.Create(item)).ToArray());
        }
        if (value["parameters"] is JsonObject parameters &&
            parameters["edge_ids"] is JsonArray edges) {
            parameters["edge_count"] = edges.Count;
            parameters.Remove("edge_ids");
        }
        return NanoCAD.Contracts.Wire.Element(value);
    }

    /// <summary>
    /// Returns null when support_id is absent or JSON null.
    /// </summary>
    internal static string? SupportId(JsonElement value) =>
        value.TryGetProperty("support_id", out var support) ? support.GetString() : null;

    /// <summary>
    /// Contents is the body's history as read at capture time. Selected holds the reader's view of
    /// the chosen profile, and OtherProfiles holds the stored peers.
    /// </summary>
    internal sealed record Snapshot(Mc3dSolid Body, ExtrudeFeature Feature, ObjectId Representation,
        string DrawingDocument, string OwnerDocument, McObjectId[] Contents, McObjectId[] Construction,
        JsonElement Parameters, ModelProfileRegionsReader350.Snapshot Selected,
        JsonElement OtherProfiles, JsonElement Sources, JsonElement BodyMetadata,
        JsonElement Display, HashSet<ObjectId> Inventory, ModelViewFollowers.Snapshot Views,
        string[] FeatureOrder, string[] DirectDownstream, string[] Downstream, string[] Owners,
        string[] Warnings);
}

/// <summary>A read-only sequence of exactly one item.</summary>
internal sealed class ArrayElements<T>(T item) : IEnumerable<T>
{
    /// <summary>
    /// Each enumeration yields the single item once, and the sequence can be enumerated repeatedly.
    /// </summary>
    public IEnumerator<T> GetEnumerator() { yield return item; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
