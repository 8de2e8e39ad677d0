/*
 * Sets an explicit cut line on a native Section and regenerates its retained drawing views inside
 * an undo point, returning a receipt or an error. Execute first builds a plan and a trial receipt
 * to check the size limit. It then re-reads the document and requires it to match the plan before
 * starting the tracker and making native edits. The changed state is verified twice, once before
 * and once after the tracker closes. Outcome builds the receipt that Bytes size-checks, and
 * Geometry decides whether the projection warning is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Multicad.DatabaseServices;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
namespace NanoCADBridge;

internal static class CadSectionCutWriter351
{
    /// <summary>
    /// Attached to every receipt that Outcome builds, after the rollback warning.
    /// </summary>
    const string Warning = "NATIVE_SECTION_CUT_CHANGED: The same native Section and complete retained view group were regenerated with the explicit cut line. Each view retains its selected Model sources. Section-global processing IDs are configuration-derived, not a selected-source ownership promise. Inspect the useful section and relevant dimensions through MCP. Recovery and Undo are not guaranteed.";
    /// <summary>
    /// Added only when Geometry reports a view whose geometry could not be read or came back empty.
    /// </summary>
    const string ProjectionWarning = "SECTION_PROJECTION_EMPTY_OR_UNOBSERVED: A retained projection is empty or its native geometry reader is unavailable. The requested cut and healthy identities/settings/source/tree state are verified; an empty cut can be valid outside material. Inspect current get_drawing_views geometry and the affected drawing before relying on displayed cut content.";
    /// <summary>
    /// True when any operation in the request is a SetSectionViewCut351, even if it is not the
    /// first one.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Any(edit => edit is SetSectionViewCut351);
    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel) => CadSectionCutState351.Prepare(args, state, tx, cancel, true);
    /// <summary>
    /// Records the section first and then each view, all at index 0 under the first operation's
    /// name. The processing IDs come from the section metadata's top_source_ids, and the receipt
    /// gives their count and a SHA-256 hex digest of their JSON.
    /// </summary>
    static Result Outcome(CadSectionCutState351.Plan plan, StructureWriteArguments args, WriteJob job, ReadContext context, Transaction tx, Action cancel, bool projectionUnobserved = false)
    {
        var sectionRef = new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(plan.Section.Entity.Handle.ToString())!);
        var views = plan.Views.Select(view => CadDrawingViewLifecycleState345.Change(view, plan.Drawing, tx, args, cancel)).ToArray();
        var changes = new List<StructureChange> { new(0, args.Operations[0].Operation, sectionRef, "section", ((Multicad.Mc3D.HistoryItem)plan.Section.Native).Name, false, null, null, null) };
        changes.AddRange(plan.Views.Select(view => new StructureChange(0, args.Operations[0].Operation, new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(view.Entity.Handle.ToString())!), "drawing_view", ((Multicad.Mc3D.HistoryItem)view.Native).Name, false, null, null, null)));
        var ids = plan.Section.Metadata.GetProperty("top_source_ids").EnumerateArray().Select(value => value.GetString()!).ToArray();
        // The digest depends on the order of the IDs, so the same IDs in a different order give a
        // different hash.
        var result = new SectionCutChange351(0, sectionRef, ((Multicad.McObject)plan.Section.Native).ID.ToString(), plan.Section.Token, views.Select(view => view.view_ref).ToArray(), ids.Length, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(ids, Wire.Json))), "actual_global_section_processing_inventory_separate_from_retained_view_selected_sources");
        const string Rollback = "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";
        return Result.Ok(job.OriginalRequestId, new SectionCutOutput351(args.OperationId, "committed", false, changes.ToArray(), "not_guaranteed", views, new[]{result}), context, projectionUnobserved ? new[] { Rollback, Warning, ProjectionWarning } : new[] { Rollback, Warning });
    }
    /// <summary>
    /// Checks for cancellation first, then fails with RESPONSE_LIMIT_EXCEEDED if the serialized
    /// receipt is larger than 245760 bytes (240 KiB).
    /// </summary>
    static void Bytes(Result result, Action cancel)
    {
        cancel();
        CadSectionCutState351.Require(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 245760, "RESPONSE_LIMIT_EXCEEDED", "Complete Section/view receipt exceeds actual transport bytes; no CAD object count limit is imposed.");
    }
    /// <summary>
    /// Returns true if any view's geometry read throws a Teigha or NotSupported exception, or
    /// returns null or an empty list. Each distinct returned item is disposed once. Reference
    /// equality keeps an object that appears twice from being disposed twice.
    /// </summary>
    static bool Geometry(CadSectionCutState351.Plan plan, Action cancel)
    {
        var unobserved = false;
        foreach (var view in plan.Views)
        {
            cancel();
            List<Multicad.Geometry.EntityGeometry>? geometry;
            try { geometry = view.Native.GetViewGeometry(true, 0); }
            catch (Teigha.Runtime.Exception) { cancel(); unobserved = true; continue; }
            catch (NotSupportedException) { cancel(); unobserved = true; continue; }
            // The finally block disposes the items even when the emptiness check is skipped by an
            // exception.
            try { if (geometry is null || geometry.Count <= 0) unobserved = true; }
            finally { if (geometry is not null) foreach (var item in geometry.Cast<object>().Distinct(ReferenceEqualityComparer.Instance)) if (item is IDisposable disposable) disposable.Dispose(); }
        }
        return unobserved;
    }
    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        CadSectionCutState351.Plan? plan = null;
        McUndoPoint? tracker = null;
        var engaged = false;
        var stage = "preparation";
        // Clears the tracker before stopping it, so a second call does nothing. Dispose still runs
        // if Stop throws.
        void Close() { var current = tracker; tracker = null; if (current is null) return; try { current.Stop(); } finally { current.Dispose(); } }
        // Keeps stage current so that the error details name the last checkpoint reached.
        void Trace(string next) { stage = next; log.Write(job.Operation, job.OriginalRequestId, "section_cut351_checkpoint", 0, next, job.OperationId); }
        // Each read uses its own short transaction, which is closed before the plan is returned.
        CadSectionCutState351.Plan Current(bool admission) { using var tx = state.Document.Database.TransactionManager.StartTransaction(); return CadSectionCutState351.Prepare(args, state, tx, job.CheckCancellation, admission); }
        try
        {
            // The trial receipt passes true for the projection flag, so the size check covers the
            // largest warning set before anything native changes.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction()){ plan = CadSectionCutState351.Prepare(args, state, tx, job.CheckCancellation, true); Bytes(Outcome(plan, args, job, context, tx, job.CheckCancellation, true), job.CheckCancellation); }
            var fresh = Current(true);
            // State counts as clean only if the token, context, layouts, entities, sections and
            // view metadata all match. The body counts must also be equal, and each planned body
            // must have a current body with the same entity, id, model, last, content bytes,
            // geometry and nodes.
            var clean = plan.Section.Token == fresh.Section.Token && CadSectionCutState351.Same(plan.Drawing.Context, fresh.Drawing.Context) && CadSectionCutState351.Same(plan.Drawing.Layouts, fresh.Drawing.Layouts) && CadSectionCutState351.Same(plan.Drawing.Entities, fresh.Drawing.Entities) && CadSectionCutState351.Same(plan.Drawing.Sections, fresh.Drawing.Sections) && CadSectionCutState351.Same(Wire.Element(plan.Drawing.Views.Select(view => view.Metadata)), Wire.Element(fresh.Drawing.Views.Select(view => view.Metadata))) && plan.Drawing.Bodies.Length == fresh.Drawing.Bodies.Length && plan.Drawing.Bodies.All(body => fresh.Drawing.Bodies.Any(current => current.Entity == body.Entity && current.Id == body.Id && current.Model == body.Model && current.Last == body.Last && current.Contents.AsSpan().SequenceEqual(body.Contents) && CadSectionCutState351.Same(current.Geometry, body.Geometry) && CadSectionCutState351.Same(current.Nodes, body.Nodes)));
            CadSectionCutState351.Require(clean, "PRECONDITION_FAILED", "Native Section/view or drawing state changed before tracking.");
            job.CheckCancellation();
            // engaged is set only after Start. A failure before this point reports not_started,
            // and a failure after it reports an unknown outcome.
            tracker = new McUndoPoint(false);
            tracker.Start();
            engaged = true;
            Trace("native_set_vertices");
            var section = plan.Section.Native;
            // Both directions are read before SetVertices and written back after it, so the
            // section keeps them whatever the new vertices do.
            var verticalDirection = section.VerticalDirection;
            var viewingDirection = section.ViewingDirection;
            CadSectionCutState351.Require(section.SetVertices(plan.Edit.SectionLine.Select(point => new Multicad.Geometry.Point3d(point.X, point.Y, point.Z)).ToArray()), "SECTION_UPDATE_FAILED", "Native resident Section rejected the explicit cut line.");
            section.ViewingDirection = viewingDirection;
            section.VerticalDirection = verticalDirection;
            section.DbEntity.Update();
            // The first UpdateAll follows the section update, and the second follows the view
            // updates, so the views regenerate from the already updated section.
            McObjectManager.UpdateAll();
            foreach (var view in plan.Views){ job.CheckCancellation(); view.Native.DbEntity.Update(); }
            McObjectManager.UpdateAll();
            Trace("native_update_returned");
            // Verification reads pass false for admission, unlike the reads taken before tracking.
            var changed = Current(false);
            CadSectionCutState351.Verify(plan, changed, job.CheckCancellation);
            var projectionUnobserved = Geometry(changed, job.CheckCancellation);
            Trace("cut_and_links_verified");
            // The commit starts before the tracker closes. The state is then read and verified
            // again, so the receipt describes what remains after the undo point stops.
            job.BeginCommit();
            Close();
            changed = Current(false);
            CadSectionCutState351.Verify(plan, changed, job.CheckCancellation);
            using var receipt = state.Document.Database.TransactionManager.StartTransaction();
            var result = Outcome(changed, args, job, context, receipt, job.CheckCancellation, projectionUnobserved);
            Bytes(result, job.CheckCancellation);
            // Once the commit is recorded, the catch block returns the recorded result instead of
            // an error, even if a later step such as the trace throws.
            job.RecordCommit(result);
            Trace("commit_recorded");
            return result;
        }
        catch (Exception exception)
        {
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? cleanupException = null;
            // A failure while closing is kept rather than thrown, and it makes the outcome
            // unknown.
            try { Close(); } catch (Exception exception2) { cleanupException = exception2; }
            // Any failure after native editing began, or any cleanup failure, is reported as
            // WRITE_OUTCOME_UNKNOWN with the generic inspection message. The underlying code and
            // message are still kept in the details.
            var unknown = engaged || cleanupException is not null;
            // Domain errors keep their own code, cancellations become CANCELLED, and everything
            // else becomes SECTION_CUT_FAILED.
            var code = exception is DomainException domain ? domain.Error.code : exception is OperationCanceledException ? "CANCELLED" : "SECTION_CUT_FAILED";
            var message = exception.Message;
            // The message is cut to its first 512 characters. For example, a 700-character message
            // keeps characters 0 to 511.
            if (message.Length > 512) message = message[..512];
            // The section and view fields are null when the failure came before a plan existed.
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code, unknown ? "Native retained cut editing started but remains unverified. Inspect the same Section/views and source body state before another write; preserve the exact request and do not repeat it with a new operation_id." : message, unknown ? "unknown" : "not_started", context, new { code = code, stage = stage, message = message, section = plan?.Edit.SectionId, views = plan?.Views.Select(view => view.Id.ToString()).ToArray(), cleanup = cleanupException?.GetType().Name }) with { warnings = new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."} };
        }
    }
}
