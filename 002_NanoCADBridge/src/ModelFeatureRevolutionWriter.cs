/*
 * Appends a native revolution feature to the history of an existing solid part in Model Space,
 * then proves that only the expected change happened. Resolve checks the document, body, layer,
 * history, profile curves, axis and view followers in a read-only transaction and gathers them
 * into a Binding. Execute re-checks that Binding in a new transaction, opens an undo point, and
 * has ModelRevolutionFactory add the sketch, profile and feature. It then rebuilds and runs Verify
 * twice, once before and once after the commit starts. Verify compares before and after snapshots
 * of history, variables, external sources and top-level objects, and reports a committed result or
 * an error that says whether the outcome is unknown.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using TeighaRT = Teigha.Runtime;
using TeighaDS = Teigha.DatabaseServices;
using TeighaGeometry = Teigha.Geometry;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>
/// Stateless writer: each call works only on the arguments, document state and transaction it is
/// given.
/// </summary>
static class ModelFeatureRevolutionWriter
{
    /// <summary>
    /// Claims the request if any operation is a revolution spec; Resolve then rejects requests that
    /// mix it with other operations.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelFeatureRevolutionSpec);
    /// <summary>
    /// Single guard used for every check: a false condition becomes a DomainException carrying the
    /// error code and message.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }

    /// <summary>
    /// Looks up the Model Space block record id by opening the block table read-only in the given
    /// transaction.
    /// </summary>
    private static TeighaDS.ObjectId Model(DocumentState state, TeighaDS.Transaction tx) => ((TeighaDS.BlockTable)tx.GetObject(state.Document.Database.BlockTableId, TeighaDS.OpenMode.ForRead))[TeighaDS.BlockTableRecord.ModelSpace];

    /// <summary>
    /// Binds the active MultiCAD document to the Teigha document and requires Model Space to be the
    /// current space. Returns the native document for handle conversion.
    /// </summary>
    private static McDocument Scope(DocumentState state, TeighaDS.Transaction tx, string? expectedDocument = null)
    {
        var doc = McDocument.ActiveDocument;
        // The drawing must be saved under a name, and the active native document's full path must
        // equal it, ignoring case. An unsaved drawing or a different active document fails here.
        Need(state.Document.IsNamedDrawing && doc != null && !string.IsNullOrWhiteSpace(doc.Path) && string.Equals(Path.GetFullPath(doc.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH", "Native revolution append requires the matching named DWG.");
        // Execute passes the id captured during Resolve, so a switch to another native document
        // between transactions is rejected.
        Need(expectedDocument is null || doc!.ID.ToString() == expectedDocument, "DOCUMENT_CONTEXT_MISMATCH", "Native document identity changed.");
        Need(state.Document.Database.CurrentSpaceId == Model(state, tx), "OUT_OF_SCOPE", "Activate Model Space before native revolution append.");
        return doc!;
    }

    /// <summary>
    /// Collects every non-erased object in Model Space. Verify compares this set with the one taken
    /// during Resolve to find objects that were added or removed.
    /// </summary>
    private static HashSet<TeighaDS.ObjectId> Inventory(DocumentState state, TeighaDS.Transaction tx, Action cancel)
    {
        var result = new HashSet<TeighaDS.ObjectId>(); var budget = new ModelInventoryBudget(cancel); var model = (TeighaDS.BlockTableRecord)tx.GetObject(Model(state, tx), TeighaDS.OpenMode.ForRead);
        // Calls cancel once per object, so a long scan can stop early. Erased and effectively
        // erased ids are left out of the set.
        foreach (TeighaDS.ObjectId id in model) { cancel(); if (!id.IsErased && !id.IsEffectivelyErased) { budget.Add(id.Handle.ToString()); result.Add(id); } }
        return result;
    }

    /// <summary>
    /// Captures a profile or axis curve with its serialized geometry and stored properties, so
    /// VerifySources can later detect any change.
    /// </summary>
    private static ProtectedSource Source(string handle, SketchPlaneSpec plane, DocumentState state, TeighaDS.Transaction tx, Action cancel)
    {
        cancel(); var id = CadStructureWriter.Find(state.Document.Database, handle);
        // Resolves the drawing object against the requested sketch plane; the result carries the
        // curve, layer, native id and workplane.
        var source = DrawingProfileWriter.SourceOf(id, state, tx, true, plane, null);
        var entity = (TeighaDS.Entity)tx.GetObject(id, TeighaDS.OpenMode.ForRead);
        var summary = EntityAdapter.Summary(entity, Model(state, tx), "", "", false);
        // Clone makes the geometry and properties elements independent of the detail document they
        // were read from, so they can be kept in the Binding.
        var detail = Wire.Element(EntityAdapter.Detail(entity, summary, CancellationToken.None, false, true, true));
        var result = new ProtectedSource(source, detail.GetProperty("geometry").Clone(), detail.GetProperty("properties").Clone());
        new ModelInventoryBudget(cancel).Add(new { source.Curve, source.Layer, result.Geometry, result.Properties });
        return result;
    }

    /// <summary>
    /// Takes a parameter snapshot of the part named by the handle and requires it to be healthy.
    /// The result has nodes, variables, owner and body sections, which Verify compares.
    /// </summary>
    private static JsonElement Snapshot(ModifyArguments args, DocumentState state, string handle, Action cancel)
    {
        var result = ModelParameterSnapshot.Capture(new(args.BridgeId, args.DocumentId, args.ExpectedRevision, args.OperationId, args.Units, handle, "", "", 0, null), state, cancel);
        ModelParameterSnapshot.Healthy(result); return result;
    }

    /// <summary>
    /// Runs the full Resolve validation without mutating anything and discards the Binding. A
    /// missing cancel callback becomes a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, TeighaDS.Transaction tx, Action? cancel = null)
        => Resolve(args, state, tx, cancel ?? (() => { }));

    /// <summary>
    /// Validates everything needed for the append and returns it as a Binding. Any failed check
    /// throws before native work starts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModifyArguments args, DocumentState state, TeighaDS.Transaction tx, Action cancel)
    {
        // The revolution must be the only operation, so that it can be verified and reported on
        // its own.
        Need(args.Operations.Length == 1 && args.Operations[0] is ModelFeatureRevolutionSpec, "INVALID_ARGUMENT", "Native revolution append must be the sole operation.");
        var edit = (ModelFeatureRevolutionSpec)args.Operations[0]; cancel();
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only checks that the MultiCAD assemblies are already present in the AppDomain; nothing
        // is loaded here.
        Need(assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        McDocument doc = Scope(state, tx);
        // Single throws unless the edit names exactly one body handle.
        var hostId = CadStructureWriter.Find(state.Document.Database, edit.Handles.Single()); var brep = tx.GetObject(hostId, TeighaDS.OpenMode.ForRead) as TeighaDS.Solid3d;
        // The host must be exactly Solid3d, not a subtype, must be owned directly by Model Space,
        // and must not be empty.
        Need(brep is not null && brep.GetType() == typeof(TeighaDS.Solid3d) && brep.OwnerId == Model(state, tx) && !brep.IsNull, "OUT_OF_SCOPE", "Use a nonempty top-level native body representation in Model Space.");
        var layer = (TeighaDS.LayerTableRecord)tx.GetObject(brep.LayerId, TeighaDS.OpenMode.ForRead);
        // A locked, off, frozen or externally dependent layer rejects the edit before any native
        // work.
        Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE", "Body layer is unavailable for editing.");
        // Converts the Teigha handle into a native id in the bound document. The object found must
        // have that same id.
        var source = McObjectId.FromHandle(hostId.Handle.Value, doc.ID); var body = source.GetObjectOfType<Mc3dSolid>();
        Need(body is not null && body.ID == source, "OBJECT_IDENTITY_MISMATCH", "Handle does not identify this document's native part.");
        McObjectId previousLast = body.LastPartItemID;
        // Optimistic concurrency: the caller must send the part's current last history item id
        // (compared ignoring case). Any append made since the caller read the history fails here.
        Need(previousLast.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase), "PRECONDITION_FAILED", "Read the current last_item_id before appending.");
        var contents = ModelInventoryBudget.History(body, cancel);
        Need(contents.Count > 0, "HISTORY_UNAVAILABLE", "A retained existing part history is required.");
        var views = ModelViewFollowers.Resolve(body, [.. contents], cancel, true);
        ModelViewFollowers.PrepareInsertion(views, tryOnly: true);
        // Records the external sources referenced by the existing history. Verify uses them as the
        // baseline for detecting new or changed bindings.
        var external = ProjectedHistorySources.Read(body, [.. contents], state, tx, cancel);
        ProjectedHistorySources.Healthy([.. contents], external);
        var sources = new List<ProtectedSource>(); var sourceBudget = new ModelInventoryBudget(cancel);
        // Each profile source is captured in order. Duplicate or axis-overlapping native
        // identities are rejected just below.
        foreach (string handle in edit.SourceHandles) { var s = Source(handle, edit.Plane, state, tx, cancel); sourceBudget.Add(new { s.Source.Curve, s.Source.Layer, s.Geometry, s.Properties }); sources.Add(s); }
        var axis = Source(edit.AxisHandle, edit.Plane, state, tx, cancel);
        // The axis must be a line curve and must not also be one of the profile sources.
        Need(axis.Source.Curve.Kind == "line" && sources.All(s => s.Source.Native != axis.Source.Native), "INVALID_ARGUMENT", "Use a separate exact native Line axis.");
        Need(sources.Select(s => s.Source.Native).Distinct().Count() == sources.Count, "OBJECT_IDENTITY_MISMATCH", "Profile sources must have distinct native identities.");
        var curves = sources.Select(s => s.Source.Curve).ToArray();
        // Profiles that contain any arc become a polycurve; all others are built as a drawing
        // profile. Both paths receive the cancel callback.
        var definition = curves.Any(c => c.Kind == "arc") ? ModelPolycurve.FromCurves(curves, cancel) : DrawingProfileGeometry.Profile(curves, cancel);
        // The profile is wrapped in an extrusion spec with depth 1, positive direction and the
        // body's layer. This lets Measure check it, and Append receives it as the profile
        // definition.
        var extrusion = new ModelExtrusionSpec(edit.Plane, definition, 1, "positive", edit.Name, brep.Layer, false);
        ModelExtrusionGeometry.Measure(extrusion, cancel);
        // This snapshot of the original body is the baseline for the owner, body, node and
        // variable comparisons in Verify.
        var before = Snapshot(args, state, edit.Handles[0], cancel);
        var inventory = Inventory(state, tx, cancel); var properties = Wire.Element(EntityAdapter.StoredProperties(brep));
        // Every retained piece of state also goes through the same ModelInventoryBudget as the
        // sources, together with each history id and each Model Space handle.
        sourceBudget.Add(before); sourceBudget.Add(extrusion); sourceBudget.Add(new { axis.Source.Curve, axis.Source.Layer, axis.Geometry, axis.Properties }); sourceBudget.Add(views.Metadata); sourceBudget.Add(properties);
        foreach (var id in contents) sourceBudget.Add(id.ToString());
        foreach (var id in inventory) sourceBudget.Add(id.Handle.ToString());
        // ModelFeatureOracle.Read captures the body's metrics before the append; its Volume is
        // later compared with the rebuilt body's.
        return new(body, hostId, brep.Layer, [.. contents], before, extrusion, [.. sources], axis, external, views, doc.ID.ToString(), inventory, ModelFeatureOracle.Read(brep), properties);
    }

    /// <summary>
    /// Everything Resolve proved, carried from preflight into mutation and verification. Source is
    /// the original body representation's object id.
    /// </summary>
    private sealed record Binding(Mc3dSolid Body, TeighaDS.ObjectId Source, string Layer, McObjectId[] Contents, JsonElement Before, ModelExtrusionSpec ProfileDefinition, ProtectedSource[] ProfileSources, ProtectedSource Axis, ProjectedHistorySources.Source[] ExternalSources, ModelViewFollowers.Snapshot Views, string HostDocumentId, HashSet<TeighaDS.ObjectId> Inventory, ModelFeatureOracle.Metrics Metrics, JsonElement Properties);

    /// <summary>
    /// A resolved curve source plus the geometry and properties captured when it was read, used for
    /// equality checks.
    /// </summary>
    private sealed record ProtectedSource(DrawingProfileWriter.Source Source, JsonElement Geometry, JsonElement Properties);

    /// <summary>
    /// Re-reads each profile source and the axis and requires the same ids, native ids, layer,
    /// geometry and stored properties as at bind time.
    /// </summary>
    private static void VerifySources(Binding before, DocumentState state, TeighaDS.Transaction tx, Action cancel)
    {
        foreach (var old in before.ProfileSources.Append(before.Axis))
        {
            // The handle is normalized before lookup, and the workplane recorded at bind time is
            // reused, so current and old captures are comparable.
            var current = Source(Validation.NormalizeHandle(old.Source.Id.Handle.ToString()), old.Source.Workplane, state, tx, cancel);
            Need(current.Source.Id == old.Source.Id && current.Source.Native == old.Source.Native && current.Source.Layer == old.Source.Layer, "OBJECT_IDENTITY_MISMATCH", "Retained profile or axis identity/owner/layer changed.");
            // Geometry is compared with ModelParameterSnapshot.Equivalent, but properties must
            // match as raw JSON text.
            Need(ModelParameterSnapshot.Equivalent(old.Geometry, current.Geometry) && old.Properties.GetRawText() == current.Properties.GetRawText(), "MODEL_STATE_UNAVAILABLE", "Native append changed retained source geometry or stored display properties.");
        }
    }

    /// <summary>
    /// Normalizes a snapshot's history nodes so that before and after can be compared, with
    /// differences that the append itself causes removed.
    /// </summary>
    private static JsonElement RetainedNodes(JsonElement snapshot, IReadOnlySet<string> original, string body, IReadOnlySet<string> projections, string feature, string? firstView, Action cancel)
    {
        var nodes = new List<System.Text.Json.Nodes.JsonNode>(); var budget = new ModelInventoryBudget(cancel);
        foreach (var node in snapshot.GetProperty("nodes").EnumerateArray())
        {
            cancel(); var id = node.GetProperty("mc_id").GetString()!;
            // The body node and any node not in the original history are skipped, so the new
            // sketch, profile and feature do not count as differences.
            if (id == body || !original.Contains(id)) continue;
            var expected = System.Text.Json.Nodes.JsonNode.Parse(node.GetRawText())!.AsObject();
            // The first following view gets the new feature as its predecessor, so its order link
            // is cleared on both sides before comparison.
            if (id == firstView) expected["native_order_before_id"] = null;
            if (expected["parameters"] is System.Text.Json.Nodes.JsonObject p)
            {
                // Edge id lists are replaced by their count, so only the number of edges is
                // compared.
                if (p["edge_ids"] is System.Text.Json.Nodes.JsonArray ids) { p["edge_count"] = ids.Count; p.Remove("edge_ids"); }
                // References to the new feature or its new projections are dropped from these
                // lists, and null entries are removed. Example: an axis source listing [old, new
                // feature] compares as [old].
                foreach (var key in new[] { "projection_ids", "revolution_axis_ids" })
                    if (p[key] is System.Text.Json.Nodes.JsonArray refs)
                        p[key] = new System.Text.Json.Nodes.JsonArray(refs.Where(n => n is not null && n.GetValue<string>() != feature && !projections.Contains(n.GetValue<string>())).Select(n => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(n!.GetValue<string>())).ToArray());
            }
            // Each normalized node also goes through the budget before it is added.
            budget.Add(Wire.Element(expected)); nodes.Add(expected);
        }
        return Wire.Element(nodes);
    }

    /// <summary>
    /// Runs the whole append: resolve, re-check, mutate under an undo point, rebuild, verify,
    /// commit. Every failure is turned into a job error.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // Each checkpoint writes a log entry and updates stage, which the catch block reports as
        // the point where work stopped.
        string stage = "preparation"; void Checkpoint(string point) { stage = point; log.Write(job.Operation, job.OriginalRequestId, "model_revolution_append_checkpoint", 0, point, job.OperationId); }
        // These locals live outside the try block so that the catch can report the body, the
        // created ids and whether native mutation had begun.
        Binding? binding = null; ModelRevolutionFactory.Items? created = null; McUndoPoint? tracker = null; bool governedMutationStarted = false;
        // Clears the tracker before stopping it, so a second call does nothing. Dispose runs even
        // if Stop throws.
        void Finish() { var value = tracker; tracker = null; if (value is null) return; try { value.Stop(); } finally { value.Dispose(); } }
        EntityRef Ref(TeighaDS.ObjectId id) => new(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(id.Handle.ToString()));
        try
        {
            var edit = (ModelFeatureRevolutionSpec)args.Operations.Single();
            // Resolve runs in its own transaction, which is disposed without commit, so binding is
            // read-only.
            using (var preflightTransaction = state.Document.Database.TransactionManager.StartTransaction()) binding = Resolve(args, state, preflightTransaction, job.CheckCancellation);
            // A fresh transaction confirms that the same native document is still active and that
            // the profile and axis are unchanged since Resolve.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction()) { Scope(state, tx, binding.HostDocumentId); VerifySources(binding, state, tx, job.CheckCancellation); }
            job.CheckCancellation(); ModelViewFollowers.CheckStandalone(binding.Body, binding.Views, job.CheckCancellation);
            // From here any failure is reported as an unknown outcome, because native changes may
            // already exist.
            tracker = new McUndoPoint(false); tracker.Start(); governedMutationStarted = true; Checkpoint("append_before");
            // The new feature must sit directly after the last model item, before any drawing
            // views that follow it.
            McObjectId redrawAnchor = binding.Views.LastModelItem;
            ModelViewFollowers.PrepareInsertion(binding.Views, tryOnly: false);
            // Creates the sketch, projections, profile and revolution feature on the body. The
            // factory can report checkpoints of its own through Checkpoint.
            created = ModelRevolutionFactory.Append(binding.Body, binding.ProfileDefinition, binding.ProfileSources.Select(s => s.Source.Native).ToArray(), binding.Axis.Source.Native, edit.AngleDegrees, edit.PartOperation, job.CheckCancellation, Checkpoint);
            // Only tries to reorder when the predecessor differs; a refused reorder throws at
            // once.
            if (created.Feature.OrderObjBefore != redrawAnchor && !created.Feature.SetOrderObjBefore(redrawAnchor))
                throw new DomainException("MODEL_UPDATE_FAILED", "Native revolution predecessor was rejected.");
            // Reads the predecessor again, because a reported success is not accepted as proof.
            Need(created.Feature.OrderObjBefore == redrawAnchor, "MODEL_UPDATE_FAILED", "Native revolution did not retain its requested predecessor.");
            // The views are re-linked to the new feature before UpdateAll rebuilds the model;
            // checkpoints bracket the rebuild for diagnostics.
            ModelViewFollowers.CompleteInsertion(binding.Views, created.Feature.ID); Checkpoint("update_before"); McObjectManager.UpdateAll(); Checkpoint("update_returned");
            // Verify runs twice: once with the undo point open, and again after BeginCommit and
            // Finish close it. The reported result therefore reflects the state after the undo
            // point stopped.
            var verified = Verify();
            Checkpoint("model_verified"); job.CheckCancellation();
            job.BeginCommit(); Finish();
            verified = Verify();
            // A different handle means the rebuild replaced the body's drawing representation; the
            // old and new refs are then reported as replaced.
            var sourceRef = new EntityRef(args.BridgeId, args.DocumentId, edit.Handles[0]); bool replaced = sourceRef.handle != verified.Ref.handle;
            var mapping = new ModelFeatureRevolutionMapping(0, sourceRef, verified.Ref, binding.Body.ID.ToString(), created.Sketch.ID.ToString(), created.Profile.ID.ToString(), created.Feature.ID.ToString(), verified.Last.ToString(), edit.PartOperation, edit.AngleDegrees, Ref(binding.Axis.Source.Id), [.. binding.ProfileSources.Select(s => Ref(s.Source.Id))], binding.Metrics.Volume, verified.Metrics.Volume, replaced);
            var notes = new List<string> { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", "MODEL_REVOLUTION_APPENDED: Refresh history, variables, topology and drawing views. Native rebuild may update dependents; inspect the actual join/cut and dimensions through MCP." };
            // Material check: a cut must lower the volume, and a join must raise it, by more than
            // max(1e-8, volume × 1e-10). Example: for volume 1000 the threshold is 1e-7, so a join
            // reaching only 1000.00000005 adds the unverified note.
            if ((edit.PartOperation == "cut" ? binding.Metrics.Volume - verified.Metrics.Volume : verified.Metrics.Volume - binding.Metrics.Volume) <= Math.Max(1e-8, binding.Metrics.Volume * 1e-10)) notes.Add("MATERIAL_EFFECT_UNVERIFIED: Healthy native history and the requested revolution were retained, but mass integration did not establish the requested material change. Inspect the engineering result before accepting it.");
            // The only entity reported is the verified body. Removed and added lists are filled
            // only when the representation was replaced.
            var result = new ModifiedEntities(args.OperationId, "committed", false, [verified.Ref], replaced ? [sourceRef] : [], replaced ? [verified.Ref] : [], [], "not_guaranteed", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, [mapping], null, null, null, null, null, null, null, null, null, null);
            var final = Result.Ok(job.OriginalRequestId, result, context, [.. notes]);
            // View warnings are merged in and the commit is recorded before it is returned. From
            // then on the catch block returns this recorded result.
            final = ModelViewFollowers.WithWarnings(final, new[] { binding.Views }); job.RecordCommit(final); Checkpoint("commit_recorded"); return final;

            (EntityRef Ref, ModelFeatureOracle.Metrics Metrics, McObjectId Last) Verify()
            {
                job.CheckCancellation(); TeighaDS.ObjectId current; HashSet<McObjectId> addedIds, selected; HashSet<string> priorIds, addedProjections;
                using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                {
                    Scope(state, tx, binding.HostDocumentId);
                    // Gets the body's current drawing representation, which may differ from
                    // binding.Source after the rebuild.
                    current = ModelHistoryEditGuard.CurrentRepresentation(binding.Body, state, tx, job.CheckCancellation);
                    // The only object allowed to disappear is the original representation, and it
                    // may not still exist next to a replacement.
                    var inventory = Inventory(state, tx, job.CheckCancellation); Need(binding.Inventory.Except(inventory).All(id => id == binding.Source), "MODEL_STATE_UNAVAILABLE", "Native append removed unrelated top-level drawing objects."); Need(current == binding.Source || !inventory.Contains(binding.Source), "OBJECT_IDENTITY_MISMATCH", "Previous and replacement body representations coexist.");
                    // The rebuilt body must keep the original layer and the exact raw JSON of its
                    // stored display properties.
                    var solid = (TeighaDS.Solid3d)tx.GetObject(current, TeighaDS.OpenMode.ForRead); Need(solid.Layer == binding.Layer, "MODEL_STATE_UNAVAILABLE", "Body layer changed."); Need(binding.Properties.GetRawText() == Wire.Element(EntityAdapter.StoredProperties(solid)).GetRawText(), "MODEL_STATE_UNAVAILABLE", "Body stored display properties changed.");
                    ModelFeatureRevolutionWriter.VerifySources(binding, state, tx, job.CheckCancellation);
                    var contents = ModelInventoryBudget.History(binding.Body, job.CheckCancellation);
                    // All original history items must remain, together with the three new ones.
                    Need(binding.Contents.All(contents.Contains) && contents.Contains(created.Sketch.ID) && contents.Contains(created.Profile.ID) && contents.Contains(created.Feature.ID), "MODEL_STATE_UNAVAILABLE", "Original or appended native history items are missing.");
                    // The new items must belong to this body, the sketch must not be in edit mode,
                    // and the feature must use the new profile and the chosen axis.
                    Need(created.Sketch.HostSolidID == binding.Body.ID && !created.Sketch.IsInEditMode && created.Profile.HostSolidID == binding.Body.ID && created.Feature.HostSolidID == binding.Body.ID && created.Feature.ProfileID == created.Profile.ID && created.Feature.Axis.ID == binding.Axis.Source.Native, "MODEL_STATE_UNAVAILABLE", "Appended sketch/profile/feature or native axis has another owner/binding.");
                    DrawingWorkplaneNative.Match(created.Sketch, edit.Plane);
                    var dependencies = created.Profile.GetDependsOn(false, false); Need(created.Profile.ParentSketchID == created.Sketch.ID && dependencies is not null && dependencies.Contains(created.Sketch.ID), "MODEL_STATE_UNAVAILABLE", "Profile lost its owning sketch dependency.");
                    // The feature angle is stored in radians: a request of 90 degrees must read
                    // about π/2 ≈ 1.5708. The second angle must be zero and the extent must be a
                    // positive one-sided angle.
                    Need(created.Feature.OrderObjBefore == redrawAnchor && created.Feature.Status.ToString() == "Ok" && !created.Feature.IsSuppressed && created.Feature.PartOperation == (edit.PartOperation == "cut" ? PartFeatureOperation.Cut : PartFeatureOperation.Join) && created.Feature.Extent == RevolveParamExtType.RevolveAngle && created.Feature.Direction == FeatureExtentDirection.Positive && created.Feature.Angle > 0 && ModelParameterSnapshot.Near(created.Feature.Angle, edit.AngleDegrees * Math.PI / 180) && ModelParameterSnapshot.Near(created.Feature.Angle2, 0), "MODEL_STATE_UNAVAILABLE", "Revolution operation, extent, angle, status or predecessor differs from the request.");
                    // With no following views the new feature is the last part item. Otherwise the
                    // end of the part stays at the views' last history item.
                    Need(binding.Body.LastPartItemID == (binding.Views.ViewIds.Length == 0 ? created.Feature.ID : binding.Views.LastHistoryItem), "MODEL_STATE_UNAVAILABLE", "End-of-part changed unexpectedly.");
                    if (binding.Views.HasFollowers) ModelViewFollowers.VerifyAfterInsertion(binding.Body, binding.Views, created.Feature.ID, job.CheckCancellation, true);
                    var appendedProjections = new List<ProjectionSketchEnt>();
                    // Collects every projection that the new sketch hosts, whichever source it
                    // projects.
                    foreach (var id in contents) { job.CheckCancellation(); var projection = id.GetObjectOfType<ProjectionSketchEnt>(); if (projection is not null && projection.HostSketchID == created.Sketch.ID) appendedProjections.Add(projection); }
                    selected = [.. binding.ProfileSources.Select(s => s.Source.Native)];
                    // The projections must match the profile sources one to one: same count and
                    // the same set of source ids.
                    Need(appendedProjections.Count == selected.Count && appendedProjections.Select(p => p.SrcObjectID).ToHashSet().SetEquals(selected), "MODEL_STATE_UNAVAILABLE", "Every profile source must remain projected exactly once in the appended sketch.");
                    addedProjections = new(appendedProjections.Select(p => p.ID.ToString()), StringComparer.OrdinalIgnoreCase);
                    // The ids the append may add: the projections, their planar objects, the
                    // selected sources, the axis and the new sketch, profile and feature.
                    addedIds = [.. appendedProjections.Select(p => p.ID), .. appendedProjections.Select(p => p.PlanarObjectID), .. selected, binding.Axis.Source.Native, created.Sketch.ID, created.Profile.ID, created.Feature.ID];
                    // History may hold no duplicates, and every new entry must be one of the
                    // allowed ids.
                    Need(contents.Count == contents.Distinct().Count() && contents.Except(binding.Contents).All(addedIds.Contains), "MODEL_STATE_UNAVAILABLE", "Native revolution append introduced an unrelated history item.");
                    // A new top-level object must be the current body representation or map to an
                    // allowed native id.
                    Need(inventory.Except(binding.Inventory).All(id => id == current || addedIds.Contains(McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument.ID))), "MODEL_STATE_UNAVAILABLE", "Native revolution append introduced an unrelated top-level drawing object.");
                    var external = ProjectedHistorySources.Read(binding.Body, [.. contents], state, tx, job.CheckCancellation);
                    ProjectedHistorySources.Healthy([.. contents], external);
                    priorIds = new(binding.ExternalSources.Select(s => s.id), StringComparer.OrdinalIgnoreCase);
                    // A new external source must be one of the selected profile sources or the
                    // axis.
                    Need(external.Where(s => !priorIds.Contains(s.id)).All(s => selected.Any(id => id.ToString().Equals(s.id, StringComparison.OrdinalIgnoreCase)) || s.id == binding.Axis.Source.Native.ToString()), "MODEL_STATE_UNAVAILABLE", "Native append introduced an unrelated external source binding.");
                    // Prior sources are stripped of references created by this append, then must
                    // equal the bound baseline.
                    var priorExternal = external.Where(s => priorIds.Contains(s.id)).Select(s => s with { projection_ids = [.. s.projection_ids.Where(id => !addedProjections.Contains(id))], revolution_axis_ids = [.. s.revolution_axis_ids.Where(id => id != created.Feature.ID.ToString())] }).ToArray();
                    Need(ModelParameterSnapshot.Equivalent(Wire.Element(binding.ExternalSources), Wire.Element(priorExternal)), "MODEL_STATE_UNAVAILABLE", "Prior external sources or bindings changed.");
                    // Single requires exactly one source entry for the axis, and that entry must
                    // list the new feature as a revolution user.
                    Need(external.Single(s => s.id == binding.Axis.Source.Native.ToString()).revolution_axis_ids.Contains(created.Feature.ID.ToString()), "MODEL_STATE_UNAVAILABLE", "The real native axis dependency was not retained.");
                    var current_id = Validation.NormalizeHandle(current.Handle.ToString());
                    var after = ModelFeatureRevolutionWriter.Snapshot(args, state, current_id, job.CheckCancellation);
                    // The snapshot is taken of the current representation; owner and body sections
                    // must be equivalent to the original.
                    Need(ModelParameterSnapshot.Equivalent(binding.Before.GetProperty("owner"), after.GetProperty("owner")) && ModelParameterSnapshot.Equivalent(binding.Before.GetProperty("body"), after.GetProperty("body")), "OBJECT_IDENTITY_MISMATCH", "Native part/document identity changed.");
                    var contentIds = binding.Contents.Select(id => id.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Finds the single view whose previous item was the anchor, i.e. the first
                    // following view; its order link is ignored in the node comparison.
                    string? cut = binding.Views.ViewIds.Length == 0 ? null : binding.Views.Metadata.EnumerateArray().Single(n => n.GetProperty("previous").GetString() == redrawAnchor.ToString()).GetProperty("id").GetString();
                    // Earlier nodes are normalized in the same way on both sides before
                    // comparison.
                    Need(ModelParameterSnapshot.Equivalent(
                        ModelFeatureRevolutionWriter.RetainedNodes(binding.Before, contentIds, binding.Body.ID.ToString(), addedProjections, created.Feature.ID.ToString(), cut, job.CheckCancellation),
                        ModelFeatureRevolutionWriter.RetainedNodes(after, contentIds, binding.Body.ID.ToString(), addedProjections, created.Feature.ID.ToString(), cut, job.CheckCancellation)), "MODEL_STATE_UNAVAILABLE", "Native append changed earlier feature parameters, dependencies, status or ownership.");
                    // Original variables are keyed by id, ignoring case. After the append, exactly
                    // those ids must have equivalent values and formulas.
                    var oldVariables = binding.Before.GetProperty("variables").EnumerateArray().ToDictionary(v => v.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
                    var afterVariables = after.GetProperty("variables").EnumerateArray().ToArray();
                    Need(ModelParameterSnapshot.Equivalent(Wire.Element(oldVariables.Values), Wire.Element(afterVariables.Where(v => oldVariables.ContainsKey(v.GetProperty("mc_id").GetString()!)).ToArray())), "MODEL_STATE_UNAVAILABLE", "Original parameter identities, formulas or values changed.");
                    var owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { created.Sketch.ID.ToString(), created.Profile.ID.ToString(), created.Feature.ID.ToString() };
                    // Any new variable must be hosted by the new sketch, profile or feature; a
                    // missing host becomes an empty string and fails.
                    Need(afterVariables.Where(v => !oldVariables.ContainsKey(v.GetProperty("mc_id").GetString()!)).All(v => owners.Contains(v.GetProperty("host_object_id").GetString() ?? "")), "MODEL_STATE_UNAVAILABLE", "An unrelated new native variable appeared.");
                    McObjectId angleId = created.Feature.RotationAngleParamVarID; Need(!angleId.IsNull, "MODEL_STATE_UNAVAILABLE", "Native revolution angle variable is unavailable.");
                    var angle = ModelParameterSnapshot.Variable(after, angleId.ToString());
                    // The angle variable belongs to the feature and is read in degrees; it must be
                    // positive and close to the requested value, consistent with the radian check
                    // above.
                    Need(angle.GetProperty("host_object_id").GetString() == created.Feature.ID.ToString() && angle.GetProperty("value_available").GetBoolean() && angle.GetProperty("value_unit").GetString() == "degrees" && angle.GetProperty("value").GetDouble() > 0 && ModelParameterSnapshot.Near(angle.GetProperty("value").GetDouble(), edit.AngleDegrees), "MODEL_STATE_UNAVAILABLE", "Native degree variable and radian feature angle disagree.");
                    return (new EntityRef(args.BridgeId, args.DocumentId, current_id), ModelFeatureOracle.Read(solid), angleId);
                }
            }
        }
        catch (Exception error)
        {
            // Once the commit is recorded, a later exception (for example while logging) still
            // returns the committed result.
            if (job.CommittedResult is { } committed) return committed;
            // A cleanup failure is captured rather than thrown, so the original error is still
            // reported.
            Exception? cleanupError = null; try { Finish(); } catch (Exception cleanup) { cleanupError = cleanup; }
            // Mutation that has started or a failed cleanup makes the document state unknown,
            // whatever the original error was.
            bool outcomeUnknown = governedMutationStarted || cleanupError is not null;
            // The detail code prefers the domain code, then CANCELLED for cancellation, then a
            // generic append failure.
            string code = error is DomainException ex ? ex.Error.code : error is OperationCanceledException ? "CANCELLED" : "MODEL_REVOLUTION_APPEND_FAILED";
            // Unknown outcomes get the fixed code and state "unknown". Otherwise the error message
            // is passed through with state "not_started". Details always include the stage and any
            // ids that were created.
            return job.Error(outcomeUnknown ? "WRITE_OUTCOME_UNKNOWN" : code, outcomeUnknown ? "Native revolution append is unverified; partial history may remain. Inspect this body and refresh its history before a dependent edit." : error.Message, outcomeUnknown ? "unknown" : "not_started", context, new { code, stage, error = error.Message, body = binding?.Body.ID.ToString(), model_item = created?.Sketch.ID.ToString(), part_item = created?.Feature.ID.ToString(), cleanup_error = cleanupError?.Message }) with { warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] };
        }
    }
}
