/*
 * Renames the native part name of selected 3D bodies as a guarded write job. Preflight checks that
 * the modeling runtime assemblies are loaded and then calls Prepare. Execute calls Prepare again
 * to rebuild its plans, checks that the projected receipt fits the size limit, and writes the new
 * names under one undo point. It then re-resolves every body in a fresh transaction and confirms
 * its identity and stored name before committing. A failure after a native write has begun, or
 * during cleanup, is reported as an unknown outcome.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class ModelBodyNameWriter
{
    /// <summary>
    /// One planned edit: the request, the resolved drawing entity, and its native root body with
    /// owner ids. PartName holds the part name read during planning, which Execute compares again
    /// just before writing.
    /// </summary>
    private sealed record Target(
        ModelBodyNameEdit Edit,
        ObjectId Representation,
        Mc3dSolid Root,
        McObjectId RootId,
        McObjectId OwnerDocument,
        string PartName,
        string PreviousName)
    {
        /// <summary>
        /// Ordinal comparison, so a request equal to the current part name is still reported but is
        /// never written or listed as modified.
        /// </summary>
        internal bool Changes => PartName != Edit.Name;
    }

    /// <summary>
    /// False for an empty operation list.
    /// </summary>
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(edit => edit is ModelBodyNameEdit);

    internal static void Preflight(
        ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both runtime assemblies must already be loaded, or the request fails with
        // CAPABILITY_UNAVAILABLE before any planning.
        if (!assemblies.Contains("mapimgd") || !assemblies.Contains("MapiBaseTypes"))
        {
            throw new DomainException(
                "CAPABILITY_UNAVAILABLE",
                "Load the native MultiCAD modeling runtime to identify the selected bodies.");
        }
        Prepare(args, state, tx, cancel);
    }

    internal static Result Execute(
        ModifyArguments args, DocumentState state, WriteJob job, ReadContext context)
    {
        // Opened lazily at the first body that really changes, so a run with nothing to rename
        // creates no undo point.
        McUndoPoint? undo = null;
        // Shared by the pre-write size check and the final success result, so both measure the
        // same shape.
        Result Receipt(List<ModelBodyNameChange> changes, List<EntityRef> modified) => Result.Ok(
            job.OriginalRequestId,
            new ModifiedEntities(
                args.OperationId, "committed", false,
                modified.ToArray(),
                Array.Empty<EntityRef>(), Array.Empty<EntityRef>(),
                Array.Empty<CopyMapping>(), "not_guaranteed",
                model_body_names: changes.ToArray()),
            context,
            new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." });
        // The field is cleared before Stop, so a second call from the catch block does nothing.
        // Dispose still runs if Stop throws.
        void CloseUndo()
        {
            var point = undo;
            undo = null;
            try { point?.Stop(); } finally { point?.Dispose(); }
        }
        Transaction? cadTx = null;
        // Once true, any later failure is reported as WRITE_OUTCOME_UNKNOWN instead of the
        // specific error code.
        bool mutated = false;
        string? currentSubject = null;
        try
        {
            var transactions = state.Document.Database.TransactionManager;
            Target[] plans;
            // This planning transaction is disposed without a commit.
            using (var preflight = transactions.StartTransaction())
            {
                plans = Prepare(args, state, preflight, job.CheckCancellation);
            }
            var changes = new List<ModelBodyNameChange>();
            var changedEntities = new List<EntityRef>();
            foreach (var plan in plans)
            {
                var entity = new EntityRef(
                    args.BridgeId, args.DocumentId,
                    plan.Edit.Handles.Single());
                if (plan.Changes) changedEntities.Add(entity);
                changes.Add(new ModelBodyNameChange(
                    entity, plan.PreviousName, plan.Edit.Name, "native_part_name",
                    plan.Root.Name, null, plan.Edit.Name));
            }
            // Checks the size of the receipt built from the planned values before anything is
            // written, so an oversized result fails without touching the model.
            SerializedCapacity357.Check(Receipt(changes, changedEntities), 229376L, job.CheckCancellation);
            // Cleared so the verification pass refills it from values re-read after the write.
            // changedEntities is kept as is.
            changes.Clear();
            foreach (var plan in plans.Where(target => target.Changes))
            {
                job.CheckCancellation();
                currentSubject = plan.Edit.Handles.Single();
                if (undo == null) { undo = new McUndoPoint(false); undo.Start(); }
                // Unexpected drift of the part name is not overwritten.
                if (plan.Root.PartName != plan.PartName)
                {
                    throw new DomainException(
                        "PRECONDITION_FAILED",
                        "The native part name changed before the edit.");
                }
                // Set before TryModify, so a throw from TryModify or the assignment counts as a
                // possible partial change.
                mutated = true;
                plan.Root.TryModify(2u);
                plan.Root.PartName = plan.Edit.Name;
                plan.Root.DbEntity.Update();
            }
            // The undo point is closed before the verification transaction opens.
            CloseUndo();
            cadTx = transactions.StartTransaction();
            var activeMc = McDocument.ActiveDocument;
            foreach (var plan in plans)
            {
                job.CheckCancellation();
                currentSubject = plan.Edit.Handles.Single();
                var entity = new EntityRef(args.BridgeId, args.DocumentId, currentSubject);
                var found = CadStructureWriter.Find(state.Document.Database, currentSubject);
                // The handle must still map to the same ObjectId, open as a Solid3d, and have an
                // active MultiCAD document.
                if (found != plan.Representation
                    || cadTx.GetObject(found, OpenMode.ForRead) is not Solid3d mcEnt
                    || activeMc == null)
                {
                    throw new DomainException(
                        "OBJECT_IDENTITY_MISMATCH",
                        "The selected physical body changed during naming.");
                }
                // The root is resolved again and must match the planned root id and owner document
                // and pass IsAlienSolid, so a swapped body is not reported as renamed.
                var mcRoot = CadModelBodyNames.Resolve(mcEnt, activeMc);
                if (mcRoot is null
                    || mcRoot.ID != plan.RootId
                    || mcRoot.DbEntity.Document.ID != plan.OwnerDocument
                    || CadModelBodyNames.IsAlienSolid(mcRoot))
                {
                    throw new DomainException(
                        "OBJECT_IDENTITY_MISMATCH",
                        "The native owner of the selected physical body changed during naming.");
                }
                var actual = mcRoot.PartName;
                // Unchanged plans are also verified, with an exact ordinal match.
                if (!string.Equals(actual, plan.Edit.Name, StringComparison.Ordinal))
                {
                    throw new DomainException(
                        "MODEL_UPDATE_FAILED",
                        "The native body did not retain the requested part name.");
                }
                changes.Add(new ModelBodyNameChange(
                    entity, plan.PreviousName, plan.Edit.Name, "native_part_name",
                    mcRoot.Name, null, actual));
            }
            var success = Receipt(changes, changedEntities);
            // Measured again because the final receipt uses root names re-read after the write,
            // which can differ from the planned ones.
            SerializedCapacity357.Check(success, 229376L, job.CheckCancellation);
            job.CheckCancellation();
            job.BeginCommit();
            cadTx.Commit();
            // Recording happens right after the commit, so a later exception returns this
            // committed result instead of an error.
            job.RecordCommit(success);
            var finished = cadTx;
            cadTx = null;
            // A dispose failure after the commit only appends a warning and records the result
            // again; the rename stands.
            try { finished.Dispose(); }
            catch (Exception)
            {
                success = success with {
                    warnings = success.warnings.Append(
                        "POST_COMMIT_CLEANUP_FAILED: Body naming committed; refresh the selected body names.")
                        .ToArray()
                };
                job.RecordCommit(success);
            }
            return success;
        }
        catch (Exception exception)
        {
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? cleanup = null;
            // Each cleanup step runs even if an earlier one throws, and only the first cleanup
            // exception is kept for the error details.
            try { CloseUndo(); } catch (Exception caught) { cleanup ??= caught; }
            try { cadTx?.Abort(); } catch (Exception caught) { cleanup ??= caught; }
            try { cadTx?.Dispose(); } catch (Exception caught) { cleanup ??= caught; }
            var outcomeUnknown = mutated || cleanup is not null;
            // Example: a cancellation before any write returns CANCELLED with status not_started,
            // while the same cancellation after the first write returns WRITE_OUTCOME_UNKNOWN with
            // status unknown.
            var code = exception is DomainException domain ? domain.Error.code
                : exception is OperationCanceledException ? "CANCELLED"
                : "MODEL_UPDATE_FAILED";
            return job.Error(
                outcomeUnknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                outcomeUnknown
                    ? "Body naming was not fully verified. Read the current names for the selected handles before further edits."
                    : exception.Message,
                outcomeUnknown ? "unknown" : "not_started", context,
                new {
                    code,
                    subject = currentSubject,
                    message = exception.Message,
                    cleanup = cleanup?.GetType().Name
                }) with
            {
                warnings = new[] {
                    "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."
                }
            };
        }
    }
}
