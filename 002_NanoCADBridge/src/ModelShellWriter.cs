/*
 * Adds an inward wall-thickness (shell) feature to one MultiCAD solid and leaves the chosen planar
 * faces open. Resolve only reads and checks: the editing context, the body, its history, its view
 * followers and the requested faces. It packs what it finds into a Binding, which later checks
 * compare against. Preflight runs those same checks without writing. Execute re-resolves, then
 * opens an undo point, creates and orders the feature, and rebuilds the model. It verifies the
 * result before and after the commit starts, and on failure reports the last checkpoint stage
 * through the catch block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using HostMgd.ApplicationServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Exception = System.Exception;

namespace NanoCADBridge;

/// <summary>Appends a documented native shell feature to one healthy history-backed body.</summary>
internal static class ModelShellWriter
{
    /// <summary>
    /// This matches when any operation is a shell spec; Resolve then rejects the request unless the
    /// shell is the only operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(e => e is ModelShellSpec);

    /// <summary>
    /// DoesNotReturnIf(false) tells the compiler that ok is true after a normal return, so the null
    /// checks passed into Need also hold for the code that follows.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)]bool ok, string code, string message)
    {
        if (!ok) throw new DomainException(code, message);
    }

    private static ObjectId Model(Database db, Transaction tx) =>
        ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];

    /// <summary>
    /// Collects every entity id directly in model space, using its own transaction. Execute
    /// compares this set before and after the write to catch entities that were added or removed
    /// unexpectedly.
    /// </summary>
    private static HashSet<ObjectId> TopLevel(DocumentState state)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        return ((BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), OpenMode.ForRead))
            .Cast<ObjectId>().ToHashSet();
    }

    /// <summary>
    /// Resolve's findings, used as the reference in Verify: Contents is the history that existed
    /// before the write, Openings holds the resolved face ids, Before holds the starting metrics
    /// and Inventory holds the starting top-level ids.
    /// </summary>
    private sealed record Binding(
        Mc3dSolid Body, ObjectId Source, string Layer, McObjectId[] Contents, McObjectId[] Openings,
        ModelFeatureOracle.Metrics Before, HashSet<ObjectId> Inventory, ModelViewFollowers.Snapshot Views);

    [MethodImpl(MethodImplOptions.NoInlining)] // Loads optional MultiCAD API methods.
    private static Binding Resolve(
        ModelShellSpec edit, ModifyArguments args, DocumentState state,
        Transaction tx, Action? cancel = null)
    {
        Need(args.Operations.Length == 1, "INVALID_ARGUMENT", "Native shell must be the sole operation.");
        // Only checks the simple names of assemblies already present in the app domain, ignoring
        // case.
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"),
            "CAPABILITY_UNAVAILABLE", "MultiCAD runtime must already be loaded.");
        var db = state.Document.Database; var model = Model(db, tx);
        Need(db.CurrentSpaceId == model, "OUT_OF_SCOPE", "Activate Model Space.");
        var document = McDocument.ActiveDocument;
        // Both paths are expanded to full paths and compared ignoring case, so a different active
        // MultiCAD document or an unnamed drawing is rejected.
        Need(state.Document.IsNamedDrawing && document is not null &&
            !string.IsNullOrWhiteSpace(document.Path) &&
            string.Equals(Path.GetFullPath(document.Path), Path.GetFullPath(state.Document.Name),
                StringComparison.OrdinalIgnoreCase),
            "DOCUMENT_CONTEXT_MISMATCH", "Native shell requires this exact active named DWG.");
        var id = CadStructureWriter.Find(db, edit.Handles[0]);
        var original = tx.GetObject(id, OpenMode.ForRead) as Solid3d;
        // The exact-type check turns away classes derived from Solid3d, and the owner check turns
        // away solids nested in blocks.
        Need(original is not null && original.GetType() == typeof(Solid3d) &&
            original.OwnerId == model && !original.IsNull,
            "UNSUPPORTED_ENTITY_TYPE", "Select one nonempty top-level Mc3dSolid representation.");
        var layer = (LayerTableRecord)tx.GetObject(original.LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent,
            "LAYER_UNAVAILABLE", "Body layer is unavailable.");
        // Maps the host handle into the active MultiCAD document. LastPartItemID must still equal
        // the caller's expected id, so any history edit since inspection causes
        // PRECONDITION_FAILED.
        var bodyId = McObjectId.FromHandle(id.Handle.Value, document.ID);
        var body = bodyId.GetObjectOfType<Mc3dSolid>();
        Need(body is not null && body.ID == bodyId &&
            body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase),
            "PRECONDITION_FAILED", "Body or history anchor changed.");
        var history = ModelInventoryBudget.History(body!, cancel);
        Need(history.Count > 0, "HISTORY_UNAVAILABLE", "Shell requires a healthy existing native history.");
        var views = ModelViewFollowers.Resolve(body!, [.. history], cancel);
        // tryOnly: true only tests whether followers could be prepared; Execute later calls this
        // again with tryOnly: false after the undo point has started.
        ModelViewFollowers.PrepareInsertion(views, tryOnly: true);
        var sources = ProjectedHistorySources.Read(body!, [.. history], state, tx, cancel);
        ProjectedHistorySources.Healthy([.. history], sources, null);
        // A fresh face snapshot is taken, and its face_token must equal the caller's token,
        // ignoring case; otherwise the caller's face ids may point at old topology.
        var snapshot = ModelFaceReader.Capture(
            id, state, args.BridgeId, System.Threading.CancellationToken.None, cancel);
        var snapshotJson = Wire.Element(snapshot);
        Need(snapshotJson.GetProperty("face_token").GetString()?.Equals(edit.FaceToken, StringComparison.OrdinalIgnoreCase) == true,
            "STALE_TOPOLOGY", "Native face snapshot changed; inspect_solid_topology again.");
        var faces = snapshotJson.GetProperty("faces").EnumerateArray().ToArray();
        var openingValues = new List<McObjectId>();
        foreach (var selected in edit.OpenFaceIds)
        {
            cancel?.Invoke();
            // A face id that matches zero snapshot faces, or more than one, fails here, and so
            // does a face without an object-valued plane.
            var matches = faces.Where(f => f.GetProperty("model_face_id").GetString()?.Equals(selected, StringComparison.OrdinalIgnoreCase) == true).ToArray();
            Need(matches.Length == 1 && matches[0].GetProperty("plane").ValueKind == JsonValueKind.Object,
                "SUBENTITY_IDENTITY_UNAVAILABLE", "Each opening must identify a current planar native face.");
            // The marker string is parsed with invariant culture and turned back into a face id.
            // That round trip must give a face owned by this body whose text equals the selected
            // id.
            var marker = long.Parse(matches[0].GetProperty("marker").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
            var value = McObjectId.FromGsMarker(bodyId, marker);
            Need(!value.IsNull && value.IsFace && value.ParentId == bodyId && value.ToString().Equals(selected, StringComparison.OrdinalIgnoreCase),
                "SUBENTITY_IDENTITY_UNAVAILABLE", "An opening face changed owner or identity.");
            openingValues.Add(value);
        }
        return new Binding(body!, id, original.Layer, [.. history],
            [.. openingValues], ModelFeatureOracle.Read(original), TopLevel(state), views);
    }

    /// <summary>
    /// Single throws for zero operations or for several, before Resolve's own length check runs.
    /// The Binding is thrown away because Preflight only validates.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) =>
        Resolve((ModelShellSpec)args.Operations.Single(), args, state, tx, cancel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(
        ModifyArguments args, DocumentState state, WriteJob job,
        ReadContext context, JsonLog log)
    {
        // These locals are shared with the Verify local function and the catch block, so a failure
        // can still report the stage, the body id and the feature id reached so far.
        string stage = "preparation"; McUndoPoint? tracker = null; Binding? binding = null; McObjectId featureId = McObjectId.Null;
        bool writeStarted = false;
        ModelShellSpec? edit = null;
        var checkpoint = (string value) => { stage = value; log.Write(job.Operation, job.OriginalRequestId, "model_shell_checkpoint", 0, value, job.OperationId); };
        // The tracker is cleared before Stop, so a second call does nothing, and Dispose still
        // runs if Stop throws.
        var stop = () =>
        {
            var active = tracker; tracker = null;
            if (active is null) return;
            try { active.Stop(); } finally { active.Dispose(); }
        };
        (EntityRef Entity, ModelFeatureOracle.Metrics Metrics) Verify(ref McObjectId anchor)
        {
            McObjectId expectedModelFeatureId = featureId;
            job.CheckCancellation();
            var history = ModelInventoryBudget.History(binding!.Body, job.CheckCancellation);
            Need(history is not null &&
                binding.Contents.All(history.Contains) &&
                history.Contains(expectedModelFeatureId) &&
                binding.Body.LastPartItemID == (binding.Views.ViewIds.Length == 0
                    ? expectedModelFeatureId : binding.Views.LastHistoryItem),
                "MODEL_STATE_UNAVAILABLE", "Shell or prior history is missing.");
            if (binding.Views.HasFollowers)
                ModelViewFollowers.VerifyAfterInsertion(
                    binding.Body, binding.Views, expectedModelFeatureId, job.CheckCancellation);
            var feature = expectedModelFeatureId.GetObjectOfType<ThicknessFeature>();
            Need(feature is not null && feature.HostSolidID == binding.Body.ID && !feature.IsSuppressed &&
                feature.Status.ToString() == "Ok" && feature.OrderObjBefore == anchor &&
                feature.SurfaceId.IsNull && feature.Direction == FeatureExtentDirection.Inward,
                "MODEL_STATE_UNAVAILABLE", "Shell lost native owner, order, status or inward direction.");
            // The count check and the set check together require the retained open faces to be
            // exactly the selected openings.
            var outFaces = feature!.OutFaces?.ToArray() ?? [];
            Need(outFaces.Length == binding.Openings.Length &&
                outFaces.ToHashSet().SetEquals(binding.Openings),
                "MODEL_STATE_UNAVAILABLE", "Shell did not retain exactly the selected opening faces.");
            // The thickness is read with a null face id and compared with the requested value
            // through ModelParameterSnapshot.Near, after a finiteness check.
            var thickness = feature.GetFaceThickness(McObjectId.Null);
            Need(double.IsFinite(thickness) && ModelParameterSnapshot.Near(thickness, edit!.Thickness),
                "MODEL_STATE_UNAVAILABLE", "Shell did not retain the requested native wall thickness.");
            var topLevel = ModelShellWriter.TopLevel(state);
            using var tx = state.Document.Database.TransactionManager.StartTransaction();
            // The update may rebuild the body under a new top-level entity. Exactly one
            // model-space Solid3d must map to the body's MultiCAD id, and a new handle is accepted
            // only if the source entity is gone.
            var matches = topLevel.Where(id => tx.GetObject(id, OpenMode.ForRead) is Solid3d
                && McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument.ID) == binding.Body.ID).ToArray();
            Need(matches.Length == 1 && (matches[0] == binding.Source || !topLevel.Contains(binding.Source)),
                "OBJECT_IDENTITY_MISMATCH", "Shell body has no unique current representation.");
            // The only new top-level id allowed is that representation, and the only removed one
            // allowed is the source.
            Need(topLevel.Except(binding.Inventory).All(id => id == matches[0]) &&
                binding.Inventory.Except(topLevel).All(id => id == binding.Source),
                "MODEL_STATE_UNAVAILABLE", "Shell unexpectedly changed other top-level entities.");
            var current = (Solid3d)tx.GetObject(matches[0], OpenMode.ForRead);
            var metrics = ModelFeatureOracle.Read(current);
            Need(current.Layer == binding.Layer, "MODEL_STATE_UNAVAILABLE", "Shell changed the body's layer.");
            // The returned reference points at the current representation's normalized handle,
            // which may differ from the requested handle.
            return (new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(matches[0].Handle.ToString())), metrics);
        }
        try
        {
            edit = (ModelShellSpec)args.Operations.Single();
            // Resolve runs inside a read transaction that is disposed without a commit before any
            // native write begins.
            using (var outer = state.Document.Database.TransactionManager.StartTransaction())
                binding = Resolve(edit, args, state, outer, job.CheckCancellation);
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(
                binding!.Body, binding.Views, job.CheckCancellation);
            // From this point, any failure is reported as an unknown outcome, because native
            // changes may already exist.
            tracker = new McUndoPoint(false); tracker.Start(); writeStarted = true;
            ModelViewFollowers.PrepareInsertion(binding!.Views, tryOnly: false);
            checkpoint("append_before");
            // The feature is created with a null surface, inward direction and the requested
            // thickness; Verify checks that each of these properties is still present after the
            // rebuild.
            var feature = binding!.Body.AddThicknessFeature(
                McObjectId.Null, FeatureExtentDirection.Inward, edit.Thickness, 0);
            Need(feature is not null, "MODEL_UPDATE_FAILED", "Native shell feature creation was rejected.");
            featureId = feature!.ID;
            foreach (var face in binding.Openings)
            {
                job.CheckCancellation();
                feature.AddOutFaces(face);
            }
            feature.DbEntity.Update();
            // The feature is placed after the followers' last model item, without remaking, and
            // only when its current predecessor is different.
            var anchor = binding.Views.LastModelItem; if (feature.OrderObjBefore != anchor)
                Need(feature.SetOrderObjBefore(anchor, toRemake: false), "MODEL_UPDATE_FAILED",
                    "Shell predecessor link was rejected.");
            ModelViewFollowers.CompleteInsertion(binding.Views, featureId);
            checkpoint("update_before");
            // The checkpoints before and after UpdateAll show whether a failure came during the
            // global rebuild or after it.
            McObjectManager.UpdateAll();
            checkpoint("update_returned");
            var (entity, metrics) = Verify(ref anchor);
            checkpoint("shell_verified");
            // A second Verify runs after BeginCommit and after the undo point is closed, so the
            // reported entity and metrics reflect the state once tracking has ended.
            job.BeginCommit(); stop(); (entity, metrics) = Verify(ref anchor);
            var reference = new EntityRef(args.BridgeId, args.DocumentId, edit.Handles[0]);
            // When the rebuild produced a new handle, the result lists the original reference as
            // deleted and the new entity as created.
            bool replaced = reference.handle != entity.handle;
            var change = new ModelShellChange(edit.Operation, reference, entity,
                binding.Body.ID.ToString(), featureId.ToString(), binding.Openings[0].ToString(),
                edit.Thickness, null, binding.Before.Volume, metrics.Volume, replaced,
                [.. binding.Openings.Select(face => face.ToString())]);
            var data = new ModifiedEntities(args.OperationId, "committed", false, [entity], replaced ? [reference] : [],
                replaced ? [entity] : [], [], "not_guaranteed", model_shell_changes: [change]);
            var success = Result.Ok(job.OriginalRequestId, data, context,
                ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
                 "NATIVE_SHELL_APPENDED: Inspect the opening and wall geometry through MCP capture_view; refresh history and body reference before dependent edits."]);
            success = ModelViewFollowers.WithWarnings(success, [binding.Views]);
            job.RecordCommit(success); checkpoint("commit_recorded"); return success;
        }
        catch (Exception exception)
        {
            // If a commit result was already recorded, for example before the final checkpoint log
            // threw, that result is returned instead of an error.
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? rollbackFailure = null;
            try { stop(); } catch (Exception failure) { rollbackFailure = failure; }
            // An unknown outcome replaces the specific code with WRITE_OUTCOME_UNKNOWN. The
            // original code, the stage and any cleanup exception type are kept in the details
            // object.
            bool unknown = writeStarted || rollbackFailure is not null;
            string code = exception is DomainException values ? values.Error.code :
                exception is OperationCanceledException ? "CANCELLED" : "MODEL_SHELL_FAILED";
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code, unknown
                    ? "Native shell outcome is unverified; inspect this body and history before another dependent write."
                    : exception.Message, unknown ? "unknown" : "not_started", context,
                new { code, stage, exception = exception.Message,
                      body_object_id = binding?.Body.ID.ToString(), model_feature_object_id = featureId.ToString(),
                      cleanup_failure = rollbackFailure?.GetType().Name }) with
            { warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] };
        }
    }
}
