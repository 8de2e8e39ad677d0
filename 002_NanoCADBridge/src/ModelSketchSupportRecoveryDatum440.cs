/*
 * Creates one fixed native WorkPlane in the failed part's owner document as a recovery datum, and
 * leaves the part's failed graph untouched. Execute first resolves and validates the request in a
 * read transaction. It then checks a padded estimate of the receipt against the transport byte
 * limit. A second resolution confirms that the graph token and the plane inventory have not moved,
 * and only then does it open an undo point and build the plane. It then verifies that the datum is
 * unconsumed and the part unchanged, and repeats that check after closing the undo point before
 * recording the commit.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static class ModelSketchSupportRecoveryDatum440
{
    /// <summary>
    /// Warning is added to both the estimated and the committed receipts, so its length counts
    /// toward the byte budget in each.
    /// </summary>
    private const string Warning = "RECOVERY_DATUM_CREATED_PART_UNCHANGED: A fresh unconsumed native fixed WorkPlane was created in the actual owner document; the same failed sketch/profile/extrusion graph and retained local controls remain unchanged. Read the returned actual datum frame/token and confirm engineering placement before explicit set_model_sketch_support recovery. Its in-plane origin/U/V representation is not a durable axis constraint and no support repair is claimed by datum creation.";
    /// <summary>
    /// Identities are compared in this string form; Resolve compares them with case-insensitive
    /// ordinal rules, so different hex casing still matches.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// The DoesNotReturnIf attribute tells nullable analysis that execution stops on a false
    /// condition, so later lines can treat checked values as established.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) => ModelDatumPlaneState353.Need(ok, code, message);

    /// <summary>
    /// Routing test that is true when any operation is a datum create carrying a recovery context;
    /// Resolve then rejects batches with anything else or more than one operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args)
        => args.Operations.Any(static edit => edit is ModelDatumPlaneCreate353 { RecoveryContext: not null });

    /// <summary>
    /// ExistingPlanes is the owner's WorkPlane inventory, used both for name uniqueness and to
    /// prove that the new plane's identity is fresh.
    /// </summary>
    private sealed record Binding(ModelDatumPlaneCreate353 Edit, McDocument Owner, ModelSketchSupportRecoveryState440.Scope Scope, ModelSketchSupportRecoveryState440.Snapshot Before, McObjectId[] ExistingPlanes);

    /// <summary>
    /// Reads only, and each step feeds the next: the body gives the owner document, which locates
    /// the sketch, which together with the expected support fixes the scope whose snapshot is
    /// captured.
    /// </summary>
    private static Binding Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        Need(args.Operations.Length == 1 && args.Operations[0] is ModelDatumPlaneCreate353 { RecoveryContext: not null }, "INVALID_OPERATION_ORDER", "Create one fixed native recovery datum with its exact failed sketch context.");
        // Both the request and the database's own insertion units must be millimeters, so a
        // request claiming millimeters against a drawing in other units is rejected.
        Need(args.Units == "Millimeters" && args.TargetSpace == "model" && state.Document.Database.Insunits == UnitsValue.Millimeters, "OUT_OF_SCOPE", "Use Model Space and verified Millimeters.");
        var edit = (ModelDatumPlaneCreate353)args.Operations[0];
        var context = edit.RecoveryContext!;
        var body = ModelDatumPlaneRevisionReader354.Body(edit.Handles.Single(), state, tx, cancel, true);
        // If the part's history terminal changed since the caller read it, the request stops
        // before any scope is resolved.
        Need(Key(body.LastPartItemID).Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase), "PRECONDITION_FAILED", "Refresh the selected failed part's current history terminal.");
        var owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        var sketch = ModelSketchLifecycleReader362.Resolve(context.SketchId, owner, cancel);
        // McObjectId.Null is passed for the new support because no datum exists yet at this point.
        var scope = ModelSketchSupportRecoveryState440.Resolve(body, sketch, McObjectId.Null, context.ExpectedSupportId, cancel);
        var before = ModelSketchSupportRecoveryState440.Capture(body, scope, state, tx, cancel, true);
        var planes = ModelProfileDiscovery348.Ids<WorkPlane>(owner, cancel);
        // Each existing plane is resolved by key to read its name, and a name differing only in
        // letter case counts as a clash.
        foreach (var id in planes)
        {
            cancel();
            Need(!ModelDatumPlaneState353.Resolve(Key(id), owner, cancel).Name.Equals(edit.Name, StringComparison.OrdinalIgnoreCase), "DATUM_NAME_EXISTS", "Choose a distinct actual owner-document WorkPlane name.");
        }
        return new Binding(edit, owner, scope, before, planes);
    }

    /// <summary>
    /// Validation-only entry that runs the same resolution inside the caller's transaction and
    /// discards the binding; a null cancel becomes a no-op delegate.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel ?? (static () => { }));

    private static void Budget(Result result, Action cancel)
    {
        cancel();
        // 245,760 bytes is 240 × 1024; the whole result is serialized with the transport JSON
        // options, so the check measures what would be sent.
        Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 245_760, "RESPONSE_LIMIT_EXCEEDED", "The complete recovery datum receipt exceeds transport bytes.");
    }

    /// <summary>
    /// JsonElement.GetProperty throws when selected_sketch or any of its three members is absent,
    /// so a snapshot lacking them fails here instead of producing a partial receipt.
    /// </summary>
    private static System.Text.Json.JsonElement Preparation(Binding binding)
        => Wire.Element(new
        {
            selected_sketch_id = Key(binding.Scope.Sketch),
            replaced_support_id = Key(binding.Scope.OldSupport),
            plane_representation = "native_sketch_local",
            requested_units = "Millimeters",
            retained_support_local_geometry = binding.Before.Design.GetProperty("selected_sketch").GetProperty("local_geometry"),
            retained_local_controls = binding.Before.Design.GetProperty("selected_sketch").GetProperty("controls"),
            retained_frame_references = binding.Before.Design.GetProperty("selected_sketch").GetProperty("frame_references"),
            proposed_support = binding.Before.Frame,
            required_action = "The returned actual datum frame defines the proposed support. Retained associative frame references may also affect the final sketch frame; verify the intended WCS geometry after native reassignment.",
        });

    /// <summary>
    /// Builds a receipt shaped like the committed one before anything is written, so Budget can
    /// reject an oversize response while the outcome is still not_started.
    /// </summary>
    private static Result Estimate(Binding binding, ModifyArguments args, WriteJob job, ReadContext context)
    {
        // Identifiers and hashes are filled with F characters at full formatted width, so the
        // estimate reserves room for full-length values rather than empty ones.
        const string provisional = "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}";
        var plane = binding.Edit.Plane;
        var n = DrawingWorkplane.Normal(plane);
        var frame = Wire.Element(new
        {
            origin = new double[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z },
            x = new double[] { plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z },
            y = new double[] { plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z },
            normal = new double[] { n.X, n.Y, n.Z },
            offset = DrawingWorkplane.Dot(plane.Origin, n),
        });
        // The sign field is padded to 16,384 U+FFFF characters while the consumer lists stay
        // empty, so the byte check is taken over these padded values.
        var read = new ModelDatumPlaneRead353(provisional, binding.Edit.Name, Key(binding.Owner.ID), new string('F', 64), "Fixed", frame, null, null, null, Wire.Element(Array.Empty<object>()), null, false, null, "Ok", false, false, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Wire.Element(new { signed_offset_16_hex = "FFFFFFFFFFFFFFFF", sign = new string('\uFFFF', 16_384) }), "oriented_native_physical_plane; actual_in_plane_frame_read_before_separate_support_assignment", null);
        var created = new EntityRef(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFF");
        // The estimate reports the handle and expected last item as requested, whereas Outcome
        // uses values re-read from the part.
        return Result.Ok(job.OriginalRequestId, new ModelDatumPlaneOutput353(args.OperationId, "committed", false, Array.Empty<EntityRef>(), Array.Empty<EntityRef>(), new[] { created }, Array.Empty<CopyMapping>(), "not_guaranteed", new[] { new ModelDatumPlaneChange353(0, new EntityRef(args.BridgeId, args.DocumentId, binding.Edit.Handles.Single()), Key(binding.Before.Body.ID), binding.Edit.ExpectedLastItemId, read, new[] { created }, null, null, Preparation(binding)) }), context, new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", Warning });
    }

    /// <summary>
    /// Opens its own transaction so that each call reads the state as it is currently stored;
    /// Execute calls it once before and once after closing the undo point.
    /// </summary>
    private static (ModelSketchSupportRecoveryState440.Snapshot Part, ModelDatumPlaneState353.Snapshot Datum, string[] Verification) Current(
        Binding binding, WorkPlane plane, ModifyArguments args, DocumentState state, Action cancel)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        var datum = ModelDatumPlaneState353.Capture(plane, binding.Before.Body, state, tx, cancel);
        ModelDatumPlaneState353.VerifyFixed(datum, binding.Edit);
        // A null host solid, absence from the body contents and empty consumer lists together mean
        // nothing in the part references the new plane; any consumer fails the operation.
        Need(plane.HostSolidID.IsNull && !datum.Read.in_selected_body_contents && datum.Read.direct_consumer_ids.Length == 0 && datum.Read.downstream_consumer_ids.Length == 0, "DATUM_HOST_MISMATCH", "The fresh fixed recovery datum must remain unconsumed document construction; no early selected-part support assignment is admitted.");
        var part = ModelSketchSupportRecoveryState440.Capture(binding.Before.Body, binding.Scope, state, tx, cancel, true);
        // VerifyCreatedDatum compares the pre-write snapshot with this fresh capture, and its
        // returned messages become receipt warnings.
        return (part, datum, ModelSketchSupportRecoveryState440.VerifyCreatedDatum(binding.Before, part, cancel));
    }

    private static Result Outcome(Binding binding, ModifyArguments args, WriteJob job, ReadContext context, ModelSketchSupportRecoveryState440.Snapshot part, ModelDatumPlaneState353.Snapshot datum, IEnumerable<string> verification)
    {
        var representation = new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(part.Representation.Handle.ToString()!));
        var datumRepresentation = datum.Representation is null ? Array.Empty<EntityRef>() : new[] { new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(datum.Representation.Value.Handle.ToString()!)) };
        var change = new ModelDatumPlaneChange353(0, representation, Key(part.Body.ID), Key(part.Body.LastPartItemID), datum.Read, datumRepresentation, null, null, Preparation(binding));
        // Warnings are deduplicated ordinally, so a verification message equal to the fixed
        // rollback or recovery text appears once; view-follower warnings come from views captured
        // before the write.
        return ModelViewFollowers.WithWarnings(Result.Ok(job.OriginalRequestId, new ModelDatumPlaneOutput353(args.OperationId, "committed", false, Array.Empty<EntityRef>(), Array.Empty<EntityRef>(), datumRepresentation, Array.Empty<CopyMapping>(), "not_guaranteed", new[] { change }), context, verification.Append("ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.").Append(Warning).Distinct(StringComparer.Ordinal).ToArray()), binding.Before.Views);
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // These locals are declared outside the try so the catch can report the body, sketch and
        // plane involved and whether native work began.
        Binding? binding = null;
        WorkPlane? plane = null;
        McUndoPoint? tracker = null;
        bool mutationStarted = false;
        string stage = "preparation";
        // stage is assigned before logging, so it holds the last checkpoint reached even if the
        // log write throws, and it is copied into error details.
        void Trace(string value)
        {
            stage = value;
            log.Write(job.Operation, job.OriginalRequestId, "model_sketch_recovery_datum440_checkpoint", 0, value, job.OperationId);
        }
        // Clearing tracker before stopping makes a second Close a no-op, and Dispose still runs
        // when Stop throws.
        void Close()
        {
            var owned = tracker;
            tracker = null;
            if (owned is not null)
            {
                try { owned.Stop(); }
                finally { owned.Dispose(); }
            }
        }

        try
        {
            // This first transaction ends before the size check, so no read transaction stays open
            // across the estimate.
            using (var preflight = state.Document.Database.TransactionManager.StartTransaction())
                binding = Resolve(args, state, preflight, job.CheckCancellation);
            Budget(Estimate(binding, args, job, context), job.CheckCancellation);
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                // An independent second resolution catches changes made between preflight and the
                // write: the snapshot tokens must match and the plane sets must be equal, ignoring
                // order.
                var recheck = Resolve(args, state, tx, job.CheckCancellation);
                Need(recheck.Before.Token == binding.Before.Token && recheck.ExistingPlanes.ToHashSet().SetEquals(binding.ExistingPlanes), "PRECONDITION_FAILED", "The exact failed graph or owner datum inventory changed before recovery construction.");
            }
            ModelViewFollowers.CheckStandalone(binding.Before.Body, binding.Before.Views, job.CheckCancellation);
            job.CheckCancellation();
            // mutationStarted is set right after the undo point starts, so any later failure,
            // including a failed size check, is reported as an unknown outcome.
            tracker = new McUndoPoint(false);
            tracker.Start();
            mutationStarted = true;
            Trace("construct_fresh_fixed_native_recovery_datum");
            plane = new WorkPlane();
            var created = plane.ID;
            // && binds tighter than ||, so a null ID right after construction passes, while a
            // non-null one must be absent from both the existing planes and the part contents.
            Need(created.IsNull || !binding.ExistingPlanes.Contains(created) && !binding.Before.Contents.Contains(created), "OBJECT_IDENTITY_MISMATCH", "Native recovery datum construction returned an existing identity.");
            Need(plane.DbEntity.Document is null || plane.DbEntity.Document.ID == binding.Owner.ID, "DATUM_DOCUMENT_MISMATCH", "The candidate native recovery datum already belongs to another document.");
            // Registration targets the owner document found by Resolve, not the document held in
            // state.
            Need(McObjectManager.Add2Document(plane.DbEntity, binding.Owner), "MODEL_UPDATE_FAILED", "Native recovery datum explicit owner registration failed.");
            var newId = plane.ID;
            // The ID is read again after registration, because a non-null, fresh identity is only
            // required once the plane belongs to the owner.
            Need(!newId.IsNull && !binding.ExistingPlanes.Contains(plane.ID) && !binding.Before.Contents.Contains(plane.ID) && plane.DbEntity.Document?.ID == binding.Owner.ID, "DATUM_DOCUMENT_MISMATCH", "The registered native recovery datum lacks a fresh actual owner identity.");
            Trace("define_fixed_native_recovery_plane");
            // The native plane object is disposed after SetFixedDefinition returns, whether or not
            // the definition was accepted.
            using (var actual = DrawingWorkplaneNative.Plane(binding.Edit.Plane))
                Need(plane.SetFixedDefinition(actual), "MODEL_UPDATE_FAILED", "Native fixed recovery datum definition was rejected.");
            plane.Name = binding.Edit.Name;
            plane.DbEntity.Update();
            Trace("native_recovery_datum_update_returned");

            // This pass verifies while the undo point is still open; if it or the size check
            // fails, the catch closes the undo point and reports an unknown outcome.
            var current = Current(binding, plane, args, state, job.CheckCancellation);
            Budget(Outcome(binding, args, job, context, current.Part, current.Datum, current.Verification), job.CheckCancellation);
            Trace("failed_graph_unchanged_and_actual_datum_verified");

            // BeginCommit precedes closing the undo point, and verification is then repeated so
            // the recorded receipt reflects state read after the undo point closed.
            job.BeginCommit();
            Close();
            current = Current(binding, plane, args, state, job.CheckCancellation);
            var committed = Outcome(binding, args, job, context, current.Part, current.Datum, current.Verification);
            Budget(committed, job.CheckCancellation);
            // Once the commit is recorded, the catch returns this result even if a later step such
            // as the trace write throws.
            job.RecordCommit(committed);
            Trace("commit_recorded");
            return committed;
        }
        catch (Exception failure)
        {
            if (job.CommittedResult is not null) return job.CommittedResult;
            Exception? closeFailure = null;
            try { Close(); } catch (Exception value) { closeFailure = value; }
            // A failing Close alone also makes the outcome unknown, even when no native write
            // began.
            var unknown = mutationStarted || closeFailure is not null;
            // A cancellation before the undo point maps to CANCELLED with outcome not_started; the
            // same cancellation after construction becomes WRITE_OUTCOME_UNKNOWN, with CANCELLED
            // kept as failed_operation.
            var code = failure is DomainException domain ? domain.Error.code : failure is OperationCanceledException ? "CANCELLED" : "MODEL_SKETCH_RECOVERY_DATUM_FAILED";
            var message = failure.Message;
            // The message is cut to 512 characters before it goes into both the error text and the
            // details.
            if (message.Length > 512) message = message[..512];
            // The created plane ID is reported only when non-null so a caller can locate a plane
            // left behind; the with expression replaces any warnings the error already carried.
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code, unknown ? "Native recovery datum creation started but remains unverified. Inspect the returned actual plane ID and the same failed graph before reuse; no support assignment, rollback or duplicate is claimed." : message, unknown ? "unknown" : "not_started", context, new { failed_operation = code, stage, message, body_id = binding is null ? null : Key(binding.Before.Body.ID), sketch_id = binding is null ? null : Key(binding.Scope.Sketch), old_support_id = binding is null ? null : Key(binding.Scope.OldSupport), created_plane_id = plane is null || plane.ID.IsNull ? null : Key(plane.ID), details = (failure as DomainException)?.Error.details, cleanup_failure = closeFailure?.GetType().Name }) with { warnings = new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." } };
        }
    }
}
