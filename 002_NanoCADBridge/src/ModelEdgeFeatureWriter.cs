/*
 * Adds one native fillet or chamfer feature to a MultiCAD solid's history and checks the result
 * before reporting a commit. Execute first calls Resolve inside a transaction that is never
 * committed. Resolve checks scope, layer, body identity and history health, then takes one of two
 * edge sources: native edges pre-resolved from a model edge token, or a B-rep topology snapshot to
 * match later. Inside an undo point, Execute maps or reuses the edges, appends the feature after
 * the last model item, rebuilds, and runs Verify twice, once before and once after the undo point
 * closes. Any failure after the undo point starts is reported as an unknown outcome.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// Appends one native MultiCAD chamfer/fillet to the selected edges of a model body.
internal static class ModelEdgeFeatureWriter {
#pragma warning disable S3776

    /// Owns only the two native edge-feature variants with one shared distance/radius contract.
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(e => e is ModelEdgeFeatureSpec);

    /// <summary>
    /// Throws a DomainException carrying the given code when the condition is false.
    /// DoesNotReturnIf(false) lets the compiler treat the checked condition as true afterwards, so
    /// null checks inside it also satisfy nullability analysis at later lines.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool valid, string code,
        string message) {
        if (!valid) {
            throw new DomainException(code, message);
        }
    }

    /// <summary>
    /// Returns the ObjectIds of every entity directly in Model Space. The set taken in Resolve is
    /// later compared with a fresh set in Verify to detect top-level entities that were created or
    /// removed. The transaction is only read from and is disposed without a commit.
    /// </summary>
    private static HashSet<ObjectId> Inventory(DocumentState state) {
        using Transaction tx = state.Document.Database.TransactionManager.StartTransaction();
        Database db = state.Document.Database;
        ObjectId model =
            ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord
                .ModelSpace];
        return ((BlockTableRecord)tx.GetObject(model, OpenMode.ForRead)).Cast<ObjectId>()
            .ToHashSet();
    }

    /// <summary>
    /// Used only on the B-rep path. It proves the caller's topology token still matches a fresh
    /// capture and that every requested edge id names exactly one edge in it. It returns the
    /// captured topology, which MapBrepEdges later uses to match edges by geometry.
    /// </summary>
    private static JsonElement ReadBrepSelection(ModelEdgeFeatureSpec edit, Solid3d solid,
        EntityRef reference, Action cancel) {
        JsonElement topology = Wire.Element(SolidTopologyReader.Capture(
            solid, reference, CancellationToken.None, cancel));
        // A missing token, or one that differs from the request, counts as stale. The comparison
        // ignores case.
        Need(topology.GetProperty("snapshot_token").GetString()?.Equals(edit.TopologyToken,
            StringComparison.OrdinalIgnoreCase) == true, "STALE_TOPOLOGY",
            "Native model B-rep changed; inspect_solid_topology again.");
        // An id with no matching native_id yields a default JsonElement whose ValueKind is
        // Undefined, so the check below rejects it. If two edges share an id, SingleOrDefault
        // throws instead.
        JsonElement[] edges = edit.EdgeIds.Select(
            edge => topology.GetProperty("edges").EnumerateArray()
                .SingleOrDefault(item => item.GetProperty("native_id").GetString() == edge))
            .ToArray();
        Need(edges.All(e => e.ValueKind == JsonValueKind.Object), "SUBENTITY_NOT_FOUND",
            "Selected B-rep edge does not belong to the current model snapshot.");
        foreach (JsonElement edge in edges) {
            // Circular edges are matched later by center, normal and radius, so only the other
            // edges need two distinct endpoints here.
            if (!edge.TryGetProperty("circle", out JsonElement circle)
                || circle.ValueKind != JsonValueKind.Object) {
                double[]? a = ReadPoint(edge, "start_vertex");
                double[]? b = ReadPoint(edge, "end_vertex");
                Need(a is not null && b is not null, "SUBENTITY_GEOMETRY_UNAVAILABLE",
                    "This edge has no two explicit vertices for native identity mapping.");
                // Rejects edges whose endpoints coincide. For example, start (0,0,0) and end
                // (0,0,0) give a span of 0, which fails the 1e-8 bound, because such an edge could
                // not be matched by endpoints in MapBrepEdges.
                Need(Math.Sqrt(a.Zip(b).Sum(p => (p.First - p.Second) * (p.First - p.Second)))
                    > 1.0E-8,
                    "SUBENTITY_GEOMETRY_UNAVAILABLE",
                    "Selected edge has no usable span for native identity mapping.");
            }
        }
        return topology;
    }

    /// <summary>
    /// Runs every precondition check and gathers the state that Execute and Verify need, without
    /// changing the model. Both Preflight and Execute call it, so a request that passes preflight
    /// is checked again against the live document before any mutation.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Binding Resolve(
        ModelEdgeFeatureSpec edit, ModifyArguments args, DocumentState state,
        Transaction tx, Action? cancel = null) {
        Need(args.Operations.Length == 1, "INVALID_ARGUMENT",
            "Native edge feature must be the sole operation.");
        // Only inspects assemblies already present in the AppDomain. It does not load the MultiCAD
        // runtime, so the request fails with CAPABILITY_UNAVAILABLE if that runtime is not loaded
        // yet.
        HashSet<string?> loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE",
            "MultiCAD runtime must already be loaded.");
        Database db = state.Document.Database;
        ObjectId model =
            ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord
                .ModelSpace];
        Need(db.CurrentSpaceId == model, "OUT_OF_SCOPE",
            "Activate Model Space for native feature editing.");
        // Single requires the spec to carry exactly one handle; otherwise it throws
        // InvalidOperationException, which Execute reports as a generic failure.
        ObjectId source = CadStructureWriter.Find(db, edit.Handles.Single());
        Solid3d? candidate = tx.GetObject(source, OpenMode.ForRead) as Solid3d;
        // The exact type comparison rejects subclasses of Solid3d. The owner check limits the edit
        // to bodies placed directly in Model Space, not inside blocks.
        Need(candidate is { } && candidate.GetType() == typeof(Solid3d)
            && candidate.OwnerId == model && !candidate.IsNull,
            "UNSUPPORTED_ENTITY_TYPE",
            "Select one nonempty top-level native model representation.");
        LayerTableRecord layer = (LayerTableRecord)tx.GetObject(candidate.LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent,
            "LAYER_UNAVAILABLE",
            "Model layer is unavailable.");
        // The handle is normalized so that the topology capture and the final tip reference use
        // the same handle form.
        var reference = new EntityRef(args.BridgeId, args.DocumentId,
            Validation.NormalizeHandle(source.Handle.ToString()));
        // With a model edge token the native edges are resolved further down, so no B-rep snapshot
        // is taken and Topology stays default. MapBrepEdges reads Topology only when Native is
        // null.
        JsonElement topology = edit.ModelEdgeToken is not null
            ? default : ReadBrepSelection(edit, candidate, reference, cancel);
        McDocument document = McDocument.ActiveDocument!;
        // Maps the drawing entity handle to its MultiCAD object in the active document. The check
        // that follows requires that object to be the same body whose last history item still
        // equals the caller's expected anchor.
        var objectId = McObjectId.FromHandle(source.Handle.Value, document.ID);
        Mc3dSolid? body = objectId.GetObjectOfType<Mc3dSolid>();
        Need(body is not null && body.ID == objectId
            && body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId,
                StringComparison.OrdinalIgnoreCase), "OBJECT_IDENTITY_MISMATCH",
            "Body identity or history anchor changed.");
        List<McObjectId> history = ModelInventoryBudget.History(body, cancel);
        Need(history.Count > 0, "HISTORY_UNAVAILABLE",
            "Require healthy existing native history.");
        // Takes a snapshot of the drawing views that follow this body. Execute later uses
        // LastModelItem from this snapshot as the insertion anchor, and Verify uses ViewIds and
        // LastHistoryItem from it.
        ModelViewFollowers.Snapshot views = ModelViewFollowers.Resolve(body, history.ToArray(),
            cancel, true);
        ModelViewFollowers.PrepareInsertion(views, true);
        ProjectedHistorySources.Source[] sources = ProjectedHistorySources.Read(body,
            history.ToArray(), state, tx, cancel);
        // Confirms that the existing history sources are healthy before any feature is appended on
        // top of them.
        ProjectedHistorySources.Healthy(history.ToArray(), sources);
        // The volume recorded here becomes the before value in the reported change.
        var before = ModelFeatureOracle.Read(candidate);
        // For the native path, the tree name, display and metadata are captured now, so
        // VerifyRetention can compare them after the feature is added.
        NativeSelection? selection = edit.ModelEdgeToken is not null
            ? new NativeSelection(
                ModelEdgeReader.ResolveFeatureEdges(source, body.ID, state, args.BridgeId,
                    edit.ExpectedLastItemId, edit.ModelEdgeToken, edit.EdgeIds, cancel),
                body.Name,
                Display(candidate),
                ModelProfileElementsState358.Metadata(candidate, tx, () => cancel?.Invoke(), true, false))
            : null;
        // Model Space membership is read in its own transaction at this point and becomes the
        // baseline for Verify's inventory comparison.
        return new Binding(body, source, candidate.Layer, history.ToArray(), topology, selection,
            before, Inventory(state), views);
    }

    /// <summary>
    /// Translates each B-rep edge id into a native MultiCAD edge id by geometry, because the
    /// topology snapshot ids are not native ids. Each requested edge must match exactly one native
    /// edge, and no two requests may map to the same native edge.
    /// </summary>
    private static List<McObjectId> MapBrepEdges(Binding binding,
        ModelEdgeFeatureSpec edit, DocumentState state, string instance, Action check) {
        ModelEdgeReader.Snapshot snapshot = ModelEdgeReader.Capture(
            binding.Source, state, instance, CancellationToken.None, check);
        // A fresh native snapshot must still end at the expected history item; otherwise the B-rep
        // edges could refer to different geometry.
        Need(snapshot.last_item_id.Equals(edit.ExpectedLastItemId,
            StringComparison.OrdinalIgnoreCase), "STALE_TOPOLOGY",
            "Native history anchor changed before edge mapping.");
        var selected = new List<McObjectId>();
        foreach (string edgeId in edit.EdgeIds) {
            // Single cannot fail here because ReadBrepSelection already proved each id occurs
            // exactly once in this topology.
            JsonElement source = binding.Topology.GetProperty("edges").EnumerateArray()
                .Single(e => e.GetProperty("native_id").GetString() == edgeId);
            ModelEdgeReader.Edge[] matches;
            if (source.TryGetProperty("circle", out JsonElement sourceCircle)
                && sourceCircle.ValueKind == JsonValueKind.Object) {
                double[] center = sourceCircle.GetProperty("center").EnumerateArray()
                    .Select(p => p.GetDouble()).ToArray();
                double[] normal = sourceCircle.GetProperty("normal").EnumerateArray()
                    .Select(p => p.GetDouble()).ToArray();
                double radius = sourceCircle.GetProperty("radius").GetDouble();
                // The normal may match in either sign, since the same circle can be reported with
                // opposite orientation.
                matches = snapshot.edges.Where(e => e.circle is { } c
                    && Same(c.radius, radius)
                    && SamePoint(c.center, center)
                    && (SamePoint(c.normal, normal)
                        || SamePoint(c.normal, normal.Select(v => -v).ToArray()))).ToArray();
            } else {
                double[] first = source.GetProperty("start_vertex").EnumerateArray()
                    .Select(p => p.GetDouble()).ToArray();
                double[] second = source.GetProperty("end_vertex").EnumerateArray()
                    .Select(p => p.GetDouble()).ToArray();
                double length = Math.Sqrt(first.Zip(second)
                    .Sum(p => (p.First - p.Second) * (p.First - p.Second)));
                // The length compared is the straight distance between the endpoints, and the
                // endpoints may match in either order.
                matches = snapshot.edges.Where(e => e.circle is null
                    && Same(e.length, length)
                    && ((SamePoint(e.start, first) && SamePoint(e.end, second))
                        || (SamePoint(e.start, second) && SamePoint(e.end, first)))).ToArray();
            }
            Need(matches.Length == 1, "SUBENTITY_IDENTITY_UNAVAILABLE",
                "B-rep edge has no unique native MultiCAD edge with matching endpoints "
                + "and length.");
            // The matched marker is turned back into a native edge id. That id must still be an
            // edge of this body and must print the same as the snapshot's model_edge_id.
            long marker = long.Parse(matches[0].marker, CultureInfo.InvariantCulture);
            McObjectId id = McObjectId.FromGsMarker(binding.Body.ID, marker);
            Need(!id.IsNull && id.IsEdge && id.ParentId == binding.Body.ID
                && id.ToString() == matches[0].model_edge_id, "SUBENTITY_IDENTITY_UNAVAILABLE",
                "Matched native edge identity changed before feature creation.");
            selected.Add(id);
        }
        // Two distinct B-rep ids that resolve to the same native edge are rejected rather than
        // passed twice to the feature.
        Need(selected.Distinct().Count() == selected.Count,
            "SUBENTITY_IDENTITY_UNAVAILABLE",
            "Several B-rep selections mapped to the same native edge.");
        return selected;
    }

    /// <summary>
    /// Performs all of Resolve's checks for a request without mutating the model; the binding it
    /// builds is discarded.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state,
        Transaction tx, Action? cancel = null) {
        Resolve((ModelEdgeFeatureSpec)args.Operations.Single(), args, state, tx, cancel);
    }

    /// <summary>
    /// Builds a comparable JSON picture of the body's stored properties, layer handle and material
    /// handle (null when no material is set).
    /// </summary>
    private static JsonElement Display(Solid3d body) => Wire.Element(
        new { storedProperties = EntityAdapter.StoredProperties(body),
            layerHandle = body.LayerId.Handle.ToString(),
            materialHandle = body.MaterialId.IsNull ? null : body.MaterialId.Handle.ToString() });

    /// <summary>
    /// Used only on the native path. It checks that adding the feature left the body's name,
    /// appearance and metadata unchanged, except for metadata that can be proved to belong to the
    /// new feature's own storage.
    /// </summary>
    private static void VerifyRetention(Binding binding, NativeSelection original,
        HistoryItem feature, McObjectId sizeDriver, Solid3d body, DocumentState state,
        Transaction tx, Action? cancel) {
        McDocument? owner = feature.DbEntity.Document;
        // The feature must live in the same native document as the body and must not be one of the
        // history items recorded before the edit.
        Need(owner is { } && owner.ID == binding.Body.DbEntity.Document?.ID
            && !binding.Contents.Contains(feature.ID), "OBJECT_IDENTITY_MISMATCH",
            "The finishing feature is not a new item in the selected body's "
            + "native owner document.");
        using DocumentVariablesManager? variables = owner.GetDocumentVariablesManager();
        // The size variable returned by Verify must be hosted by the new feature itself.
        Need(variables is not null && variables.GetVariableHostObjectId(sizeDriver) == feature.ID,
            "MODEL_STATE_UNAVAILABLE",
            "The finishing size driver does not belong to the new feature.");
        string treeName = binding.Body.Name;
        if (treeName != original.TreeName) {
            throw new DomainException("MODEL_STATE_UNAVAILABLE",
                "Finishing changed the native body name.",
                details: new { before = original.TreeName, after = treeName });
        }
        JsonElement finalDisplay = Display(body);
        JsonElement finalMetadata = ModelProfileElementsState358.Metadata(body, tx, cancel, true, false);
        bool displayChanged = !ModelProfileElementsState358.Equal(
            original.Display, finalDisplay, cancel);
        bool metadataChanged = !ModelProfileElementsState358.Equal(
            original.Metadata, finalMetadata, cancel);
        // If display and metadata are both unchanged, nothing further needs proving.
        if (!displayChanged && !metadataChanged) {
            return;
        }
        ModelSketchBodyStorage364.Proof[] proofs = [];
        // This default category is reported when the display changed. When only metadata changed,
        // Retained overwrites it through its out parameter.
        string category = "body_appearance_changed";
        // Only a metadata-only change can be excused. A display change always falls through to the
        // diagnostic failure below.
        if (!displayChanged) {
            ModelSketchConstraintMetadata379.Binding changes = ModelSketchConstraintMetadata379.Bind([feature.ID],
                body.ObjectId, owner, McDocument.ActiveDocument!, state, tx, cancel).Single();
            proofs = [new ModelSketchBodyStorage364.Proof(changes.native_id,
                changes.owner_document_id, changes.raw_handle, changes.owner_path,
                changes.proved, changes.reason)];
            // Returns when Retained accepts the metadata difference as explained by the proved
            // storage of the new feature. The raw handle is offered only when the binding was
            // proved and has one.
            if (ModelSketchBodyStorage364.Retained(original.Metadata, finalMetadata,
                proofs, cancel, out category, out JsonElement comparable,
                changes.proved && changes.raw_handle is not null
                    ? [changes.raw_handle] : [])) {
                return;
            }
        }
        var diagnostics = ModelSketchBodyDiagnostics363.Capture(false,
            binding.Body.ID.ToString(), binding.Source.Handle.ToString(),
            body.Handle.ToString(), original.Display, finalDisplay, original.Metadata,
            finalMetadata, displayChanged, metadataChanged, cancel);
        // The error carries the category, the storage proofs considered and a diagnostics capture
        // of before and after state, so the caller can see what changed.
        throw new DomainException("MODEL_STATE_UNAVAILABLE",
            "Finishing changed body appearance or data outside the verified new feature "
            + "storage.", details: new { category,
                verified_storage = proofs.Select(p => new { p.native_id, p.raw_handle,
                    p.proved, p.reason }), diagnostics });
    }

    /// <summary>
    /// Runs the full write: resolve, open an undo point, pick the edges, append the feature,
    /// rebuild, verify, close the undo point, verify again, then record the commit. The stage
    /// variable and the logged checkpoints show where a failure happened.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job,
        ReadContext context, JsonLog log) {
        // Holds the last checkpoint reached; the error path reports it so a failure can be
        // located.
        string stage = "preparation";
        void Checkpoint(string point) {
            stage = point; log.Write(job.Operation, job.OriginalRequestId,
                "model_edge_feature_checkpoint", 0, point, job.OperationId);
        }
        // These locals are declared outside the try so the catch block and the local functions can
        // read whatever state was reached before a failure.
        McUndoPoint? tracker = null;
        Binding? binding = null;
        var featureId = McObjectId.Null;
        bool mutationStarted = false;
        ModelEdgeFeatureSpec edit = null!;
        McObjectId anchor = McObjectId.Null;
        List<McObjectId> selected = [];
        try {
            edit = (ModelEdgeFeatureSpec)args.Operations.Single();
            // Resolve runs in a transaction that is disposed without a commit, so only reads take
            // place there.
            using (Transaction tx = state.Document.Database.TransactionManager.StartTransaction()) {
                binding = Resolve(edit, args, state, tx, job.CheckCancellation);
            }
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(binding.Body, binding.Views,
                job.CheckCancellation);
            // From the moment the undo point starts, any failure is reported as an unknown
            // outcome, because native changes may already exist.
            tracker = new McUndoPoint(false); tracker.Start(); Checkpoint("native_edge_mapping_before");
            mutationStarted = true;
            // Native selections come from Resolve. Otherwise the B-rep selection is mapped now,
            // inside the undo point.
            selected = binding.Native?.Edges.ToList()
                ?? MapBrepEdges(binding, edit, state, args.BridgeId, job.CheckCancellation);
            ModelViewFollowers.PrepareInsertion(binding.Views, false);
            Checkpoint("append_before");
            // Any kind other than add_model_fillet takes the chamfer path.
            HistoryItem? feature = edit.Kind == "add_model_fillet"
                ? binding.Body.AddFilletFeature(selected, edit.Size)
                : binding.Body.AddChamferFeature(selected, edit.Size);
            Need(feature is not null, "MODEL_UPDATE_FAILED",
                "Native edge feature creation failed.");
            featureId = feature.ID;
            // The feature must sit directly after the last model item in the view snapshot, so it
            // is reordered when the native call placed it elsewhere. The result is then checked
            // again.
            anchor = binding.Views.LastModelItem;
            if (feature.OrderObjBefore != anchor) {
                Need(feature.SetOrderObjBefore(anchor, false), "MODEL_UPDATE_FAILED",
                    "Native feature predecessor was rejected.");
            }
            Need(feature.OrderObjBefore == anchor, "MODEL_UPDATE_FAILED",
                "Native feature order differs from its requested predecessor.");
            ModelViewFollowers.CompleteInsertion(binding.Views, featureId);
            Checkpoint("update_before");
            // Rebuilds the native model so that Verify sees the finished geometry and history.
            McObjectManager.UpdateAll();
            Checkpoint("update_returned");
            (EntityRef tip, ModelFeatureOracle.Metrics after, McObjectId verifiedCommittedSizeDriver) = Verify();
            Checkpoint("feature_verified");
            // After BeginCommit the undo point is closed and the whole verification repeats on the
            // settled model. The second result is the one that gets reported.
            job.BeginCommit();
            Finish();
            (tip, after, verifiedCommittedSizeDriver) = Verify();
            var sourceReference = new EntityRef(args.BridgeId, args.DocumentId,
                edit.Handles.Single());
            // A different tip handle means the body's drawing representation was replaced. It is
            // then reported as removing the source handle and adding the tip.
            bool rerouted = sourceReference.handle != tip.handle;
            var change = new ModelEdgeFeatureChange(sourceReference, tip,
                binding.Body.ID.ToString(), featureId.ToString(),
                verifiedCommittedSizeDriver.ToString(), edit.Kind,
                selected.Select(i => i.ToString()).ToArray(), edit.Size,
                binding.Before.Volume, after.Volume, rerouted);
            var data = new ModifiedEntities(args.OperationId, "committed", false, [tip],
                rerouted ? [sourceReference] : [],
                rerouted ? [tip] : [], [], "not_guaranteed") {
                model_edge_features = [change]
            };
            var result = Result.Ok(job.OriginalRequestId, data, context,
                "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can "
                + "leave partial changes. If the outcome is unknown, inspect the affected "
                + "document state before further writes and retain the original operation_id.",
                "MODEL_EDGE_FEATURE_APPENDED: Refresh model history, edge inventory, "
                + "variables and drawing views. Native rebuild can update dependents; "
                + "verify the engineering model visually.");
            result = ModelViewFollowers.WithWarnings(result, binding.Views);
            // Once the commit is recorded, the catch block returns this stored result instead of
            // an error, even if a later step throws.
            job.RecordCommit(result);
            Checkpoint("commit_recorded");
            return result;
        } catch (Exception ex) {
            Result? committed = job.CommittedResult;
            if (committed is not null) { return committed; }
            Exception? cleanup = null;
            // Closes any open undo point. A cleanup failure is kept and also makes the outcome
            // unknown.
            try { Finish(); } catch (Exception inner) {
                cleanup = inner;
            }
            bool unknown = mutationStarted || cleanup is not null;
            // The failure code comes from the DomainException when there is one. A cancellation
            // becomes CANCELLED, and anything else becomes MODEL_EDGE_FEATURE_FAILED. The public
            // code is replaced by WRITE_OUTCOME_UNKNOWN once mutation has started.
            string code = ex is DomainException d ? d.Error.code
                : ex is OperationCanceledException ? "CANCELLED" : "MODEL_EDGE_FEATURE_FAILED";
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                unknown
                    ? "Native edge feature result is unverified; partial history may remain. "
                    + "Inspect this model and refresh its history before another dependent edit."
                    : "Native edge feature did not start.",
                unknown ? "unknown" : "not_started", context,
                new { failure_code = code, stage, primary_message = ex.Message,
                    feature_id = featureId.ToString(), parent_solid_id = binding?.Body.ID.ToString(),
                    details = (ex as DomainException)?.Error.details,
                    cleanup_failure = cleanup?.Message }) with {
                    warnings = [
                        "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can "
                        + "leave partial changes. If the outcome is unknown, inspect the "
                        + "affected document state before further writes and retain the "
                        + "original operation_id."]
                };
        }

        // Clears tracker before stopping it, so a second call, such as from the catch after a
        // failure in Stop, does nothing. Dispose runs even when Stop throws.
        void Finish() {
            McUndoPoint? point = tracker; tracker = null;
            if (point is null) {
                return;
            }
            try {
                point.Stop();
            } finally {
                point.Dispose();
            }
        }
        (EntityRef, ModelFeatureOracle.Metrics, McObjectId)
            Verify() {
            job.CheckCancellation();
            List<McObjectId> history = ModelInventoryBudget.History(binding!.Body, job.CheckCancellation);
            // Every prior history item must survive. The body's last item must be the new feature,
            // or, when following views exist, the last history item from the view snapshot.
            Need(history is not null && binding.Contents.All(history.Contains)
                && history.Contains(featureId)
                && binding.Body.LastPartItemID == (binding.Views.ViewIds.Length == 0
                    ? featureId : binding.Views.LastHistoryItem),
                "MODEL_STATE_UNAVAILABLE", "Prior history or new edge feature is missing.");
            if (binding.Views.HasFollowers) {
                ModelViewFollowers.VerifyAfterInsertion(binding.Body, binding.Views,
                    featureId, job.CheckCancellation, true);
            }
            HistoryItem? item = featureId.GetObjectOfType<HistoryItem>();
            // The status is compared by its string form, so only a status that prints as Ok
            // passes.
            Need(item is { } && item.HostSolidID == binding.Body.ID && !item.IsSuppressed
                && item.Status.ToString() == "Ok"
                && item.OrderObjBefore == anchor, "MODEL_STATE_UNAVAILABLE",
                "Native edge feature status, owner or order differs.");
            McObjectId sizeVariable;
            McObjectId[] referenced;
            if (edit.Kind == "add_model_fillet") {
                FilletFeature? fillet = featureId.GetObjectOfType<FilletFeature>();
                // The stored size must equal the requested size within 1e-7 in absolute terms.
                Need(fillet is { } && Math.Abs(fillet.Radius - edit.Size) < 1.0E-7,
                    "MODEL_STATE_UNAVAILABLE", "Fillet radius differs from request.");
                sizeVariable = fillet.RadiusParamVarID;
                referenced = fillet.GetEdges()?.ToArray() ?? [];
            } else {
                ChamferFeature? chamfer = featureId.GetObjectOfType<ChamferFeature>();
                Need(chamfer is { } && Math.Abs(chamfer.Distance - edit.Size) < 1.0E-7,
                    "MODEL_STATE_UNAVAILABLE", "Chamfer width differs from request.");
                sizeVariable = chamfer.DistanceParamVarID;
                referenced = chamfer.GetEdges()?.ToArray() ?? [];
            }
            // Comparing both count and set membership rejects duplicates as well as missing or
            // extra edges.
            Need(!sizeVariable.IsNull && referenced.Length == selected.Count
                && referenced.ToHashSet().SetEquals(selected),
                "MODEL_STATE_UNAVAILABLE",
                "Native feature lost its bound size variable or selected edges.");
            HashSet<ObjectId> after = Inventory(state);
            using Transaction tx = state.Document.Database.TransactionManager.StartTransaction();
            // Finds every Model Space solid whose MultiCAD id is this body. Exactly one must
            // exist, and it must be the source itself or its replacement after the source was
            // removed.
            ObjectId[] matches = after.Where(id => tx.GetObject(id, OpenMode.ForRead) is Solid3d
                && McObjectId.FromHandle(id.Handle.Value,
                    McDocument.ActiveDocument!.ID) == binding.Body.ID).ToArray();
            Need(matches.Length == 1 && (matches[0] == binding.Source
                || !after.Contains(binding.Source)), "OBJECT_IDENTITY_MISMATCH",
                "Cannot identify exactly one resulting body representation.");
            // The only added entity may be that body representation, and the only removed entity
            // may be the original source.
            Need(after.Except(binding.Inventory).All(id => id == matches[0])
                && binding.Inventory.Except(after).All(id => id == binding.Source),
                "MODEL_STATE_UNAVAILABLE",
                "Unexpected top-level entities were created or removed.");
            var solid = (Solid3d)tx.GetObject(matches[0], OpenMode.ForRead);
            var data = ModelFeatureOracle.Read(solid);
            // Volume must be positive and the layer name unchanged from the one recorded in
            // Resolve.
            Need(solid.Layer == binding.Layer && data.Volume > 0,
                "NATIVE_GEOMETRY_MISMATCH", "Finished model is empty or no longer on its original layer.");
            if (binding.Native is { } selection) {
                VerifyRetention(binding, selection, item, sizeVariable, solid, state, tx,
                    job.CheckCancellation);
            }
            return (new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(
                matches[0].Handle.ToString())), data, sizeVariable);
        }
    }
#pragma warning disable CA1861
    /// <summary>
    /// GetProperty throws if the property is missing entirely. A present value that is not an array
    /// yields null.
    /// </summary>
    internal static double[]? ReadPoint(JsonElement edge, string name) {
        JsonElement value = edge.GetProperty(name);
        return value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(v => v.GetDouble()).ToArray() : null;
    }
    /// <summary>
    /// Tolerance is 1e-6 times the larger magnitude, but never less than 1e-6. For example, 1000
    /// and 1000.0005 are equal under a tolerance of 0.001, while 0.1 and 0.1000009 are equal under
    /// a tolerance of 1e-6.
    /// </summary>
    internal static bool Same(double a, double b)
        => Math.Abs(a - b) <= Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b))) * 1.0E-6;
    /// <summary>
    /// Zip pairs coordinates only up to the shorter array's length.
    /// </summary>
    internal static bool SamePoint(double[] a, double[] b)
        => a.Zip(b).All(p => Same(p.First, p.Second));

    /// <summary>
    /// Native edges pre-resolved from a model edge token, together with the body's tree name,
    /// display and metadata captured before the edit for VerifyRetention.
    /// </summary>
    private sealed record NativeSelection(McObjectId[] Edges, string TreeName,
        JsonElement Display, JsonElement Metadata);

    /// <summary>
    /// State gathered by Resolve. Contents is the prior history, Inventory is the Model Space
    /// baseline, Topology is set only on the B-rep path and Native only on the token path.
    /// </summary>
    private sealed record Binding(Mc3dSolid Body, ObjectId Source, string Layer,
        McObjectId[] Contents, JsonElement Topology, NativeSelection? Native, ModelFeatureOracle.Metrics Before,
        HashSet<ObjectId> Inventory, ModelViewFollowers.Snapshot Views);
#pragma warning restore CA1861
#pragma warning restore S3776
}
