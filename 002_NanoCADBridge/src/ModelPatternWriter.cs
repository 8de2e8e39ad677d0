/*
 * Validates and applies one native pattern operation on a top-level MultiCAD solid body: either it
 * creates a rectangular or circular pattern feature, or it changes an existing pattern's sources,
 * directions, counts and steps. Resolve runs every read-only check and gathers what it learns into
 * a Binding record. Preflight runs only Resolve. Execute runs Resolve again in its own
 * transaction, opens an undo point, performs the native calls and rebuilds. It then checks the
 * outcome in VerifyPattern before Finish builds the committed result. Creation verifies and
 * finishes at once; edits hand Finish and Fail to NativePostCommandVerification422.Defer. Fail
 * reports an unknown outcome once native work has started.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.DatabaseServices;

namespace NanoCADBridge
{
    // Creates or edits one native rectangular or circular subfeature pattern of a top-level body.
    internal static class ModelPatternWriter
    {
        /// <summary>
        /// Added to the warnings of every committed result in Finish and of every error that Fail
        /// returns, so callers always receive it.
        /// </summary>
        private const string RollbackWarning = "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";
        /// <summary>
        /// A fixed descriptor. It is not computed: it goes into the rectangular ModelPatternChange
        /// and into the circular parameters node as source_binding_scope.
        /// </summary>
        private const string SourceBindingScope = "explicit_original_same_part_dependency_edges_and_native_source_item_count; native_copies_not_original_history_ids; no_per_item_copy_mapping";

        /// <summary>
        /// True when any operation is a ModelPatternSpec. Resolve also requires it to be the only
        /// operation, so a mixed batch passes here but later fails with INVALID_ARGUMENT.
        /// </summary>
        internal static bool Handles(ModifyArguments args)
        {
            return args.Operations.Any(e => e is ModelPatternSpec);
        }

        /// <summary>
        /// DoesNotReturnIf(false) tells nullable analysis that the condition held afterwards. That
        /// is why values such as solid, body and pattern are dereferenced without further null
        /// checks after a Need.
        /// </summary>
        private static void Need([DoesNotReturnIf(false)] bool condition, string code, string message)
        {
            if (!condition)
                throw new DomainException(code, message, false, null);
        }

        /// <summary>
        /// Uses the caller's transaction to read the block table and returns the model space record
        /// ID; the caller owns and disposes the transaction.
        /// </summary>
        private static ObjectId Model(Database db, Transaction tx)
        {
            return ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        }

        /// <summary>
        /// Opens its own short transaction, independent of any caller's, and snapshots every object
        /// ID owned by model space. The snapshot taken in Resolve becomes Binding.Inventory and is
        /// compared with a fresh one after the update to detect added or removed top-level
        /// entities.
        /// </summary>
        private static HashSet<ObjectId> TopLevel(DocumentState state)
        {
            using var tx = state.Document.Database.TransactionManager.StartTransaction();
            return ((BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), OpenMode.ForRead)).Cast<ObjectId>().ToHashSet();
        }

        /// <summary>
        /// Delegates to ModelParameterSnapshot.Near so step comparisons here use the same tolerance
        /// as the parameter snapshots.
        /// </summary>
        private static bool Near(double a, double b)
        {
            return ModelParameterSnapshot.Near(a, b);
        }

        /// <summary>
        /// Performs only reads and checks, and returns the Binding that Execute works from. Execute
        /// calls it again in a fresh transaction, so every precondition is re-checked against the
        /// document as it is at write time. An absent cancel callback is replaced by a no-op
        /// wherever one is required.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Binding Resolve(ModelPatternSpec edit, ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
        {
            // Checked before any document access, so a multi-operation request fails without
            // touching the drawing.
            Need(args.Operations.Length == 1, "INVALID_ARGUMENT", "Native pattern must be the sole operation.");
            bool add = ModelPatternRequest439.Add(edit);
            bool circular = ModelPatternRequest439.Circular(edit);
            // Inspects only assemblies already in the current AppDomain, by simple name and
            // ignoring case; nothing is loaded here.
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
            Database db = state.Document.Database;
            ObjectId model = Model(db, tx);
            // Writes are accepted only while model space is the current space.
            Need(db.CurrentSpaceId == model, "OUT_OF_SCOPE", "Activate Model Space.");
            McDocument document = McDocument.ActiveDocument;
            // The active MultiCAD document must be the same file as the bridge's document. Full
            // paths are compared ignoring case, and an unnamed drawing or empty MultiCAD path is
            // rejected.
            Need(state.Document.IsNamedDrawing && document != null && !string.IsNullOrWhiteSpace(document.Path) &&
                 string.Equals(System.IO.Path.GetFullPath(document.Path), System.IO.Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase),
                "DOCUMENT_CONTEXT_MISMATCH", "Native pattern requires this exact named document.");
            // Only the first handle is used; it names the body to pattern.
            ObjectId source = CadStructureWriter.Find(db, edit.Handles[0]);
            var solid = tx.GetObject(source, OpenMode.ForRead) as Solid3d;
            // The exact-type test rejects subclasses of Solid3d, and the owner test rejects bodies
            // nested inside blocks.
            Need(solid != null && solid.GetType() == typeof(Solid3d) && solid.OwnerId == model && !solid.IsNull,
                "UNSUPPORTED_ENTITY_TYPE", "Select one top-level native Mc3dSolid representation.");
            var layer = (LayerTableRecord)tx.GetObject(solid.LayerId, OpenMode.ForRead);
            // Any locked, frozen, off or xref-dependent layer stops the write before native work.
            Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent, "LAYER_UNAVAILABLE", "Body layer is unavailable.");
            // Maps the database handle of the same entity into a MultiCAD ID within the active
            // document.
            McObjectId bodyId = McObjectId.FromHandle(source.Handle.Value, document.ID);
            Mc3dSolid body = bodyId.GetObjectOfType<Mc3dSolid>();
            // Optimistic concurrency check: the caller's ExpectedLastItemId must still equal the
            // body's last history item, compared as strings ignoring case. A change since the
            // caller read the model gives PRECONDITION_FAILED.
            Need(body != null && body.ID == bodyId && body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase),
                "PRECONDITION_FAILED", "Body identity or last history item changed.");
            List<McObjectId> history = ModelInventoryBudget.History(body, cancel);
            Need(history.Count > 0, "HISTORY_UNAVAILABLE", "Pattern needs a healthy existing history.");
            McObjectId[] contents = history.ToArray();
            // The view-follower snapshot is later used to prepare and complete insertion and to
            // verify followers after the update.
            ModelViewFollowers.Snapshot views = ModelViewFollowers.Resolve(body, contents, cancel, true);
            ProjectedHistorySources.Source[] projected = ProjectedHistorySources.Read(body, contents, state, tx, cancel);
            ProjectedHistorySources.Healthy(contents, projected, null, null);

            McObjectId predecessor = McObjectId.Null;
            McObjectId directionX = McObjectId.Null;
            McObjectId directionY = McObjectId.Null;
            McObjectId patternId = McObjectId.Null;
            McObjectId[] sourceFeatures = Array.Empty<McObjectId>();
            McObjectId[] controlIds = Array.Empty<McObjectId>();
            var retainedExpressions = new Dictionary<McObjectId, string>();
            McObjectId[] dependencies = Array.Empty<McObjectId>();
            McObjectId[] originalSources = Array.Empty<McObjectId>();
            bool retarget = false;
            HashSet<(int, int)>? suppression = null;
            ModelPatternDirectionBinding439[] oldDirections = Array.Empty<ModelPatternDirectionBinding439>();
            McObjectId[] nativeSourcesBefore = Array.Empty<McObjectId>();
            ModelPatternReferences439.Selection? xSelection = null;
            ModelPatternReferences439.Selection? ySelection = null;
            // For creation these remain the requested counts. The edit path overwrites them with
            // the native current counts, which VerifySuppression later compares with the requested
            // ones.
            int originalCountX = edit.CountX;
            int originalCountY = edit.CountY;
            var referenceScope = new HashSet<McObjectId>();
            var referenceGeometry = new Dictionary<McObjectId, JsonElement>();

            // Only the DirectionX/DirectionY selectors set this, and only on an edit. A legacy
            // direction handle alone still yields a selection through SelectReference, but it
            // leaves this false, so the ordered-inventory capture and owned-closure check for
            // directions are skipped.
            bool retargetDirections = !add && (edit.DirectionX.HasValue || edit.DirectionY.HasValue);
            if (add)
            {
                // Called here with true and again in Execute with false after the undo point
                // starts.
                ModelViewFollowers.PrepareInsertion(views, true);
                // A new pattern is placed after the last model item in the view snapshot; Execute
                // re-links it if the native call places it elsewhere.
                predecessor = views.LastModelItem;
                // The list SourceFeatureIds takes priority; otherwise the single SourceFeatureId
                // is wrapped in a one-element array.
                sourceFeatures = ModelPatternSources416.Resolve(edit.SourceFeatureIds ?? new[] { edit.SourceFeatureId }, body, contents, predecessor, McObjectId.Null, cancel);
            }
            else
            {
                // Matched against history ignoring case. No match yields the default ID, which the
                // IsNull test in healthy then rejects; more than one match makes SingleOrDefault
                // throw.
                patternId = contents.SingleOrDefault(id => id.ToString().Equals(edit.FeatureId, StringComparison.OrdinalIgnoreCase));
                ArrayFeature pattern = ModelPatternRequest439.Pattern(patternId, circular);
                // The pattern must belong to this body, be unsuppressed, report status Ok, and
                // have at least one source item and subfeature items.
                bool healthy = !patternId.IsNull && pattern != null && pattern.HostSolidID == body.ID && !pattern.IsSuppressed &&
                               pattern.Status.ToString() == "Ok" && pattern.SourceItemsCount > 0 && pattern.HasSubFeatureItems;
                Need(healthy, "OUT_OF_SCOPE", "Select one healthy native subfeature pattern of this part.");
                // The pattern's current predecessor becomes the ordering anchor that is checked
                // after the update.
                predecessor = pattern.OrderObjBefore;
                // Legacy rectangular edit without expected sources: exactly one native source item
                // is required, and the predecessor must be an extrusion in history, which is then
                // taken as the only source. A circular edit without expected sources leaves
                // sourceFeatures empty and falls back to comparing native source items later.
                if (edit.ExpectedSourceFeatureIds == null && !circular)
                {
                    Need(pattern.SourceItemsCount == 1 && contents.Contains(predecessor) && predecessor.GetObjectOfType<ExtrudeFeature>() != null,
                        "OUT_OF_SCOPE", "The legacy count/step editor requires its one original extrusion; supply expected_source_feature_ids for a source-group pattern.");
                    sourceFeatures = new[] { predecessor };
                }
                else if (edit.ExpectedSourceFeatureIds != null)
                {
                    sourceFeatures = ModelPatternSources416.Resolve(edit.ExpectedSourceFeatureIds, body, contents, predecessor, patternId, cancel);
                }
                // History contents are passed only when explicit expected IDs were given; the
                // legacy single-extrusion case passes null.
                if (sourceFeatures.Length != 0)
                    ModelPatternSources416.Verify(pattern, body, sourceFeatures, predecessor, cancel, edit.ExpectedSourceFeatureIds == null ? null : contents);
                // Recorded for the empty-sources path in VerifyPattern, which requires the native
                // source list to be unchanged in order and content.
                nativeSourcesBefore = ModelPatternRequest439.NativeSources(pattern, cancel);
                originalSources = sourceFeatures;
                if (edit.SourceFeatureIds != null)
                {
                    sourceFeatures = ModelPatternSources416.Resolve(edit.SourceFeatureIds, body, contents, predecessor, patternId, cancel);
                    // The comparison is order-sensitive: replacing [A, B] with [B, A] sets
                    // retarget even though the set of sources is the same.
                    retarget = !new ReadOnlySpan<McObjectId>(sourceFeatures).SequenceEqual(originalSources, null);
                    if (retarget)
                        ModelDependencyGraph410.OwnedClosure(body, [patternId], cancel ?? (() => { }), views);
                }
                dependencies = ModelPatternSources416.Dependencies(pattern, cancel);
                suppression = ModelPatternEditState430.Suppression(pattern, cancel);
                var (countX, countY, stepX, stepY) = ModelPatternRequest439.Values(pattern);
                originalCountX = countX;
                originalCountY = countY;
                // Each Expected* value is optional, and null skips that check. For example,
                // ExpectedCountX 3 against a native count of 4 fails with PRECONDITION_FAILED,
                // while a null ExpectedStepY accepts any current step.
                bool current = (edit.ExpectedCountX is null || countX == edit.ExpectedCountX)
                    && (edit.ExpectedCountY is null || countY == edit.ExpectedCountY)
                    && (edit.ExpectedStepX is null || Near(stepX, edit.ExpectedStepX.Value))
                    && (edit.ExpectedStepY is null || Near(stepY, edit.ExpectedStepY.Value));
                Need(current, "PRECONDITION_FAILED", "Pattern count or step differs from the expected current values.");
                // A circular pattern exposes one axis (dimension 0) and a rectangular pattern two
                // directions; the same count drives the loops in VerifyPattern.
                oldDirections = Enumerable.Range(0, circular ? 1 : 2).Select(dimension => NativePatternObservation439.Read(pattern, dimension)).ToArray();
                // Range or fill spacing is refused so that StepX/StepY are never written into a
                // pattern whose spacing means something else.
                Need(oldDirections.All(direction => direction.spacing_mode == "step"),
                    "OUT_OF_SCOPE", "This step editor retains native step mode; a native range/fill pattern must not be interpreted as a step pattern.");
                if (edit.ExpectedDirectionXId != null)
                    Need(oldDirections[0].native_id.Equals(edit.ExpectedDirectionXId, StringComparison.OrdinalIgnoreCase),
                        "PRECONDITION_FAILED", "The current native first axis/direction ID differs from expected.");
                if (edit.ExpectedDirectionYId != null)
                    Need(oldDirections[1].native_id.Equals(edit.ExpectedDirectionYId, StringComparison.OrdinalIgnoreCase),
                        "PRECONDITION_FAILED", "The current native second direction ID differs from expected.");
                // References that are not edges, such as construction axes, join the reference
                // scope and have their current target captured. VerifyPattern re-checks each
                // captured target, and history comparisons ignore scoped IDs.
                foreach (var direction in oldDirections)
                {
                    McGeomParam reference = ModelPatternReferences439.Reference(direction);
                    if (!reference.ID.IsEdge)
                    {
                        referenceScope.Add(reference.ID);
                        referenceGeometry[reference.ID] = ModelPatternReferences439.CaptureTarget(reference, cancel ?? (() => { }));
                    }
                }
                if (retargetDirections)
                    ModelDependencyGraph410.OwnedClosure(body, [patternId], cancel ?? (() => { }), views);
                // Each control pairs a native driver ID with its requested value. The IDs must all
                // be non-null and distinct before any is validated.
                var controls = ModelPatternRequest439.Controls(pattern, edit);
                controlIds = controls.Select(control => control.Item1).ToArray();
                Need(controlIds.All(id => !id.IsNull) && controlIds.Distinct().Count() == controlIds.Length,
                    "MODEL_DRIVER_CHANGED", "The pattern needs distinct actual native count/spacing drivers.");
                // For each driver: validate the new value against the formula-replacement policy,
                // check what the change reaches in body history and views, and keep any expression
                // that stays, for VerifyRetained after the update.
                foreach (var control in controls)
                {
                    ModelNumericDriverEditor.Validate(pattern, control.Item1, control.Item2, edit.ReplaceDriverFormulas);
                    ModelNumericDriverEditor.ValidateChangeScope(pattern, control.Item1, control.Item2, body, contents, views, cancel);
                    string? expression = ModelNumericDriverEditor.RetainedExpression(pattern, control.Item1, control.Item2);
                    if (expression != null)
                        retainedExpressions.Add(control.Item1, expression);
                }
            }
            // Runs on both the add and edit paths; the second direction is selected only for
            // rectangular patterns.
            xSelection = SelectReference(edit.DirectionX, edit.DirectionXHandle);
            if (!circular)
                ySelection = SelectReference(edit.DirectionY, edit.DirectionYHandle);
            McObjectId[] orderedBefore = Array.Empty<McObjectId>();
            // Before an explicit direction change, the ordered part composition is captured so
            // that VerifyPattern can prove a predecessor release against the order after the
            // update.
            if (retargetDirections)
            {
                cancel?.Invoke();
                orderedBefore = (body.GetPartContents(true) ?? throw new DomainException("MODEL_ORDER_UNAVAILABLE",
                    "The native ordered part composition is unavailable before axis retarget.", false, null)).ToArray();
                ModelInventoryBudget.Ids(orderedBefore, cancel);
                // The ordered list must contain no duplicates and exactly the same IDs as the
                // ordinary history. For example, [A, B, B] fails the distinctness test even though
                // its set matches.
                Need(orderedBefore.Distinct().Count() == orderedBefore.Length && orderedBefore.ToHashSet().SetEquals(contents),
                    "MODEL_ORDER_UNAVAILABLE", "The ordered and ordinary native inventories disagree before axis retarget.");
            }
            // Volume metrics from before the update; the add path compares volumes against these
            // to judge whether material changed.
            ModelFeatureOracle.Metrics before = ModelFeatureOracle.Read(solid);
            HashSet<ObjectId> inventory = TopLevel(state);
            // Exactly one of these two is filled: protected history for an edit, which has a
            // pattern ID, and original feature nodes for a creation, which does not.
            JsonElement? protectedHistory = !patternId.IsNull
                ? ModelPatternEditState430.History(args, state, patternId, retarget | retargetDirections, null, cancel, referenceScope)
                : null;
            JsonElement? retainedFeatures = patternId.IsNull
                ? ModelHistoryEditGuard.FeatureNodes(body, state, contents.Where(id => id.GetObjectOfType<FeatureEntity>() != null).ToArray(), cancel)
                : null;
            // Everything later steps need is captured here, so Execute no longer depends on the
            // transaction Resolve ran in.
            return new Binding(body, source, solid.Layer, contents, sourceFeatures, predecessor, directionX, directionY, patternId, dependencies,
                before, inventory, views, protectedHistory, retainedFeatures, controlIds, retainedExpressions, originalSources, retarget,
                suppression, xSelection, ySelection, oldDirections, retargetDirections, originalCountX, originalCountY, nativeSourcesBefore,
                referenceScope, referenceGeometry, orderedBefore);

            // A legacy handle is turned into a line selector, and no input gives null. Resolved
            // non-edge references are scoped and captured the same way as the old directions.
            ModelPatternReferences439.Selection? SelectReference(JsonElement? selector, string? legacy)
            {
                if (!selector.HasValue && legacy != null)
                    selector = Wire.Element(new { kind = "line", handle = legacy });
                if (!selector.HasValue)
                    return null;
                var selection = ModelPatternReferences439.Resolve(selector.Value, body, patternId, source, state, tx, args.BridgeId, circular, cancel);
                if (!selection.Id.IsNull && !selection.Id.IsEdge)
                {
                    referenceScope.Add(selection.Id);
                    referenceGeometry[selection.Id] = ModelPatternReferences439.CaptureTarget(new McGeomParam { ID = selection.Id }, cancel ?? (() => { }));
                }
                return selection;
            }
        }

        /// <summary>
        /// Runs every check without writing and discards the Binding. Single and the cast throw
        /// before Resolve runs if there is not exactly one ModelPatternSpec.
        /// </summary>
        internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
        {
            Resolve((ModelPatternSpec)args.Operations.Single(), args, state, tx, cancel);
        }

        /// <summary>
        /// The locals below are captured by the nested local functions. stage and started feed
        /// Fail's report, and tracker is closed by StopTracker.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        {
            McUndoPoint? tracker = null;
            Binding? binding = null;
            McObjectId patternId = McObjectId.Null;
            // Set once the undo point starts; from then on any failure is reported as an unknown
            // outcome instead of not started.
            bool started = false;
            string stage = "preparation";
            var materialized = new HashSet<McObjectId>();
            try
            {
                var edit = (ModelPatternSpec)args.Operations.Single();
                bool add = ModelPatternRequest439.Add(edit);
                bool circular = ModelPatternRequest439.Circular(edit);
                // The transaction is disposed before native writes begin, so no database
                // transaction stays open during the MultiCAD calls.
                using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                {
                    binding = Resolve(edit, args, state, tx, job.CheckCancellation);
                }
                job.CheckCancellation();
                ModelViewFollowers.CheckStandalone(binding.Body, binding.Views, job.CheckCancellation);
                // From this point onward native work can leave partial changes.
                tracker = new McUndoPoint(false);
                tracker.Start();
                started = true;
                // Materialization may return new selections, so the record is copied with `with`.
                // ReferenceScope and ReferenceGeometry are the same mutable collections in every
                // copy.
                if (binding.X != null)
                    binding = binding with { X = ModelPatternReferences439.Materialize(binding.X, binding.Body, materialized, job.CheckCancellation) };
                if (binding.Y != null)
                    binding = binding with { Y = ModelPatternReferences439.Materialize(binding.Y, binding.Body, materialized, job.CheckCancellation) };
                // Materialized IDs may differ from the ones Resolve captured, so they are scoped
                // and captured again, replacing any earlier entry for the same ID.
                foreach (var selection in new[] { binding.X, binding.Y }.Where(value => value != null).Select(value => value!))
                {
                    if (!selection.Id.IsEdge)
                    {
                        binding.ReferenceScope.Add(selection.Id);
                        binding.ReferenceGeometry[selection.Id] = ModelPatternReferences439.CaptureTarget(new McGeomParam { ID = selection.Id }, job.CheckCancellation);
                    }
                }
                // The protected history snapshot is given the enlarged reference scope so that its
                // later comparison ignores the newly materialized references.
                if (binding.ProtectedHistory is JsonElement protectedHistory)
                    binding = binding with { ProtectedHistory = ModelPatternEditState430.WithReferenceScope(protectedHistory, binding.ReferenceScope) };
                if (add)
                {
                    ModelViewFollowers.PrepareInsertion(binding.Views, false);
                    Checkpoint("append_before");
                    // Creation relies on a first selection being present, and on a second one for
                    // rectangular patterns; the null-forgiving operators express that reliance.
                    var first = new McGeomParam { ID = binding.X!.Id };
                    ArrayFeature feature;
                    if (!circular)
                        feature = binding.Body.AddRectangularPatternFeature(binding.SourceFeatures, first, edit.CountX, edit.StepX,
                            new McGeomParam { ID = binding.Y!.Id }, edit.CountY, edit.StepY);
                    else
                        feature = binding.Body.AddCircularPatternFeature(binding.SourceFeatures, first, edit.CountX, edit.StepX * Math.PI / 180d);
                    Need(feature != null, "MODEL_UPDATE_FAILED", "Native parametric pattern creation was rejected.");
                    patternId = feature.ID;
                    // If the native call placed the feature after anything other than the captured
                    // predecessor, it is re-linked; a rejected re-link fails the write.
                    if (feature.OrderObjBefore != binding.Predecessor)
                        Need(feature.SetOrderObjBefore(binding.Predecessor, false), "MODEL_UPDATE_FAILED", "Pattern predecessor link was rejected.");
                    ModelViewFollowers.CompleteInsertion(binding.Views, patternId);
                }
                else
                {
                    patternId = binding.PatternId;
                    // Fetched again by ID because the Binding holds only the ID, and the feature
                    // may have gone since Resolve.
                    ArrayFeature pattern = ModelPatternRequest439.Pattern(patternId, circular);
                    Need(pattern != null, "MODEL_STATE_UNAVAILABLE", "Terminal pattern disappeared before update.");
                    if (binding.Retarget)
                    {
                        Checkpoint("sources_before");
                        ModelPatternEditState430.ReplaceSources(pattern, binding.SourceFeatures, job.CheckCancellation);
                    }
                    // A direction is replaced only when a selection exists; each native setter's
                    // false result fails the write.
                    if (binding.X != null)
                        Need(circular
                                ? ((CircularPatternFeature)pattern).SetAxis(new McGeomParam { ID = binding.X.Id })
                                : ((RectangularPatternFeature)pattern).SetDirectionX(new McGeomParam { ID = binding.X.Id }),
                            "MODEL_UPDATE_FAILED", "Native first axis/direction replacement was rejected.");
                    if (binding.Y != null)
                        Need(((RectangularPatternFeature)pattern).SetDirectionY(new McGeomParam { ID = binding.Y.Id }),
                            "MODEL_UPDATE_FAILED", "Native second direction replacement was rejected.");
                    // Drivers are set only after sources and directions, then the entity is
                    // updated before the global update below.
                    Checkpoint("parameters_before");
                    foreach (var control in ModelPatternRequest439.Controls(pattern, edit))
                        ModelNumericDriverEditor.Set(pattern, control.Item1, control.Item2, edit.ReplaceDriverFormulas);
                    pattern.DbEntity.Update();
                }
                Checkpoint("update_before");
                // Edits also force a full part rebuild and a second global update so the new
                // parameters are evaluated before verification.
                McObjectManager.UpdateAll();
                if (!add)
                {
                    Need(binding.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Native pattern rebuild failed.");
                    McObjectManager.UpdateAll();
                }
                Checkpoint("update_returned");
                // Creation verifies inside the undo point before commit. An edit commits first and
                // defers Finish (which verifies) and Fail to the post-command verifier.
                if (add)
                {
                    VerifyPattern();
                    job.CheckCancellation();
                    // BeginCommit precedes closing the undo point; a later failure is then
                    // reported through Fail, which returns any already recorded commit.
                    job.BeginCommit();
                    StopTracker();
                    return Finish();
                }
                job.CheckCancellation();
                job.BeginCommit();
                StopTracker();
                return NativePostCommandVerification422.Defer(job, Finish, Fail);

                (EntityRef Entity, ModelFeatureOracle.Metrics After, bool MaterialChanged, McObjectId[] Sources, bool SuppressionVerified, bool AxisOrderReleased) VerifyPattern()
                {
                    job.CheckCancellation();
                    List<McObjectId> history = ModelInventoryBudget.History(binding.Body, job.CheckCancellation);
                    // Every original non-reference item must still be in history, and so must the
                    // pattern. The last history item must equal: for an edit, the snapshot's last
                    // history item; for a creation with no view followers, the new pattern;
                    // otherwise, the snapshot's last history item.
                    Need(history != null && binding.Contents.Where(id => !binding.ReferenceScope.Contains(id)).All(history.Contains) &&
                         history.Contains(patternId) &&
                         binding.Body.LastPartItemID == (!add ? binding.Views.LastHistoryItem
                             : binding.Views.ViewIds.Length == 0 ? patternId : binding.Views.LastHistoryItem),
                        "MODEL_STATE_UNAVAILABLE", "Native pattern or preceding history is missing.");
                    if (binding.Views.HasFollowers)
                    {
                        if (add)
                            ModelViewFollowers.VerifyAfterInsertion(binding.Body, binding.Views, patternId, job.CheckCancellation, true);
                        else
                            ModelViewFollowers.Verify(binding.Body, binding.Views, job.CheckCancellation, true);
                    }
                    bool suppressionVerified = true;
                    // For an edit, the non-reference history must be exactly the original set,
                    // with no item added or removed.
                    if (!add)
                        Need(history.Where(id => !binding.ReferenceScope.Contains(id)).ToHashSet()
                                .SetEquals(binding.Contents.Where(id => !binding.ReferenceScope.Contains(id))),
                            "MODEL_STATE_UNAVAILABLE", "Editing the array changed original history identities.");
                    ArrayFeature pattern = ModelPatternRequest439.Pattern(patternId, circular);
                    Need(pattern != null, "MODEL_STATE_UNAVAILABLE", "The native pattern is unavailable after update.");
                    var directions = Enumerable.Range(0, circular ? 1 : 2).Select(dimension => NativePatternObservation439.Read(pattern, dimension)).ToArray();
                    McObjectId predecessor = pattern.OrderObjBefore;
                    bool released = false;
                    McObjectId[] sources;
                    // A changed predecessor is tolerated only when released is proved. That takes
                    // a direction retarget, captured geometry for the old predecessor carrying
                    // native_axis_state, an available ordered list, and ProvesRelease accepting
                    // the before and after IDs and orders; otherwise the write fails with details.
                    if (predecessor != binding.Predecessor)
                    {
                        List<McObjectId>? ordered = binding.RetargetDirections ? binding.Body.GetPartContents(true) : null;
                        if (ordered != null)
                            ModelInventoryBudget.Ids(ordered, job.CheckCancellation);
                        released = binding.RetargetDirections &&
                                   binding.ReferenceGeometry.TryGetValue(binding.Predecessor, out var geometry) &&
                                   geometry.TryGetProperty("native_axis_state", out _) && ordered != null &&
                                   ModelPatternAxisOrder439.ProvesRelease(patternId.ToString(),
                                       binding.Predecessor.IsNull ? null : binding.Predecessor.ToString(),
                                       predecessor.IsNull ? null : predecessor.ToString(),
                                       binding.OldDirections.Select(direction => direction.native_id).ToArray(),
                                       directions.Select(direction => direction.native_id).ToArray(),
                                       binding.OrderedBefore.Select(id => id.ToString()).ToArray(),
                                       ordered.Select(id => id.ToString()).ToArray());
                        if (!released)
                            throw new DomainException("MODEL_STATE_UNAVAILABLE", "The array's assigned predecessor changed outside the proved selected-axis release.", false,
                                new
                                {
                                    expected_predecessor = binding.Predecessor.IsNull ? null : binding.Predecessor.ToString(),
                                    current_predecessor = predecessor.IsNull ? null : predecessor.ToString(),
                                    retarget_directions = binding.RetargetDirections,
                                    ordered_before = binding.OrderedBefore.Length,
                                    ordered_after = ordered?.Count,
                                    released = false
                                });
                    }
                    // Re-resolving the source IDs against the current history runs its checks
                    // again; its return value is not used.
                    if (binding.SourceFeatures.Length != 0)
                        ModelPatternSources416.Resolve(binding.SourceFeatures.Select(id => id.ToString()).ToArray(), binding.Body, history.ToArray(),
                            predecessor, patternId, job.CheckCancellation);
                    if (binding.SourceFeatures.Length != 0)
                    {
                        sources = ModelPatternSources416.Verify(pattern, binding.Body, binding.SourceFeatures, predecessor, job.CheckCancellation,
                            edit.SourceFeatureIds != null || edit.ExpectedSourceFeatureIds != null ? history.ToArray() : null);
                    }
                    else
                    {
                        // Without explicit sources, the pattern must keep the same host,
                        // predecessor, Ok status, unsuppressed state and document, and exactly the
                        // same native source list in the same order.
                        sources = ModelPatternRequest439.NativeSources(pattern, job.CheckCancellation);
                        bool retained = pattern.HostSolidID == binding.Body.ID && pattern.OrderObjBefore == predecessor &&
                                        pattern.Status.ToString() == "Ok" && !pattern.IsSuppressed &&
                                        pattern.DbEntity.Document?.ID == binding.Body.DbEntity.Document.ID &&
                                        new ReadOnlySpan<McObjectId>(sources).SequenceEqual(binding.NativeSourcesBefore, null);
                        Need(retained, "PATTERN_SOURCE_BINDING_MISMATCH",
                            "Editing the circular array changed its retained native source items/owner/health/predecessor; supply explicit original source IDs to retarget.");
                    }
                    // Counts and steps read back must equal the request, with steps compared
                    // within the shared tolerance.
                    var (countX, countY, stepX, stepY) = ModelPatternRequest439.Values(pattern);
                    Need(countX == edit.CountX && countY == edit.CountY && Near(stepX, edit.StepX) && Near(stepY, edit.StepY),
                        "MODEL_UPDATE_FAILED", "Native pattern did not retain requested counts and steps.");
                    // Each selected direction must match what was requested. On an edit, an
                    // unselected direction must keep its whole binding, while a selected one must
                    // keep spacing mode and reversal; a created pattern must be in step mode.
                    for (int i = 0; i < directions.Length; i++)
                    {
                        var selection = i == 0 ? binding.X : binding.Y;
                        if (selection != null)
                            ModelPatternReferences439.VerifySelection(selection, directions[i], job.CheckCancellation);
                        if (!add)
                        {
                            var old = binding.OldDirections[i];
                            Need(selection == null
                                    ? ModelPatternReferences439.SameBinding(old, directions[i])
                                    : old.spacing_mode == directions[i].spacing_mode && old.reversed == directions[i].reversed,
                                "PATTERN_BINDING_CHANGED", "A retained native array direction, spacing mode or reversal changed outside the request.");
                        }
                        else
                        {
                            Need(directions[i].spacing_mode == "step", "PATTERN_BINDING_CHANGED", "The created native array is not in requested step mode.");
                        }
                    }
                    // Each captured reference target is verified. The final flag is true only for
                    // an old direction reference that no current direction uses any more during a
                    // direction retarget.
                    foreach (var reference in binding.ReferenceGeometry)
                    {
                        ModelPatternReferences439.VerifyTarget(reference.Value, new McGeomParam { ID = reference.Key }, binding.Body, pattern, job.CheckCancellation,
                            binding.RetargetDirections &&
                            binding.OldDirections.Any(old => old.native_id.Equals(reference.Key.ToString(), StringComparison.OrdinalIgnoreCase)) &&
                            directions.All(current => !current.native_id.Equals(reference.Key.ToString(), StringComparison.OrdinalIgnoreCase)));
                    }
                    if (!add)
                    {
                        ModelPatternEditState430.VerifyDependencies(pattern, binding.Dependencies, binding.OriginalSources, binding.SourceFeatures, predecessor,
                            binding.Retarget, job.CheckCancellation,
                            binding.RetargetDirections ? binding.OldDirections.Select(d => ModelPatternReferences439.Id(d.native_id)).ToArray() : null,
                            binding.RetargetDirections ? directions.Select(d => ModelPatternReferences439.Id(d.native_id)).ToArray() : null);
                        // May return false when suppression cannot be fully compared; Finish then
                        // adds a warning instead of failing.
                        suppressionVerified = ModelPatternEditState430.VerifySuppression(pattern, binding.Suppression, binding.OriginalCountX, binding.OriginalCountY,
                            edit.CountX, edit.CountY, job.CheckCancellation);
                    }
                    // Driver IDs must be the same and in the same order as those validated in
                    // Resolve.
                    if (binding.ControlIds.Length != 0)
                        Need(ModelPatternRequest439.Controls(pattern, edit).Select(control => control.Item1).SequenceEqual(binding.ControlIds),
                            "MODEL_DRIVER_CHANGED", "Pattern count/step driver identities changed.");
                    ModelNumericDriverEditor.VerifyRetained(pattern, binding.RetainedExpressions);
                    // For a creation, the parameters and dependencies of every original forming
                    // feature must be equivalent to the snapshot taken before.
                    if (binding.RetainedFeatures is JsonElement retainedFeatures)
                        Need(ModelParameterSnapshot.Equivalent(retainedFeatures, ModelHistoryEditGuard.FeatureNodes(binding.Body, state,
                                binding.Contents.Where(id => id.GetObjectOfType<FeatureEntity>() != null).ToArray(), job.CheckCancellation)),
                            "MODEL_STATE_UNAVAILABLE", "Pattern creation changed a retained original forming feature's parameters or dependencies.");
                    // A fresh transaction reads the current model space. Exactly one Solid3d must
                    // map to the body, and it must be the original object unless the original is
                    // gone, which means it was replaced.
                    HashSet<ObjectId> topLevel = TopLevel(state);
                    using var tx = state.Document.Database.TransactionManager.StartTransaction();
                    ObjectId[] matches = topLevel.Where(id => tx.GetObject(id, OpenMode.ForRead) is Solid3d &&
                                                              McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument.ID) == binding.Body.ID).ToArray();
                    Need(matches.Length == 1 && (matches[0] == binding.Source || !topLevel.Contains(binding.Source)),
                        "OBJECT_IDENTITY_MISMATCH", "Pattern body has no unique current native representation.");
                    // The only new top-level entities allowed are the body's representation or a
                    // referenced work axis, and the only one allowed to vanish is the original
                    // body object.
                    Need(topLevel.Except(binding.Inventory).All(id => id == matches[0] || IsReferencedAxis(id)) &&
                         binding.Inventory.Except(topLevel).All(id => id == binding.Source),
                        "MODEL_STATE_UNAVAILABLE", "Pattern unexpectedly created or removed top-level entities.");
                    var result = (Solid3d)tx.GetObject(matches[0], OpenMode.ForRead);
                    ModelFeatureOracle.Metrics after = ModelFeatureOracle.Read(result);
                    Need(result.Layer == binding.Layer, "MODEL_STATE_UNAVAILABLE", "Pattern changed the body's layer.");
                    // Only creation measures material; edits stay true. With one extrusion source,
                    // a cut must lower the volume and any other operation raise it, while other
                    // sources use the absolute change. Threshold is max(1e-8, before·1e-10): a
                    // volume of 1000 needs a change above 1e-7.
                    bool materialChanged = true;
                    if (add)
                    {
                        ExtrudeFeature? extrude = binding.SourceFeatures.Length == 1 ? binding.SourceFeatures[0].GetObjectOfType<ExtrudeFeature>() : null;
                        double delta = extrude == null
                            ? Math.Abs(after.Volume - binding.Before.Volume)
                            : extrude.PartOperation == PartFeatureOperation.Cut
                                ? binding.Before.Volume - after.Volume
                                : after.Volume - binding.Before.Volume;
                        materialChanged = delta > Math.Max(1e-08, binding.Before.Volume * 1e-10);
                    }
                    // Protected history is compared using the body's current handle, the release
                    // result and the original predecessor.
                    if (binding.ProtectedHistory is JsonElement protectedState)
                        ModelPatternEditState430.VerifyHistory(protectedState, args, state, patternId, binding.Retarget || binding.RetargetDirections,
                            Validation.NormalizeHandle(matches[0].Handle.ToString()), job.CheckCancellation, binding.ReferenceScope, released,
                            binding.Predecessor.ToString());
                    return (new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(matches[0].Handle.ToString())),
                        after, materialChanged, sources, suppressionVerified, released);
                }

                // Verifies, builds the change record and warnings, and records the commit; it runs
                // directly for a creation and through the deferral for an edit.
                Result Finish()
                {
                    var verified = VerifyPattern();
                    Checkpoint("pattern_verified");
                    var original = new EntityRef(args.BridgeId, args.DocumentId, edit.Handles[0]);
                    // A differing handle means the body's representation was replaced, so both
                    // original and new references are reported.
                    bool replaced = original.handle != verified.Entity.handle;
                    // The change record is built for both kinds, but only the rectangular branch
                    // stores it; circular results carry a manufacturing change instead.
                    var change = new ModelPatternChange(edit.Kind, original, verified.Entity, binding.Body.ID.ToString(), patternId.ToString(),
                        binding.SourceFeatures.Length == 1 ? binding.SourceFeatures[0].ToString() : null,
                        Reference(edit.DirectionXHandle), Reference(edit.DirectionYHandle),
                        edit.CountX, edit.CountY, edit.StepX, edit.StepY, binding.Before.Volume, verified.After.Volume, replaced,
                        binding.SourceFeatures.Select(id => id.ToString()).ToArray(),
                        verified.Sources.Select(id => id.ToString()).ToArray(),
                        SourceBindingScope,
                        add ? null : binding.OriginalSources.Select(id => id.ToString()).ToArray(),
                        add ? null : (bool?)binding.Retarget,
                        NativePatternObservation439.Read(ModelPatternRequest439.Pattern(patternId, circular), 0),
                        circular ? null : NativePatternObservation439.Read(ModelPatternRequest439.Pattern(patternId, false), 1));
                    ModifiedEntities record;
                    if (circular)
                    {
                        object? parameters = ModelManufacturingHistory.Parameters(patternId, null, false);
                        Need(parameters != null, "MODEL_STATE_UNAVAILABLE", "The completed circular pattern parameters are unavailable.");
                        // Serialized and parsed again to get a mutable JSON object to which source
                        // IDs, scope and the retarget flag can be added.
                        JsonObject node = JsonNode.Parse(Wire.Element(parameters).GetRawText())!.AsObject();
                        if (binding.SourceFeatures.Length != 0)
                            node["source_feature_ids"] = JsonSerializer.SerializeToNode(binding.SourceFeatures.Select(id => id.ToString()), Wire.Json);
                        node["source_binding_scope"] = SourceBindingScope;
                        node["sources_retargeted"] = binding.Retarget;
                        record = new ModifiedEntities(args.OperationId, "committed", false,
                            new[] { verified.Entity },
                            replaced ? new[] { original } : Array.Empty<EntityRef>(),
                            replaced ? new[] { verified.Entity } : Array.Empty<EntityRef>(),
                            Array.Empty<CopyMapping>(), "not_guaranteed",
                            null, null, null, null, null, null, null, null, null, null, null, null,
                            null, null, null, null, null, null,
                            new[] { new ModelManufacturingChange(edit.Kind, verified.Entity, binding.Body.ID.ToString(), patternId.ToString(), Wire.Element(node), null) },
                            null, null, null, null, null, null, null, null, null, null, null, null, null);
                    }
                    else
                    {
                        record = new ModifiedEntities(args.OperationId, "committed", false,
                            new[] { verified.Entity },
                            replaced ? new[] { original } : Array.Empty<EntityRef>(),
                            replaced ? new[] { verified.Entity } : Array.Empty<EntityRef>(),
                            Array.Empty<CopyMapping>(), "not_guaranteed",
                            null, null, null, null, null, null, null, null, null, null, null, null,
                            new[] { change },
                            null, null, null, null, null, null,
                            null, null, null, null, null, null, null, null, null, null, null, null, null);
                    }
                    // The rollback and pattern-change notes are always present; the other notes
                    // depend on the flags from VerifyPattern.
                    var warnings = new List<string>
                    {
                        RollbackWarning,
                        "NATIVE_PATTERN_CHANGED: Refresh history and source refs; inspect the repeated geometry through MCP capture_view. Fixed-axis selectors create retained native WorkAxis construction without added geometric constraints. There is no independent per-instance mate claim."
                    };
                    if (!verified.MaterialChanged)
                        warnings.Add("MATERIAL_EFFECT_UNVERIFIED: The native pattern retains its source, counts and steps, but mass integration did not establish added or removed material. Inspect the resulting repeats and dimensions through MCP.");
                    if (!verified.SuppressionVerified)
                        warnings.Add("PATTERN_SUPPRESSION_UNVERIFIED: Native source, count and step changes were observed, but the SDK did not expose a complete before/after suppression inventory. Inspect retained excluded positions.");
                    if (verified.AxisOrderReleased)
                        warnings.Add("NATIVE_PATTERN_AXIS_ORDER_RELEASED: Explicit direction replacement released the former WorkAxis assigned predecessor. The actual native ordered projection of every other retained history ID was preserved; refresh current native bindings/order.");
                    // The commit is recorded before the checkpoint, so a later Fail returns this
                    // committed result.
                    Result result = Result.Ok(job.OriginalRequestId, record, context, warnings.ToArray());
                    result = ModelViewFollowers.WithWarnings(result, new[] { binding.Views });
                    job.RecordCommit(result);
                    Checkpoint("commit_recorded");
                    return result;
                }
            }
            catch (Exception error)
            {
                // Any exception, including cancellation and domain errors, becomes a structured
                // error result through Fail.
                return Fail(error);
            }

            // Updates the stage that Fail reports and logs it under the job's operation and
            // request IDs.
            void Checkpoint(string value)
            {
                stage = value;
                log.Write(job.Operation, job.OriginalRequestId, "model_pattern_checkpoint", 0L, value, job.OperationId);
            }

            // Clears the field before stopping, so a repeat call does nothing, and disposes the
            // undo point even when Stop throws.
            void StopTracker()
            {
                McUndoPoint? current = tracker;
                tracker = null;
                if (current == null)
                    return;
                try
                {
                    current.Stop();
                }
                finally
                {
                    current.Dispose();
                }
            }

            // A new top-level entity counts as a referenced axis only if its native ID is in the
            // reference scope and it is a work axis in the body's document.
            bool IsReferencedAxis(ObjectId id)
            {
                McObjectId nativeId = McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument.ID);
                if (!binding!.ReferenceScope.Contains(nativeId))
                    return false;
                McObjectId? owner = nativeId.GetObjectOfType<WorkAxis>()?.DbEntity.Document?.ID;
                return owner.HasValue && owner.Value == binding.Body.DbEntity.Document.ID;
            }

            EntityRef? Reference(string? handle)
            {
                return handle != null ? new EntityRef(args.BridgeId, args.DocumentId, handle) : null;
            }

            // An already recorded commit wins over the error. Otherwise the undo point is closed
            // and the outcome is unknown if native work started or cleanup failed. The code comes
            // from the domain error, from cancellation (CANCELLED), or falls back to
            // MODEL_PATTERN_FAILED.
            Result Fail(Exception error)
            {
                Result committed = job.CommittedResult;
                if (committed != null)
                    return committed;
                Exception? cleanup = null;
                try
                {
                    StopTracker();
                }
                catch (Exception stopError)
                {
                    cleanup = stopError;
                }
                bool unknown = started || cleanup != null;
                var domain = error as DomainException;
                string code = domain != null ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "MODEL_PATTERN_FAILED";
                return job.Error(
                    unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                    unknown ? "Native pattern outcome is unverified; inspect the affected body and history before dependent work." : error.Message,
                    unknown ? "unknown" : "not_started",
                    context,
                    new
                    {
                        reason = code,
                        stage,
                        message = error.Message,
                        body_id = binding?.Body.ID.ToString(),
                        pattern_id = patternId.ToString(),
                        details = (object?)domain?.Error.details,
                        cleanup_error = cleanup?.GetType().Name
                    }) with { warnings = new[] { RollbackWarning } };
            }
        }

        /// <summary>
        /// The snapshot passed from Resolve to Execute. Records are immutable, but the collection
        /// members are mutable and are shared between the copies made with `with`.
        /// </summary>
        private sealed record Binding(
            Mc3dSolid Body,
            ObjectId Source,
            string Layer,
            McObjectId[] Contents,
            McObjectId[] SourceFeatures,
            McObjectId Predecessor,
            McObjectId DirectionX,
            McObjectId DirectionY,
            McObjectId PatternId,
            McObjectId[] Dependencies,
            ModelFeatureOracle.Metrics Before,
            HashSet<ObjectId> Inventory,
            ModelViewFollowers.Snapshot Views,
            JsonElement? ProtectedHistory,
            JsonElement? RetainedFeatures,
            McObjectId[] ControlIds,
            Dictionary<McObjectId, string> RetainedExpressions,
            McObjectId[] OriginalSources,
            bool Retarget,
            HashSet<(int, int)>? Suppression,
            ModelPatternReferences439.Selection? X,
            ModelPatternReferences439.Selection? Y,
            ModelPatternDirectionBinding439[] OldDirections,
            bool RetargetDirections,
            int OriginalCountX,
            int OriginalCountY,
            McObjectId[] NativeSourcesBefore,
            HashSet<McObjectId> ReferenceScope,
            Dictionary<McObjectId, JsonElement> ReferenceGeometry,
            McObjectId[] OrderedBefore);
    }
}
