/*
 * Runs one profile lifecycle edit on a native 3D body's part history: it either builds a new
 * sketch profile from selected 2D curves, or adds an extrusion feature that consumes an existing
 * retained profile. Resolve checks the document, Model Space, body identity, layer and expected
 * last history item, and captures everything into a Binding. Execute runs Resolve in one
 * transaction and re-checks sources, owner document, terminal item and profile token in a second.
 * It then starts an undo point, does the native work, updates all objects, verifies the outcome
 * before and after commit begins, and records the result. Any failure after the undo point starts
 * is reported as WRITE_OUTCOME_UNKNOWN with size-bounded diagnostics. The JSON helpers normalize
 * pre-edit and post-edit history snapshots so that only permitted order splices and fields may
 * differ.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class ModelProfileLifecycleWriter340 {
    /// <summary>
    /// Added to every error result, and returned as the first warning on success.
    /// </summary>
    private const string RollbackWarning = "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";

    /// <summary>
    /// Snapshot of one profile source entity taken in Resolve. VerifySources later compares fresh
    /// captures against the raw JSON text of Properties, Owned and XData.
    /// </summary>
    private sealed record SourceState(DrawingProfileWriter.Source Source, JsonElement Properties,
        JsonElement Owned, JsonElement XData);

    /// <summary>
    /// Key strings of an existing extrusion or sweep feature, its kind, its profile and its parent
    /// sketch. RetainedProfileParents collects these only for extrude edits.
    /// </summary>
    private sealed record ProfileParent(string Feature, string Kind, string Profile, string Sketch);
    /// <summary>
    /// Current is the predecessor id expected in the post-edit snapshot. Previous is the one
    /// recorded before the edit, which RetainedInsertionNode writes back before comparing.
    /// </summary>
    private sealed record PairedOrder(string Current, string Previous);

    /// <summary>
    /// All state captured by Resolve and reused by Execute. Definition is null when a retained
    /// profile has no contour. Profile and Consumers are set only for extrude edits, and
    /// ProfileParents is empty for create edits.
    /// </summary>
    private sealed record Binding(EditSpec Edit, Mc3dSolid Body, ObjectId Representation,
        string NativeDocument, string Layer, JsonElement Properties, JsonElement Before, McObjectId[] Contents,
        HashSet<ObjectId> Inventory, ModelViewFollowers.Snapshot Views, SourceState[] Sources,
        ModelExtrusionSpec? Definition, ModelProfileLifecycleState340.Snapshot? Profile, McObjectId[] DocumentConstruction,
        string ModelDocument, ProfileParent[] ProfileParents,
        ModelProfileConsumers410.Snapshot? Consumers = null);

    /// <summary>
    /// Throws a DomainException carrying the given code when the check fails.
    /// DoesNotReturnIf(false) tells the compiler that values tested inside ok, such as solid in
    /// Resolve, are non-null afterwards.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) {
        if (!ok)
            throw new DomainException(code, message);
    }

    /// <summary>
    /// String form of a native id. Snapshot JSON ids are compared against this form, mostly
    /// case-insensitively.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();

    /// <summary>
    /// True if any operation is one of the two lifecycle kinds. Resolve additionally requires it to
    /// be the only operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args)
        => args.Operations.Any(e => e is ModelProfileCreate340 or ModelProfileExtrude340);

    /// <summary>
    /// Requires the active native document to be the state's named drawing, with full paths
    /// compared case-insensitively. When expected is given, its native id must also equal the one
    /// recorded in the Binding. Model Space must be the current space. Returns the active document.
    /// </summary>
    private static McDocument Scope(DocumentState state, Transaction tx, string? expected = null) {
        var document = McDocument.ActiveDocument;
        Need(document is not null && state.Document.IsNamedDrawing && !string.IsNullOrWhiteSpace(document.Path) &&
            string.Equals(Path.GetFullPath(document.Path), Path.GetFullPath(state.Document.Name),
                StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH",
            "Use the matching named native model document.");
        // Execute passes the id recorded in the first transaction, so a document swap between the
        // two transactions is rejected here.
        Need(expected is null || ((McObject)document).ID.ToString() == expected, "DOCUMENT_CONTEXT_MISMATCH",
            "Native document identity changed.");
        var model = ((BlockTable)tx.GetObject(state.Document.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        Need(state.Document.Database.CurrentSpaceId == model, "OUT_OF_SCOPE",
            "Activate Model Space before editing native profile history.");
        return document;
    }

    /// <summary>
    /// Collects every model-space entity that is neither erased nor effectively erased. Each handle
    /// is charged to an inventory budget, and cancellation is checked once per entity.
    /// </summary>
    private static HashSet<ObjectId> Inventory(DocumentState state, Transaction tx, Action cancel) {
        var space = ((BlockTable)tx.GetObject(state.Document.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var result = new HashSet<ObjectId>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (ObjectId id in (BlockTableRecord)tx.GetObject(space, OpenMode.ForRead)) {
            cancel();
            if (!id.IsErased && !id.IsEffectivelyErased) {
                budget.Add(id.Handle.ToString());
                result.Add(id);
            }
        }
        return result;
    }

    /// <summary>
    /// Serializes the object's XData into a JsonElement, or into JSON null when there is none. Each
    /// buffer item is charged to a fresh budget, and the buffer is disposed after serialization.
    /// </summary>
    private static JsonElement XData(DBObject value, Action cancel) {
        using var buffer = value.XData;
        var budget = new ModelInventoryBudget(cancel);
        return JsonSerializer.SerializeToElement(
            buffer is null ? null : NativeOwnedMetadata.Buffer(buffer, cancel, item => budget.Add(item), "buffer"),
            Wire.Json);
    }

    /// <summary>
    /// Opens the source entity read-only and captures its stored properties, owned metadata and
    /// XData, which VerifySources compares later.
    /// </summary>
    private static SourceState Source(DrawingProfileWriter.Source source, DocumentState state, Transaction tx, Action cancel) {
        var entity = (Entity)tx.GetObject(source.Id, OpenMode.ForRead);
        return new(source, Wire.Element(EntityAdapter.StoredProperties(entity)),
            NativeOwnedMetadata.Capture(entity, tx, cancel), XData(entity, cancel));
    }

    /// <summary>
    /// A single circle becomes a circle spec. Any other selection must be made only of lines and
    /// arcs. Contours that contain an arc go through ModelPolycurve; lines-only contours go through
    /// DrawingProfileGeometry.Profile. For example, two lines and two arcs take the polycurve
    /// route, while two circles fail the check.
    /// </summary>
    private static ModelProfileSpec Contour(DrawingProfileWriter.Source[] sources, Action cancel) {
        var curves = sources.Select(s => { cancel(); return s.Curve; }).ToArray();
        if (curves is [{ Kind: "circle" } circle])
            return new("circle", circle.Center, circle.Radius);
        Need(curves.All(c => c.Kind is "line" or "arc"), "INVALID_GEOMETRY",
            "Select one Circle or one complete closed Line/Arc contour.");
        return curves.Any(c => c.Kind == "arc")
            ? ModelPolycurve.FromCurves(curves, cancel)
            : DrawingProfileGeometry.Profile(curves, cancel);
    }

    /// <summary>
    /// Requires both assemblies to be present in the current AppDomain already, without loading
    /// them. It then runs Resolve with a no-op cancel by default and discards the Binding, so every
    /// Resolve check is applied before any write.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE",
            "MultiCAD must already be loaded.");
        Resolve(args, state, tx, cancel ?? (static () => { }));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action cancel) {
        // Checked first so that the cast to the two edit types further down cannot meet any other
        // operation kind.
        Need(args.Operations.Length == 1 && Handles(args), "INVALID_OPERATION_ORDER",
            "A profile lifecycle operation must be the sole operation.");
        Need(args.Units == "Millimeters" && args.TargetSpace == "model", "OUT_OF_SCOPE",
            "Native profile lifecycle uses drawing millimeters in Model Space.");
        var edit = args.Operations[0];
        var document = Scope(state, tx);
        var database = state.Document.Database;
        // Single throws unless the edit names exactly one handle.
        var id = CadStructureWriter.Find(database, edit.Handles.Single());
        var solid = tx.GetObject(id, OpenMode.ForRead) as Solid3d;
        var model = ((BlockTable)tx.GetObject(database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        // The exact-type check rejects Solid3d subclasses. The owner check rejects bodies nested
        // in blocks.
        Need(solid is not null && solid.GetType() == typeof(Solid3d) && solid.OwnerId == model,
            "UNSUPPORTED_ENTITY_TYPE", "Select one existing top-level native model body.");
        var layer = (LayerTableRecord)tx.GetObject(solid.LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent,
            "LAYER_UNAVAILABLE", "Body layer is unavailable for editing.");
        // Maps the DWG handle to a native id inside the active document. The body must resolve
        // back to that same id.
        var representation = McObjectId.FromHandle(id.Handle.Value, ((McObject)document).ID);
        var body = representation.GetObjectOfType<Mc3dSolid>();
        Need(body is not null && body.ID == representation, "OBJECT_IDENTITY_MISMATCH",
            "The handle does not identify the current native body.");
        // The DWG object must be the body's unique current representation, not an older one.
        Need(ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel) == id, "OBJECT_IDENTITY_MISMATCH",
            "Select the unique current native body representation.");
        var bodyOwner = ModelProfileDiscovery348.OwnerDocument(body, state);
        var profileEdit = edit as ModelProfileCreate340;
        var expected = profileEdit is not null
            ? profileEdit.ExpectedLastItemId
            : ((ModelProfileExtrude340)edit).ExpectedLastItemId;
        // Optimistic concurrency check. Any history change since the caller read last_item_id
        // fails here, compared case-insensitively.
        Need(Key(body.LastPartItemID).Equals(expected, StringComparison.OrdinalIgnoreCase),
            "PRECONDITION_FAILED", "Refresh this body's last_item_id before changing its profile history.");
        var contents = ModelInventoryBudget.History(body, cancel).ToArray();
        Need(contents.Length > 0, "HISTORY_UNAVAILABLE", "An existing healthy native part history is required.");
        // For extrusions the view followers are prepared here with the flag true. Execute repeats
        // the call with false after the undo point starts.
        var views = ModelViewFollowers.Resolve(body, contents, cancel, true);
        if (edit is ModelProfileExtrude340)
            ModelViewFollowers.PrepareInsertion(views, true);
        // Pre-edit parameter snapshot of the body history. It must pass the health check, and it
        // becomes Binding.Before, the baseline for retained-history comparison.
        var before = ModelParameterSnapshot.Capture(new(args.BridgeId, args.DocumentId, args.ExpectedRevision,
            args.OperationId, args.Units, edit.Handles[0], "", "", 0), state, cancel);
        ModelParameterSnapshot.Healthy(before);
        var sources = new List<SourceState>();
        // One budget is shared by all source captures, the snapshot, the body properties, the view
        // metadata and the stored profile.
        var budget = new ModelInventoryBudget(cancel);
        ModelProfileLifecycleState340.Snapshot? currentProfile = null;
        ModelProfileConsumers410.Snapshot? capturedConsumers = null;
        ModelExtrusionSpec? definition;
        if (profileEdit is not null) {
            // Sources already projected into this body's history are read so that the same source
            // cannot be bound a second time.
            var retained = ProjectedHistorySources.Read(body, contents, state, tx, cancel);
            foreach (var sourceHandle in profileEdit.SourceHandles) {
                cancel();
                var source = DrawingProfileWriter.SourceOf(CadStructureWriter.Find(database, sourceHandle),
                    state, tx, true, profileEdit.Plane);
                // Each new source must be absent from both the retained projections and the
                // path-source references in history. An already bound source is refused with
                // OUT_OF_SCOPE.
                Need(retained.All(old => !old.id.Equals(Key(source.Native), StringComparison.OrdinalIgnoreCase)) &&
                    !NativePathSources.ReferencedIds(contents, cancel).Contains(Key(source.Native)),
                    "OUT_OF_SCOPE", "Creation requires new retained source projections; an already bound source needs its existing profile route.");
                var item = Source(source, state, tx, cancel);
                budget.Add(item.Properties);
                budget.Add(item.Owned);
                budget.Add(item.XData);
                sources.Add(item);
            }
            // The creation definition uses the fixed distance 1 and the positive direction. Only
            // the plane, contour, name and body layer vary.
            definition = new ModelExtrusionSpec(profileEdit.Plane, Contour(
                [.. sources.Select(s => s.Source)], cancel), 1, "positive", profileEdit.Name, solid.Layer);
        } else {
            var extrusion = (ModelProfileExtrude340)edit;
            // Resolves the requested profile in the body's owner document, and requires its
            // captured consumers to involve this body.
            var resolvedProfile = ModelProfileDiscovery348.Resolve(extrusion.ProfileId, bodyOwner, cancel);
            capturedConsumers = ModelProfileConsumers410.Capture(resolvedProfile, bodyOwner, cancel);
            ModelProfileConsumers410.RequireBody(capturedConsumers, body);
            var profile = ModelProfileLifecycleState340.Capture(resolvedProfile, body, state, tx, cancel, true, null, true);
            currentProfile = profile;
            DrawingViewSketchWriteScope282.RequireSupported(profile.Sketch);
            // The parent sketch id and the profile token must both match what the caller last
            // read. A change to the contour or to any binding changes the token.
            Need(Key(((McObject)profile.Sketch).ID).Equals(extrusion.ExpectedSketchId, StringComparison.OrdinalIgnoreCase) &&
                profile.Token == extrusion.ExpectedProfileToken, "PRECONDITION_FAILED",
                "The selected profile, parent sketch, contour or source bindings changed; refresh its history token.");
            foreach (var retained in profile.Sources) {
                cancel();
                // Each retained source is re-read with the flag false and the profile's plane,
                // then captured like a new source.
                var source = Source(DrawingProfileWriter.SourceOf(CadStructureWriter.Find(database, retained.handle),
                    state, tx, false, profile.Plane), state, tx, cancel);
                budget.Add(source.Properties);
                budget.Add(source.Owned);
                budget.Add(source.XData);
                sources.Add(source);
            }
            // When the retained profile has no contour, the definition stays null and geometry
            // measurement is skipped.
            definition = profile.Contour is null ? null : new ModelExtrusionSpec(profile.Plane,
                profile.Contour, extrusion.Distance, extrusion.Direction, extrusion.Name, solid.Layer);
        }
        if (definition is not null)
            ModelExtrusionGeometry.Measure(definition, cancel);
        ModelFeatureOracle.Read(solid);
        var inventory = Inventory(state, tx, cancel);
        var solidProperties = Wire.Element(EntityAdapter.StoredProperties(solid));
        budget.Add(before);
        budget.Add(solidProperties);
        budget.Add(views.Metadata);
        if (currentProfile is not null)
            budget.Add(currentProfile.Stored);
        // ConstructionIds and the owner document id are captured here so Execute can detect an
        // owner change. Parent features are gathered only for extrude edits.
        return new(edit, body, id, Key(((McObject)document).ID), solid.Layer, solidProperties,
            before, contents, inventory, views, [.. sources], definition, currentProfile,
            ModelProfileDiscovery348.ConstructionIds(bodyOwner, cancel), ((McObject)bodyOwner).ID.ToString(),
            edit is ModelProfileExtrude340 ? RetainedProfileParents(body, bodyOwner, contents, before, cancel) : [],
            capturedConsumers);
    }

    /// <summary>
    /// Returns the feature, its profile id and kind for an extrusion or a sweep
    /// (extrude-along-path). For any other item it returns a null item, a null profile id and a
    /// null kind, so callers test the item first.
    /// </summary>
    private static (HistoryItem? Item, McObjectId Profile, string Kind) ProfileParentFeature(McObjectId id)
        => id.GetObjectOfType<ExtrudeFeature>() is { } extrusion
            ? (extrusion, extrusion.ProfileID, "extrusion")
            : id.GetObjectOfType<ExtrudeAlongPathFeature>() is { } sweep
                ? (sweep, sweep.ProfileID, "sweep")
                : (null, McObjectId.Null, null!);

    /// <summary>
    /// Keeps only extrusion or sweep items whose snapshot node has object parameters with a
    /// matching kind and profile_id. Their profile and sketch must resolve back to themselves, be
    /// hosted by this body, live in the owner document and also appear in the snapshot. Candidates
    /// that fail any check are skipped silently.
    /// </summary>
    private static ProfileParent[] RetainedProfileParents(Mc3dSolid body, McDocument owner, McObjectId[] contents,
        JsonElement before, Action cancel) {
        var nodes = before.GetProperty("nodes");
        // ToDictionary throws if two nodes share an mc_id, compared case-insensitively.
        var byState = nodes.EnumerateArray().ToDictionary(
            node => node.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        var result = new List<ProfileParent>();
        foreach (var id in contents) {
            cancel();
            var (item, profileId, kind) = ProfileParentFeature(id);
            if (item is null || !byState.TryGetValue(Key(id), out var state)) continue;
            var withParameters = state.GetProperty("parameters");
            if (withParameters.ValueKind != JsonValueKind.Object ||
                withParameters.GetProperty("kind").GetString() != kind ||
                withParameters.GetProperty("profile_id").GetString() != Key(profileId)) continue;
            var profile = profileId.GetObjectOfType<SketchProfile>();
            if (profile is null || profile.ID != profileId) continue;
            var sketch = profile.ParentSketchID.GetObjectOfType<PlanarSketch>();
            if (sketch is null || sketch.ID != profile.ParentSketchID) continue;
            var itemDocument = ((McEntity)item).DbEntity.Document;
            var profileDocument = ((McEntity)profile).DbEntity.Document;
            var sketchDocument = ((McEntity)sketch).DbEntity.Document;
            if (item.ID != id || item.HostSolidID != body.ID || profile.HostSolidID != body.ID ||
                sketch.HostSolidID != body.ID || itemDocument is null || profileDocument is null ||
                sketchDocument is null || itemDocument.ID != owner.ID || profileDocument.ID != owner.ID ||
                sketchDocument.ID != owner.ID ||
                !byState.ContainsKey(Key(profile.ID)) || !byState.ContainsKey(Key(sketch.ID))) continue;
            result.Add(new(Key(id), kind, Key(profile.ID), Key(sketch.ID)));
        }
        return [.. result];
    }

    /// <summary>
    /// The top-level native_order_before_id must equal expected, where null matches only null. If
    /// parameters also carries a mirrored copy, that copy must match too; without a mirror only the
    /// top-level field counts.
    /// </summary>
    private static bool OrderMirrors(JsonElement node, string? expected) {
        if (node.GetProperty("native_order_before_id").GetString() != expected) return false;
        if (node.GetProperty("parameters").ValueKind == JsonValueKind.Object &&
            node.GetProperty("parameters").TryGetProperty("native_order_before_id", out var mirrored))
            return mirrored.GetString() == expected;
        return true;
    }

    /// <summary>
    /// For an extrude that consumed a profile, proves that each parent sketch was moved into its
    /// feature's predecessor chain. With feature F, sketch S and predecessor P, before has
    /// F.before=P and S.before=null, and after has F.before=S and S.before=P. The map then gets
    /// F→(S,P) and S→(P,null), so the rewrite restores the pre-edit order.
    /// </summary>
    private static Dictionary<string, PairedOrder> VerifiedParentSketchOrders(
        Binding binding, Dictionary<string, JsonElement> current, McObjectId? consumed, Action cancel) {
        var result = new Dictionary<string, PairedOrder>(StringComparer.OrdinalIgnoreCase);
        // Create edits and extrusions without a consumed profile allow no order splice at all.
        if (consumed is null || binding.Edit is not ModelProfileExtrude340) return result;
        var nodes = binding.Before.GetProperty("nodes");
        var before = nodes.EnumerateArray().ToDictionary(node => node.GetProperty("mc_id").GetString()!,
            StringComparer.OrdinalIgnoreCase);
        foreach (var parent in binding.ProfileParents) {
            cancel();
            if (!before.TryGetValue(parent.Feature, out var beforeFeature) ||
                !before.TryGetValue(parent.Sketch, out var beforeSketch) ||
                !current.TryGetValue(parent.Feature, out var currentFeature) ||
                !current.TryGetValue(parent.Sketch, out var currentSketch)) continue;
            var sketchPrevious = beforeFeature.GetProperty("native_order_before_id").GetString();
            // P must be a distinct existing node, and all four predecessor fields, including
            // mirrors, must show exactly the pattern above.
            if (sketchPrevious is null || !before.ContainsKey(sketchPrevious) ||
                sketchPrevious == parent.Feature || sketchPrevious == parent.Sketch ||
                !OrderMirrors(beforeFeature, sketchPrevious) || !OrderMirrors(beforeSketch, null) ||
                !OrderMirrors(currentFeature, parent.Sketch) ||
                !OrderMirrors(currentSketch, sketchPrevious)) continue;
            // Single throws unless the feature appears exactly once in the history contents.
            var item = binding.Contents.Single(id => Key(id) == parent.Feature);
            var (item3, profileId, kind) = ProfileParentFeature(item);
            // The native objects are re-resolved so that the splice is accepted only when the
            // feature, kind, profile and sketch still match what Resolve recorded.
            if (item3 is null || item3.ID != item || item3.HostSolidID != binding.Body.ID || kind != parent.Kind ||
                Key(profileId) != parent.Profile) continue;
            var profile = profileId.GetObjectOfType<SketchProfile>();
            if (profile is null || Key(profile.ID) != parent.Profile ||
                Key(profile.ParentSketchID) != parent.Sketch) continue;
            var owner = profile.ParentSketchID.GetObjectOfType<PlanarSketch>();
            if (owner is null || Key(owner.ID) != parent.Sketch) continue;
            var itemOwner = ((McEntity)item3).DbEntity.Document;
            var profileOwner = ((McEntity)profile).DbEntity.Document;
            var ownerOwner = ((McEntity)owner).DbEntity.Document;
            // Each node can be spliced by only one parent. A second parent naming an already
            // mapped node is skipped instead of making Add throw.
            if (profile.HostSolidID != binding.Body.ID || owner.HostSolidID != binding.Body.ID ||
                itemOwner is null || profileOwner is null || ownerOwner is null ||
                Key(itemOwner.ID) != binding.ModelDocument || Key(profileOwner.ID) != binding.ModelDocument ||
                Key(ownerOwner.ID) != binding.ModelDocument ||
                result.ContainsKey(parent.Feature) || result.ContainsKey(parent.Sketch)) continue;
            result.Add(parent.Feature, new(parent.Sketch, sketchPrevious));
            result.Add(parent.Sketch, new(sketchPrevious, null));
        }
        return result;
    }

    /// <summary>
    /// Returns the node unchanged unless it has a splice entry and its predecessor fields currently
    /// equal Current. Otherwise it works on a mutable copy and sets both the top-level and the
    /// mirrored predecessor to Previous.
    /// </summary>
    private static JsonElement RetainedInsertionNode(JsonElement current,
        Dictionary<string, PairedOrder> orders) {
        var id = current.GetProperty("mc_id").GetString()!;
        if (!orders.TryGetValue(id, out var spliced) ||
            !OrderMirrors(current, spliced.Current)) return current;
        var value = JsonNode.Parse(current.GetRawText())!.AsObject();
        value["native_order_before_id"] = spliced.Previous;
        if (value["parameters"] is JsonObject parameters && parameters.ContainsKey("native_order_before_id"))
            parameters["native_order_before_id"] = spliced.Previous;
        return Wire.Element(value);
    }

    /// <summary>
    /// Normalizes one node before comparison. The root view loses its predecessor, edge_ids becomes
    /// edge_count, and the consumed profile loses profile_editing and dependent_feature_id. For
    /// example, edge_ids [a,b,c] becomes edge_count 3, so renumbered edges still compare equal.
    /// </summary>
    private static JsonElement RetainedNode(JsonElement node, string? consumedProfile, string? rootView) {
        var value = JsonNode.Parse(node.GetRawText())!.AsObject();
        var id = value["mc_id"]!.GetValue<string>();
        if (id == rootView) value["native_order_before_id"] = null;
        if (value["parameters"] is JsonObject parameters) {
            if (parameters["edge_ids"] is JsonArray edges) {
                parameters["edge_count"] = edges.Count;
                parameters.Remove("edge_ids");
            }
            if (id == consumedProfile) {
                parameters.Remove("profile_editing");
                parameters.Remove("dependent_feature_id");
            }
        }
        return Wire.Element(value);
    }

    /// <summary>
    /// Copies a construction snapshot without dependent_feature_id. When acquiredBody is set, it
    /// also drops the host-solid ids and the predecessor fields of the profile and sketch.
    /// </summary>
    private static JsonElement ConstructionDesign(JsonElement snapshot, bool acquiredBody) {
        var value = JsonNode.Parse(snapshot.GetRawText())!.AsObject();
        value.Remove("dependent_feature_id");
        if (acquiredBody) {
            value.Remove("profile_host_solid_id");
            value.Remove("sketch_host_solid_id");
            value.Remove("profile_previous");
            value.Remove("sketch_previous");
        }
        return Wire.Element(value);
    }

    /// <summary>
    /// Every pre-edit history node must still exist and be equivalent after the splice rewrite and
    /// normalization. Every pre-edit variable must still exist and pass the consumer rules. The
    /// first node mismatch throws with bounded details.
    /// </summary>
    private static void VerifyRetained(Binding binding, JsonElement after, McObjectId? consumed, Action cancel) {
        // The root view is the single metadata entry whose predecessor is the last model item;
        // Single throws if there is not exactly one. It is null when there are no views.
        var root = binding.Views.ViewIds.Length == 0 ? null
            : binding.Views.Metadata.EnumerateArray().Single(n => n.GetProperty("previous").GetString() == Key(binding.Views.LastModelItem))
                .GetProperty("id").GetString();
        var current = after.GetProperty("nodes").EnumerateArray().ToDictionary(
            n => n.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        var paired = VerifiedParentSketchOrders(binding, current, consumed, cancel);
        foreach (var old in binding.Before.GetProperty("nodes").EnumerateArray()) {
            cancel();
            var id = old.GetProperty("mc_id").GetString()!;
            var present = current.TryGetValue(id, out var presentNode);
            if (present) presentNode = RetainedInsertionNode(presentNode, paired);
            if (present && ModelParameterSnapshot.Equivalent(
                    RetainedNode(old, consumed?.ToString(), root),
                    RetainedNode(presentNode, consumed?.ToString(), root))) continue;
            throw new DomainException("MODEL_STATE_UNAVAILABLE",
                "Profile lifecycle changed an existing history item's identity, parameters, source or predecessor.",
                details: RetainedDetails(old, present ? presentNode : null, consumed?.ToString(), root,
                    binding.Before.GetProperty("nodes").GetArrayLength(), current.Count, cancel));
        }
        var currentVariables = after.GetProperty("variables").EnumerateArray().ToDictionary(
            v => v.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        var consumedKey = consumed?.ToString();
        // New nodes are those absent from the pre-edit snapshot whose parameters.profile_id equals
        // the consumed profile. They are the construction that retained variables may newly
        // reference.
        var profileConstruction = consumedKey is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : after.GetProperty("nodes").EnumerateArray()
                .Where(node => node.GetProperty("parameters").ValueKind == JsonValueKind.Object &&
                    node.GetProperty("parameters").TryGetProperty("profile_id", out var value) &&
                    value.GetString() == consumedKey)
                .Select(node => node.GetProperty("mc_id").GetString()!)
                .Except(binding.Before.GetProperty("nodes").EnumerateArray()
                    .Select(node => node.GetProperty("mc_id").GetString()!),
                    StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var old in binding.Before.GetProperty("variables").EnumerateArray()) {
            cancel();
            Need(currentVariables.TryGetValue(old.GetProperty("mc_id").GetString()!, out var now) &&
                ModelProfileConsumers410.RetainedVariable(old, now, profileConstruction, cancel), "MODEL_STATE_UNAVAILABLE",
                "Profile lifecycle changed an existing variable, formula, owner or consumer.");
        }
    }

    /// <summary>
    /// Builds a size-bounded diff of one failing node. Both sides are normalized exactly as in the
    /// comparison, and the diff is then walked down to leaf differences. Cancellation is rethrown,
    /// and any other exception yields a record holding only the exception's type name.
    /// </summary>
    private static object? RetainedDetails(JsonElement before, JsonElement? current, string? consumed, string? root,
        int beforeCount, int afterCount, Action cancel) {
        const string basis = "completed_normalized_retained_history_node; " +
            "verified_paired_parent_sketch_order_only; no_metadata_classification";
        const string ignores = "ModelParameterSnapshot.Equivalent(RetainedNode): ordered arrays; " +
            "numeric Near; inspection_duration_ms/budget_notice ignored";
        const string rule = "only proved paired old extrusion-or-sweep/ownSketch order splice at both reported " +
            "predecessor fields; root view predecessor cleared; edge IDs replaced by count; selected consumed " +
            "profile editing/consumer fields removed";
        var id = before.GetProperty("mc_id").GetString()!;
        try {
        var left = RetainedNode(before, consumed, root);
        var right = current is null ? (JsonElement?)null : RetainedNode(current.Value, consumed, root);
        var changed = 0L;
        var leaves = new List<object>();
        int used = 2;
        // Counts every difference, but keeps a leaf only while the running serialized size stays
        // within 2048 bytes. The count starts at 2 for the array brackets and adds 1 per item for
        // the separator.
        void Leaf(string path, JsonElement? a, JsonElement? b) {
            changed++;
            // Paths longer than 384 characters are replaced by the SHA-256 hex of the path.
            if (path.Length > 384) path = "/@path-sha256=" +
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
            var item = new RetainedHistoryLeaf(path, a?.ValueKind.ToString(), b?.ValueKind.ToString(),
                Hash(a), Hash(b), Fingerprint(a), Fingerprint(b));
            var bytes = JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json).Length + 1;
            if (used + bytes <= 2048) {
                used += bytes;
                leaves.Add(item);
            }
        }
        void Compare(string path, JsonElement? a, JsonElement? b) {
            cancel();
            // Equivalent subtrees end the walk, so only differing branches produce leaves.
            if (a is not null && b is not null && ModelParameterSnapshot.Equivalent(a.Value, b.Value)) return;
            // Objects, or an object against a missing value, recurse over the union of property
            // names, minus the two fields that the equivalence ignores.
            if ((a is null or { ValueKind: JsonValueKind.Object }) && (b is null or { ValueKind: JsonValueKind.Object })) {
                var names = new HashSet<string>(StringComparer.Ordinal);
                if (a is { ValueKind: JsonValueKind.Object }) foreach (var p in a.Value.EnumerateObject()) names.Add(p.Name);
                if (b is { ValueKind: JsonValueKind.Object }) foreach (var p in b.Value.EnumerateObject()) names.Add(p.Name);
                names.Remove("inspection_duration_ms"); names.Remove("budget_notice");
                if (names.Count > 0) {
                    foreach (var name in names)
                        Compare(path + "/" + EscapePointer(name),
                            a is { ValueKind: JsonValueKind.Object } av && av.TryGetProperty(name, out var x) ? x : null,
                            b is { ValueKind: JsonValueKind.Object } bv && bv.TryGetProperty(name, out var y) ? y : null);
                    return;
                }
            }
            // Arrays are compared index by index up to the longer length, with a missing index
            // treated as absent. For example, [1,2] against [1,2,3] yields one leaf at /2. An
            // object against an array falls through both branches and becomes a single leaf.
            if ((a is null or { ValueKind: JsonValueKind.Array }) && (b is null or { ValueKind: JsonValueKind.Array })) {
                var alen = a?.ValueKind == JsonValueKind.Array ? a.Value.GetArrayLength() : 0;
                var blen = b?.ValueKind == JsonValueKind.Array ? b.Value.GetArrayLength() : 0;
                if (alen + blen > 0) {
                    for (var i = 0; i < Math.Max(alen, blen); i++)
                        Compare($"{path}/{i}", i < alen && a is not null ? a.Value[i] : (JsonElement?)null,
                            i < blen && b is not null ? b.Value[i] : (JsonElement?)null);
                    return;
                }
            }
            Leaf(path, a, b);
        }
        Compare("/retained_history_node", left, right);
        // unreported_leaf_count is changed minus kept leaves. The notice is set only when some
        // leaves were dropped.
        object Details() => new RetainedHistoryDetails(basis, id, current is not null, consumed, root, beforeCount,
            afterCount, ignores, rule, Hash(left), Hash(right), changed, leaves.ToArray(), changed - leaves.Count,
            changed == leaves.Count ? null : "actual_serialized_detail_byte_budget");
        object result = Details();
        // Drops leaves from the end until the whole record serializes within 4096 bytes. If it
        // still does not fit with no leaves left, only the hashes and counts are returned.
        while (JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length > 4096 && leaves.Count > 0) {
            leaves.RemoveAt(leaves.Count - 1);
            result = Details();
        }
        return JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 4096 ? result :
            new RetainedHistoryDetailsUnavailable("completed_normalized_retained_history_node",
                id, current is not null, Hash(left), Hash(right), changed, changed,
                "Actual serialized diagnostic exceeds 4096 bytes.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) {
            return new RetainedHistoryDetailsFailed("completed_normalized_retained_history_node", id,
                current is not null, error.GetType().Name);
        }
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the value serialized with Wire.Json, or null when the value is
    /// absent.
    /// </summary>
    internal static string? Hash(JsonElement? value)
        => value is { } capture ? Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(capture, Wire.Json))) : null;

    /// <summary>
    /// Returns the value itself only for a scalar whose serialized form is at most 192 bytes;
    /// otherwise null. This puts short strings and numbers in a diff without exposing large
    /// subtrees.
    /// </summary>
    internal static JsonElement? Fingerprint(JsonElement? value)
        => value is { ValueKind: not (JsonValueKind.Object or JsonValueKind.Array) } capture &&
            JsonSerializer.SerializeToUtf8Bytes(capture, Wire.Json).Length <= 192 ? capture : null;

    /// <summary>
    /// JSON Pointer escaping. Tilde must be replaced first: "a/b~c" becomes "a~1b~0c", whereas
    /// replacing slash first would turn the new "~1" into "~01".
    /// </summary>
    internal static string EscapePointer(string key) => key.Replace("~", "~0").Replace("/", "~1");

    /// <summary>
    /// Full diff record. The leaf counts and the notice show how many differences the byte budget
    /// left out.
    /// </summary>
    private sealed record RetainedHistoryDetails(
        string observation_basis,
        string consumed_retained_node_id,
        bool current_retained_node_present,
        string? consumed_profile_id,
        string? root_view_id,
        int retained_history_node_count,
        int current_history_node_count,
        string equivalence_contract,
        string allowed_metadata_fields,
        string? retained_history_node_sha256,
        string? current_retained_node_sha256,
        long changed_leaf_count,
        object[] leaves,
        long unreported_leaf_count,
        string? fingerprint_budget_notice);

    /// <summary>
    /// The message is cut to fit 768 serialized bytes, and the digest and length of the full
    /// message are kept. Verification details over 4096 bytes are replaced by a digest capture. If
    /// the assembled record still exceeds 8192 bytes, it is rebuilt with the digest capture
    /// instead.
    /// </summary>
    private static object FailureDetails(string cause, string stage, string message, string? body,
        string? sketch, string? profile, string? feature, object? verification, string? cleanup) {
        const int Budget = 8192;
        byte[] original = Serialize(verification);
        byte[] messageBytes = Serialize(message);
        string reportedMessage = Prefix(message, 768);
        object nested = verification is not null && original.Length > 4096
            ? new DetailsCapture(Digest(original), original.Length,
                "Captured verification details exceed 4096 bytes; complete fingerprint retained.")
            : verification!;
        object Build(string text, object detail) => new FailureDetailsRecord(Prefix(cause, 128),
            Prefix(stage, 128), text, Digest(messageBytes),
            messageBytes.Length, message.Length - text.Length,
            detail, body, sketch, profile, feature,
            cleanup is null ? null : Prefix(cleanup, 128));
        object result = Build(reportedMessage, nested);
        if (JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= Budget) return result;
        return Build(reportedMessage, new DetailsCapture(Digest(original), original.Length,
            "Captured details exceed complete 8192-byte error budget; complete fingerprint retained."));
    }

    /// <summary>
    /// Records the indexes of pre-edit ids missing from the post-edit list, as a count and a
    /// SHA-256 of the index array, plus the nullable ownership flags. It falls back to an
    /// unavailable record when this exceeds 8192 bytes or throws, and rethrows cancellation.
    /// </summary>
    private static object OwnershipDetails(McObjectId[] before, McObjectId[] after, bool retained,
        bool? profilePresent, bool? sketchPresent, bool? profileOwner, bool? sketchOwner, Action cancel) {
        try {
            var missing = new List<int>();
            for (var index = 0; index < before.Length; index++) {
                cancel();
                if (!after.Contains(before[index])) missing.Add(index);
            }
            var detail = new OwnershipPredicateComponentsRecord(
                "completed_history_ownership_predicate_components", retained, missing.Count,
                Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(missing, Wire.Json))),
                profilePresent, sketchPresent, profileOwner, sketchOwner);
            return JsonSerializer.SerializeToUtf8Bytes(detail, Wire.Json).Length <= 8192
                ? detail
                : new OwnershipDetailsUnavailable("Captured ownership component details exceed their byte budget.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) {
            return new OwnershipDetailsUnavailable("Captured ownership diagnostics unavailable: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Full write path. Resolve runs in a read-only transaction, then a second transaction
    /// re-checks everything that could change before the undo point starts. The native edit, update
    /// and double verification follow. A recorded commit always wins over a later exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log) {
        Binding? binding = null;
        // Undo point opened around the native work. Release clears it, and started records that it
        // was opened.
        McUndoPoint? tracker = null;
        PlanarSketch? sketch = null;
        SketchProfile? profile = null;
        ExtrudeFeature? feature = null;
        var started = false;
        // Last checkpoint name, reported in failure details to show how far execution got.
        var stage = "preparation";
        var terminal = McObjectId.Null;
        // NaN until verification writes the observed body volume through the ref parameter. The
        // material check after commit reads it.
        var observedVolume = double.NaN;
        // Logs each stage transition under the job's operation and request ids.
        void Checkpoint(string next) {
            stage = next;
            log.Write(job.Operation, job.OriginalRequestId, "model_profile340_checkpoint", 0L, next, job.OperationId);
        }
        (EntityRef, ModelProfileLifecycleState340.Snapshot) VerifyOutcome(Binding b, DocumentState s, PlanarSketch k, SketchProfile p, ExtrudeFeature? f, McObjectId t, Action c, ref double v) => VerifiedOutcome(args, b, s, k, p, f, t, c, ref v);
        // Clears the field before Stop so that a repeated call does nothing, and disposes the
        // point even if Stop throws.
        void Release() {
            var point = tracker;
            tracker = null;
            if (point is null) return;
            try {
                point.Stop();
            }
            finally {
                point.Dispose();
            }
        }
        try {
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                binding = Resolve(args, state, tx, job.CheckCancellation);
            // Second transaction: checks that the document identity, sources, owner document,
            // terminal history item, profile token and consumers did not change after Resolve.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction()) {
                Scope(state, tx, binding.NativeDocument);
                VerifySources(binding, state, tx, job.CheckCancellation);
                var owner = ((McObject)ModelProfileDiscovery348.OwnerDocument(binding.Body, state)).ID;
                Need(owner.ToString() == binding.ModelDocument, "DOCUMENT_CONTEXT_MISMATCH",
                    "The selected body's native owner document changed during preparation.");
                // The terminal item must still be the one the view followers recorded, or the
                // insertion point would be stale.
                Need(binding.Body.LastPartItemID == binding.Views.LastHistoryItem, "PRECONDITION_FAILED",
                    "Native terminal history changed during source preparation.");
                if (binding.Profile is not null) {
                    var reusable = ModelProfileLifecycleState340.Capture(binding.Profile.Profile, binding.Body, state, tx,
                        job.CheckCancellation, true, null, true);
                    Need(reusable.Token == binding.Profile.Token, "PRECONDITION_FAILED",
                        "The reusable profile changed during source preparation.");
                    if (binding.Consumers is not null)
                        ModelProfileConsumers410.VerifyRetained(binding.Consumers, reusable.Profile,
                            ((McEntity)reusable.Profile).DbEntity.Document, job.CheckCancellation, default, default);
                }
            }
            job.CheckCancellation();
            Checkpoint("source_verified");
            // Last check before native writes. A failure here still reports not_started.
            ModelViewFollowers.CheckStandalone(binding.Body, binding.Views, job.CheckCancellation);
            tracker = new McUndoPoint(false);
            tracker.Start();
            // From here on, any failure is reported as an unknown outcome.
            started = true;
            if (binding.Edit is ModelProfileExtrude340)
                ModelViewFollowers.PrepareInsertion(binding.Views, false);
            // Creation builds the sketch and profile from the source ids in the owner document.
            // The body's new last item becomes the terminal id.
            if (binding.Edit is ModelProfileCreate340) {
                (sketch, profile) = ModelExtrusionFactory.CreateProfile(binding.Body, binding.Definition,
                    job.CheckCancellation, Checkpoint, binding.Sources.Select(s => s.Source.Native).ToArray(),
                    ModelProfileDiscovery348.OwnerDocument(binding.Body, state), null, null);
                terminal = binding.Body.LastPartItemID;
                Need(!terminal.IsNull, "MODEL_UPDATE_FAILED", "Profile construction lost the native terminal item.");
            } else {
                var extrusion = (ModelProfileExtrude340)binding.Edit;
                profile = binding.Profile!.Profile;
                sketch = binding.Profile.Sketch;
                // Adds the extrusion from the retained profile. Any direction other than
                // "positive" maps to Negative.
                feature = binding.Body.AddExtrudeFeature(profile.ID, extrusion.Distance, 0,
                    extrusion.Direction == "positive" ? FeatureExtentDirection.Positive : FeatureExtentDirection.Negative);
                Need(feature is not null, "MODEL_UPDATE_FAILED", "Native extrusion from the retained profile was not created.");
                feature.Name = extrusion.Name;
                // "cut" selects Cut, and every other value selects Join.
                feature.PartOperation = extrusion.PartOperation == "cut" ? PartFeatureOperation.Cut : PartFeatureOperation.Join;
                ((McEntity)feature).DbEntity.Update();
                // Moves the feature after the last model item when it is not already there. A
                // rejected reorder fails with MODEL_UPDATE_FAILED.
                if (feature.OrderObjBefore != binding.Views.LastModelItem)
                    Need(feature.SetOrderObjBefore(binding.Views.LastModelItem, false), "MODEL_UPDATE_FAILED",
                        "Native extrusion rejected the retained predecessor.");
                terminal = feature.ID;
                Checkpoint("retained_profile_consumed");
            }
            // View followers are completed only when a feature was inserted.
            if (feature is not null)
                ModelViewFollowers.CompleteInsertion(binding.Views, terminal);
            Checkpoint("update_before");
            // Checkpoints on both sides of UpdateAll show in the log whether the model update
            // returned.
            McObjectManager.UpdateAll();
            Checkpoint("update_returned");
            var currentProfile = profile ?? throw new DomainException("MODEL_STATE_UNAVAILABLE", "The native profile was not returned.");
            var currentSketch = sketch ?? throw new DomainException("MODEL_STATE_UNAVAILABLE", "The native parent sketch was not returned.");
            // The first verification runs while the undo point is still open. The second runs
            // after BeginCommit and Release, and its reference and snapshot feed the result.
            VerifyOutcome(binding, state, currentSketch, currentProfile, feature, terminal, job.CheckCancellation, ref observedVolume);
            Checkpoint("profile_verified");
            job.CheckCancellation();
            job.BeginCommit();
            Release();
            var (reference, snapshot) = VerifyOutcome(binding, state, currentSketch, currentProfile, feature, terminal,
                job.CheckCancellation, ref observedVolume);
            var original = new EntityRef(args.BridgeId, args.DocumentId, binding.Edit.Handles[0]);
            // The body may be replaced by a new representation. In that case the original handle
            // is reported as removed and the new one as added.
            var replaced = original.handle != reference.handle;
            var change = new ModelProfileChange340(0, binding.Edit.Operation, original, reference, Key(binding.Body.ID),
                Key(currentSketch.ID), Key(currentProfile.ID), snapshot.Token, Key(binding.Body.LastPartItemID),
                binding.Sources.Select(s => new EntityRef(args.BridgeId, args.DocumentId,
                    Validation.NormalizeHandle(s.Source.Id.Handle.ToString()))).ToArray(),
                replaced, feature is null ? null : Key(feature.ID), feature is null ? null : Key(feature.DistanceParamVarID),
                ModelProfileDiscovery348.Ownership(snapshot));
            var output = new ModelProfileOutput340(args.OperationId, "committed", false, new[] { reference },
                replaced ? new[] { original } : Array.Empty<EntityRef>(),
                replaced ? new[] { reference } : Array.Empty<EntityRef>(),
                Array.Empty<CopyMapping>(), "not_guaranteed", new[] { change });
            var warnings = new List<string> {
                RollbackWarning,
                "MODEL_PROFILE_LIFECYCLE: Refresh exact profile_ids through inspect_model_history, body history, variables and drawing views; model rebuild may update dependents. Unused construction reports actual document/native-host scope. Profile IDs are native identities, never invented DWG entity handles. Inspect the final engineering result through MCP."
            };
            if (feature is not null) {
                // Compares the pre-edit volume with the observed one. A cut must reduce it, and a
                // join must increase it, by more than max(1e-8, volume·1e-10). For example, volume
                // 1000 gives a tolerance of 1e-7, so a join that grows it by 5e-8 adds the
                // warning.
                var volume = binding.Before.GetProperty("native").GetProperty("volume").GetDouble();
                if ((((ModelProfileExtrude340)binding.Edit).PartOperation == "cut" ? volume - observedVolume : observedVolume - volume)
                    <= Math.Max(1e-08, volume * 1e-10))
                    warnings.Add("MATERIAL_EFFECT_UNVERIFIED: Native feature, requested parameters and nonempty body were verified, but mass integration did not establish added/removed material. Inspect the useful native join/cut before accepting it.");
            }
            var result = Result.Ok(job.OriginalRequestId, output, context, warnings.ToArray());
            result = ModelViewFollowers.WithWarnings(result, new[] { binding.Views });
            // Once the commit is recorded, an exception from the final checkpoint still returns
            // this result through the catch.
            job.RecordCommit(result);
            Checkpoint("commit_recorded");
            return result;
        }
        catch (Exception error) {
            // A commit already recorded is returned unchanged, so a late failure cannot turn a
            // committed write into an error.
            if (job.CommittedResult is { } committed)
                return committed;
            Exception? cleanup = null;
            try {
                // The undo point is released even on failure. A cleanup exception is kept and
                // marks the outcome unknown.
                Release();
            }
            catch (Exception failure) {
                cleanup = failure;
            }
            var unknown = started || cleanup is not null;
            // The code comes from a DomainException, is CANCELLED for cancellation, and is the
            // generic failure code otherwise. It is reported as the cause even when the top-level
            // code is WRITE_OUTCOME_UNKNOWN.
            var code = error is DomainException domain ? domain.Error.code
                : error is OperationCanceledException ? "CANCELLED" : "MODEL_PROFILE_LIFECYCLE_FAILED";
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                unknown
                    ? "Native profile lifecycle is unverified; partial construction or feature history may remain. Inspect the current body and refresh history before another dependent edit."
                    : "Native profile lifecycle did not start.",
                unknown ? "unknown" : "not_started", context,
                FailureDetails(code, stage, error.Message, binding is null ? null : Key(binding.Body.ID),
                    sketch is null ? null : Key(sketch.ID), profile is null ? null : Key(profile.ID),
                    feature is null ? null : Key(feature.ID), (error as DomainException)?.Error.details,
                    cleanup?.GetType().Name)) with { warnings = new[] { RollbackWarning } };
        }
    }

    /// <summary>
    /// Re-reads each retained source with its own workplane. It fails if the native id, layer,
    /// curve, or the raw JSON text of properties, owned metadata or XData differs, so any
    /// difference in serialization counts as a change.
    /// </summary>
    private static void VerifySources(Binding binding, DocumentState state, Transaction tx, Action cancel) {
        foreach (var retained in binding.Sources) {
            cancel();
            var current = DrawingProfileWriter.SourceOf(retained.Source.Id, state, tx, false, retained.Source.Workplane);
            var entity = (Entity)tx.GetObject(current.Id, OpenMode.ForRead);
            Need(current.Native == retained.Source.Native && current.Layer == retained.Source.Layer &&
                DrawingProfileGeometry.Same(current.Curve, retained.Source.Curve) &&
                Wire.Element(EntityAdapter.StoredProperties(entity)).GetRawText() == retained.Properties.GetRawText() &&
                NativeOwnedMetadata.Capture(entity, tx, cancel).GetRawText() == retained.Owned.GetRawText() &&
                XData(entity, cancel).GetRawText() == retained.XData.GetRawText(), "PROFILE_SOURCE_CHANGED",
                "A retained profile source changed geometry, identity, layer, display or owned metadata during lifecycle.");
        }
    }

    private static byte[] Serialize(object? value) => JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json);

    private static string Digest(byte[] value) => Convert.ToHexString(SHA256.HashData(value));

    /// <summary>
    /// Finds by binary search the longest prefix whose serialized JSON string, including quotes and
    /// escapes, fits the byte budget. For example, 200 ASCII characters with budget 128 keep 126
    /// characters, which serialize to 128 bytes.
    /// </summary>
    private static string Prefix(string value, int budget) {
        if (Serialize(value).Length <= budget) return value;
        var low = 0; var high = value.Length;
        while (low < high) {
            // Rounding the midpoint upward keeps the loop moving when high is low plus one.
            var candidate = low + (high - low + 1) / 2;
            if (Serialize(Candidate(candidate)).Length <= budget)
                low = candidate;
            else
                high = candidate - 1;
        }
        return Candidate(low);

        // Steps back one character so that a surrogate pair is never split.
        string Candidate(int count) {
            if (count > 0 && count < value.Length && char.IsHighSurrogate(value[count - 1]) &&
                char.IsLowSurrogate(value[count])) count--;
            return value[..count];
        }
    }

    /// <summary>
    /// Error detail record. verification_details holds the captured details or a digest capture.
    /// </summary>
    private sealed record FailureDetailsRecord(
        string cause,
        string stage,
        string reported_failure_message,
        string failure_message_sha256,
        int failure_message_utf8_length,
        int failure_message_omitted_utf8_length,
        object verification_details,
        string? body_id,
        string? sketch_id,
        string? profile_id,
        string? feature_id,
        string? cleanup);

    /// <summary>
    /// Replaces verification details that were too large, keeping their digest and serialized
    /// length.
    /// </summary>
    private sealed record DetailsCapture(string verification_sha256,
        int canonical_utf8_length, string budget_notice);

    private sealed record OwnershipDetailsUnavailable(
        string basis);

    /// <summary>
    /// Ownership component record. The nullable flags are null for components not observed during
    /// the current stage.
    /// </summary>
    private sealed record OwnershipPredicateComponentsRecord(
        string basis,
        bool retained_predicate_result,
        int missing_item_count,
        string missing_indices_sha256,
        bool? all_profile_node_present,
        bool? all_sketch_node_present,
        bool? all_profile_nodes_owned,
        bool? all_sketch_nodes_owned,
        string notice = "The component was not observed during this verification stage.");

    /// <summary>
    /// One differing leaf: its JSON Pointer, the value kinds, hashes and small scalar fingerprints
    /// on both sides.
    /// </summary>
    private sealed record RetainedHistoryLeaf(string pointer,
        string? retained_value_kind,
        string? present_value_kind,
        string? retained_value_sha256,
        string? present_value_sha256,
        JsonElement? retained_value_fingerprint,
        JsonElement? present_value_fingerprint);

    /// <summary>
    /// Returned when even a leafless diff record exceeds 4096 bytes.
    /// </summary>
    private sealed record RetainedHistoryDetailsUnavailable(
        string observation_basis,
        string consumed_retained_node_id,
        bool current_retained_node_present,
        string? retained_history_node_sha256,
        string? current_retained_node_sha256,
        long changed_leaf_count,
        long unreported_leaf_count,
        string reason);

    /// <summary>
    /// Returned when building the diff throws for any reason other than cancellation.
    /// </summary>
    private sealed record RetainedHistoryDetailsFailed(
        string observation_basis,
        string consumed_retained_node_id,
        bool current_retained_node_present,
        string failure);
}
