/*
 * Changes the wall thickness of one inward shell feature on a MultiCAD 3D body in model space,
 * then checks the result. Preflight and Execute both call Resolve. Resolve checks the request, the
 * active named document, the top-level solid, its layer, the expected last history item, the
 * shell's health, its opening faces and its current thickness, then captures everything into a
 * Binding. Execute opens an undo point and writes the value either directly or through the shell's
 * native driver variable. It rebuilds the body and runs Verify against the Binding twice, once
 * before and once after commit begins. Any failure after native work starts is reported as an
 * unknown outcome instead of a specific error code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Exception = System.Exception;

namespace NanoCADBridge;

/// <summary>Native MultiCAD shell thickness edit.</summary>
internal static class ModelShellThicknessWriter
{
    /// <summary>
    /// This is true if any operation is a shell thickness spec, but Resolve then rejects the
    /// request unless that spec is the only operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelShellThicknessSpec);

    /// <summary>
    /// Throws a DomainException whose code Execute's catch block passes back to the caller.
    /// DoesNotReturnIf(false) tells flow analysis that the condition holds on the lines after the
    /// call.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message)
    {
        if (!ok) throw new DomainException(code, message);
    }

    /// <summary>
    /// Looks up the model space record id through the block table, using the caller's transaction.
    /// </summary>
    private static ObjectId Model(Database db, Transaction tx) => ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];

    /// <summary>
    /// Opens its own transaction, so it can run while another transaction is open or after that
    /// transaction has closed. The set of ids owned directly by model space serves as the inventory
    /// for spotting added or removed entities.
    /// </summary>
    private static HashSet<ObjectId> TopLevel(DocumentState state)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        return ((BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), OpenMode.ForRead))
            .Cast<ObjectId>().ToHashSet();
    }

    /// <summary>Resolves one exact healthy inward shell and its native wall thickness driver.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModelShellThicknessSpec edit, ModifyArguments args, DocumentState state,
        Transaction tx, Action? cancel = null)
    {
        Need(args.Operations.Length == 1, "INVALID_ARGUMENT", "Native shell thickness change must be the sole operation.");
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only assemblies that are already loaded are checked by name. Nothing is loaded here.
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD runtime must already be loaded.");
        var db = state.Document.Database; var model = Model(db, tx);
        Need(db.CurrentSpaceId == model, "OUT_OF_SCOPE", "Activate Model Space.");
        var doc = McDocument.ActiveDocument;
        // The MultiCAD active document and the bridge document must resolve to the same full path,
        // compared case-insensitively. Unnamed drawings fail this check.
        Need(state.Document.IsNamedDrawing && doc is not null && !string.IsNullOrWhiteSpace(doc.Path) &&
            string.Equals(Path.GetFullPath(doc.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase),
            "DOCUMENT_CONTEXT_MISMATCH", "Native shell edit requires this exact active named DWG.");
        var id = CadStructureWriter.Find(db, edit.Handles[0]);
        var source = tx.GetObject(id, OpenMode.ForRead) as Solid3d;
        // The exact type check excludes subclasses of Solid3d. The owner check excludes bodies
        // nested inside blocks.
        Need(source is not null && source.GetType() == typeof(Solid3d) && source.OwnerId == model && !source.IsNull,
            "UNSUPPORTED_ENTITY_TYPE", "Select one nonempty top-level Mc3dSolid representation.");
        var layer = (LayerTableRecord)tx.GetObject(source!.LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent, "LAYER_UNAVAILABLE", "Body layer is unavailable.");
        // The MultiCAD id is built from the database handle value and the active document id.
        // Matching LastPartItemID against ExpectedLastItemId fails the request if any history item
        // was added since the caller read the body.
        var oid = McObjectId.FromHandle(id.Handle.Value, doc!.ID); var body = oid.GetObjectOfType<Mc3dSolid>();
        Need(body is not null && body.ID == oid && body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase),
            "PRECONDITION_FAILED", "Body or terminal history item changed.");
        var history = ModelInventoryBudget.History(body, cancel); Need(history.Count > 0, "HISTORY_UNAVAILABLE", "Native shell history is unavailable.");
        // SingleOrDefault throws if the feature id matches more than one history entry. If nothing
        // matches, the result is null and the IsNull test below rejects it.
        var feature = history.SingleOrDefault(id => id.ToString().Equals(edit.FeatureId, StringComparison.OrdinalIgnoreCase));
        var thickness = feature.GetObjectOfType<ThicknessFeature>();
        var views = ModelViewFollowers.Resolve(body, [.. history], cancel, true);
        // A null SurfaceId limits the edit to body shells rather than surface-based thickening,
        // and only the Inward direction is accepted.
        Need(!feature.IsNull && thickness is not null && thickness.HostSolidID == body.ID && !thickness.IsSuppressed &&
            thickness.Status.ToString() == "Ok" && thickness.SurfaceId.IsNull && thickness.Direction == FeatureExtentDirection.Inward,
            "OUT_OF_SCOPE", "Select one healthy inward body shell.");
        // The opening faces must be non-empty, distinct and owned by this body. They are kept so
        // Verify can require the same set after the rebuild.
        var openings = thickness.OutFaces?.ToArray() ?? [];
        Need(openings.Length > 0 && openings.Distinct().Count() == openings.Length &&
            openings.All(face => face.IsFace && face.ParentId == body.ID), "MODEL_STATE_UNAVAILABLE", "Shell does not retain distinct opening faces owned by this body.");
        // The same null face id is used when reading here, when writing in Execute and when
        // checking in Verify, so all three deal with one value.
        var current = thickness.GetFaceThickness(McObjectId.Null);
        // Non-finite values are rejected before the tolerance comparison with expected_thickness.
        Need(double.IsFinite(current) && ModelParameterSnapshot.Near(current, edit.ExpectedThickness), "PRECONDITION_FAILED", "Current native wall thickness differs from expected_thickness.");
        // More than one observed parameter throws. When there is none, Execute writes the
        // thickness directly and these driver validations are skipped.
        var parameter = ModelShellParameter412.Observe(thickness, cancel).SingleOrDefault();
        if (parameter is not null)
        {
            ModelShellParameter412.ValidateRequested(thickness, parameter.Role, edit.Thickness);
            ModelNumericDriverEditor.Validate(thickness, parameter.Variable, edit.Thickness, edit.ReplaceDriverFormulas);
            ModelNumericDriverEditor.ValidateChangeScope(thickness, parameter.Variable, edit.Thickness, body, [.. history], views, cancel);
        }
        // For each variable hosted by this shell, records the expression it should have after the
        // edit and its name. Only the thickness variable gets a new expression: a retained form
        // from the driver editor, or else the new value in round-trip invariant text (for example
        // 2.5 becomes "2.5"). Other variables keep their current expression.
        var expressions = new Dictionary<McObjectId, string>(); var names = new Dictionary<McObjectId, string>();
        using (var manager = thickness.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.ParameterConstraint))
        {
            Need(manager is not null, "VARIABLES_UNAVAILABLE", "The owning shell variable manager is unavailable.");
            var variables = manager!.GetAllVariables(); Need(variables is not null, "VARIABLES_UNAVAILABLE", "The owning shell variable inventory is unavailable.");
            // Applies the inventory budget to the variable list before iterating over it.
            ModelInventoryBudget.Ids(variables!, cancel);
            foreach (var variable in variables)
            {
                cancel?.Invoke();
                // Variables hosted by other objects are skipped, so the two dictionaries cover
                // only this shell's drivers.
                if (manager.GetVariableHostObjectId(variable) != thickness.ID) continue;
                var name = manager.GetVariableInfo(variable); Need(name is not null, "VARIABLES_UNAVAILABLE", "A retained shell driver expression is unavailable.");
                names[variable] = name!.Name;
                expressions[variable] = parameter is not null && parameter.Variable == variable
                    ? ModelNumericDriverEditor.RetainedExpression(thickness, variable, edit.Thickness) ?? edit.Thickness.ToString("R", CultureInfo.InvariantCulture)
                    : name.Expression;
            }
        }
        // Projected history sources must be readable and healthy before anything changes.
        var projectedSources = ProjectedHistorySources.Read(body, [.. history], state, tx, cancel);
        ProjectedHistorySources.Healthy([.. history], projectedSources);
        // TopLevel opens a second transaction while tx is still open. The captured inventory is
        // the baseline Verify uses to prove no other top-level entity changed.
        return new(body, id, source.Layer, [.. history], feature, openings, views,
            ModelFeatureOracle.Read(source), TopLevel(state),
            ModelHistoryEditGuard.Capture(args, state, feature, null, cancel),
            parameter?.Variable ?? McObjectId.Null, expressions, names);
    }

    /// <summary>
    /// Runs the full resolution and discards the binding, so it only validates and throws
    /// DomainException on a failed check.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) =>
        Resolve((ModelShellThicknessSpec)args.Operations.Single(), args, state, tx, cancel);

    /// <summary>Change one native shell thickness and verify both geometry and the retained native parameter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // The stage value is reported in error details. The changed flag becomes true when the
        // undo point starts, after which any failure counts as an unknown outcome.
        string stage = "preparation"; Binding? binding = null; McUndoPoint? tracker = null; bool changed = false;
        void Hit(string value) { stage = value; log.Write(job.Operation, job.OriginalRequestId, "model_shell_thickness_checkpoint", 0, value, job.OperationId); }
        // The field is cleared before stopping, so a second call does nothing. Dispose runs even
        // if Stop throws.
        void EndTracking() { var owner = tracker; tracker = null; if (owner is null) return; try { owner.Stop(); } finally { owner.Dispose(); } }
        (EntityRef Ref, ModelFeatureOracle.Metrics Metrics) Verify(ModelShellThicknessSpec edit)
        {
            job.CheckCancellation();
            // History ids must match the binding in both count and membership, and the body's last
            // item must still equal the last item recorded for the views.
            var ids = ModelInventoryBudget.History(binding!.Body, job.CheckCancellation);
            Need(ids is not null && ids.Count == binding.Contents.Length && ids.ToHashSet().SetEquals(binding.Contents) &&
                binding.Body.LastPartItemID == binding.Views.LastHistoryItem,
                "MODEL_STATE_UNAVAILABLE", "Shell thickness change altered history identities.");
            var f = binding.Feature.GetObjectOfType<ThicknessFeature>();
            var openings = f?.OutFaces?.ToArray() ?? [];
            Need(f is not null && f.HostSolidID == binding.Body.ID && !f.IsSuppressed && f.Status.ToString() == "Ok" &&
                f.SurfaceId.IsNull && f.Direction == FeatureExtentDirection.Inward && openings.Length == binding.Openings.Length &&
                openings.ToHashSet().SetEquals(binding.Openings) && ModelParameterSnapshot.Near(f.GetFaceThickness(McObjectId.Null), edit.Thickness),
                "MODEL_STATE_UNAVAILABLE", "Native shell lost its thickness, opening, owner or status.");
            var parameter = ModelShellParameter412.Observe(f, job.CheckCancellation).SingleOrDefault();
            // If no driver variable existed before, any state passes. Otherwise the observed
            // parameter must still be that same variable.
            Need(binding.ThicknessVariable.IsNull || parameter?.Variable == binding.ThicknessVariable,
                "MODEL_STATE_UNAVAILABLE", "Changing shell thickness replaced its exact native control variable.");
            ModelNumericDriverEditor.VerifyRetained(f!, binding.ExpectedExpressions);
            // Each retained variable must still be hosted by this shell under its original name.
            using (var manager = f!.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.ParameterConstraint))
                foreach (var retained in binding.Names)
                    Need(manager is not null && manager.GetVariableHostObjectId(retained.Key) == f.ID &&
                        manager.GetVariableInfo(retained.Key)?.Name == retained.Value,
                        "MODEL_STATE_UNAVAILABLE", "Changing shell thickness lost a retained native driver name or owner.");
            ModelViewFollowers.Verify(binding.Body, binding.Views, job.CheckCancellation, true);
            var topLevel = TopLevel(state); using var tx = state.Document.Database.TransactionManager.StartTransaction();
            // Finds top-level solids whose MultiCAD id is the body, since a rebuild may give the
            // body a new database handle.
            var matches = topLevel.Where(id => tx.GetObject(id, OpenMode.ForRead) is Solid3d &&
                McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID) == binding.Body.ID).ToArray();
            // Exactly one representation must exist, and it must be either the original entity or
            // a new one that replaced an original that is now gone.
            Need(matches.Length == 1 && (matches[0] == binding.Source || !topLevel.Contains(binding.Source)),
                "OBJECT_IDENTITY_MISMATCH", "Shell body has no unique current representation.");
            // For example, with an inventory of {A, S} before and {A, N} after, where N is the
            // match: the added set {N} equals the match and the removed set {S} equals the source,
            // so the check passes. Any other added or removed id fails.
            Need(topLevel.Except(binding.Inventory).All(id => id == matches[0]) && binding.Inventory.Except(topLevel).All(id => id == binding.Source),
                "MODEL_STATE_UNAVAILABLE", "Thickness change unexpectedly altered other top-level entities.");
            var by = (Solid3d)tx.GetObject(matches[0], OpenMode.ForRead);
            var metrics = ModelFeatureOracle.Read(by);
            Need(by.Layer == binding.Layer, "MODEL_STATE_UNAVAILABLE", "Thickness change altered the body's layer.");
            // Compares the history against the snapshot captured in Resolve, using the current
            // handle.
            ModelHistoryEditGuard.Verify(binding.ProtectedHistory, args, state, binding.Feature, Validation.NormalizeHandle(matches[0].Handle.ToString()), job.CheckCancellation);
            return (new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(matches[0].Handle.ToString())), metrics);
        }
        try
        {
            var edit = (ModelShellThicknessSpec)args.Operations.Single();
            // The resolution transaction is closed before the native edit, so the write happens
            // outside it.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                binding = Resolve(edit, args, state, tx, job.CheckCancellation);
            job.CheckCancellation(); ModelViewFollowers.CheckStandalone(binding!.Body, binding.Views, job.CheckCancellation);
            tracker = new McUndoPoint(false); tracker.Start(); changed = true;
            var thickness = binding.Feature.GetObjectOfType<ThicknessFeature>();
            Need(thickness is not null, "MODEL_STATE_UNAVAILABLE", "Terminal shell disappeared before editing.");
            Hit("parameter_before");
            // With no driver variable, the face thickness is set directly. Otherwise the driver
            // editor sets it and may replace formulas when ReplaceDriverFormulas is set.
            if (binding.ThicknessVariable.IsNull) thickness!.SetFaceThickness(McObjectId.Null, edit.Thickness);
            else ModelNumericDriverEditor.Set(thickness!, binding.ThicknessVariable, edit.Thickness, edit.ReplaceDriverFormulas);
            thickness!.DbEntity.Update(); Hit("update_before");
            // The objects are updated both before and after RebuildPart. A false return from the
            // rebuild is treated as a failure.
            McObjectManager.UpdateAll(); Need(binding.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Native shell rebuild failed.");
            // The first Verify runs while the undo point is still active. The second runs after
            // commit begins and tracking stops, and its result is the one reported.
            McObjectManager.UpdateAll(); Hit("update_returned"); var (after, metrics) = Verify(edit); Hit("thickness_verified");
            job.BeginCommit(); EndTracking(); (after, metrics) = Verify(edit);
            var target = new EntityRef(args.BridgeId, args.DocumentId, ((ModelShellThicknessSpec)edit).Handles[0]);
            // When the handle changed, the original is reported as removed and the new
            // representation as added.
            bool replaced = target.handle != after.handle;
            var shell = new ModelShellChange(edit.Operation, target, after, binding.Body.ID.ToString(), binding.Feature.ToString(),
                binding.Openings[0].ToString(), edit.Thickness, edit.ExpectedThickness, binding.Before.Volume, metrics.Volume, replaced, [.. binding.Openings.Select(face => face.ToString())]);
            // Positional record: the shell change is the only filled slot among the trailing
            // optional fields.
            var modified = new ModifiedEntities(args.OperationId, "committed", false, [after],
                replaced ? [target] : [], replaced ? [after] : [], [], "not_guaranteed",
                null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                [shell],
                null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            var result = Result.Ok(job.OriginalRequestId, modified, context,
                ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
                 "NATIVE_SHELL_THICKNESS_CHANGED: Inspect wall geometry through MCP capture_view and refresh native history."]);
            result = ModelViewFollowers.WithWarnings(result, [binding.Views]);
            // Recording the commit lets the catch block return this result if a later step, such
            // as the checkpoint log, throws.
            job.RecordCommit(result); Hit("commit_recorded"); return result;
        }
        catch (Exception exception)
        {
            // Once a commit has been recorded, that result wins over any later exception.
            var committed = job.CommittedResult; if (committed is not null) return committed;
            // A cleanup failure is captured rather than thrown, so the original exception is still
            // the one reported.
            Exception? cleanupFailure = null; try { EndTracking(); } catch (Exception actual) { cleanupFailure = actual; }
            // If native work started or cleanup failed, the response is WRITE_OUTCOME_UNKNOWN with
            // state "unknown". Otherwise the specific code is returned with state "not_started",
            // and that code is kept in the details in both cases.
            bool unknown = changed || cleanupFailure is not null;
            var code = exception is DomainException domain ? domain.Error.code :
                exception is OperationCanceledException ? "CANCELLED" : "MODEL_SHELL_THICKNESS_FAILED";
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                unknown ? "Native shell thickness outcome is unverified; inspect this body and history before another dependent write." : exception.Message,
                unknown ? "unknown" : "not_started", context,
                new { code, stage, message = exception.Message, body = binding?.Body.ID.ToString(),
                    feature = binding?.Feature.ToString(), cleanupException = cleanupFailure?.GetType().Name }) with
            {
                warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]
            };
        }
    }

    /// <summary>
    /// The state captured before the edit, which Verify compares after the rebuild: identities,
    /// opening faces, views, volume metrics, top-level inventory, history guard, driver variable,
    /// expected expressions and names.
    /// </summary>
    private sealed record Binding(Mc3dSolid Body, ObjectId Source, string Layer, McObjectId[] Contents,
        McObjectId Feature, McObjectId[] Openings, ModelViewFollowers.Snapshot Views,
        ModelFeatureOracle.Metrics Before, HashSet<ObjectId> Inventory, System.Text.Json.JsonElement ProtectedHistory,
        McObjectId ThicknessVariable, Dictionary<McObjectId, string> ExpectedExpressions, Dictionary<McObjectId, string> Names);
}
