/*
 * Revises the stored definition of one retained fixed native datum plane in a part, then checks
 * that the part and the features that use the datum still hold after the part is rebuilt. Execute
 * first resolves and checks the request in a read transaction. It takes a fresh snapshot just
 * before writing and checks the size of a preview receipt. It then opens an undo point, sets the
 * fixed plane definition and rebuilds the part. The result is verified twice: once before commit
 * begins and once after the undo point is closed. Outcome builds the receipt by comparing the
 * handles before and after the change. Any failure after native work starts is reported as an
 * unknown outcome, not rolled back.
 */
namespace NanoCADBridge;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

internal static class ModelDatumPlaneRevisionWriter354
{
    /// <summary>
    /// Outcome appends this to every successful receipt, after all collected warnings.
    /// </summary>
    private const string SuccessWarning =
        "NATIVE_FIXED_DATUM_REVISED: The same fixed WorkPlane, actual selected-part sketch/profile/feature and Mirror identities, source links and driving intent were verified after native rebuild. " +
        "Owned sketch geometry is checked in its observed local frame; immutable sources retain their actual geometry. Native in-plane frame representation is not a separately constrained axis. " +
        "Review the related part and drawings through MCP; recovery and Undo are not guaranteed.";
    /// <summary>
    /// Both success receipts and error results carry this warning; on error it is the only warning.
    /// </summary>
    private const string RollbackWarning =
        "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";
    /// <summary>
    /// This is true when any operation is a datum revision, but Resolve later rejects a request
    /// unless that operation is the only one.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is ModelDatumPlaneRevisionSpec354);
    /// <summary>
    /// The attribute lets the compiler treat ok as true after the call, because the call does not
    /// return when ok is false.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) => ModelDatumPlaneRevisionState354.Need(ok, code, message);

    /// <summary>
    /// Checks the layer of the part representation and, when one exists, the datum representation.
    /// A layer that is locked, off, frozen or dependent fails with LAYER_UNAVAILABLE. Nothing is
    /// opened for write.
    /// </summary>
    private static void Writable(ModelDatumPlaneRevisionState354.Snapshot snapshot, Transaction tx)
    {
        var objects = new List<ObjectId> { snapshot.Part.Representation };
        if (snapshot.Datum.Representation is { } representation) objects.Add(representation);
        foreach (ObjectId id in objects)
        {
            Entity entity = (Entity)tx.GetObject(id, OpenMode.ForRead);
            var layer = (LayerTableRecord)tx.GetObject(entity.LayerId, OpenMode.ForRead);
            Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE", "The actual part or represented native datum layer is unavailable for definition revision.");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // The checks run in a fixed order: operation shape, then units and space, then loaded
        // assemblies, then native lookups, then the state tokens. A malformed request therefore
        // fails before any native object is resolved.
        Need(args.Operations.Length == 1 && args.Operations[0] is ModelDatumPlaneRevisionSpec354, "INVALID_OPERATION_ORDER", "Revise one retained native datum and its actual same-part consumers per request.");
        Need(args.Units == "Millimeters" && args.TargetSpace == "model" && state.Document.Database.Insunits == UnitsValue.Millimeters, "OUT_OF_SCOPE", "Use Millimeters in Model Space.");
        // Assemblies are only looked up by name, case-insensitively; nothing is loaded here.
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(item => item.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        var edit = (ModelDatumPlaneRevisionSpec354)args.Operations[0];
        // Single throws unless exactly one handle was supplied. The trailing true is passed
        // through to the reader unchanged.
        var body = ModelDatumPlaneRevisionReader354.Body(edit.Handles.Single(), state, tx, cancel, true);
        var document = ModelProfileDiscovery348.OwnerDocument(body, state);
        var plane = ModelDatumPlaneState353.Resolve(edit.PlaneId, document, cancel);
        var before = ModelDatumPlaneRevisionState354.Capture(body, plane, args, state, tx, cancel);
        Writable(before, tx);
        bool explicitMembers = edit.ExpectedDirectConsumerIds is not null;
        // When explicit direct consumer ids are given they must match exactly; otherwise the
        // expected mirror ids stand in, and then the actual direct consumers must be exactly the
        // mirrors, so a legacy mirror-only request on a datum with other consumers is rejected.
        bool expectedDirect = explicitMembers
            ? edit.ExpectedDirectConsumerIds!.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(before.DirectConsumers)
            : edit.ExpectedMirrorIds.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(before.Mirrors.Select(item => item.feature_id))
            && before.DirectConsumers.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(before.Mirrors.Select(item => item.feature_id));
        // Optimistic concurrency check. The last history item id, the datum token and the revision
        // token must all match case-insensitively, and so must the consumer set. Any drift since
        // the ids were read gives PRECONDITION_FAILED.
        Need(body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase)
            && before.Datum.Token.Equals(edit.ExpectedDatumToken, StringComparison.OrdinalIgnoreCase)
            && before.Token.Equals(edit.ExpectedRevisionToken, StringComparison.OrdinalIgnoreCase) && expectedDirect,
            "PRECONDITION_FAILED", "The exact datum, actual direct consumers, retained part/driver/source state or last history item changed; refresh datum_plane_revision_ids.");
        // A request that gives the same oriented plane as the stored one is rejected as NO_CHANGE,
        // even if its in-plane axes differ.
        Need(!ModelDatumPlaneRevisionState354.SamePhysical(before.Datum.Read, edit.Plane), "NO_CHANGE", "The same oriented physical datum plane is already stored; in-plane frame axes are not an independent revision.");
        return new Binding(edit, before);
    }

    /// <summary>
    /// Runs every Resolve check against the caller's transaction and writes nothing. A null cancel
    /// becomes a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) =>
        Resolve(args, state, tx, cancel ?? (() => { }));

    /// <summary>
    /// Re-reads the same body in its own short transaction. The plane is resolved again from the
    /// datum document kept at Resolve time, so later snapshots can be compared with Before. With
    /// forWrite set, the layer check runs as well.
    /// </summary>
    private static ModelDatumPlaneRevisionState354.Snapshot Current(Binding binding, ModifyArguments args, DocumentState state, Action cancel, bool forWrite = false)
    {
        using var transaction = state.Document.Database.TransactionManager.StartTransaction();
        ModelFeatureReorderState345.Scope(state, transaction, binding.Before.Part.DrawingDocument);
        var plane = ModelDatumPlaneState353.Resolve(binding.Edit.PlaneId, binding.Before.Datum.Document, cancel);
        var snapshot = ModelDatumPlaneRevisionState354.Capture(binding.Before.Part.Body, plane, args, state, transaction, cancel);
        if (forWrite) Writable(snapshot, transaction);
        return snapshot;
    }

    /// <summary>
    /// With estimate set, the body and datum handles are replaced by fixed 16-digit handles. The
    /// preview then normally lists both as changed and created, which is the largest shape the
    /// receipt can take.
    /// </summary>
    private static Result Outcome(Binding binding, ModelDatumPlaneRevisionState354.Snapshot after, ModifyArguments args, WriteJob job, ReadContext context, bool estimate = false, string[]? verifiedWarnings = null)
    {
        var representation = new EntityRef(args.BridgeId, args.DocumentId, binding.Edit.Handles.Single());
        var readback = ModelDatumPlaneRevisionReader354.Describe(after, args.BridgeId, args.DocumentId);
        if (estimate) readback = readback with { body_ref = new(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFF") };
        var bodyRef = readback.body_ref;
        // When the rebuilt body has a new handle, the requested handle is reported as updated and
        // the new one as created.
        bool representationChanged = representation.handle != bodyRef.handle;
        var beforeDatum = binding.Before.Datum.Representation is { } part ? new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(part.Handle.ToString())) : null;
        EntityRef[] datumRepresentations = estimate
            ? [new(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFE")]
            : after.Datum.Representation is { } value ? [new(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(value.Handle.ToString()))] : [];
        // For example, if there is no datum representation before or after, both sides are null
        // and nothing changes. If handle A becomes B, A is listed as updated and B as created. If
        // there was none before and B exists after, only B is listed as created.
        bool datumChanged = beforeDatum?.handle != datumRepresentations.SingleOrDefault()?.handle;
        var outputEntities = new List<EntityRef> { bodyRef }; outputEntities.AddRange(datumRepresentations);
        var updatedEntities = new List<EntityRef>();
        if (representationChanged) updatedEntities.Add(representation);
        if (datumChanged && beforeDatum is not null) updatedEntities.Add(beforeDatum);
        var createdEntities = new List<EntityRef>();
        if (representationChanged) createdEntities.Add(bodyRef);
        if (datumChanged) createdEntities.AddRange(datumRepresentations);
        var output = new ModelDatumPlaneRevisionOutput354(args.OperationId, "committed", false, [.. outputEntities],
            [.. updatedEntities], [.. createdEntities], [], "not_guaranteed",
            [new(0, representation, bodyRef, representationChanged, datumChanged, datumRepresentations, readback)]);
        // Distinct with ordinal comparison removes repeated warnings and keeps each one where it
        // first appears. The two fixed warnings therefore appear once, after the others, unless an
        // earlier source already contained them.
        return ModelViewFollowers.WithWarnings(Result.Ok(job.OriginalRequestId, output, context,
            [.. binding.Before.Part.Warnings.Concat(after.Part.Warnings).Concat(verifiedWarnings ?? []).Append(RollbackWarning).Append(SuccessWarning).Distinct(StringComparer.Ordinal)]),
            binding.Before.Views);
    }

    /// <summary>
    /// Checks for cancellation first. It then serializes the whole result with the wire options and
    /// fails if it exceeds 245760 bytes, which is 240 KiB.
    /// </summary>
    private static void Budget(Result result, Action cancel)
    {
        cancel();
        Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 245760, "RESPONSE_LIMIT_EXCEEDED", "The complete native datum revision receipt exceeds actual transport bytes.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // The local functions share these variables. The catch block reads stage, modified and
        // tracker to classify a failure.
        Binding? binding = null; McUndoPoint? tracker = null; bool modified = false; string stage = "preparation";
        void Trace(string next) { stage = next; log.Write(job.Operation, job.OriginalRequestId, "model_datum_plane_revision354_checkpoint", 0, next, job.OperationId); }
        // tracker is cleared before Stop, so a second Close does nothing. Dispose runs even when
        // Stop throws.
        void Close() { var point = tracker; tracker = null; if (point is null) return; try { point.Stop(); } finally { point.Dispose(); } }
        try
        {
            // The resolve transaction is disposed at once, so a fresh snapshot is needed before
            // writing.
            using (var transaction = state.Document.Database.TransactionManager.StartTransaction()) binding = Resolve(args, state, transaction, job.CheckCancellation);
            var beforeWrite = Current(binding, args, state, job.CheckCancellation, true);
            // The token and part inventory must be unchanged since Resolve, because other work
            // could run between the two transactions.
            Need(beforeWrite.Token == binding.Before.Token && beforeWrite.Part.Inventory.SetEquals(binding.Before.Part.Inventory), "PRECONDITION_FAILED", "Native datum/part state changed immediately before its definition setter.");
            ModelViewFollowers.CheckStandalone(binding.Before.Part.Body, binding.Before.Views, job.CheckCancellation);
            // The receipt size is checked against a worst-case preview before any native change.
            // An oversized receipt therefore fails with the not_started outcome.
            var preview = Outcome(binding, beforeWrite, args, job, context, true);
            Budget(ModelViewFollowers.ReserveWarnings(preview, binding.Before.Views), job.CheckCancellation);
            job.CheckCancellation();
            tracker = new McUndoPoint(false);
            tracker.Start();
            // From here on, any exception is reported as WRITE_OUTCOME_UNKNOWN.
            modified = true;
            var plane = binding.Before.Datum.Plane;
            Trace("set_retained_fixed_native_definition");
            plane.TryModify(2u);
            using (var nativePlane = DrawingWorkplaneNative.Plane(binding.Edit.Plane))
                Need(plane.SetFixedDefinition(nativePlane), "MODEL_UPDATE_FAILED", "Native retained fixed-plane definition was rejected.");
            plane.DbEntity.Update();
            McObjectManager.UpdateAll();
            // A rejected rebuild throws here, inside the open undo point, so it is reported as an
            // unknown outcome.
            Need(binding.Before.Part.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Native part rebuild rejected its changed functional datum.");
            McObjectManager.UpdateAll();
            Trace("native_rebuild_returned");
            var after = Current(binding, args, state, job.CheckCancellation);
            // Verify compares the post-rebuild snapshot against Before and returns warnings to
            // merge into the receipt.
            var warnings = ModelDatumPlaneRevisionState354.Verify(binding.Before, after, binding.Edit, job.CheckCancellation);
            Trace("native_datum_and_consumers_verified");
            // Commit begins before the undo point closes. The state is then captured and verified
            // again, and the two warning sets are merged without repeats.
            job.BeginCommit();
            Close();
            var committed = Current(binding, args, state, job.CheckCancellation);
            warnings = warnings.Concat(ModelDatumPlaneRevisionState354.Verify(binding.Before, committed, binding.Edit, job.CheckCancellation)).Distinct(StringComparer.Ordinal).ToArray();
            var finalResult = Outcome(binding, committed, args, job, context, false, warnings);
            Budget(finalResult, job.CheckCancellation);
            // Once a result is recorded here, any later exception returns this committed result
            // instead of an error.
            job.RecordCommit(finalResult);
            Trace("commit_recorded");
            return finalResult;
        }
        catch (Exception error)
        {
            if (job.CommittedResult is { } committed) return committed;
            Exception? closeError = null;
            // An error while closing the undo point is captured instead of thrown. It also makes
            // the outcome unknown, even before any native work.
            try { Close(); } catch (Exception value) { closeError = value; }
            bool outcomeUnknown = modified || closeError is not null;
            // Domain errors keep their own code, cancellation maps to CANCELLED and anything else
            // becomes a generic code. The message is cut to 512 characters.
            string code = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "MODEL_DATUM_REVISION_FAILED";
            string message = error.Message; if (message.Length > 512) message = message[..512];
            string code2 = outcomeUnknown ? "WRITE_OUTCOME_UNKNOWN" : code;
            // The details keep the original code and the last traced stage even when the returned
            // code is WRITE_OUTCOME_UNKNOWN. The id fields are null if Resolve never completed.
            var details = new { unsafe_code = code, stage, safe_message = message, operation_id = binding?.Edit.PlaneId, body_id = binding?.Before.Part.Body.ID.ToString(), datum_document_id = binding?.Before.Datum.Document.ID.ToString(), cleanup_failure = closeError?.GetType().Name };
            return job.Error(code2,
                outcomeUnknown ? "Native retained datum revision started but remains unverified. Inspect the exact plane, part, mirrors and current drawing state before dependent work. No rollback or replacement datum is claimed; replay only the identical request in this bridge lifetime." : message,
                outcomeUnknown ? "unknown" : "not_started", context, details) with { warnings = [RollbackWarning] };
        }
    }
    /// <summary>
    /// Pairs the single revision spec with the snapshot taken at Resolve time. Every later snapshot
    /// and both verifications are compared against Before.
    /// </summary>
    private sealed record Binding(ModelDatumPlaneRevisionSpec354 Edit, ModelDatumPlaneRevisionState354.Snapshot Before);
}
