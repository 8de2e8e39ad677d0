/*
 * Captures a validated snapshot of a native 3D part and its Model Space surroundings, and later
 * checks whether a second snapshot matches it. Capture first confirms the document scope and the
 * part's single top-level Solid3d. It then reads the part history into order links and a feature
 * order. Next it serialises history nodes, sketches, profiles, variables, projected sources, sweep
 * paths and body metadata into canonical, sorted JSON. Need is the shared guard that turns each
 * failed condition into a coded DomainException, and the cancel callback is polled throughout.
 * Preserved and Equivalent compare a before and an after Snapshot, tolerating only a changed last
 * item and small numeric differences.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Mc3D;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static partial class ModelFeatureReorderState345 {
    /// <summary>
    /// Warning appended by Capture when the native B-rep check itself throws a Teigha runtime
    /// exception or NotSupportedException, so the snapshot is still produced without a validity
    /// verdict.
    /// </summary>
    internal const string ValidityWarning = "NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.";
    /// <summary>
    /// Guard used by every check here: a false condition throws a DomainException with the given
    /// code and message. DoesNotReturnIf(false) lets null-state analysis treat the condition as
    /// true after a normal return.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool ok,
                              string code,
                              string message) {
        if (!ok)
            throw new DomainException(code, message);
    }
    /// <summary>
    /// Key is the string form of an id, used for every dictionary key and JSON id in the snapshot;
    /// Id does the same but maps a null id to null.
    /// </summary>
    internal static string Key(McObjectId id) => id.ToString();
    internal static string? Id(McObjectId id) => id.IsNull ? null : Key(id);
    /// <summary>
    /// Resolves the Model Space block record id by opening the block table for read in the caller's
    /// transaction; callers compare owners and the current space against it.
    /// </summary>
    internal static ObjectId Model(Database db,
                                   Transaction tx) =>
        ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))
        [BlockTableRecord.ModelSpace];
    /// <summary>
    /// Requires the active Multicad document to be a named drawing whose full path matches the
    /// state's document, ignoring case. When expected is given, its id must also match. After that,
    /// Model Space must be the current space.
    /// </summary>
    internal static McDocument Scope(DocumentState state,
                                     Transaction tx,
                                     string? expected = null) {
        McDocument? doc = McDocument.ActiveDocument;
        Need(doc is not null && state.Document.IsNamedDrawing
            && !string.IsNullOrWhiteSpace(doc.Path)
            && string.Equals(Path.GetFullPath(doc.Path),
                             Path.GetFullPath(state.Document.Name),
                             StringComparison.OrdinalIgnoreCase)
            && (expected is null || doc.ID.ToString() == expected),
            "DOCUMENT_CONTEXT_MISMATCH",
            "Use the matching active named native model document.");
        Need(state.Document.Database.CurrentSpaceId == Model(state.Document.Database, tx),
             "OUT_OF_SCOPE",
             "Activate Model Space before reordering a part feature.");
        // The null-forgiving operator rests on the first Need, which already required doc to be
        // non-null.
        return doc!;
    }
    /// <summary>
    /// Collects the live top-level objects of Model Space as a set, which is stored in the Snapshot
    /// as the inventory before the operation.
    /// </summary>
    internal static HashSet<ObjectId> Inventory(DocumentState state,
                                                Transaction tx,
                                                Action cancel) {
        HashSet<ObjectId> result = [];
        ModelInventoryBudget budget = new(cancel);
        foreach (ObjectId id in (BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), OpenMode.ForRead)) {
            cancel();
            // Null, invalid, erased and effectively erased ids are skipped; each kept id's handle
            // text is charged to the budget before it is added.
            if (!id.IsNull && id.IsValid
                && !id.IsErased
                && !id.IsEffectivelyErased) {
                budget.Add(id.Handle.ToString());
                result.Add(id);
            }
        }
        return result;
    }
    /// <summary>
    /// True when the id resolves to any of the twelve listed feature types. Capture requires each
    /// such history feature to come with a parameters object, and it passes their keys to the
    /// feature-order planner.
    /// </summary>
    internal static bool Forming(McObjectId id) =>
        id.GetObjectOfType<ExtrudeFeature>() is not null
        || id.GetObjectOfType<RevolveFeature>() is not null
        || id.GetObjectOfType<ExtrudeAlongPathFeature>() is not null
        || id.GetObjectOfType<LoftFeature>() is not null
        || id.GetObjectOfType<HoleFeature>() is not null
        || id.GetObjectOfType<ThreadFeature>() is not null
        || id.GetObjectOfType<CircularPatternFeature>() is not null
        || id.GetObjectOfType<RectangularPatternFeature>() is not null
        || id.GetObjectOfType<MirrorFeature>() is not null
        || id.GetObjectOfType<FilletFeature>() is not null
        || id.GetObjectOfType<ChamferFeature>() is not null
        || id.GetObjectOfType<ThicknessFeature>() is not null;
    /// <summary>
    /// Replaces a string array with an ordinal-sorted copy so that order does not affect
    /// comparison. A missing or non-array property is left as it is. Example: ["b","A","a"] becomes
    /// ["A","a","b"], because ordinal order puts uppercase first.
    /// </summary>
    private static void SortSet(JsonObject item,
                                string name,
                                Action cancel) {
        if (item[name] is not JsonArray values)
            return;
        List<string> ids = [];
        foreach (JsonNode node in values) {
            cancel();
            ids.Add(node.GetValue<string>());
        }
        item[name] = JsonSerializer.SerializeToNode(
            ids.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            Wire.Json);
    }
    /// <summary>
    /// Builds the object-level identity record for a database object: type name, owner handle,
    /// fields flag, extension dictionary handle, converted XData and the sorted persistent reactor
    /// handles. Equivalent compares a "root" value by raw text only.
    /// </summary>
    private static JsonElement Root(DBObject item,
                                    Action cancel) {
        using ResultBuffer? buffer = item.XData;
        using ObjectIdCollection reactors = item.GetPersistentReactorIds();
        ModelInventoryBudget bytes = new(cancel);
        List<string> ids = [];
        foreach (ObjectId reactor in reactors) {
            cancel();
            // A null reactor id is recorded as the literal "null" rather than dropped, so the
            // reactor count is kept.
            string value = reactor.IsNull ? "null" : reactor.Handle.ToString();
            bytes.Add(value);
            ids.Add(value);
        }
        // XData is converted only when the object has any; each converted value is charged to the
        // same budget as the reactor handles.
        object? data = buffer is null
            ? null
            : NativeOwnedMetadata.Buffer(
                buffer,
                cancel,
                value => bytes.Add(value));
        JsonElement result = Wire.Element(new {
            type = item.GetType().FullName,
            owner = item.OwnerId.Handle.ToString(),
            item.HasFields,
            extension_dictionary = item.ExtensionDictionary.IsNull ? null : item.ExtensionDictionary.Handle.ToString(),
            xdata = data,
            reactors = ids.OrderBy(value => value,
                                   StringComparer.Ordinal).ToArray()
        });
        // The finished record is charged to a fresh budget, separate from the per-value one above.
        new ModelInventoryBudget(cancel).Add(result);
        return result;
    }
    /// <summary>
    /// Builds the Snapshot of one part. The checks run in order: document scope, representation
    /// solid and identity, then history health. Each category of state is then serialised to sorted
    /// JSON and charged to a budget. The method finishes with a B-rep check, metadata and warnings.
    /// captureFullDesign or a reorder with an expected last item turns on the extra ownership,
    /// lifecycle, geometry and sweep-path capture.
    /// </summary>
    internal static Snapshot Capture(Mc3dSolid body,
                                     ObjectId representation,
                                     ModifyArguments args,
                                     DocumentState state,
                                     Transaction tx,
                                     Action cancel,
                                     bool captureFullDesign = false,
                                     McObjectId pendingTerminalMirror = default,
                                     bool captureResidentIdentity = false) {
        McDocument doc = Scope(state, tx);
        Solid3d? solid = tx.GetObject(representation, OpenMode.ForRead) as Solid3d;
        // The representation must be exactly Solid3d (not a subtype), sit directly in Model Space
        // and be nonempty.
        Need(solid is not null && solid.GetType() == typeof(Solid3d)
            && solid.OwnerId == Model(state.Document.Database, tx)
            && !solid.IsNull,
            "INVALID_GEOMETRY",
            "The part must retain one nonempty top-level native solid representation.");
        // Maps the Teigha handle back to a Multicad id in the active document; it must be the body
        // itself, so a representation belonging to another body is rejected.
        Need(McObjectId.FromHandle(representation.Handle.Value, doc.ID) == body.ID,
             "OBJECT_IDENTITY_MISMATCH",
             "The current representation belongs to another native body.");
        McObjectId[] raw = ModelInventoryBudget.History(body, cancel).ToArray();
        HashSet<ObjectId> before = Inventory(state, tx, cancel);
        // Empty or repeated history is rejected here; a repeated id would otherwise make
        // previous.Add below throw without a coded error.
        Need(raw.Length > 0
            && raw.Distinct().Count() == raw.Length,
            "HISTORY_UNAVAILABLE",
            "Native part history is empty or contains duplicate identities.");
        // A pending Mirror is allowed only in full-design capture, and only when it is this body's
        // last part item. It must be exactly a MirrorFeature in the same document, in NeedUpdate
        // status, not suppressed and not beyond End Of Part. That id is then exempt from the
        // Ok-status test in the loop below.
        if (!pendingTerminalMirror.IsNull) {
            MirrorFeature? pendingMirror =
                pendingTerminalMirror.GetObjectOfType<MirrorFeature>();
            Need(captureFullDesign
                 && raw.Contains(pendingTerminalMirror)
                 && body.LastPartItemID == pendingTerminalMirror
                 && pendingTerminalMirror.QueryObjectType() == typeof(MirrorFeature)
                 && pendingMirror is not null
                 && pendingMirror.ID == pendingTerminalMirror
                 && pendingMirror.HostSolidID == body.ID
                 && pendingMirror.DbEntity.Document?.ID == body.DbEntity.Document.ID
                 && pendingMirror.Status.ToString() == "NeedUpdate"
                 && !pendingMirror.IsSuppressed
                 && !pendingMirror.IsBeyondEndOfPart,
                 "MODEL_STATE_UNAVAILABLE",
                 "Only the exact active terminal Mirror may be pending in a deletion preservation snapshot.");
        }
        ModelViewFollowers.Snapshot views = ModelViewFollowers.Resolve(
            body,
            raw,
            cancel,
            true);
        ModelInventoryBudget budget = new(cancel);
        // Maps each history key to the key of the item ordered before it, compared
        // case-insensitively; entries that are not HistoryItems map to null.
        Dictionary<string, string?> previous = new(StringComparer.OrdinalIgnoreCase);
        List<ModelSequenceLink> links = [];
        List<string> formingIds = [];
        foreach (McObjectId id in raw) {
            cancel();
            HistoryItem? item = id.GetObjectOfType<HistoryItem>();
            string? previousId = null;
            if (item is not null) {
                // Each history item must belong to this body, must not be beyond End Of Part, and
                // must be Ok, healthily suppressed or the accepted pending Mirror.
                Need(item.ID == id
                     && item.HostSolidID == body.ID
                     && (item.Status.ToString() == "Ok"
                         || ProjectedHistorySources.HealthySuppressed(item)
                         || id == pendingTerminalMirror)
                     && !item.IsBeyondEndOfPart,
                     "MODEL_STATE_UNAVAILABLE",
                     "Every retained native history item must be healthy and owned by this part; intentional healthy suppression is retained and End Of Part scope remains protected.");
                // Id turns a null OrderObjBefore into null, so the first item in the chain has no
                // predecessor.
                previousId = Id(item.OrderObjBefore);
            }
            string key = Key(id);
            previous.Add(key, previousId);
            ModelSequenceLink link = new(key, previousId);
            budget.Add(link);
            links.Add(link);
            if (Forming(id))
                formingIds.Add(key);
        }
        // Orders the features from the sequence links, the forming ids and the last model item
        // found by the view followers; the result is stored as the Snapshot's Features.
        string[] fidelity = ModelFeatureReorderPlanning345.FeatureOrder([.. links],
                                                           [.. formingIds],
                                                           Key(views.LastModelItem),
                                                           cancel);
        // Audit request scoped to the normalised handle of the representation; the history and
        // variable readers below both read with it.
        Arguments audit = new(args.BridgeId,
                              args.DocumentId,
                              args.ExpectedRevision,
                              100, null, null, null,
                              Handles: [NanoCAD.Contracts.Validation.NormalizeHandle(representation.Handle.ToString())]);
        JsonElement history = Wire.Element(ModelHistoryReader.Read(
            audit,
            state,
            tx,
            Model(state.Document.Database, tx),
            args.BridgeId,
            default,
            cancel,
            false));
        // The history variable is reused as a cursor: items, then the first report, its complete
        // flag, its nodes, and later other single properties.
        history = history.GetProperty("items");
        JsonElement report = history[0];
        history = report.GetProperty("complete");
        Need(history.GetBoolean(), "HISTORY_UNAVAILABLE",
             "Native source/support history contains an unverified reference.");
        List<JsonElement> historyItems = [];
        history = report.GetProperty("nodes");
        // Each node is copied into a mutable JsonObject. Its order-before id is removed, and so is
        // any dependency equal to it, ignoring case. Example: with before id "A", dependencies
        // ["a","B"] become ["B"]. This keeps the sequence link, which reordering changes, out of
        // the compared content.
        foreach (JsonElement source in history.EnumerateArray()) {
            cancel();
            JsonObject item = JsonNode.Parse(source.GetRawText())!.AsObject();
            string? beforeId = item["native_order_before_id"]?.GetValue<string>();
            item.Remove("native_order_before_id");
            if (beforeId is not null && item["dependencies"] is JsonArray deps) {
                // Walks backward so that RemoveAt does not shift an unvisited entry into the
                // current index.
                for (int index = deps.Count - 1; index >= 0; index--) {
                    cancel();
                    if (deps[index]!.GetValue<string>().Equals(
                        beforeId,
                        StringComparison.OrdinalIgnoreCase)) {
                        deps.RemoveAt(index);
                    }
                }
            }
            SortSet(item, "dependencies", cancel);
            history = source.GetProperty("mc_id");
            string featureId = history.GetString()!;
            // A forming feature whose node lacks a parameters object cannot be rebuilt, so capture
            // stops here rather than store it.
            if (formingIds.Contains(featureId,
                                    StringComparer.OrdinalIgnoreCase)) {
                Need(item["parameters"] is JsonObject,
                     "MODEL_PARAMETERS_UNAVAILABLE",
                     "A retained forming feature needs its typed parameter/reference preservation adapter before reordering.");
            }
            // The order-before reference is dropped from parameters too, and an edge_ids list is
            // replaced by its length. For example, three edge ids become edge_count 3, so only the
            // number of edges is compared.
            if (item["parameters"] is JsonObject parameters) {
                parameters.Remove("order_object_before");
                if (parameters["edge_ids"] is JsonArray edges) {
                    parameters["edge_count"] = edges.Count;
                    parameters.Remove("edge_ids");
                }
            }
            JsonElement element = Wire.Element(item);
            budget.Add(element);
            historyItems.Add(element);
        }
        // Full capture is on for an explicit full-design request, or when the first operation is a
        // reorder that names its expected resulting last item.
        bool semanticCandidate = captureFullDesign
            || args.Operations[0] is ModelFeatureReorderSpec345 reorder
               && reorder.ExpectedResultingLastItemId is not null;
        bool full = semanticCandidate;
        // Owner document of the part; in full mode every history item must report it, or pass as a
        // local paper follower.
        McDocument owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        List<JsonElement> sketchItems = [];
        List<JsonElement> profileItems = [];
        List<object> curveProfiles = [];
        Dictionary<string, JsonElement> bodyConstraints = new(StringComparer.OrdinalIgnoreCase);
        foreach (McObjectId id in raw) {
            cancel();
            HistoryItem? item = id.GetObjectOfType<HistoryItem>();
            // In full mode, an item whose entity document is neither the owner nor a local paper
            // follower aborts capture. The DomainException carries the item, host, body and both
            // owners for diagnosis.
            if (full && item is not null) {
                McDocument? file = item.DbEntity.Document;
                bool belongsToBody = file is not null
                                     && (file.ID == owner.ID
                                         || IsLocalPaperFollower(item,
                                                                 file,
                                                                 doc,
                                                                 views,
                                                                 state.Document.Database,
                                                                 tx));
                if (!belongsToBody) {
                    string typeName = item.GetType().FullName!;
                    string? reportedOwner = file is null ? null : Id(file.ID);
                    throw new DomainException(
                        "DEPENDENCY_OWNERSHIP_MISMATCH",
                        $"History item {Key(id)} ({typeName}) reports owner {reportedOwner ?? "(unavailable)"}; the selected part reports owner {Key(owner.ID)}.",
                        false,
                        new {
                            id = Key(id),
                            type = typeName,
                            owner = reportedOwner,
                            entity_document = Id(item.DbEntity.DocumentID),
                            host = Id(item.HostSolidID),
                            body = Key(body.ID),
                            selected_owner = Key(owner.ID)
                        });
                }
                // Layer, visibility and lifecycle metadata of each history item's entity are kept
                // under "construction" in the preserved record.
                var curveValue = new {
                    id = Key(id),
                    drawing = Key(file!.ID),
                    layer = item.DbEntity.Layer,
                    visibility = item.DbEntity.Visibility,
                    metadata = ModelSketchLifecycleReader362.Metadata(
                        id,
                        item.DbEntity,
                        file,
                        state,
                        tx,
                        cancel,
                        captureResidentIdentity)
                };
                budget.Add(curveValue);
                curveProfiles.Add(curveValue);
            }
            PlanarSketch? sketch = id.GetObjectOfType<PlanarSketch>();
            if (sketch is not null) {
                // A sketch open in edit mode is rejected before any geometry is read.
                Need(!sketch.IsInEditMode,
                     "MODEL_STATE_UNAVAILABLE",
                     "Exit native sketch edit mode before reordering the part.");
                ModelInventoryBudget geometryBytes = new(cancel);
                JsonElement geometry = Wire.Element(SketchGeometryReader.Read(
                    sketch,
                    cancel,
                    value => geometryBytes.Add(value)));
                // The sketch reader reports whether it described every geometry element;
                // incomplete sketches are refused because they could not be restored exactly.
                history = geometry.GetProperty("geometry_details_complete");
                Need(history.GetBoolean(), "SKETCH_GEOMETRY_UNAVAILABLE",
                     "This sketch contains geometry outside the current preservation adapter.");
                JsonElement? lifecycle = null;
                // In full mode the sketch lifecycle is stored without its order link, profiles and
                // constraint observation. The constraints are kept apart, keyed by sketch id, and
                // compared separately by Preserved.
                if (full) {
                    ModelSketchLifecycleReader362.Snapshot lifecycleSnapshot =
                        ModelSketchLifecycleReader362.Capture(
                            body,
                            sketch,
                            state,
                            tx,
                            cancel);
                    history = lifecycleSnapshot.Stored;
                    JsonObject node = JsonNode.Parse(history.GetRawText())!.AsObject();
                    node.Remove("order_before_id");
                    node.Remove("profiles");
                    node.Remove("constraint_observation");
                    lifecycle = Wire.Element(node);
                    bodyConstraints.Add(Key(id),
                                        lifecycleSnapshot.Constraints);
                }
                JsonElement sketchValue = Wire.Element(new {
                    id = Key(id),
                    entity = Id(sketch.PlanarEntityID),
                    geometry,
                    retained = lifecycle
                });
                budget.Add(sketchValue);
                sketchItems.Add(sketchValue);
            }
            SketchProfile? profile = id.GetObjectOfType<SketchProfile>();
            if (profile is not null) {
                // Profile lifecycle state is captured, and its links to the previous profile and
                // previous sketch are removed so that ordering changes are not compared.
                history = ModelProfileLifecycleState340.Capture(
                    profile,
                    body,
                    state,
                    tx,
                    cancel,
                    true,
                    null,
                    true).Stored;
                JsonObject node = JsonNode.Parse(history.GetRawText())!.AsObject();
                node.Remove("profile_previous");
                node.Remove("sketch_previous");
                JsonElement value = Wire.Element(node);
                budget.Add(value);
                profileItems.Add(value);
            }
        }
        // Variables are read with the same audit request; their downstream variable and object
        // lists are sorted so that order differences do not count.
        JsonElement variablesReport = Wire.Element(ModelVariablesReader.Read(
            audit,
            state,
            tx,
            Model(state.Document.Database, tx),
            args.BridgeId,
            default,
            cancel));
        List<JsonElement> variables = [];
        history = variablesReport.GetProperty("variables");
        foreach (JsonElement reader in history.EnumerateArray()) {
            cancel();
            JsonObject value = JsonNode.Parse(reader.GetRawText())!.AsObject();
            SortSet(value, "downstream_variables", cancel);
            SortSet(value, "downstream_objects", cancel);
            JsonElement element = Wire.Element(value);
            budget.Add(element);
            variables.Add(element);
        }
        ProjectedHistorySources.Source[] sources = ProjectedHistorySources.Read(
            body,
            raw,
            state,
            tx,
            cancel);
        List<object> sourceProfiles = [];
        // Projected sources are visited in case-insensitive handle order, so source_profiles is
        // already sorted when it is stored.
        foreach (ProjectedHistorySources.Source candidate in sources.OrderBy(
            value => value.handle,
            StringComparer.OrdinalIgnoreCase)) {
            cancel();
            ObjectId sourceId = CadStructureWriter.Find(state.Document.Database, candidate.handle);
            Entity source = (Entity)tx.GetObject(sourceId, OpenMode.ForRead);
            // Geometry stays default outside full mode; the GetProperty call below runs only when
            // full is true, so the default value is never read.
            JsonElement geometry = default;
            if (full) {
                geometry = Wire.Element(EntityAdapter.Detail(
                    source,
                    EntityAdapter.Summary(source, source.OwnerId, "", "", false),
                    default,
                    false,
                    true,
                    true));
            }
            JsonElement root = Root(source, cancel);
            var sourceValue = new {
                candidate,
                properties = EntityAdapter.StoredProperties(source),
                root,
                geometry = full ? geometry.GetProperty("geometry") : (JsonElement?)null,
                metadata = full ? ModelProfileElementsState358.Metadata(source, tx, cancel, false, true) : (JsonElement?)null
            };
            budget.Add(sourceValue);
            sourceProfiles.Add(sourceValue);
        }
        // Sweep path curves, keyed by Multicad id, are collected only in full mode; a curve shared
        // by several sweeps is stored once.
        Dictionary<string, object> pathProfiles = new(StringComparer.OrdinalIgnoreCase);
        if (full) {
            foreach (McObjectId id in raw) {
                cancel();
                ExtrudeAlongPathFeature? feature = id.GetObjectOfType<ExtrudeAlongPathFeature>();
                if (feature is null)
                    continue;
                List<McGeomParam> path = feature.GetPath();
                // Every sweep must report at least one path element; each element must have a
                // non-null id.
                Need(path is not null && path.Count > 0,
                     "NATIVE_PATH_STATE_UNAVAILABLE",
                     "A retained typed sweep needs its complete ordered native path inventory.");
                foreach (McGeomParam source in path) {
                    cancel();
                    Need(source is not null && !source.ID.IsNull,
                         "NATIVE_PATH_STATE_UNAVAILABLE",
                         "A retained sweep path identity is unavailable.");
                    if (pathProfiles.ContainsKey(Key(source.ID)))
                        continue;
                    DbGeometry? geometry = source.ID.GetObjectOfType<DbGeometry>();
                    ObjectId located = ObjectId.Null;
                    // The path id must resolve to DbGeometry with a nonzero handle that the
                    // drawing resolves to a live object. That object's handle must also map back
                    // to the same Multicad id in this document.
                    Need(geometry is not null && geometry.ID == source.ID
                         && source.ID.Handle != 0
                         && state.Document.Database.TryGetObjectId(
                            new Handle(source.ID.Handle),
                            out located)
                         && !located.IsNull
                         && !located.IsErased
                         && !located.IsEffectivelyErased
                         && McObjectId.FromHandle(located.Handle.Value, doc.ID) == source.ID,
                         "NATIVE_PATH_STATE_UNAVAILABLE",
                         "The retained sweep path needs an exact current resident drawing-curve identity; no foreign or guessed owner is admitted.");
                    // The located object must be a Curve owned directly by Model Space; anything
                    // else stops capture.
                    Curve? curve = tx.GetObject(located, OpenMode.ForRead) as Curve;
                    Need(curve is not null
                         && curve.OwnerId == Model(state.Document.Database, tx),
                         "NATIVE_PATH_STATE_UNAVAILABLE",
                         "A retained sweep path is not a current top-level drawing curve.");
                    JsonElement element = Wire.Element(EntityAdapter.Detail(
                        curve,
                        EntityAdapter.Summary(curve, curve.OwnerId, "", "", false),
                        default,
                        false,
                        true,
                        true));
                    var pathValue = new {
                        id = Key(source.ID),
                        handle = NanoCAD.Contracts.Validation.NormalizeHandle(located.Handle.ToString()),
                        properties = EntityAdapter.StoredProperties(curve),
                        geometry = element.GetProperty("geometry"),
                        metadata = ModelProfileElementsState358.Metadata(curve, tx, cancel, false, true)
                    };
                    budget.Add(pathValue);
                    pathProfiles.Add(Key(source.ID), pathValue);
                }
            }
        }
        // Multicad ids of native path sources for the history, sorted ordinally.
        string[] externalPaths = NativePathSources.Read(raw, cancel)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        // Each collection is sorted by its id so that equal states give identical JSON.
        // Construction entries are re-serialised just to read their id, and they sort
        // case-insensitively.
        JsonElement preserved = Wire.Element(new {
            body = Key(body.ID),
            last = Id(body.LastPartItemID),
            nodes = historyItems.OrderBy(value => value.GetProperty("mc_id").GetString(),
                                            StringComparer.Ordinal).ToArray(),
            variables_owner = variablesReport.GetProperty("mc_document_id"),
            variables = variables.OrderBy(value => value.GetProperty("mc_id").GetString(),
                                          StringComparer.Ordinal).ToArray(),
            sketches = sketchItems.OrderBy(value => value.GetProperty("id").GetString(),
                                                    StringComparer.Ordinal).ToArray(),
            profiles = profileItems.OrderBy(value => value.GetProperty("profile_id").GetString(),
                                                      StringComparer.Ordinal).ToArray(),
            construction = curveProfiles.OrderBy(value => Wire.Element(value).GetProperty("id").GetString(),
                                                     StringComparer.OrdinalIgnoreCase).ToArray(),
            source_profiles = sourceProfiles,
            path_profiles = pathProfiles.OrderBy(pair => pair.Key,
                                                  StringComparer.OrdinalIgnoreCase)
                                         .Select(pair => pair.Value).ToArray(),
            native_source_ids = externalPaths
        });
        new ModelInventoryBudget(cancel).Add(preserved);
        List<string> warnings = [];
        warnings.AddRange(ModelSketchConstraintObservation353.Warnings(bodyConstraints.Values));
        // Only the native check decides validity here: an invalid result raises INVALID_GEOMETRY,
        // while an exception thrown by the check is downgraded to ValidityWarning.
        try {
            cancel();
            using Brep brep = new(solid);
            Need(!brep.IsNull && brep.CheckEntity(),
                 "INVALID_GEOMETRY",
                 "Native solid validation reports an invalid part.");
        } catch (Teigha.Runtime.Exception) {
            warnings.Add(ValidityWarning);
        } catch (NotSupportedException) {
            warnings.Add(ValidityWarning);
        }
        // When external sources are retained, the warning text depends on whether full semantic
        // capture was used.
        if (sourceProfiles.Count > 0) {
            warnings.Add(semanticCandidate
                ? "SOURCE_OWNED_METADATA_OBSERVATION: Current source/path geometry, properties and classified native metadata are retained exactly; public association observations do not certify unobservable private solver state."
                : "SOURCE_OWNED_METADATA_SCOPE: External source geometry, display, XData, fields/reactor IDs and extension identity are retained; opaque extension contents are not deeply inspected by this reorder adapter.");
        }
        JsonElement featureOwned = NativeOwnedMetadata.Capture(
            solid,
            tx,
            cancel,
            semanticCandidate,
            null,
            true,
            null);
        JsonArray featureOwnedNodes = JsonNode.Parse(featureOwned.GetRawText())!.AsArray();
        string currentRepresentation =
            NanoCAD.Contracts.Validation.NormalizeHandle(
                representation.Handle.ToString());
        // Owner handles equal to the current representation's normalised handle are replaced with
        // a fixed placeholder. A rebuilt solid with a new handle can then compare equal.
        foreach (JsonNode? node in featureOwnedNodes) {
            cancel();
            if (node!["common"] is JsonObject common
                && common["owner_handle"]?.GetValue<string>()
                   == currentRepresentation) {
                common["owner_handle"] = "$CURRENT_BODY_REPRESENTATION";
            }
        }
        JsonElement bodyRoot = Root(solid, cancel);
        JsonElement bodyMetadata = Wire.Element(new {
            root = JsonNode.Parse(bodyRoot.GetRawText())!.AsObject(),
            owned = featureOwnedNodes
        });
        new ModelInventoryBudget(cancel).Add(bodyMetadata);
        warnings.AddRange(NativeOwnedMetadata.NativeProxyWarnings(
            new[] { preserved, bodyMetadata }));
        new ModelInventoryBudget(cancel).Add(new { preserved, bodyMetadata });
        // Layer and linetype are kept as handles, together with the solid's stored properties.
        JsonElement properties = Wire.Element(new {
            layer = solid.LayerId.Handle.ToString(),
            linetype = solid.LinetypeId.Handle.ToString(),
            properties = EntityAdapter.StoredProperties(solid)
        });
        return new(body,
                   representation,
                   doc.ID.ToString(),
                   raw,
                   fidelity,
                   previous,
                   before,
                   views,
                   preserved,
                   properties,
                   bodyMetadata,
                   [.. warnings],
                   bodyConstraints);
    }
    /// <summary>
    /// True only when the after snapshot's last item equals expectedLast and the rest matches. To
    /// check this, after's last is overwritten with before's last, so that is the only permitted
    /// difference. Then the whole record, the set of constrained sketch ids and each sketch's
    /// constraints must all be equivalent.
    /// </summary>
    internal static bool Preserved(Snapshot before,
                                   Snapshot after,
                                   McObjectId expectedLast,
                                   Action cancel) {
        if (after.Preserved.GetProperty("last").GetString()
            != Id(expectedLast))
            return false;
        JsonObject expected = JsonNode.Parse(after.Preserved.GetRawText())!.AsObject();
        expected["last"] = JsonNode.Parse(
            before.Preserved.GetProperty("last").GetRawText());
        return Equivalent(before.Preserved,
                          Wire.Element(expected),
                          cancel)
               && before.Constraints.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase)
                  .SetEquals(after.Constraints.Keys)
               && before.Constraints.All(pair => {
                    cancel();
                    return ModelSketchConstraintObservation353.Equivalent(
                        pair.Value,
                        after.Constraints[pair.Key],
                        cancel);
                });
    }
    /// <summary>
    /// Compares JSON structurally, using an explicit stack rather than recursion, and stops at the
    /// first mismatch. Objects need the same property names, arrays need equal length with matching
    /// positions, and numbers only need ModelParameterSnapshot.Near. All other values must have
    /// identical raw text.
    /// </summary>
    internal static bool Equivalent(JsonElement left,
                                    JsonElement right,
                                    Action cancel) {
        Stack<(JsonElement Left, JsonElement Right)> pairs = new();
        pairs.Push((left, right));
        while (pairs.Count > 0) {
            cancel();
            (JsonElement a, JsonElement b) = pairs.Pop();
            if (a.ValueKind != b.ValueKind)
                return false;
            if (a.ValueKind == JsonValueKind.Object) {
                // Equal counts plus every left name being found on the right mean both objects
                // have the same set of names.
                if (a.EnumerateObject().Count() != b.EnumerateObject().Count())
                    return false;
                foreach (JsonProperty property in a.EnumerateObject()) {
                    cancel();
                    if (!b.TryGetProperty(property.Name, out JsonElement other))
                        return false;
                    // Metadata, property and root-object domains compare as whole
                    // values; every other domain compares recursively.
                    if (property.Name is "root" or "properties" or "metadata"
                                         or "native_metadata")
                    {
                        // Inside these domains numbers are compared as text, so 1 and 1.0 differ
                        // there even where Near would accept them.
                        if (property.Value.GetRawText()
                            != other.GetRawText())
                            return false;
                        continue;
                    }
                    pairs.Push((property.Value, other));
                }
            } else if (a.ValueKind == JsonValueKind.Array) {
                if (a.GetArrayLength() != b.GetArrayLength())
                    return false;
                for (int index = 0;
                     index < a.GetArrayLength();
                     index += 1) {
                    cancel();
                    pairs.Push((a[index], b[index]));
                }
            } else if (a.ValueKind == JsonValueKind.Number) {
                if (!ModelParameterSnapshot.Near(
                        a.GetDouble(),
                        b.GetDouble()))
                    return false;
            } else if (a.GetRawText() != b.GetRawText()) {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Result of Capture. Contents is the raw history and Features the planned feature order.
    /// Previous holds the order links and Inventory the live Model Space ids. Preserved and
    /// BodyMetadata are the canonical JSON that Preserved compares, and Constraints is keyed by
    /// sketch id.
    /// </summary>
    internal sealed record Snapshot(
        Mc3dSolid Body,
        ObjectId Representation,
        string NativeDocument,
        McObjectId[] Contents,
        string[] Features,
        Dictionary<string, string?> Previous,
        HashSet<ObjectId> Inventory,
        ModelViewFollowers.Snapshot Views,
        JsonElement Preserved,
        JsonElement Properties,
        JsonElement BodyMetadata,
        string[] Warnings,
        Dictionary<string, JsonElement> Constraints);
}
