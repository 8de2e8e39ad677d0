/*
 * Appends one explicit-plane extrusion feature, as a join or a cut, to the native Multi-CAD
 * history of a single Model Space solid, then checks the rebuilt model against the request.
 * Preflight and Execute both go through Resolve, which checks the document, space, body, layer,
 * handle identity, expected last history item and existing history before returning a Binding that
 * later steps read. Execute opens an undo point, appends sketch, profile and feature through the
 * factory, pins the feature's predecessor, rebuilds, and runs VerifyFinal before and after the
 * undo point is stopped. Any failure after the undo point opens is reported as an unknown outcome
 * rather than as not started.
 */
#nullable enable

using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Explicit-plane append of supported Model Space bodies to native Multi-CAD history.</summary>
internal static class ModelFeatureWriter
{
    /// <summary>
    /// Matches when any operation is an extrusion spec; Preflight then rejects the request unless
    /// that spec is the only operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(operation => operation is ModelFeatureExtrusionSpec);

    /// <summary>
    /// Snapshot built by Resolve and read by every later step: the native body, its drawing object
    /// id and layer, its history items at resolve time, its existing external sources, the selected
    /// drawing profile sources and the view-follower state.
    /// </summary>
    private sealed record Binding(
        Mc3dSolid Body, ObjectId Source, string Layer, McObjectId[] Contents,
        ProjectedHistorySources.Source[] ExternalSources, DrawingProfileWriter.Source[] ProfileSources,
        ModelViewFollowers.Snapshot Views);

    /// <summary>
    /// All checks throw a DomainException carrying the code, which Execute's catch reports as the
    /// error extension.
    /// </summary>
    private static void Need(bool valid, string code, string message)
    { if (!valid) throw new DomainException(code, message); }

    /// <summary>
    /// Object id of the Model Space block record; used for the current-space check, the body owner
    /// check and the inventory.
    /// </summary>
    private static ObjectId Model(Database db, Transaction tx)
        => ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];

    /// <summary>
    /// Builds the edges the declared profile should have: a circle gives one curve, a polycurve is
    /// delegated, and any other kind becomes a closed polygon where vertex i joins vertex (i + 1)
    /// mod length, so 4 vertices give edges 0→1, 1→2, 2→3 and 3→0.
    /// </summary>
    private static SketchConstraintCurve[] Curves(ModelProfileSpec profile, Action? cancel = null) => profile.Kind == "circle"
        ? new[] { new SketchConstraintCurve("expected", "circle", null, null, profile.Center, profile.Radius, 0) }
        : profile.Kind == "polycurve" ? ModelPolycurve.Curves(profile, cancel)
        : profile.Vertices.Select((_, i) => { cancel?.Invoke(); return new SketchConstraintCurve(i.ToString(System.Globalization.CultureInfo.InvariantCulture), "line",
            profile.Vertices[i], profile.Vertices[(i + 1) % profile.Vertices.Length], null, 0, 0); }).ToArray();

    /// <summary>
    /// Lines also match when reversed, so a drawing line from B to A matches an expected edge from
    /// A to B; other kinds must match as they are.
    /// </summary>
    private static bool SameCurve(SketchConstraintCurve actual, SketchConstraintCurve expected)
        => DrawingProfileGeometry.Same(actual, expected) ||
           (actual.Kind == "line" && expected.Kind == "line" &&
            DrawingProfileGeometry.Same(actual.Start, expected.End) &&
            DrawingProfileGeometry.Same(actual.End, expected.Start));

    /// <summary>
    /// Resolves the selected drawing curves on the feature plane and checks that they match the
    /// declared profile edge for edge; with no handles the result is empty and the profile comes
    /// from the definition alone.
    /// </summary>
    private static DrawingProfileWriter.Source[] ResolveProfileSources(
        ModelFeatureExtrusionSpec edit, DocumentState state, Transaction tx, Action? cancel = null)
    {
        if (edit.SourceHandles is not { Length: > 0 }) return Array.Empty<DrawingProfileWriter.Source>();
        var sources = edit.SourceHandles.Select(h => { cancel?.Invoke(); return DrawingProfileWriter.SourceOf(
            CadStructureWriter.Find(state.Document.Database, h), state, tx, true, edit.Definition.Plane); }).ToArray();
        var actual = sources.Select(s => s.Curve).ToArray();
        // The built shape is discarded: the call only runs the curve set through polycurve
        // assembly when it has an arc, or through line-profile assembly otherwise.
        if (actual.Any(c => c.Kind == "arc")) _ = ModelPolycurve.FromCurves(actual, cancel);
        else _ = DrawingProfileGeometry.Profile(actual, cancel);
        // Counts must agree first, so the one-by-one matching below works on equal-size sets.
        var expected = Curves(edit.Definition.Profile, cancel); Need(actual.Length == expected.Length, "PROFILE_SOURCE_MISMATCH",
            "The selected drawing sources do not have the same edge count as the requested profile.");
        // Each actual curve consumes the expected edge it matches, so two identical drawing lines
        // cannot both claim one declared edge; for example, three lines against a triangle take
        // three distinct edges.
        var remaining = expected.ToList(); foreach (var curve in actual)
        { cancel?.Invoke(); var at = remaining.FindIndex(item => { cancel?.Invoke(); return SameCurve(curve, item); }); Need(at >= 0, "PROFILE_SOURCE_MISMATCH",
            "The selected drawing geometry differs from the declared feature profile."); remaining.RemoveAt(at); }
        Need(remaining.Count == 0, "PROFILE_SOURCE_MISMATCH",
            "The declared feature profile has unmatched edges.");
        return sources;
    }

    /// <summary>
    /// Checks for the MultiCAD assemblies only among assemblies already loaded, by case-insensitive
    /// name, then runs the full Resolve and discards the Binding, so preflight fails under the same
    /// conditions as Execute's first step.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
    {
        Need(args.Operations.Length == 1 && args.Operations[0] is ModelFeatureExtrusionSpec,
            "INVALID_ARGUMENT", "Native history append must be the only operation.");
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE",
            "MultiCAD must already be loaded.");
        _ = Resolve((ModelFeatureExtrusionSpec)args.Operations[0], state, tx, cancel);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModelFeatureExtrusionSpec edit, DocumentState state, Transaction tx, Action? cancel = null)
    {
        var db = state.Document.Database; var model = Model(db, tx);
        // The active space must be Model Space.
        Need(db.CurrentSpaceId == model, "OUT_OF_SCOPE", "Activate Model Space before appending history.");
        var doc = McDocument.ActiveDocument;
        // The active Multi-CAD document and the drawing must be the same named file, compared
        // after full-path normalisation and ignoring case.
        Need(state.Document.IsNamedDrawing && doc != null && !string.IsNullOrWhiteSpace(doc.Path) &&
             string.Equals(Path.GetFullPath(doc.Path), Path.GetFullPath(state.Document.Name),
                 StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH",
            "Native history append requires the matching named document.");
        // Single throws unless exactly one handle was given.
        var source = CadStructureWriter.Find(db, edit.Handles.Single());
        // Requires the exact Solid3d type, so derived entity types are rejected.
        Need(tx.GetObject(source, OpenMode.ForRead) is Solid3d && tx.GetObject(source, OpenMode.ForRead).GetType() == typeof(Solid3d),
            "UNSUPPORTED_ENTITY_TYPE", "Use a native representation of Mc3dSolid.");
        var solid = (Solid3d)tx.GetObject(source, OpenMode.ForRead);
        // The body must be owned directly by Model Space and not be null.
        Need(solid.OwnerId == model && !solid.IsNull, "OUT_OF_SCOPE", "Use a nonempty top-level Model Space body.");
        var layer = (LayerTableRecord)tx.GetObject(solid.LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent, "LAYER_UNAVAILABLE",
            "The body layer is unavailable for editing.");
        // Maps the drawing handle into the active Multi-CAD document; the id comparison below
        // confirms the returned object belongs to that handle.
        var body = McObjectId.FromHandle(source.Handle.Value, doc!.ID).GetObjectOfType<Mc3dSolid>();
        Need(body != null && body.ID == McObjectId.FromHandle(source.Handle.Value, doc.ID), "OBJECT_IDENTITY_MISMATCH",
            "Source handle does not map to this document's native model history.");
        // Optimistic concurrency: the caller's expected last item id must equal the body's current
        // one, ignoring case, or the append is refused.
        Need(string.Equals(body!.LastPartItemID.ToString(), edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase),
            "PRECONDITION_FAILED", "Model last_item_id changed; read its current history before appending a feature.");
        // An empty history is rejected; its items become Binding.Contents, which VerifyFinal
        // requires to survive the append.
        var contents = ModelInventoryBudget.History(body, cancel); Need(contents.Count > 0,
            "HISTORY_UNAVAILABLE", "Appending requires an available existing native history.");
        // Prepared with true here; Execute prepares the same views again with false just before
        // appending.
        var views = ModelViewFollowers.Resolve(body, contents.ToArray(), cancel, true);
        ModelViewFollowers.PrepareInsertion(views, true);
        // Existing external sources are read and health-checked before any change, and become the
        // baseline VerifyFinal compares against.
        var external = ProjectedHistorySources.Read(body, contents.ToArray(), state, tx, cancel);
        ProjectedHistorySources.Healthy(contents.ToArray(), external);
        var profileSources = ResolveProfileSources(edit, state, tx, cancel);
        // Each selected drawing source must be new to this body: its native id may not equal,
        // ignoring case, the id of any existing external source.
        Need(profileSources.All(s => external.All(old => !old.id.Equals(s.Native.ToString(), StringComparison.OrdinalIgnoreCase))),
            "OUT_OF_SCOPE", "A selected drawing source already participates in this body's history; this append requires one new projection per source.");
        return new Binding(body, source, solid.Layer, contents.ToArray(), external, profileSources, views);
    }

    /// <summary>
    /// Opens its own transaction and returns the set of object ids in Model Space at the moment of
    /// the call.
    /// </summary>
    private static HashSet<ObjectId> Inventory(DocumentState state)
    { using var tx = state.Document.Database.TransactionManager.StartTransaction();
      return ((BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), OpenMode.ForRead)).Cast<ObjectId>().ToHashSet(); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static Result Execute(
        ModifyArguments args, DocumentState state, NanoCAD.Ipc.WriteJob job, ReadContext context, NanoCAD.Ipc.JsonLog log)
    {
        // Set once the undo point has started; from then on any failure is reported as an unknown
        // outcome.
        var collectionObserved = false;
        // Last checkpoint reached; Phase logs each one and the catch includes it in the error
        // details.
        string phase = "preparation";
        McUndoPoint? undo = null;
        NativeSketchInitialization385.Created? nativeSketch = null;
        NanoCAD.Contracts.NativeSketchInitialization385? inlineInput = null;
        Binding? binding = null;
        ModelExtrusionFactory.Items? created = null;
        List<McObjectId> observedNativeInputs = new();
        void Phase(string value) { phase = value; log.Write(job.Operation, job.OriginalRequestId, "model_feature_checkpoint", 0, value, job.OperationId); }
        // Clears undo before stopping it, so a second call does nothing; Dispose still runs when
        // Stop throws.
        void EndJournal()
        {
            var active = undo;
            undo = null;
            if (active == null) return;
            try { active.Stop(); }
            finally { active.Dispose(); }
        }
        try
        {
            var edit = (ModelFeatureExtrusionSpec)args.Operations.Single();
            ModelExtrusionSpec definition;
            ModelFeatureOracle.Metrics before;
            McObjectId previousLast;
            (string id, ModelFeatureOracle.Metrics evidence, bool material) VerifyFinal()
            {
                var inventoryAfter = Inventory(state);
                var finalContents = ModelInventoryBudget.History(binding!.Body, job.CheckCancellation);
                // Every original history item must remain, together with the new sketch, profile
                // and feature.
                Need(finalContents != null && binding.Contents.All(finalContents.Contains) && finalContents.Contains(created!.Sketch.ID) &&
                     finalContents.Contains(created.Profile.ID) && finalContents.Contains(created.Feature.ID),
                    "MODEL_STATE_UNAVAILABLE", "Original or appended history items are missing.");
                if (inlineInput != null)
                {
                    // For an inline sketch the profile must still belong to the new sketch, and
                    // the created native sketch is checked against its input in a separate
                    // transaction.
                    Need(nativeSketch != null && created!.Profile.ParentSketchID == created.Sketch.ID,
                        "MODEL_STATE_UNAVAILABLE", "The appended native contour lost its owned sketch/profile construction.");
                    using var nativeVerify = state.Document.Database.TransactionManager.StartTransaction();
                    NativeSketchInitialization385.VerifyCreated(created!.Sketch, inlineInput, nativeSketch,
                        state, nativeVerify, job.CheckCancellation);
                }
                using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                {
                    var modelSources = ProjectedHistorySources.Read(binding.Body, finalContents!.ToArray(), state, tx);
                    ProjectedHistorySources.Healthy(finalContents!.ToArray(), modelSources);
                    // Projections hosted by the new sketch; sources bound to them are the ones
                    // this append added.
                    var newProjections = finalContents!.Select(id => id.GetObjectOfType<ProjectionSketchEnt>())
                        .Where(p => p != null && p.HostSketchID == created!.Sketch.ID).Select(p => p!.ID.ToString()).ToHashSet();
                    // Sources not bound to a new projection must equal the prior external sources,
                    // so older bindings stay unchanged.
                    var afterSources = modelSources.Where(s => !s.projection_ids.Any(newProjections.Contains)).ToArray();
                    Need(ModelParameterSnapshot.Equivalent(Wire.Element(binding.ExternalSources), Wire.Element(afterSources)),
                        "MODEL_STATE_UNAVAILABLE", "Appending a model feature changed prior external sources or their bindings.");
                    var newSources = modelSources.Except(afterSources).ToArray();
                    // A new source is allowed only for an editable profile or selected drawing
                    // sources, with exactly one projection, in the new sketch, and with no
                    // revolution axis.
                    Need(newSources.All(s => (definition.EditableProfile || binding.ProfileSources.Length != 0) &&
                         s.projection_ids.Length == 1 && newProjections.Contains(s.projection_ids[0]) && s.revolution_axis_ids.Length == 0), "MODEL_STATE_UNAVAILABLE",
                        "Unexpected new source binding.");
                    if (binding.ProfileSources.Length != 0)
                    {
                        var selected = binding.ProfileSources.Select(s => s.Native.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // The new source ids must be exactly the selected drawing sources, one
                        // each.
                        Need(newSources.Length == selected.Count && newSources.Select(s => s.id).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(selected),
                            "MODEL_STATE_UNAVAILABLE", "Native history did not retain every selected drawing source exactly once.");
                    }
                }
                // The feature must still follow the item that was last before the append.
                Need(created!.Feature.OrderObjBefore == previousLast, "MODEL_STATE_UNAVAILABLE", "Appended feature predecessor changed.");
                // With no view followers the feature must be the body's last item; otherwise the
                // views' recorded last history item is. The distance must match within 1e-7.
                Need(binding.Body.LastPartItemID == (binding.Views.ViewIds.Length == 0 ? created.Feature.ID : binding.Views.LastHistoryItem) &&
                     created.Feature.HostSolidID == binding.Body.ID && created.Feature.ProfileID == created.Profile.ID &&
                     !created.Feature.DistanceParamVarID.IsNull && created.Feature.PartOperation == (edit.PartOperation == "cut" ? PartFeatureOperation.Cut : PartFeatureOperation.Join) &&
                     Math.Abs(created.Feature.Distance - definition.Distance) < 1e-7,
                    "MODEL_STATE_UNAVAILABLE", "Native feature operation, distance or ownership differs from the request.");
                if (binding.Views.HasFollowers)
                    ModelViewFollowers.VerifyAfterInsertion(
                        binding.Body, binding.Views, created.Feature.ID, job.CheckCancellation, true);
                using var verifyTx = state.Document.Database.TransactionManager.StartTransaction();
                // Finds Model Space solids whose handle maps to the body's native id; exactly one
                // must exist.
                var ids = inventoryAfter.Where(id => verifyTx.GetObject(id, OpenMode.ForRead) is Solid3d &&
                    McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID) == binding.Body.ID).ToArray();
                Need(ids.Length == 1, "OBJECT_IDENTITY_MISMATCH", "Cannot identify one resulting body representation.");
                // The result is either the original object, or a replacement with the original
                // gone from Model Space.
                Need(ids[0] == binding.Source || !inventoryAfter.Contains(binding.Source), "OBJECT_IDENTITY_MISMATCH",
                    "A previous body representation remains alongside its replacement.");
                var result = (Solid3d)verifyTx.GetObject(ids[0], OpenMode.ForRead);
                var evidence = ModelFeatureOracle.Read(result);
                Need(result.Layer == binding.Layer, "MODEL_STATE_UNAVAILABLE", "Native model changed its original layer.");
                // A cut must lower the volume and a join raise it; the threshold is max(1e-8,
                // before × 1e-10), so a 1000-unit body needs more than 1e-7, and removing 50 units
                // gives true.
                var materialChange = edit.PartOperation == "cut" ? before.Volume - evidence.Volume : evidence.Volume - before.Volume;
                return (NanoCAD.Contracts.Validation.NormalizeHandle(ids[0].Handle.ToString()), evidence,
                    materialChange > Math.Max(1e-8, before.Volume * 1e-10));
            }
            // Resolution runs in its own transaction that closes before any native write.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                binding = Resolve(edit, state, tx, job.CheckCancellation);
                var solid = (Solid3d)tx.GetObject(binding.Source, OpenMode.ForRead);
                var requested = edit.Definition;
                // Copies the request but forces the layer to the body's layer and leaves the last
                // two arguments null.
                definition = new ModelExtrusionSpec(requested.Plane, requested.Profile, requested.Distance, requested.Direction,
                    requested.Name, binding.Layer, requested.EditableProfile, null, null);
                before = ModelFeatureOracle.Read(solid);
                ModelExtrusionGeometry.Measure(definition, job.CheckCancellation);
                // An owned inline sketch is prepared only when no drawing sources are selected,
                // the profile is not editable and no native geometry is given.
                if (binding.ProfileSources.Length == 0 && !definition.EditableProfile && requested.NativeGeometry == null)
                    inlineInput = ModelInlineSketchInitialization413.Input(definition, job.CheckCancellation);
            }
            _ = Inventory(state);
            Phase("source_verified");
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(binding.Body, binding.Views, job.CheckCancellation);
            // From this point the history may be partly changed, so failures count as unknown
            // outcomes.
            undo = new McUndoPoint(false); undo.Start(); collectionObserved = true; Phase("append_before");
            // Predecessor captured before the append; the feature is pinned to it below and
            // VerifyFinal checks it again.
            previousLast = binding.Views.LastModelItem;
            ModelViewFollowers.PrepareInsertion(binding.Views, false);
            // Passes the selected sources' native ids, or null, and, for inline input, a callback
            // that creates the owned sketch and records each native input it observes for error
            // reports.
            created = ModelExtrusionFactory.Append(
                binding.Body, definition, edit.PartOperation, job.CheckCancellation, Phase,
                binding.ProfileSources.Length == 0 ? null : binding.ProfileSources.Select(s => s.Native).ToArray(),
                inlineInput == null ? null : sketch =>
                {
                    Phase("initialize_owned_inline_sketch");
                    nativeSketch = NativeSketchInitialization385.Create(sketch, inlineInput, state,
                        job.CheckCancellation, observedNativeInputs.Add);
                }, null);
            // When the factory placed the feature elsewhere, it is moved explicitly behind the
            // captured predecessor, and the result is checked again.
            if (created.Feature.OrderObjBefore != previousLast)
                Need(created.Feature.SetOrderObjBefore(previousLast, false), "MODEL_UPDATE_FAILED",
                    "Native feature ordering was rejected.");
            Need(created.Feature.OrderObjBefore == previousLast, "MODEL_UPDATE_FAILED",
                "Native feature did not retain its explicit preceding history item.");
            ModelViewFollowers.CompleteInsertion(binding.Views, created.Feature.ID);
            Phase("update_before");
            // Rebuilds the native model so VerifyFinal reads the updated body and history.
            McObjectManager.UpdateAll();
            Phase("update_returned");
            job.CheckCancellation();
            var (outputHandle, material, materiallyApplied) = VerifyFinal();
            Phase("model_verified");
            // The undo point is stopped after BeginCommit and the model is verified again, so the
            // returned values reflect the state after the journal closed.
            job.CheckCancellation(); job.BeginCommit(); EndJournal();
            (outputHandle, material, materiallyApplied) = VerifyFinal();
            var input = new EntityRef(args.BridgeId, args.DocumentId, edit.Handles[0]);
            var output = new EntityRef(args.BridgeId, args.DocumentId, outputHandle);
            // A handle change means the rebuild replaced the drawing object.
            var replaced = input.handle != output.handle;
            var mapping = new ModelFeatureMapping(0, input, output, binding.Body.ID.ToString(), created.Sketch.ID.ToString(),
                created.Profile.ID.ToString(), created.Feature.ID.ToString(), created.Feature.DistanceParamVarID.ToString(),
                edit.PartOperation, before.Volume, material.Volume, replaced, binding.ProfileSources.Length == 0 ? null : binding.ProfileSources.Select(source =>
                    new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(source.Id.Handle.ToString()))).ToArray());
            // The input and output appear in the replacement lists only when the handle changed;
            // the output is always listed as modified.
            var mod = new ModifiedEntities(args.OperationId, "committed", false, new[] { output },
                replaced ? new[] { input } : Array.Empty<EntityRef>(), replaced ? new[] { output } : Array.Empty<EntityRef>(),
                Array.Empty<CopyMapping>(), "not_guaranteed", null, new[] { mapping }, null, null, null, null, null, null, null, null, null) { sketch_mobility_plan = nativeSketch?.Mobility };
            var warnings = new List<string> { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", "MODEL_HISTORY_APPENDED: Refresh history, variables, topology and drawing views. Native rebuild can update dependents; this result identifies the selected model, not a complete document-wide change inventory. This adds an explicit-plane feature, not a face attachment or sketch constraint." };
            // Added only when VerifyFinal found no volume change past its threshold in the
            // requested direction.
            if (!materiallyApplied) warnings.Add("MATERIAL_EFFECT_UNVERIFIED: Native history, requested operation and nonempty body were verified, but mass integration did not establish a material change. Inspect the actual cut/join and its dimensions through MCP before accepting this feature.");
            var result = Result.Ok(job.OriginalRequestId, mod, context, warnings.ToArray());
            result = ModelViewFollowers.WithWarnings(result, new[] { binding.Views });
            // Once recorded, the catch returns this committed result instead of an error.
            job.RecordCommit(result);
            Phase("commit_recorded");
            return result;
        }
        catch (Exception error)
        {
            var committed = job.CommittedResult; if (committed != null) return committed;
            // Failures while closing the undo point are kept and also make the outcome unknown.
            Exception? completion = null; try { EndJournal(); } catch (Exception ex) { completion = ex; }
            var outcomeUnknown = collectionObserved || completion != null;
            // Domain errors keep their own code, cancellation maps to CANCELLED, and anything else
            // to MODEL_FEATURE_FAILED; that code is reported directly only when the outcome is
            // known.
            var code = error is DomainException domain ? domain.Error.code :
                error is OperationCanceledException ? "CANCELLED" : "MODEL_FEATURE_FAILED";
            // The error message is cut to 2048 characters; the details carry the phase, native ids
            // reached so far and the observed inputs.
            return job.Error(outcomeUnknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                outcomeUnknown ? "Native feature append is unverified; partial history may remain. Inspect this model and refresh its history before another dependent edit." : "Native history append did not start.",
                outcomeUnknown ? "unknown" : "not_started", context, new { extension = code, phase, message = error.Message.Length <= 2048 ? error.Message : error.Message[..2048],
                    ids = (error as DomainException)?.Error.details, source = binding?.Body.ID.ToString(), sketch = created?.Sketch.ID.ToString(),
                    feature = created?.Feature.ID.ToString(), observed_inputs = observedNativeInputs.Select(id => id.ToString()).ToArray(),
                    completion = completion?.GetType().Name }) with
            { warnings = new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." } };
        }
    }
}
