/*
 * Creates one named, fixed native MultiCAD work plane in the document that owns a chosen top-level
 * solid part, then verifies it and reports a receipt. Resolve checks the request and captures a
 * Binding (the edit, a part snapshot, the owner document and the IDs of its existing planes),
 * which both Preflight and Execute use. Execute first checks that a receipt of the expected shape
 * fits the transport limit, then opens an undo point, builds and registers the plane, and sets its
 * fixed definition and name. It re-reads the part and plane before and after commit begins. Any
 * failure after native work starts is reported as an unknown outcome; requests claimed by the
 * recovery datum handler are passed to it instead.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelDatumPlaneWriter353
{
    private const string SuccessWarning = "NATIVE_DATUM_PLANE_CREATED: The retained native fixed plane's actual identity/owner/physical geometry were verified. Fixed construction adds no face/edge constraints. Refresh its exact datum token before reuse and review the related engineering feature group through MCP. Native in-plane frame representation is not a durable axis constraint.";
    /// <summary>
    /// Attached to every success and also to every error returned from Execute.
    /// </summary>
    private const string RecoveryWarning = "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";
    /// <summary>
    /// Only Estimate adds this warning; Outcome uses the part's own captured warnings instead.
    /// </summary>
    private const string ValidityWarning = "NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.";
    /// <summary>
    /// 240 × 1024 bytes, compared with the UTF-8 JSON length of the whole serialized Result.
    /// </summary>
    private const int MaxResponseBytes = 245760;

    /// <summary>
    /// True if any operation is a create; Resolve then rejects any batch that is not exactly one
    /// such create.
    /// </summary>
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(edit => edit is ModelDatumPlaneCreate353);

    private sealed record Binding(ModelDatumPlaneCreate353 Edit,
        ModelDatumPlaneState353.Part Before, McDocument Owner, McObjectId[] ExistingPlanes);

    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true after each call, which
    /// is why later lines use body without null checks.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool value, string code,
        string message) => ModelDatumPlaneState353.Need(value, code, message);

    /// <summary>
    /// Read-only validation: request scope, loaded assemblies, the exact part and its terminal
    /// item, and plane-name uniqueness in the owner document.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModifyArguments args, DocumentState state,
        Transaction tx, Action cancel)
    {
        Need(args.Operations.Length == 1 &&
            args.Operations[0] is ModelDatumPlaneCreate353,
            "INVALID_OPERATION_ORDER", "Create one reusable native plane per request.");
        Need(args.TargetSpace == "model" && args.Units == "Millimeters" &&
            state.Document.Database.Insunits == UnitsValue.Millimeters,
            "OUT_OF_SCOPE", "Use Millimeters in Model Space.");
        // Only checks assemblies already in the AppDomain, compared case-insensitively; nothing is
        // loaded here.
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .Select(item => item.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"),
            "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        var edit = (ModelDatumPlaneCreate353)args.Operations[0];

        var view = ModelFeatureReorderState345.Scope(state, tx, null);
        // Single() throws unless exactly one handle is given; in Execute that surfaces as
        // MODEL_DATUM_PLANE_FAILED with outcome not_started.
        var oid = CadStructureWriter.Find(state.Document.Database,
            edit.Handles.Single());
        var entity = tx.GetObject(oid, OpenMode.ForRead);
        // Exact type equality rejects subclasses of Solid3d, and the owner must be the model-space
        // record.
        Need(entity.GetType() == typeof(Solid3d) &&
            entity.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx),
            "OUT_OF_SCOPE", "Choose the exact current top-level native part.");
        // Maps the Teigha handle into a MultiCAD ID inside the scoped view, then requires the
        // MultiCAD body to map back to the same ObjectId.
        var before = McObjectId.FromHandle(oid.Handle.Value, view.ID);
        var body = before.IsNull ? null : before.GetObjectOfType<Mc3dSolid>();
        Need(body is { } && body.ID == before &&
            ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel) == oid,
            "OBJECT_IDENTITY_MISMATCH", "The current native part identity is unavailable.");
        // Stale-terminal guard: the caller's expected last item ID must match the body's current
        // one, ignoring case.
        Need(body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId,
            StringComparison.OrdinalIgnoreCase), "PRECONDITION_FAILED",
            "Refresh the current part terminal before creating construction.");
        var part = ModelDatumPlaneState353.CapturePart(body, args, state, tx, cancel);
        var owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        // Names are compared case-insensitively, so an existing "Datum A" blocks a new "datum a";
        // cancellation is checked before each plane.
        var plane = ModelProfileDiscovery348.Ids<Multicad.Mc3D.WorkPlane>(owner, cancel);
        foreach (var item in plane)
        {
            cancel();
            Need(!ModelDatumPlaneState353.Resolve(item.ToString(), owner, cancel)
                .Name.Equals(edit.Name, StringComparison.OrdinalIgnoreCase),
                "DATUM_NAME_EXISTS", "Choose a distinct native WorkPlane name in this actual owner document.");
        }
        // The existing plane IDs are kept so Execute can prove the new plane's ID is fresh.
        return new(edit, part, owner, plane);
    }

    /// <summary>
    /// Runs only the validation, with no native writes; a missing cancel becomes a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args,
        DocumentState state, Transaction tx, Action? cancel = null)
    {
        if (ModelSketchSupportRecoveryDatum440.Handles(args))
        {
            ModelSketchSupportRecoveryDatum440.Preflight(args, state, tx, cancel);
            return;
        }
        Resolve(args, state, tx, cancel ?? (static () => { }));
    }

    private static void Budget(Result result, Action cancel)
    {
        cancel();
        // Serializes with the same Wire.Json options used for transport, so the measured size
        // matches what would be sent.
        Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= MaxResponseBytes,
            "RESPONSE_LIMIT_EXCEEDED",
            "The complete native datum receipt exceeds actual transport bytes.");
    }
    /// <summary>
    /// Builds a receipt shaped like the real one, with fixed-length strings in place of IDs, hashes
    /// and a 16K-character token, so Budget can reject the request before any native change.
    /// </summary>
    private static Result Estimate(Binding binding, ModifyArguments args,
        WriteJob job, ReadContext context)
    {
        var datumReadHandle = new string('F', 16);
        var edit = binding.Edit.Plane;
        // signed_plane_offset is the dot product of origin and normal; for example, origin
        // (0,0,10) with normal (0,0,1) gives 10.
        var normal = DrawingWorkplane.Normal(edit);
        var definition = Wire.Element(new
        {
            origin = new[] { edit.Origin.X, edit.Origin.Y, edit.Origin.Z },
            x_axis = new[] { edit.XAxis.X, edit.XAxis.Y, edit.XAxis.Z },
            y_axis = new[] { edit.YAxis.X, edit.YAxis.Y, edit.YAxis.Z },
            normal = new[] { normal.X, normal.Y, normal.Z },
            signed_plane_offset = DrawingWorkplane.Dot(edit.Origin, normal)
        });
        var datum = new ModelDatumPlaneRead353(
            "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}", binding.Edit.Name,
            binding.Owner.ID.ToString(), new('F', 64), "Fixed", definition, null, null,
            null, Wire.Element(Array.Empty<object>()), null, false, null,
            "Ok", false, false, [], [], [], Wire.Element(new
            { handle = new string('F', 16), token = new string('\uFFFF', 16 * 1024) }),
            "oriented_native_physical_plane; native_origin_U_V_are_observed_representation; " +
            "no_persistent_frame_axis_or_source_subentity_identity_claim", null);
        EntityRef sourceRef = new(args.BridgeId, args.DocumentId,
            binding.Edit.Handles.Single()), datumRef = new(args.BridgeId,
            args.DocumentId, datumReadHandle);
        // Change index 0 carries the caller's expected last item ID, since nothing has been
        // created yet.
        return Result.Ok(job.OriginalRequestId, new ModelDatumPlaneOutput353(
            args.OperationId, "committed", false, [], [], [datumRef], [],
            "not_guaranteed", [new ModelDatumPlaneChange353(0, sourceRef,
            binding.Before.Body.ID.ToString(), binding.Edit.ExpectedLastItemId,
            datum, [datumRef])]), context, [RecoveryWarning, SuccessWarning,
            ValidityWarning]);
    }

    /// <summary>
    /// Opens its own transaction, so each call sees part and plane state at that moment; failures
    /// in either verification throw into Execute's catch.
    /// </summary>
    private static (ModelDatumPlaneState353.Part Part,
        ModelDatumPlaneState353.Snapshot Datum) Current(Binding binding,
            Multicad.Mc3D.WorkPlane plane, ModifyArguments args, DocumentState state,
            Action cancel)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        // Establish MultiCAD owner resolution in this native transaction before
        // reading the actual part and construction owner documents.
        ModelFeatureReorderState345.Scope(state, tx, binding.Before.DrawingDocument);
        var part = ModelDatumPlaneState353.CapturePart(binding.Before.Body,
            args, state, tx, cancel);
        var datum = ModelDatumPlaneState353.Capture(plane, binding.Before.Body,
            state, tx, cancel);
        ModelDatumPlaneState353.VerifyFixed(datum, binding.Edit);
        ModelDatumPlaneState353.VerifyCreatedPart(binding.Before, part, datum, cancel);
        return (part, datum);
    }

    private static Result Outcome(Binding binding, ModifyArguments args,
        WriteJob job, ReadContext context, ModelDatumPlaneState353.Part part,
        ModelDatumPlaneState353.Snapshot datum)
    {
        // The body reference uses the representation handle read back now, not the handle from the
        // request.
        EntityRef bodyRef = new(args.BridgeId, args.DocumentId,
            Validation.NormalizeHandle(part.Representation.Handle.ToString()));
        // With no representation, reads stays empty and the change lists no datum reference.
        EntityRef[] reads = datum.Representation is { } value
            ? [new(args.BridgeId, args.DocumentId,
                Validation.NormalizeHandle(value.Handle.ToString()))] : [];
        ModelDatumPlaneChange353 datumChange = new(0, bodyRef,
            part.Body.ID.ToString(), part.Body.LastPartItemID.ToString(),
            datum.Read, reads);
        return Result.Ok(job.OriginalRequestId, new ModelDatumPlaneOutput353(
            args.OperationId, "committed", false, [], [], reads, [],
            "not_guaranteed", [datumChange]), context,
            [.. part.Warnings.Append(RecoveryWarning).Append(SuccessWarning)
                .Distinct(StringComparer.Ordinal)]);
    }

    /// <summary>
    /// Runs Resolve, the budget estimate, then the native build under an undo point, with staged
    /// checkpoints that the error path reports.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state,
        WriteJob job, ReadContext context, JsonLog log)
    {
        if (ModelSketchSupportRecoveryDatum440.Handles(args))
            return ModelSketchSupportRecoveryDatum440.Execute(args, state, job, context, log);
        // These locals are shared with the catch block so it can report how far the work got.
        Binding? binding = null; Multicad.Mc3D.WorkPlane? plane = null;
        McUndoPoint? tracker = null; var attemptStarted = false;
        var stage = "preparation";
        void Trace(string next)
        {
            // stage is updated before logging, so the error detail names the last checkpoint
            // reached.
            stage = next;
            log.Write(job.Operation, job.OriginalRequestId,
                "model_datum_plane353_checkpoint", 0, next, job.OperationId);
        }
        void Close()
        {
            // Clears tracker before stopping, so a second Close does nothing; Dispose runs even if
            // Stop throws.
            var active = tracker; tracker = null;
            if (active is null) return;
            try { active.Stop(); } finally { active.Dispose(); }
        }
        try
        {
            // This transaction spans only Resolve; native construction happens outside it.
            using (var readTx = state.Document.Database.TransactionManager.StartTransaction())
            binding = Resolve(args, state, readTx, job.CheckCancellation);
            Budget(Estimate(binding, args, job, context), job.CheckCancellation);
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(binding.Before.Body,
                binding.Before.Views, job.CheckCancellation);
            // From here on attemptStarted is true, so any later failure is reported as
            // WRITE_OUTCOME_UNKNOWN.
            tracker = new McUndoPoint(false); tracker.Start(); attemptStarted = true;
            Trace("construct_native_workplane");
            plane = new();
            // Before registration the ID may be null; if not, it must not match any existing plane
            // or part content.
            var estimatedId = plane.ID;
            Need(estimatedId.IsNull || (!binding.ExistingPlanes.Contains(estimatedId)
                && !binding.Before.Contents.Contains(estimatedId)),
                "OBJECT_IDENTITY_MISMATCH",
                "Native plane construction returned an already retained identity; it is not reset or registered as new.");
            Need(plane.DbEntity.Document is null || plane.DbEntity.Document.ID == binding.Owner.ID,
                "DATUM_DOCUMENT_MISMATCH",
                "The new native plane already belongs to another actual document; it is not reassigned.");
            Trace("register_actual_owner_document");
            // Registers the plane explicitly in the part's owner document rather than whichever
            // document is active.
            Need(McObjectManager.Add2Document(plane.DbEntity, binding.Owner),
                "MODEL_UPDATE_FAILED", "Native explicit owner registration was rejected.");
            // After registration the ID must be non-null, fresh, and owned by the binding's
            // document.
            var created = plane.ID; Need(!created.IsNull &&
                !binding.ExistingPlanes.Contains(plane.ID) &&
                !binding.Before.Contents.Contains(plane.ID) &&
                plane.DbEntity.Document?.ID == binding.Owner.ID,
                "DATUM_DOCUMENT_MISMATCH", "The registered native plane lacks a fresh matching actual owner identity.");
            Trace("set_fixed_native_definition");
            // The native plane object is disposed right after SetFixedDefinition returns.
            using (var nativePlane = DrawingWorkplaneNative.Plane(binding.Edit.Plane))
                Need(plane.SetFixedDefinition(nativePlane), "MODEL_UPDATE_FAILED",
                    "Native fixed plane definition was rejected.");
            plane.Name = binding.Edit.Name; plane.DbEntity.Update();
            Trace("native_plane_update_returned");
            // First verification and size check run while the undo point is still open.
            var snapshot = Current(binding, plane, args, state, job.CheckCancellation);
            Budget(Outcome(binding, args, job, context, snapshot.Part, snapshot.Datum),
                job.CheckCancellation);
            Trace("native_datum_verified");
            // The certification active point is deliberately removed before
            // terminal durability so no retained undo transaction owns it.
            job.BeginCommit(); Close();
            // Re-reads after the undo point is closed, so the recorded receipt reflects the state
            // that persists.
            var current = Current(binding, plane, args, state, job.CheckCancellation);
            var result = Outcome(binding, args, job, context, current.Part, current.Datum);
            // Once RecordCommit runs, CommittedResult is set, and a later exception still returns
            // this result.
            Budget(result, job.CheckCancellation); job.RecordCommit(result);
            Trace("commit_recorded"); return result;
        }
        catch (Exception exception)
        {
            // A recorded commit wins over any exception thrown afterwards, such as one from the
            // final Trace.
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? cleanupFailure = null;
            try { Close(); } catch (Exception cleanup) { cleanupFailure = cleanup; }
            // The outcome is unknown if native work began or closing the undo point failed;
            // otherwise the original error code is used.
            var unknown = attemptStarted || cleanupFailure is not null;
            var code = exception is DomainException domain ? domain.Error.code :
                exception is OperationCanceledException ? "CANCELLED" : "MODEL_DATUM_PLANE_FAILED";
            // Messages longer than 512 characters are cut; an 800-character message keeps its
            // first 512.
            var safeMessage = exception.Message; if (safeMessage.Length > 512) safeMessage = safeMessage[..512];
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
            unknown ? "Native datum construction started but remains unverified. Inspect the actual native ID/document/body state; no rollback, body ownership or reusable datum is claimed. Replay only the identical request in this bridge lifetime." : safeMessage,
            unknown ? "unknown" : "not_started", context, new
            {
                native_status = code, stage, message_safe = safeMessage,
                actual_plane_id = plane is null ? null : ModelDatumPlaneState353.Id(plane.ID),
                actual_body_id = binding?.Before.Body.ID.ToString(),
                actual_owner_document_id = binding?.Owner.ID.ToString(),
                native_exception_type = cleanupFailure?.GetType().Name
            }) with { warnings = [RecoveryWarning] };
        }
    }
}
