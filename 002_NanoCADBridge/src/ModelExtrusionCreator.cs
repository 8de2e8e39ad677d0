/*
 * Creates one native modeling body (an extrusion, loft or sweep with its sketch, profile and
 * feature) in the active drawing's model space and reports the created handles. Preflight runs
 * first and rejects requests that cannot be served: several entities, MultiCAD not loaded, wrong
 * space, an unusable layer, a mismatched document, or a receipt that would be too large. Execute
 * snapshots model-space contents, starts an undo tracker, builds the body through the extrusion,
 * loft or sweep factory, and updates the model. It then verifies the result with VerifyModel,
 * stops the tracker, verifies again, and records the commit. Any failure after the tracker starts
 * is reported as an unknown outcome, because partial native objects may remain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelExtrusionCreator
{
    /// <summary>
    /// True when any entity is one of the three model kinds, even in a mixed request; Preflight
    /// then rejects mixed or multi-entity requests.
    /// </summary>
    internal static bool Handles(CreateArguments args) =>
        args.Entities.Any(e => e is ModelExtrusionSpec or ModelLoftSpec or ModelSweepSpec);

    /// <summary>
    /// DoesNotReturnIf(false) lets nullable analysis treat the condition as true after the call, so
    /// checks such as spec.RegionPoint is not null narrow later uses.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool value, string code, string message)
    {
        if (!value) throw new DomainException(code, message, false, null);
    }

    /// <summary>
    /// Runs read-only checks against the open transaction before any write. A failure here throws a
    /// DomainException with a specific code.
    /// </summary>
    internal static void Preflight(CreateArguments args, DocumentState state, Transaction transaction)
    {
        Need(
            args.Entities.Length == 1 &&
            args.Entities[0] is ModelExtrusionSpec or ModelLoftSpec or ModelSweepSpec,
            "INVALID_ARGUMENT",
            "Model extrusion must be the only entity in its request.");
        // Compares the loaded assembly names case-insensitively. Both MultiCAD assemblies must
        // already be present, because the check only inspects loaded assemblies and does not load
        // them.
        var modules = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(
            modules.Contains("mapimgd") && modules.Contains("MapiBaseTypes"),
            "CAPABILITY_UNAVAILABLE",
            "MultiCAD must already be loaded; no modeling module is loaded as a side effect.");
        var db = state.Document.Database;
        // Resolves the model-space record id so it can be compared with the drawing's current
        // space; paper space fails with OUT_OF_SCOPE.
        var modelSpace = ((BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        Need(db.CurrentSpaceId == modelSpace, "OUT_OF_SCOPE", "Activate Model Space before creating native history.");
        var layers = (LayerTable)transaction.GetObject(db.LayerTableId, OpenMode.ForRead);
        // The layer is looked up by name only and is never created. A missing layer fails before
        // the layer record is opened.
        Need(layers.Has(args.Entities[0].Layer), "LAYER_UNAVAILABLE", "The requested layer must already exist.");
        var layer = (LayerTableRecord)transaction.GetObject(layers[args.Entities[0].Layer], OpenMode.ForRead);
        Need(
            !layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent,
            "LAYER_UNAVAILABLE",
            "The target layer is unavailable.");
        // Done after the database checks, so a document mismatch is reported only once the layer
        // and space checks pass.
        RequireContext(state);
        var native = args.Entities[0] as ModelExtrusionSpec;
        // Called during preflight only for native geometry or an editable profile. Its return
        // value is discarded.
        if (native?.NativeGeometry is not null || native?.EditableProfile == true) ModelExtrusionFactory.ModelDocument();
        // A native sketch must name a region point, and its geometry must lie in the requested
        // plane.
        if (args.Entities[0] is ModelExtrusionSpec spec and { NativeGeometry: not null })
        {
            Need(spec.RegionPoint is not null, "INVALID_ARGUMENT", "Select an explicit region in the solved native sketch.");
            NativeSketchValidation385.RequirePlane(spec.NativeGeometry, spec.Plane, "native_geometry");
            // Builds a receipt with the same shape as the final one: one entry per geometry item
            // and one per constraint, each filled with fixed GUID-format strings. Its size can
            // then be checked before anything is created.
            var controlled = new ModelSketchCreation410(
                new EntityRef(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFF"),
                "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
                "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
                "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
                "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
                "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
                [.. spec.NativeGeometry.Geometry.Select(g => new NativeSketchCreated385(
                    g.Key, "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
                    ["{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}"]))],
                [.. spec.NativeGeometry.Constraints.Select(c => new SketchConstraintChange(
                    "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}", "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
                    c.Kind, "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}", c.Second is null ? null : "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
                    "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}", c.Value, null))],
                "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
                null);
            // The receipt plus a 16384-byte margin must stay below 245760 bytes. For example, a
            // 230000-byte receipt gives 246384 and fails.
            Need(JsonSerializer.SerializeToUtf8Bytes(controlled, Wire.Json).Length + 16384 < 245760,
                "RESPONSE_LIMIT_EXCEEDED", "The complete controlled model receipt exceeds transport bytes.");
        }
        // Loft and sweep paths are resolved now, so unresolvable path handles fail before native
        // work begins.
        if (args.Entities[0] is ModelLoftSpec loft) ModelLoftFactory.ResolvePaths(loft, state, transaction);
        if (args.Entities[0] is ModelSweepSpec sweep) ModelSweepFactory.ResolvePaths(sweep.PathHandles, state, transaction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RequireContext(DocumentState state)
    {
        // Requires a saved, named drawing whose full path matches the active MultiCAD document,
        // compared case-insensitively. An unsaved drawing fails even if it is the only one open.
        var active = McDocument.ActiveDocument;
        Need(state.Document.IsNamedDrawing && active is not null && !string.IsNullOrWhiteSpace(active.Path) &&
            string.Equals(Path.GetFullPath(active.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase),
            "DOCUMENT_CONTEXT_MISMATCH", "Native history creation requires the matching named drawing. Save a new drawing before creating its model history.");
    }

    private static ObjectId Model(Database db, Transaction transaction) =>
        ((BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];

    /// <summary>
    /// Takes a snapshot of every object id in model space, using its own short transaction.
    /// Comparing two snapshots shows what creation added or removed.
    /// </summary>
    private static HashSet<ObjectId> Inventory(Document doc)
    {
        using var tx = doc.Database.TransactionManager.StartTransaction();
        return ((BlockTableRecord)tx.GetObject(Model(doc.Database, tx), OpenMode.ForRead)).Cast<ObjectId>().ToHashSet();
    }

    private static Point3d Point(Point3 p) => new(p.X, p.Y, p.Z);
    private static Vector3d Vector(Point3 p) => new(p.X, p.Y, p.Z);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(
        CreateArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // Records the last checkpoint reached; the catch block includes it in the failure
        // diagnostics.
        string stage = "preparation";
        void Checkpoint(string checkpoint)
        {
            stage = checkpoint;
            log.Write(job.Operation, job.OriginalRequestId, "model_create_checkpoint", 0, checkpoint, job.OperationId);
        }

        PlanarSketch? sketch = null;
        SketchProfile? selectedProfile = null;
        McUndoPoint? tracker = null;
        Mc3dSolid? body = null;
        HistoryItem? extrusion = null;
        NativeSketchInitialization385.Created? nativeCreated = null;
        // Callback the factories use to hand over the sketch and profile as soon as they exist. If
        // a later step fails, the diagnostics can still report their ids.
        void CaptureCreated(PlanarSketch value, SketchProfile profile)
        {
            sketch = value;
            selectedProfile = profile;
        }
        // Clears the field before stopping, so a second call does nothing. Dispose runs even when
        // Stop throws, and that exception reaches the caller.
        void StopTracker()
        {
            var pending = tracker;
            tracker = null;
            if (pending is null) return;
            try { pending.Stop(); }
            finally { pending.Dispose(); }
        }

        var observedNativeIds = new List<McObjectId>();
        // Set once the tracker has started and never reset. From then on, every failure is
        // reported as WRITE_OUTCOME_UNKNOWN rather than not_started.
        bool stopMayBeUncertain = false;
        try
        {
            var loft = args.Entities.Single() as ModelLoftSpec;
            var sweep = args.Entities.Single() as ModelSweepSpec;
            // Chooses the spec that supplies plane, layer and distance: the first loft section,
            // the sweep section, or the entity itself. Any other entity fails the cast, before the
            // tracker starts, so it is reported as MODEL_CREATE_FAILED with status not_started.
            var spec = loft?.Sections[0] ?? sweep?.Section ?? (ModelExtrusionSpec)args.Entities.Single();
            // Plain profiles are measured before any write, and native geometry is checked against
            // the plane again.
            if (spec.NativeGeometry is null)
                ModelExtrusionGeometry.Measure(spec, job.CheckCancellation);
            else NativeSketchValidation385.RequirePlane(spec.NativeGeometry, spec.Plane, "native_geometry");
            // The snapshot is taken before the tracker starts. Everything present now must still
            // exist after creation and after the tracker stops.
            var before = Inventory(state.Document);
            job.CheckCancellation();
            tracker = new McUndoPoint(false);
            tracker.Start();
            stopMayBeUncertain = true;
            if (spec.NativeGeometry is not null)
            {
                Checkpoint("standalone_controlled_sketch_before_body");
                var document = ModelExtrusionFactory.ModelDocument();
                // Native path: the controlled sketch and profile are created before the body. The
                // initialization callback records each native id it observes, so a failure can
                // list them.
                var profile = ModelExtrusionFactory.CreateProfile(
                    null, spec, job.CheckCancellation, Checkpoint, null, document,
                    s => { Checkpoint("initialize_controlled_native_sketch");
                        nativeCreated = NativeSketchInitialization385.Create(
                            s, spec.NativeGeometry, state, job.CheckCancellation,
                            observedNativeIds.Add); },
                    CaptureCreated);
                sketch = profile.Item1;
                selectedProfile = profile.Item2;
                Checkpoint("body_create_before");
                // Body creation is the same on both paths: a new solid placed on the requested
                // layer and added to the current document before any feature is appended.
                body = new Mc3dSolid();
                body.DbEntity.Layer = spec.Layer;
                body.DbEntity.AddToCurrentDocument();
                Checkpoint("body_created");
                extrusion = ModelExtrusionFactory.AppendProfile(
                    body, spec, sketch, selectedProfile, null, Checkpoint, null).Feature;
            }
            else
            {
            Checkpoint("body_create_before");
            body = new Mc3dSolid();
            body.DbEntity.Layer = spec.Layer;
            body.DbEntity.AddToCurrentDocument();
            Checkpoint("body_created");
            if (loft is not null)
            {
                var built = ModelLoftFactory.Append(body, loft, state, job.CheckCancellation, Checkpoint, CaptureCreated);
                sketch = built.Item1;
                selectedProfile = built.Item3;
                extrusion = built.Item2;
            }
            else if (sweep is null)
            {
                var built = ModelExtrusionFactory.Append(
                    body, spec, null, job.CheckCancellation, Checkpoint, null, null, CaptureCreated);
                sketch = built.Sketch; selectedProfile = built.Profile; extrusion = built.Feature;
            }
            else
            {
                var built = ModelSweepFactory.Append(
                    body, sweep, state, job.CheckCancellation, Checkpoint, CaptureCreated);
                sketch = built.Item1; selectedProfile = built.Item3; extrusion = built.Item2;
            }
            }
            Checkpoint("update_before");
            // Forces a model rebuild before verification, so the checks see the rebuilt history
            // rather than state still pending.
            McObjectManager.UpdateAll();
            Checkpoint("update_returned");
            job.CheckCancellation();
            var after = Inventory(state.Document);
            // Creation must only add objects. Removing any entity from the before snapshot fails
            // the request.
            Need(before.IsSubsetOf(after), "MODEL_UPDATE_FAILED", "Creation removed pre-existing entities.");
            var handle = VerifyModel(state, job, body, extrusion!, sketch!, selectedProfile, nativeCreated, before, spec, loft, sweep);
            Checkpoint("geometry_verified");
            job.CheckCancellation();
            // Verification passed, so the job enters its commit phase before the tracker is
            // closed.
            job.BeginCommit();
            StopTracker();
            // Closing the tracker may change the document, so the inventory and the full
            // verification run again. The handle from this second pass is the one returned.
            after = Inventory(state.Document);
            Need(before.IsSubsetOf(after), "MODEL_UPDATE_FAILED", "Tracking close removed pre-existing entities.");
            handle = VerifyModel(state, job, body, extrusion!, sketch!, selectedProfile, nativeCreated, before, spec, loft, sweep);
            var entity = new EntityRef(args.BridgeId, args.DocumentId, handle);
            ModelSketchCreation410[] nativeSketchCreation;
            // The native sketch receipt is produced only when a controlled native sketch was
            // initialized. Other paths return null for it.
            if (nativeCreated is not null)
            {
                nativeSketchCreation = [new ModelSketchCreation410(entity, body.ID.ToString(), sketch!.ID.ToString(),
                        selectedProfile!.ID.ToString(), extrusion!.ID.ToString(),
                        body.LastPartItemID.ToString(), nativeCreated.Objects, nativeCreated.Changes,
                        (extrusion as ExtrudeFeature)?.DistanceParamVarID.ToString(), nativeCreated.Mobility)];
            }
            else
            {
                nativeSketchCreation = null;
            }
            // Every success carries the rollback warning. The second warning depends on whether
            // native sketch relations were created.
            Result result = Result.Ok(job.OriginalRequestId, new CreatedEntities(args.OperationId, "committed", false, [entity],
                "not_guaranteed", null, nativeSketchCreation), context,
                ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
                nativeCreated is null
                    ? "MODEL_HISTORY_CREATED: Read inspect_model_history for the native sketch, profile, feature and parameters. Sketch constraints were not created."
                    : "NATIVE_SKETCH_HISTORY_CREATED: Native inputs, requested relations, selected profile and initial feature retained. Read current control tokens before a driver edit; an unchanged initial value alone does not certify driving behavior."]);
            var sketchBaseline = nativeCreated?.Baseline;
            // An incomplete relation baseline adds a warning with its reason instead of reporting
            // the baseline as empty.
            if (sketchBaseline is not null && !sketchBaseline.Complete)
                result = result with { warnings = result.warnings.Concat([
                    "SKETCH_BASELINE_UNOBSERVED: Geometry-only initialization retained its actual inputs; the native relation baseline was unavailable and is not reported empty or preserved. " +
                    sketchBaseline.UnavailableReason]).ToArray() };
            if (nativeCreated?.Baseline.PreAddUnavailableReason is not null)
                result = result with { warnings = result.warnings.Concat([
                    "SKETCH_NETWORK_MATERIALIZED: The pre-add relation inventory was unavailable. " +
                    "The fresh network was observed after the first requested relation and before solving; " +
                    "preservation of an unobserved pre-add network is not claimed."]).ToArray() };
            // The final result must stay under the transport limit without the preflight margin. A
            // failure here occurs after the tracker stops and is therefore reported as an unknown
            // outcome.
            Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length < 245760,
                "RESPONSE_LIMIT_EXCEEDED", "The complete native model result exceeds transport bytes.");
            // Once recorded, the committed result is what the catch block returns, even if the
            // logging checkpoint that follows throws.
            job.RecordCommit(result);
            Checkpoint("commit_recorded");
            return result;
        }
        catch (Exception exception)
        {
            // A commit that was already recorded wins over the exception, so a committed write is
            // never reported as failed.
            var retained = job.CommittedResult;
            if (retained is not null) return retained;
            Exception? stopException = null;
            // The tracker is stopped even on failure. A stop exception is kept for the diagnostics
            // instead of replacing the original error.
            try { StopTracker(); }
            catch (Exception stop) { stopException = stop; }
            var partial = stopMayBeUncertain || stopException is not null;
            // Uses the domain code when there is one, CANCELLED for cancellation, and otherwise a
            // generic failure code. The code is returned only when nothing may have been written.
            var code = exception is DomainException d
                ? d.Error.code
                : exception is OperationCanceledException ? "CANCELLED" : "MODEL_CREATE_FAILED";
            return job.Error(
                partial ? "WRITE_OUTCOME_UNKNOWN" : code,
                partial
                    ? "Native model creation was not verified; partial model objects may remain. Do not assume rollback. Inspect the affected document before dependent edits."
                    : "Native model creation did not start.",
                partial ? "unknown" : "not_started",
                context,
                ModelSketchLifecycleDiagnostics362.Capture(code, stage, exception.Message,
                    body?.ID.ToString(),
                    sketch?.ID.ToString(),
                    selectedProfile?.ID.ToString(),
                    extrusion?.ID.ToString(),
                    [],
                    new
                    {
                        observed_native_ids = observedNativeIds.Select(id => id.ToString()).ToArray(),
                        details = (object?)(exception as DomainException)?.Error.details,
                        exception_type = exception.GetType().Name
                    },
                    stopException?.GetType().Name)) with
            {
                warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]
            };
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string VerifyModel(DocumentState state, WriteJob job, Mc3dSolid body, HistoryItem extrusion,
        PlanarSketch sketch, SketchProfile? selectedProfile, NativeSketchInitialization385.Created? nativeCreated,
        HashSet<ObjectId> before, ModelExtrusionSpec spec, ModelLoftSpec? loft, ModelSweepSpec? sweep)
    {
        // Verification first re-checks the document context, so a drawing switched during creation
        // fails here.
        RequireContext(state);
        var after = Inventory(state.Document);
        Need(before.IsSubsetOf(after), "MODEL_UPDATE_FAILED", "Native update removed pre-existing entities.");
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        // Among the newly added ids, keeps only 3D solids whose MultiCAD id maps back to the
        // created body. Exactly one must match.
        var added = after.Except(before).Where(id => tx.GetObject(id, OpenMode.ForRead) is Solid3d &&
            McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID) == body.ID).ToArray();
        Need(added.Length == 1, "OBJECT_IDENTITY_MISMATCH", "Cannot resolve one native representation for the created model.");
        var solid = (Solid3d)tx.GetObject(added[0], OpenMode.ForRead);
        ModelFeatureOracle.Read(solid);
        var layers = (LayerTable)tx.GetObject(state.Document.Database.LayerTableId, OpenMode.ForRead);
        // The solid's layer id must equal the requested layer's id; a name match alone would not
        // pass.
        Need(solid.LayerId == layers[spec.Layer], "NATIVE_GEOMETRY_MISMATCH", "Native representation did not retain the requested layer.");
        // The body's history must contain both the sketch and the feature, and the feature must be
        // hosted by this body.
        var parts = ModelInventoryBudget.History(body, job.CheckCancellation);
        Need(parts is not null && parts.Contains(sketch.ID) && parts.Contains(extrusion.ID) &&
            extrusion.HostSolidID == body.ID, "MODEL_UPDATE_FAILED", "Created sketch/extrusion is not part of the returned model history.");
        // An extrusion whose distance variable is null fails even if its distance matches.
        if (extrusion is ExtrudeFeature { DistanceParamVarID.IsNull: true })
            Need(false, "MODEL_UPDATE_FAILED", "Rebuilt extrusion has no bound distance variable.");
        Need(extrusion is not ExtrudeFeature || NearlyEqual(((ExtrudeFeature)extrusion).Distance, spec.Distance),
            "NATIVE_GEOMETRY_MISMATCH", "Native extrusion distance differs from the request.");
        if (extrusion is ExtrudeAlongPathFeature created) ModelSweepFactory.Verify(created, sweep!);
        if (extrusion is LoftFeature loftCreated) ModelLoftFactory.Verify(loftCreated, loft!);
        // A native sketch requires the whole chain: the profile is in the history, it belongs to
        // the sketch, the sketch matches its recorded creation, and the extrusion uses that exact
        // profile.
        if (spec.NativeGeometry is not null)
        {
            Need(nativeCreated is not null && selectedProfile is not null &&
                parts.Contains(selectedProfile.ID) && selectedProfile.ParentSketchID == sketch.ID,
                "MODEL_UPDATE_FAILED",
                "The controlled sketch/profile/feature chain is unavailable after native rebuild.");
            NativeSketchInitialization385.VerifyCreated(
                sketch, spec.NativeGeometry, nativeCreated, state, tx, job.CheckCancellation);
            Need(extrusion is ExtrudeFeature createdNative && createdNative.ProfileID == selectedProfile!.ID,
                "MODEL_UPDATE_FAILED",
                "The initial feature did not retain its actual controlled profile.");
        }
        // Editable non-loft profiles must keep one source per circle, or one per polygon vertex.
        // Each source needs exactly one projection and no revolution axis; a square therefore
        // needs four.
        if (spec.NativeGeometry is null && spec.EditableProfile && loft is null)
        {
            var sources = ProjectedHistorySources.Read(body, parts.ToArray(), state, tx, job.CheckCancellation);
            var expectedSources = spec.Profile.Kind == "circle" ? 1 : spec.Profile.Vertices.Length;
            Need(sources.Length == expectedSources &&
                sources.All(s => s.projection_ids.Length == 1 && s.revolution_axis_ids.Length == 0),
                "MODEL_UPDATE_FAILED",
                "Editable profile did not retain each real source and projection.");
        }
        // The handle of the single matched solid is normalized before it is returned.
        return Validation.NormalizeHandle(added[0].Handle.ToString());
    }

    /// <summary>
    /// The tolerance is the larger of 1e-6 and 1e-8 of |b|. For b=10 it is 1e-6; for b=1e6 it is
    /// 0.01. Only a is checked, so a NaN or infinite a always fails.
    /// </summary>
    internal static bool NearlyEqual(double a, double b) =>
        double.IsFinite(a) && Math.Abs(a - b) <= Math.Max(1e-6, Math.Abs(b) * 1e-8);
}
