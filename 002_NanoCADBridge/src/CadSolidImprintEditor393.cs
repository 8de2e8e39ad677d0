/*
 * Applies one request that imprints existing Model Space curves onto one Model Space solid.
 * Resolve checks the request, the target body, its layer, its topology token and each source
 * curve's token. It packs the captured before-states into a Binding. Preflight runs only that
 * check, while Execute reuses the Binding through every later phase. Execute makes detached native
 * copies of the curves and imprints each copy onto the body. After every call it re-checks that
 * the sources and the body's root data are unchanged, then commits, refreshes documentation,
 * re-reads topology in a fresh transaction and returns a committed result or a classified error.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static partial class CadSolidImprintEditor393
{
    /// <summary>
    /// Seeds Execute's warning list, so both the success result and the error report carry this
    /// scope note.
    /// </summary>
    private const string Scope = "NATIVE_SOLID_IMPRINT: Native curves mark the retained body in their actual WCS positions. A completed call does not promise a new selectable face or a volume change. No persistent source association or model feature was created; reacquire actual topology before later face editing. Original curve identity/geometry/appearance and observed root data are retained; opaque owned private payloads are not deeply verified.";

    /// <summary>
    /// Throws a DomainException with the given code and text when ok is false; the attribute tells
    /// nullable flow analysis that ok holds after a normal return.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string text)
    { if (!ok) throw new DomainException(code, text); }
    /// <summary>
    /// A null id fails the first test, so the later checks never run on it.
    /// </summary>
    private static bool Live(ObjectId id)
    { return !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased; }
    private static string Id(ObjectId id)
    { return Validation.NormalizeHandle(id.Handle.ToString()); }
    internal static bool Handles(ModifyArguments args)
    { return args.Operations.Any(value => value is SolidImprintEditSpec393); }
    /// <summary>
    /// The reader gets no cancellation token, so cancellation comes only through the cancel
    /// delegate; only the snapshot token and the face and edge counts are kept.
    /// </summary>
    private static SolidImprintTopology393 Topology(Solid3d body, EntityRef reference, Action cancel)
    {
        var topology = Wire.Element(SolidTopologyReader.Capture(body, reference, CancellationToken.None, cancel));
        return new((string)topology.GetProperty("snapshot_token").GetString()!, topology.GetProperty("faces").GetArrayLength(), topology.GetProperty("edges").GetArrayLength());
    }
    /// <summary>
    /// Checks the id is live and an Entity before the shared path check, so a missing curve fails
    /// with OBJECT_NOT_FOUND.
    /// </summary>
    private static Curve Curve(ObjectId id, ObjectId model, Database db, Transaction tr, Action cancel)
    { cancel(); Need(Live(id) && tr.GetObject(id, OpenMode.ForRead) is Entity, "OBJECT_NOT_FOUND", "A retained native imprint curve is no longer available."); return CadSolidFacePath389.CheckPath((Entity)tr.GetObject(id, OpenMode.ForRead), db, model, cancel, "Solid imprint"); }
    /// <summary>
    /// The imprint target: a live exact native Solid3d owned by Model Space in this database, with
    /// a nonempty body.
    /// </summary>
    private static Solid3d Body(ObjectId id, ObjectId model, Database db, Transaction tr, Action cancel)
    {
        cancel();
        // The exact type test rejects Solid3d subclasses, and comparing unmanaged database
        // pointers rejects a solid opened from another database.
        Need(Live(id) && tr.GetObject(id, OpenMode.ForRead) is Solid3d body && body.GetType() == typeof(Solid3d) && body.OwnerId == model && body.Database?.UnmanagedObject == db.UnmanagedObject && !body.IsNull, "UNSUPPORTED_ENTITY_TYPE", "Native imprint targets one live nonempty top-level Model Space solid.");
        return (Solid3d)tr.GetObject(id, OpenMode.ForRead);
    }
    /// <summary>
    /// Before holds the shape, metadata and display state captured at resolve time, which Sources
    /// later compares against.
    /// </summary>
    private sealed record Source(ObjectId Id, SolidImprintCurve393 Input, CadSolidFacePath389.State Before);
    private sealed record Binding(SolidImprintEditSpec393 Edit, ObjectId Target, ObjectId Model, bool Documented, JsonElement Root, SolidImprintTopology393 Topology, Source[] Sources);
    /// <summary>
    /// Only reads and throws; it opens nothing for write, so Preflight can run it without changing
    /// the drawing.
    /// </summary>
    private static Binding Resolve(ModifyArguments args, DocumentState state, Transaction tr, Action cancel)
    {
        // The list pattern passes only when the request holds exactly one operation and that
        // operation is an imprint spec.
        Need(args.Operations is [SolidImprintEditSpec393], "INVALID_ARGUMENT", "Native imprint must be the sole operation in its request.");
        WriteSpace.Check(args);
        Need(args.TargetSpace == "model", "OUT_OF_SCOPE", "Native solid imprint edits Model Space only.");
        var edit = (SolidImprintEditSpec393)args.Operations[0];
        var db = state.Document.Database;
        var model = CadWriteSpace.Resolve(db, tr, "model");
        // Only the first handle in edit.Handles is used as the target.
        var target = CadStructureWriter.Find(db, edit.Handles[0]);
        var body = Body(target, model, db, tr, cancel);
        var layer = (LayerTableRecord)tr.GetObject(body.LayerId, OpenMode.ForRead);
        // The layer must sit in this database's layer table, must not be xref-dependent and must
        // not be locked.
        Need(layer.OwnerId == db.LayerTableId && !layer.IsDependent && !layer.IsLocked, "LAYER_UNAVAILABLE", "The imprint target layer must be local and unlocked.");
        // Execute uses this flag to decide whether to capture and later refresh documentation.
        bool documented = CadSolidEditor.CheckSource(body, db, cancel);
        var reference = new EntityRef(args.BridgeId, args.DocumentId, Id(target));
        var current = Topology(body, reference, cancel);
        // A token taken from an older topology read makes the whole request fail before any source
        // is examined.
        Need(current.snapshot_token == edit.TopologyToken, "STALE_TOPOLOGY", "Reacquire the target's current native topology before imprinting.");
        var sources = new List<Source>();
        // One budget, built with the request's cancel delegate, receives the captured states of
        // all sources in turn.
        var budget = new ModelInventoryBudget(cancel);
        foreach (var source in edit.SourceCurves)
        {
            cancel();
            var sourceId = CadStructureWriter.Find(db, source.Handle);
            // Only the source that is the target itself is rejected here.
            Need(sourceId != target, "INVALID_ARGUMENT", "The imprint source cannot be the target solid.");
            var path = Curve(sourceId, model, db, tr, cancel);
            // Each source must still match the curve token the caller supplied for it.
            CadRetainedSolidPath392.RequireCurrentToken(path, source.CurveToken, cancel);
            var before = CadSolidFacePath389.Capture(path, cancel);
            budget.Add((before.Shape, before.Metadata, before.Display));
            sources.Add(new(sourceId, source, before));
        }
        // The body's root state is captured here, and RetainedBody compares against it after every
        // native call.
        return new(edit, target, model, documented, CadSolidStockEditor353.RootState(body, cancel), current, [.. sources]);
    }
    /// <summary>
    /// A null cancel becomes a no-op, and the Binding is discarded.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
    { Resolve(args, state, tr, cancel ?? (() => {})); }
    /// <summary>
    /// Raises NATIVE_IMPRINT_SOURCE_CHANGED if a source is no longer the same live object in this
    /// database, is no longer owned by Model Space, or has any shape, metadata or display
    /// difference. Execute's catch treats that code as meaning native work may have touched the
    /// document.
    /// </summary>
    private static void Sources(Binding binding, Database db, Transaction tr, Action cancel)
    {
        foreach (var source in binding.Sources)
        {
            cancel();
            Need(Live(source.Id) && tr.GetObject(source.Id, OpenMode.ForRead) is Entity entity && entity.ObjectId == source.Id && entity.OwnerId == binding.Model && entity.Database?.UnmanagedObject == db.UnmanagedObject, "NATIVE_IMPRINT_SOURCE_CHANGED", "Native imprint lost or re-owned a retained original curve.");
            var after = CadSolidFacePath389.Capture(Curve(source.Id, binding.Model, db, tr, cancel), cancel);
            Need(ModelParameterSnapshot.Equivalent(source.Before.Shape, after.Shape)
                && ModelParameterSnapshot.Equivalent(source.Before.Metadata, after.Metadata)
                && ModelParameterSnapshot.Equivalent(source.Before.Display, after.Display), "NATIVE_IMPRINT_SOURCE_CHANGED", "Native imprint changed retained source geometry, identity, appearance or observed root data.");
        }
    }
    /// <summary>
    /// Fails with OBJECT_IDENTITY_MISMATCH when the root state no longer matches the one captured
    /// in Resolve.
    /// </summary>
    private static void RetainedBody(Binding binding, Solid3d body, Action cancel)
    {
        CadSolidEditor.CheckGeometry(body, cancel);
        Need(ModelParameterSnapshot.Equivalent(binding.Root, CadSolidStockEditor353.RootState(body, cancel)), "OBJECT_IDENTITY_MISMATCH", "Native imprint changed the retained body's root identity, appearance, XData or dependency identities.");
    }
    /// <summary>
    /// The token-change flag is true only when the before and after snapshot tokens differ. The
    /// only modified entity reported is the target, and the geometric delta is marked
    /// not_guaranteed.
    /// </summary>
    private static Result Outcome(ModifyArguments args, Binding binding, SolidImprintTopology393 after, int completed, WriteJob job, ReadContext context, IEnumerable<string> warnings)
    {
        var targetRef = new EntityRef(args.BridgeId, args.DocumentId, Id(binding.Target));
        var sources = binding.Sources.Select(value => new SolidImprintSource393(new EntityRef(args.BridgeId, args.DocumentId, Id(value.Id)), value.Input.CurveToken)).ToArray();
        var change = new SolidImprintChange393(0, targetRef, sources, binding.Topology, after, binding.Topology.snapshot_token != after.snapshot_token, completed, "Actual native topology of the retained body before imprint and following commit/documentation refresh. Counts and token change are observations, not a geometric delta guarantee. No persistent source association or feature is created; reacquire topology before selecting later faces.");
        return Result.Ok(job.OriginalRequestId, new ModifiedEntities(args.OperationId, "committed", false, [targetRef], [], [], [], "not_guaranteed", solid_imprint_changes: [change]), context, [.. warnings]);
    }
    /// <summary>
    /// phase names the last stage reached; a failure reports it, and it goes into the checkpoint
    /// log.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        Transaction? tr = null; var detached = new List<Curve>();
        // sourceTouched and committed mark points after which a failure can no longer be reported
        // as not started.
        Binding? binding = null; bool sourceTouched = false, committed = false; int completed = 0; string phase = "source_read"; Exception? failure = null;
        var warnings = new List<string>
        {
            "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
            Scope
        };
        try
        {
            var db = state.Document.Database;
            tr = db.TransactionManager.StartTransaction();
            binding = Resolve(args, state, tr, job.CheckCancellation);
            // Documentation is captured before any write, so the refresh after commit has a
            // pre-imprint snapshot.
            var documentation = binding.Documented ? DirectSolidDocumentation.Capture(state.Document, [Id(binding.Target)], job.CheckCancellation) : null;
            var target = Body(binding.Target, binding.Model, db, tr, job.CheckCancellation);
            // Final affordable proof before native detached curve copies.
            SerializedCapacity357.Check(Outcome(args, binding, binding.Topology, binding.Sources.Length, job, context, warnings), 229376L, job.CheckCancellation);
            // Reference and detached-copy proof: the target, each source, then
            // each native copy is checked against all previously seen native
            // addresses.
            var natives = new HashSet<nint> { target.UnmanagedObject };
            foreach (var source in binding.Sources) natives.Add(Curve(source.Id, binding.Model, db, tr, job.CheckCancellation).UnmanagedObject);
            phase = "detached_curve_copies";
            foreach (var source in binding.Sources)
            {
                job.CheckCancellation();
                var curve = Curve(source.Id, binding.Model, db, tr, job.CheckCancellation);
                // Each copy is made from a freshly reopened resident curve, then appended to
                // detached, which the cleanup disposes.
                var copy = (Curve)CadContourBudget344.Detached(curve);
                Need(!natives.Contains(copy.UnmanagedObject), "UNSAFE_NATIVE_CLONE", "Native imprint curve copies must have actual distinct detached native addresses.");
                natives.Add(copy.UnmanagedObject);
                detached.Add(copy);
                // The copy's stable shape must match the source's before-shape. The spline flag is
                // true only when both the original and the copy are exactly Spline, and Require
                // may add to warnings.
                CadCurveCopyGeometry417.Require(source.Before.Shape, CadRetainedSolidPath392.StableShape(copy, job.CheckCancellation), curve.GetType() == typeof(Spline) && copy.GetType() == typeof(Spline), ModelParameterSnapshot.Equivalent, "NATIVE_PATH_CLONE_MISMATCH", "The detached imprint curve does not retain complete observed native source geometry.", "resident_imprint_path", job.CheckCancellation, warnings);
            }
            // Runs a last check of the sources and the body before the target is opened for write.
            Sources(binding, db, tr, job.CheckCancellation); RetainedBody(binding, target, job.CheckCancellation); job.CheckCancellation();
            // Set before the first native call, so any later failure reports an unknown outcome
            // instead of not started.
            phase = "native_imprint"; sourceTouched = true;
            target = (Solid3d)tr.GetObject(binding.Target, OpenMode.ForWrite);
            foreach (var copy in detached)
            {
                job.CheckCancellation();
                // completed counts only calls that returned; it appears in both the result and the
                // error details.
                target.ImprintEntity(copy); completed++;
                // Revalidate both sides after each native call.
                Sources(binding, db, tr, job.CheckCancellation);
                RetainedBody(binding, target, job.CheckCancellation);
            }
            // The capture result is discarded, but a failing topology read on the written body
            // still stops the run before commit.
            _ = Topology(target, new EntityRef(args.BridgeId, args.DocumentId, Id(binding.Target)), job.CheckCancellation);
            // committed is set before tr.Commit, so a throwing commit is still reported as
            // unknown. Setting tr to null stops the cleanup from disposing it a second time.
            phase = "native_commit"; job.CheckCancellation(); job.BeginCommit(); committed = true; tr.Commit(); tr.Dispose(); tr = null;
            if (documentation is not null) { phase = "documentation_refresh"; DirectSolidDocumentation.RefreshAndVerify(state.Document, documentation, null); }
            phase = "committed_readback";
            // Measured reads use their own transaction before exposing success.
            SolidImprintTopology393 after;
            using (var read = db.TransactionManager.StartTransaction())
            {
                // Cancellation is no longer honored after commit, so every read here gets a no-op
                // delegate.
                var observed = Body(binding.Target, binding.Model, db, read, () => { });
                RetainedBody(binding, observed, () => { }); Sources(binding, db, read, () => { });
                after = Topology(observed, new EntityRef(args.BridgeId, args.DocumentId, Id(binding.Target)), () => {});
            }
            // The native calls can finish without changing the topology; in that case only a
            // warning is added, not an error.
            if (after.snapshot_token == binding.Topology.snapshot_token)
                warnings.Add("IMPRINT_TOPOLOGY_UNCHANGED: Native calls completed, but the observed topology token is unchanged. Do not infer a new face region; inspect actual contact and current faces before a later edit.");
            var outcome = Outcome(args, binding, after, completed, job, context, warnings);
            // Uses a second, larger limit (237568 against the earlier 229376) for the real
            // outcome. RecordCommit is the last step, so job.CommittedResult is set only on full
            // success.
            SerializedCapacity357.Check(outcome, 237568L, () => {}); job.RecordCommit(outcome);
        }
        catch (Exception ex) { failure = ex; if (ex is DomainException de && de.Error.code == "NATIVE_IMPRINT_SOURCE_CHANGED") sourceTouched = true; }
        Exception? cleanup = null;
        // Copies are disposed in reverse order of creation. Only the first cleanup exception is
        // kept, and the later disposals still run.
        for (int i = detached.Count - 1; i >= 0; i--) { try { detached[i].Dispose(); } catch (Exception ex) { cleanup ??= ex; } }
        try { tr?.Dispose(); } catch (Exception ex) { cleanup ??= ex; }
        var committedResult = job.CommittedResult;
        // A recorded commit is returned even if cleanup failed afterwards; a cleanup failure only
        // appends a warning and records the result again.
        if (committedResult is not null)
        {
            if (cleanup is not null) { committedResult = committedResult with { warnings = [.. committedResult.warnings, "POST_COMMIT_CLEANUP_FAILED: Native imprint commit is recorded; inspect the retained body and sources before further mutation."] }; job.RecordCommit(committedResult); }
            return committedResult;
        }
        // Example: a cancel before native work gives CANCELLED with state not_started, while the
        // same cancel after sourceTouched is set gives WRITE_OUTCOME_UNKNOWN.
        var code = failure is DomainException dex ? dex.Error.code : failure is OperationCanceledException ? "CANCELLED" : "NATIVE_IMPRINT_FAILED";
        bool outcomeUnknown = sourceTouched || committed || cleanup is not null;
        log.Write(job.Operation, job.OriginalRequestId, "write_checkpoint", 0, phase, job.OperationId);
        // The source handles are read from the raw request, so they are reported even when Resolve
        // failed and binding is null.
        return job.Error(outcomeUnknown ? "WRITE_OUTCOME_UNKNOWN" : code, outcomeUnknown ? "Native imprint started, a retained source changed, commit was attempted or cleanup failed; preserve this exact request and inspect actual state before further writes. Do not repeat with a new operation_id." : failure?.Message ?? "Native imprint did not start.", outcomeUnknown ? "unknown" : "not_started", context, new { code, stage = phase, completed_native_imprints = completed, target = binding == null ? null : new EntityRef(args.BridgeId, args.DocumentId, Id(binding.Target)), source_curves = args.Operations.OfType<SolidImprintEditSpec393>().SelectMany(value => value.SourceCurves).Select(value => value.Handle).ToArray(), system_code = failure is Teigha.Runtime.Exception te ? te.ErrorStatus.ToString() : null, failure_details = failure is DomainException f ? f.Error.details : null, cleanup_exception = cleanup?.GetType().FullName }) with { warnings = [.. warnings] };
    }
}
