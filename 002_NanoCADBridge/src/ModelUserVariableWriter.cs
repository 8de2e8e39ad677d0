/*
 * Creates one document-level user variable through the MultiCAD variables manager, using a
 * top-level native solid as context, then checks that the model's other recorded state is
 * unchanged. Preflight confirms the MultiCAD assemblies are loaded and runs Resolve without
 * writing anything. Execute runs Resolve again in a short transaction, starts an undo point, calls
 * AddVariable, refreshes objects and calls Verify twice: once before BeginCommit and once after
 * the undo point is closed. Resolve captures a parameter snapshot, and Verify compares a fresh
 * snapshot against it. Once creation has begun, any failure is reported as an unknown outcome
 * rather than a clean error.
 */
#nullable enable
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Exception = System.Exception;

namespace NanoCADBridge;

internal static class ModelUserVariableWriter
{
    /// <summary>
    /// Returns true when any operation is a ModelUserVariableEdit, but Resolve and Execute cast
    /// args.Operations.Single(), so a batch holding more than one operation throws there.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelUserVariableEdit);

    private static void Need(bool ok, string code, string message)
    { if (!ok) throw new DomainException(code, message, false, null); }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
    {
        // Only looks at assemblies already present in the AppDomain, compared case-insensitively;
        // nothing is loaded here.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes"),
            "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        // The returned Binding is discarded, so Preflight performs every check, snapshot capture
        // and name-conflict test without writing.
        Resolve(args, state, tx, cancel);
    }

    /// <summary>
    /// Keeps the resolved solid, the read arguments and the snapshot taken before the write, so
    /// later captures use identical arguments and have a fixed baseline.
    /// </summary>
    private sealed record Binding(Mc3dSolid Body, ModelParameterArguments ReadArgs, JsonElement Before);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
    {
        var edit = (ModelUserVariableEdit)args.Operations.Single();
        var database = state.Document.Database;
        // The model-space id is used twice: the current space must equal it, and the solid's owner
        // must equal it.
        var model = ((BlockTable)tx.GetObject(database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        Need(database.CurrentSpaceId == model, "OUT_OF_SCOPE", "Activate Model Space.");
        var active = McDocument.ActiveDocument;
        // Both paths are normalized with GetFullPath and compared case-insensitively, so the
        // MultiCAD active document must be the same file as the bridge document; unnamed drawings
        // fail.
        Need(state.Document.IsNamedDrawing && active is not null && !string.IsNullOrWhiteSpace(active.Path) &&
            string.Equals(Path.GetFullPath(active.Path), Path.GetFullPath(state.Document.Name),
                StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH", "Use the matching named drawing.");
        var id = CadStructureWriter.Find(database, edit.Handles.Single());
        // The exact-type check rejects subclasses of Solid3d, and the owner check rejects solids
        // nested in blocks.
        if (tx.GetObject(id, OpenMode.ForRead) is not Solid3d solid ||
            solid.GetType() != typeof(Solid3d) || solid.OwnerId != model || solid.IsNull)
            throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Use a top-level native model solid as network context.", false, null);
        // Maps the database handle to a MultiCAD id in the active document; the next check
        // requires that the object found carries that same id back.
        var mc = McObjectId.FromHandle(id.Handle.Value, active!.ID);
        var body = mc.GetObjectOfType<Mc3dSolid>();
        Need(body is not null && body.ID == mc, "OBJECT_IDENTITY_MISMATCH", "Model identity is unavailable.");
        var readArgs = new ModelParameterArguments(args.BridgeId, args.DocumentId, args.ExpectedRevision,
            args.OperationId, args.Units, edit.Handles.Single(), "unused", "unused_read_context", 1d, null, false, null);
        var before = ModelParameterSnapshot.Capture(readArgs, state, cancel);
        ModelParameterSnapshot.Healthy(before);
        var budget = new ModelInventoryBudget(cancel);
        // Every existing variable is passed to a ModelInventoryBudget built with the cancel
        // callback before the name check runs.
        foreach (var var in before.GetProperty("variables").EnumerateArray()) budget.Add(var);
        // The comparison ignores case, so a request for "width" conflicts with an existing
        // "Width".
        Need(!before.GetProperty("variables").EnumerateArray().ToArray().Any(v =>
            string.Equals(v.GetProperty("name").GetString(), edit.Name, StringComparison.OrdinalIgnoreCase)), "NAME_CONFLICT",
            "Another native variable has that name.");
        // The manager is opened only to prove it is available and is disposed when Resolve
        // returns; Execute opens its own with the same cast value.
        using var manager = body!.DbEntity.Document.GetDocumentVariablesManager((Constraint2dNetType)2);
        Need(manager is not null, "CAPABILITY_UNAVAILABLE", "MCS variable manager unavailable.");
        return new Binding(body, readArgs, before);
    }

    private static JsonElement Verify(ModelUserVariableEdit edit, DocumentState state, Binding binding, McObjectId id, Action? cancel = null)
    {
        Need(!id.IsNull, "MODEL_UPDATE_FAILED", "Native variable creation returned no identity.");
        var after = ModelParameterSnapshot.Capture(binding.ReadArgs, state, cancel);
        ModelParameterSnapshot.Healthy(after);
        // Each listed section must be equivalent between the two snapshots, so a variable creation
        // that touched geometry or history is rejected.
        foreach (var unchanged in new[] { "handles", "native", "owner", "body", "last_item", "nodes", "external_sources" })
            Need(ModelParameterSnapshot.Equivalent(binding.Before.GetProperty(unchanged), after.GetProperty(unchanged)),
                "MODEL_STATE_UNAVAILABLE", "Creating an unused variable changed model geometry or history.");
        // Despite the name, this dictionary is built from the after snapshot and keyed by mc_id
        // without regard to case; a repeated mc_id makes ToDictionary throw. With 3 variables
        // before, exactly 4 must exist now.
        var beforeItems = after.GetProperty("variables").EnumerateArray().ToDictionary(v => v.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        var oldItems = binding.Before.GetProperty("variables").EnumerateArray().ToArray();
        Need(beforeItems.Count == oldItems.Length + 1, "MODEL_STATE_UNAVAILABLE",
            "Exactly one new variable must appear.");
        foreach (var old in oldItems)
            Need(beforeItems.TryGetValue(old.GetProperty("mc_id").GetString()!, out var current) &&
                ModelParameterSnapshot.Equivalent(old, current), "MODEL_STATE_UNAVAILABLE",
                "An existing variable changed while creating an unused driver.");
        // The new variable is located by the identity's ToString form, which must match the
        // snapshot's mc_id key.
        Need(beforeItems.TryGetValue(id.ToString(), out var created), "MODEL_STATE_UNAVAILABLE",
            "Created identity is absent from the document inventory.");
        // Unlike the conflict check, this name comparison is case-sensitive. A null host_object_id
        // marks the variable as document-owned.
        Need(created.GetProperty("name").GetString() == edit.Name && created.GetProperty("type").GetString() == "User" &&
            created.GetProperty("host_object_id").ValueKind == JsonValueKind.Null, "MODEL_STATE_UNAVAILABLE",
            "New variable does not have the expected name, User type and document ownership.");
        Need(created.GetProperty("value_available").GetBoolean() &&
            ModelParameterSnapshot.Near(created.GetProperty("value").GetDouble(), edit.Value), "MODEL_UPDATE_FAILED",
            "New variable value differs from the request.");
        // The evaluator's resolver throws, so the stored expression must be a literal: it must
        // have no references and must evaluate near the requested value.
        var expression = ModelArithmetic.ParseStored(created.GetProperty("expression").GetString(), cancel);
        Need(expression.References.Length == 0 && ModelParameterSnapshot.Near(
            expression.Evaluate(_ => throw new InvalidOperationException()), edit.Value), "MODEL_UPDATE_FAILED",
            "New variable expression is not the requested constant.");
        // Both consumer lists must be present as arrays and empty; a missing or non-array property
        // fails as well.
        foreach (var unused in new[] { "downstream_variables", "downstream_objects" })
            Need(created.GetProperty(unused).ValueKind == JsonValueKind.Array && created.GetProperty(unused).GetArrayLength() == 0,
                "MODEL_STATE_UNAVAILABLE", "An unused new variable has unknown or unexpected consumers.");
        Need(created.GetProperty("value_unit").GetString() == "native_variable_units", "MODEL_STATE_UNAVAILABLE",
            "New variable must be non-angular.");
        return created;
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        McUndoPoint? tracker = null;
        var created = false;
        var stage = "preparation";
        // Clears tracker before stopping it, so a second call does nothing; Dispose runs even when
        // Stop throws.
        void Close()
        {
            var current = tracker; tracker = null;
            if (current is not null) { try { current.Stop(); } finally { current.Dispose(); } }
        }
        // Records the stage that the error payload reports and writes a checkpoint to the log.
        void Trace(string point)
        { stage = point; log.Write(job.Operation, job.OriginalRequestId, "model_user_variable_checkpoint", 0, point, job.OperationId); }
        var identity = McObjectId.Null;
        try
        {
            var edit = (ModelUserVariableEdit)args.Operations.Single();
            Binding binding;
            // The transaction serves only the checks in Resolve and is disposed without Commit.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                binding = Resolve(args, state, tx, job.CheckCancellation);
            job.CheckCancellation();
            tracker = new McUndoPoint(false);
            tracker.Start();
            using (var manager = binding.Body.DbEntity.Document.GetDocumentVariablesManager((Constraint2dNetType)2))
            {
                Need(manager is not null, "CAPABILITY_UNAVAILABLE", "MCS manager unavailable.");
                job.CheckCancellation();
                // Set before AddVariable, so any failure from this point on is reported as
                // WRITE_OUTCOME_UNKNOWN.
                created = true;
                Trace("create_before");
                // "R" with the invariant culture gives a culture-independent round-trip string,
                // for example 0.1 becomes "0.1" even under a comma-decimal locale.
                identity = manager!.AddVariable(edit.Name, edit.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            Trace("create_returned");
            // Refreshes objects so the following snapshot can observe the new variable.
            McObjectManager.UpdateAll();
            job.CheckCancellation();
            // This first verification runs while the undo point is still open, and its result is
            // discarded; the second, after Close, supplies the stored expression for the result.
            Verify(edit, state, binding, identity, job.CheckCancellation);
            job.BeginCommit();
            Close();
            var final = Verify(edit, state, binding, identity, job.CheckCancellation);
            var reference = new EntityRef(args.BridgeId, args.DocumentId, edit.Handles.Single());
            // No entities are reported as added or modified; the change appears only under
            // model_variables_created, referencing the context solid.
            var result = Result.Ok(job.OriginalRequestId, new ModifiedEntities(args.OperationId, "committed", false,
                Array.Empty<EntityRef>(), Array.Empty<EntityRef>(), Array.Empty<EntityRef>(),
                Array.Empty<CopyMapping>(), "not_guaranteed",
                model_variables_created: new[] { new ModelUserVariableChange(reference, identity.ToString(), edit.Name,
                    final.GetProperty("expression").GetString()!, edit.Value, "native_variable_units") }), context,
                new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." });
            job.RecordCommit(result); Trace("commit_recorded");
            return result;
        }
        catch (Exception exception)
        {
            // If a commit was already recorded before the exception, for example one thrown by the
            // final Trace, that result is returned instead of an error.
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? cleanup = null;
            // A failure while closing the undo point is kept rather than thrown, and it makes the
            // outcome ambiguous.
            try { Close(); } catch (Exception later) { cleanup = later; }
            // For example, a cancellation before AddVariable with a clean Close returns CANCELLED
            // with "not_started"; any failure after created is set returns WRITE_OUTCOME_UNKNOWN
            // with "unknown".
            var ambiguous = created || cleanup is not null;
            var code = exception is DomainException domain ? domain.Error.code : exception is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED";
            return job.Error(ambiguous ? "WRITE_OUTCOME_UNKNOWN" : code, ambiguous
                ? "Native user variable creation was not verified; no rollback is claimed. Inspect the affected variable network before dependent edits."
                : exception.Message, ambiguous ? "unknown" : "not_started", context,
                new { code, stage, exception = exception.Message, identity = identity.IsNull ? null : identity.ToString(), cleanup = cleanup?.GetType().Name })
                with
            { warnings = new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." } };
        }
    }
}
