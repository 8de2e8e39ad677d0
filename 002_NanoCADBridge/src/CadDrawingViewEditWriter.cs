/*
 * Validates and applies requests that change, refresh or erase existing drawing views in one
 * undo-tracked native step, then checks the drawing against a snapshot taken before the change.
 * Handles decides whether a request belongs here. Preflight and Execute both call Select to
 * resolve targets and enforce the dependency and alignment rules. Execute then builds the expected
 * metadata for each view, erases views deepest-first or modifies them parent-first, runs
 * McObjectManager.UpdateAll, and compares a fresh snapshot through Verify and Geometry. Plain
 * property edits are verified before and after the commit point; refresh and retirement are
 * verified once, after deferred native post-command updates. Any failure after native work starts
 * is reported as an unknown outcome.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Text.Json;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Focused exact-arity transaction that edits, refreshes or deletes existing drawing views.</summary>
internal static class CadDrawingViewEditWriter
{
    /// <param name="args">Deserialized public request.</param><returns>Whether exact view-edit arity applies.</returns>
    public static bool Handles(StructureWriteArguments args) =>
        args.Operations.Length != 0 &&
        (args.Operations.All(edit => edit is SetDrawingViewPropertiesEdit) || (args.Operations.Length == 1 &&
            args.Operations[0] is DeleteDrawingViewsEdit or RefreshDrawingViewsEdit));

    /// <summary>
    /// Returns the targets for whichever request shape Handles accepted: those of the single delete
    /// or refresh operation, or one target per property edit in request order. The cast assumes
    /// Handles already passed; a mixed list would throw here.
    /// </summary>
    private static DrawingViewTarget[] Targets(StructureWriteArguments args) =>
        (args.Operations[0] as DeleteDrawingViewsEdit)?.Targets ??
        (args.Operations[0] is RefreshDrawingViewsEdit refresh
            ? refresh.Targets
            : [.. args.Operations.Cast<SetDrawingViewPropertiesEdit>().Select(edit => edit.Target)]);

    /// <summary>
    /// Rejects the selection at the first view that has attached local cuts or a non-null outer cut
    /// sketch. The error details carry its normalized handle, id, local-cut count and outer-cut id.
    /// A null local-cut array counts as a missing inventory, not as zero cuts.
    /// </summary>
    internal static void RequireSupportedViews(CadDrawingViewEditState.View[] selected, Action cancel)
    {
        foreach (var view in selected)
        {
            cancel();
            var cuts = view.Native.AttachedLocalCuts;
            CadDrawingViewEditState.Need(cuts != null, "Native local-cut inventory is unavailable.", "DEPENDENCY_INVENTORY_UNAVAILABLE");
            var outer = view.Native.OuterCutSketch;
            if (cuts.Length != 0 || !outer.IsNull)
                throw new DomainException("UNSUPPORTED_DRAWING_VIEW_CUT_WRITE",
                    "Writes to drawing views with local/outer cuts are excluded.", details: new
                    {
                        handle = Validation.NormalizeHandle(view.Entity.Handle.ToString()),
                        id = view.Id.ToString(), localCutCount = cuts.Length, outerCutId = CadDrawingViewEditState.Id(outer)
                    });
        }
    }

    /// <summary>
    /// Resolves and validates the targets against one snapshot and returns the views in target
    /// order. A deletion either gets a retirement plan through the out parameter, or must be closed
    /// over children, history dependents, owned entities and owner. Property edits are checked for
    /// aligned descendants. Refresh requests get only the shared checks.
    /// </summary>
    private static CadDrawingViewEditState.View[] Select(StructureWriteArguments args, CadDrawingViewEditState.Snapshot snapshot,
        DocumentState state, Transaction tx, Action cancel, out CadDrawingViewRetirement269.Plan retirement)
    {
        retirement = null;
        // Rechecked here because both callers reach Targets through this method, and Targets
        // cannot handle an empty or mixed operation list.
        CadDrawingViewEditState.Need(Handles(args), "Existing drawing-view edits require their own native request.", "INVALID_OPERATION_ORDER");
        CadDrawingViewEditState.Tree(snapshot, cancel);
        var selected = Targets(args)
            .Select(target => CadDrawingViewEditState.Resolve(target, snapshot, tx, cancel)).ToArray();
        // Two targets that resolve to the same native view fail here rather than being edited or
        // erased twice.
        CadDrawingViewEditState.Need(selected.Select(view => view.Id).Distinct().Count() == selected.Length,
            "Each native view must be selected once.", "INVALID_ARGUMENT");
        RequireSupportedViews(selected, cancel);
        var selectedIds = selected.Select(view => view.Id).ToHashSet();
        if (args.Operations[0] is DeleteDrawingViewsEdit deletion)
        {
            // Without a retirement plan, each selected view must form a closed set. Its child
            // views, history dependents and owned entities must all be selected too, because no
            // cascade is performed.
            if (CadDrawingViewRetirement269.Needed(deletion, selected))
            {
                retirement = CadDrawingViewRetirement269.Prepare(deletion, snapshot, selected, state, tx, cancel);
            }
            else foreach (var view in selected)
            {
                cancel();
                CadDrawingViewEditState.Plain(view);
                CadDrawingViewEditState.Need(view.Native.ChildViews.All(selectedIds.Contains), "Explicit deletion must include every child/descendant; no implicit view cascade.", "DRAWING_VIEW_DEPENDENTS");
                var dependents = ((HistoryItem)view.Native).GetAllDependent();
                CadDrawingViewEditState.Need(dependents != null, "Native deletion dependency inventory is unavailable.", "DRAWING_VIEW_DEPENDENTS");
                CadDrawingViewEditState.Need(dependents.All(id => selectedIds.Contains(id)), "View has unselected native history dependents; use their owning removal route.", "DRAWING_VIEW_DEPENDENTS");
                CadDrawingViewEditState.Need(view.Native.DbEntity.ChildrenIds.All(selectedIds.Contains), "View owns native entities outside the explicitly selected view subtree.", "DRAWING_VIEW_DEPENDENTS");
                var parent = view.Native.DbEntity.ParentId;
                // The owner may be absent, itself selected, any view in the snapshot, or a
                // snapshot body listed among the view's top 3D entities. Any other owner blocks
                // the erase.
                CadDrawingViewEditState.Need(parent.IsNull || selectedIds.Contains(parent)
                    || snapshot.Views.Any(item => item.Id == parent)
                    || (snapshot.Bodies.Any(item => item.Id == parent) && view.Native.GetTop3dEntitiesInView().Contains(parent)),
                    "View is owned by a native entity outside the addressable view group.", "DRAWING_VIEW_DEPENDENTS");
            }
        }
        else if (args.Operations[0] is not RefreshDrawingViewsEdit)
        {
            // Keyed by the request's target handle with ordinal comparison, so two edits naming
            // the same handle text make ToDictionary throw. The lookup below assumes request
            // handles are already in normalized form.
            var edits = args.Operations.Cast<SetDrawingViewPropertiesEdit>().ToDictionary(edit => edit.Target.Handle, StringComparer.Ordinal);
            foreach (var view in selected)
            {
                cancel();
                var edit = edits[Validation.NormalizeHandle(view.Entity.Handle.ToString())];
                // Edits that only change display flags or preview mode skip the placement and
                // alignment checks.
                if (edit.Origin == null && edit.ModelScale == null) continue;
                CadDrawingViewEditState.Placement(view);
                // Native updates can cascade to aligned descendants, so every affected aligned
                // child must be part of the same request.  Do not infer general child recursion.
                var aligned = new Stack<(CadDrawingViewEditState.View View, bool Origin, bool Scale)>();
                // Depth-first walk. An origin change follows only into children with
                // AlignOnParent, while a scale change follows into every child. Example: parent A
                // gets origin and scale; aligned child B must carry both, unaligned child C must
                // carry model_scale only, and C's own children are then checked for scale alone.
                aligned.Push((view, edit.Origin != null, edit.ModelScale != null));
                while (aligned.Count > 0)
                {
                    var current = aligned.Pop();
                    foreach (var childId in current.View.Native.ChildViews)
                    {
                        cancel();
                        // Single throws if a listed child view is missing from the snapshot.
                        var child = snapshot.Views.Single(item => item.Id == childId);
                        var includeOrigin = current.Origin && child.Native.AlignOnParent;
                        if (includeOrigin || current.Scale)
                        {
                            CadDrawingViewEditState.Need(selectedIds.Contains(childId),
                                "Include affected aligned descendants in this same property group.", "DRAWING_VIEW_ALIGNMENT");
                            var childEdit = edits[Validation.NormalizeHandle(child.Entity.Handle.ToString())];
                            CadDrawingViewEditState.Need((!includeOrigin || childEdit.Origin != null) &&
                                (!current.Scale || childEdit.ModelScale != null),
                                "Supply the corresponding origin/model_scale for each affected aligned descendant.", "DRAWING_VIEW_ALIGNMENT");
                        }
                        // A child affected by neither change ends the walk along that branch.
                        if (includeOrigin || current.Scale)
                            aligned.Push((child, includeOrigin, current.Scale));
                    }
                }
            }
        }
        return selected;
    }

    /// <param name="args">Parsed target edit.</param><param name="state">Context.</param><param name="tx">Read or edit transaction.</param><param name="cancel">Job cancellation check.</param>
    /// <returns>Nothing.</returns><exception cref="DomainException">Unsupported or ambiguous target.</exception>
    public static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // Runs the same capture and selection as Execute, so every rejection Execute raises before
        // native work also surfaces here, and the transaction is only read.
        var snapshot = CadDrawingViewEditState.Capture(state, tx, cancel);
        Select(args, snapshot, state, tx, cancel, out var retirement);
        // The preview lists one change per target at index 0, plus any retirement changes. It is
        // serialized only to measure its size against the 237,568-byte limit.
        var result = new ModifiedStructure(args.OperationId, "committed", false, [..Targets(args).Select(target =>
                new StructureChange(0, args.Operations[0].Operation, new EntityRef(args.BridgeId, args.DocumentId, target.Handle),
                    "drawing_view", target.ExpectedName, false)),
                ..retirement == null ? [] : CadDrawingViewRetirement269.Changes(retirement, args)], "not_guaranteed");
        CadDrawingViewEditState.Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 237_568,
            "Selected view result exceeds the actual transport-byte budget.", "RESPONSE_TOO_LARGE");
    }

    /// <summary>
    /// Counts parent hops through ParentViewID: a root view has depth 0, its child 1, a grandchild
    /// 2. Single throws if a parent is absent from the snapshot.
    /// </summary>
    private static int Depth(CadDrawingViewEditState.View view, CadDrawingViewEditState.Snapshot snapshot)
    {
        var depth = 0;
        var parent = view.Native.ParentViewID;
        while (!parent.IsNull) { depth++; parent = snapshot.Views.Single(item => item.Id == parent).Native.ParentViewID; }
        return depth;
    }

    private static void Geometry(CadDrawingViewEditState.View view, DocumentState state, Action cancel)
    {
        cancel();
        var geometry = view.Native.GetViewGeometry(asSections: true);
        // An item returned twice is disposed once because the finally block deduplicates by
        // reference; a null list disposes nothing.
        try
        {
            // Unavailable geometry always fails; an empty projection is accepted only where a closed outer-cut contour proves it legitimate.
            CadDrawingViewEditState.Need(geometry != null && (geometry.Count > 0 ||
                    CadDrawingViewGeometry280.AllowsEmptyOuterProjection(view.Native, state, cancel)),
                "Requested view update produced unavailable/empty native projection geometry without a proven closed outer-cut contour.", "MODEL_UPDATE_FAILED");
        }
        finally { foreach (var item in geometry?.Distinct(ReferenceEqualityComparer.Instance) ?? []) (item as IDisposable)?.Dispose(); }
        cancel();
    }

    /// <summary>
    /// Throws at the first difference between the post-edit and pre-edit snapshots. Erased views
    /// and retirement entities leave the baseline. Each surviving view must match its precomputed
    /// metadata. Each source body must keep its identity, geometry and retained history.
    /// </summary>
    private static void Verify(CadDrawingViewEditState.Snapshot before, CadDrawingViewEditState.Snapshot after,
        Dictionary<McObjectId, JsonElement> expectedViews, HashSet<McObjectId> deleted,
        Dictionary<McObjectId, McObjectId> previous, Action cancel, CadDrawingViewRetirement269.Plan retirement = null)
    {
        CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(before.Context, after.Context),
            "Native edit changed active drawing/layout/space context.", "DOCUMENT_CONTEXT_MISMATCH");
        CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(before.Layouts, after.Layouts),
            "Native update changed layout identity, space ownership or active space.", "DRAWING_VIEW_UPDATE_MISMATCH");
        // Handles of directly deleted views and of every physical id in the retirement plan are
        // collected so those entities are not expected to survive.
        var erasedHandles = before.Views.Where(view => deleted.Contains(view.Id))
                .Select(view => Validation.NormalizeHandle(view.Entity.Handle.ToString()))
            .Concat(retirement == null ? [] : retirement.Physical.Select(id => Validation.NormalizeHandle(id.Handle.ToString()))).ToHashSet(StringComparer.Ordinal);
        // Erased entities leave the baseline; every retained entity must keep its identity, owner,
        // layer and stored common properties.
        var beforeEntities = before.Entities.EnumerateArray().Where(item => !erasedHandles.Contains(item.GetProperty("id").GetString())).ToArray();
        CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(Wire.Element(beforeEntities), after.Entities),
            "Native update changed an unselected entity identity, owner, layer or stored common property.", "DRAWING_VIEW_UPDATE_MISMATCH");
        // Each view after the edit must be an expected survivor, must have existed before with the
        // same entity, layout and space, and must carry exactly the expected metadata. The count
        // check rules out extra views.
        CadDrawingViewEditState.Need(after.Views.Length == expectedViews.Count &&
                after.Views.All(view => expectedViews.TryGetValue(view.Id, out var expected) &&
                    before.Views.Any(old => old.Id == view.Id && old.Entity == view.Entity &&
                        old.Layout == view.Layout && old.Space == view.Space) &&
                    ModelParameterSnapshot.Equivalent(expected, view.Metadata)),
            "Native view identity, source/parent/section/cut relation or requested property differs from expected state.", "DRAWING_VIEW_UPDATE_MISMATCH");
        CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(retirement == null
                ? before.Sections : CadDrawingViewRetirement269.ExpectedSections(retirement, before.Sections), after.Sections),
            "Native view update changed a section definition or its associations.", "DRAWING_VIEW_UPDATE_MISMATCH");
        // Bodies are matched by entity. SingleOrDefault throws if two bodies in the new snapshot
        // share one entity.
        CadDrawingViewEditState.Need(before.Bodies.Length == after.Bodies.Length,
            "Native view edit removed or added a 3D source body.", "DRAWING_VIEW_UPDATE_MISMATCH");
        foreach (var body in before.Bodies)
        {
            cancel();
            var current = after.Bodies.SingleOrDefault(item => item.Entity == body.Entity);
            CadDrawingViewEditState.Need(current != null && current.Id == body.Id && current.Model == body.Model &&
                    ModelParameterSnapshot.Equivalent(body.Geometry, current.Geometry), "Native view edit changed a 3D source identity or solid geometry.", "DRAWING_VIEW_UPDATE_MISMATCH");
            // Retained history is the old contents minus deleted ids. The expected terminal
            // feature is what Skip derives from the old one, using the deleted set and the
            // predecessor map.
            CadDrawingViewEditState.Need(body.Contents.Where(id => !deleted.Contains(id)).ToHashSet().SetEquals(current.Contents) &&
                    current.Last == CadDrawingViewEditState.Skip(body.Last, deleted, previous),
                "Native erase changed retained source history membership or terminal feature.", "DRAWING_VIEW_UPDATE_MISMATCH");
            var nodes = new List<JsonElement>();
            foreach (var node in body.Nodes.EnumerateArray())
            {
                // Each stored node is matched to its history id by string form. Deleted nodes are
                // dropped, and a recorded previous link is remapped through Skip so the expected
                // list already reflects the erase.
                var id = body.Contents.Single(item => item.ToString() == node.GetProperty("id").GetString());
                if (deleted.Contains(id)) continue;
                var changed = System.Text.Json.Nodes.JsonNode.Parse(node.GetRawText())!.AsObject();
                if (body.Previous.TryGetValue(id, out var old))
                    changed["previous"] = CadDrawingViewEditState.Id(CadDrawingViewEditState.Skip(old, deleted, previous));
                nodes.Add(JsonSerializer.SerializeToElement(changed, Wire.Json));
            }
            CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(Wire.Element(nodes), current.Nodes),
                "Native view edit changed retained source feature status/order.", "DRAWING_VIEW_UPDATE_MISMATCH");
        }
        // The tree check that Select ran on the original snapshot is repeated on the new one.
        CadDrawingViewEditState.Tree(after, cancel);
    }

    /// <param name="args">Parsed target edit.</param><param name="state">Selected document.</param><param name="job">Durable job.</param>
    /// <param name="context">Original read context.</param><param name="log">Redacted trace.</param>
    /// <returns>Native write result.</returns>
    public static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // Undo point around the native work. It is null until created and is nulled again by
        // Finally.
        McUndoPoint? tracker = null;
        var startedNative = false;
        // Stops and disposes the undo point at most once. The variable is cleared first, so later
        // calls return at once, and Dispose still runs if Stop throws.
        void Finally()
        {
            var point = tracker; tracker = null;
            if (point == null) return;
            try { point.Stop(); } finally { point.Dispose(); }
        }
        void Checkpoint(string stage) => log.Write(job.Operation, job.OriginalRequestId, "drawing_view_edit_checkpoint", 0, stage, job.OperationId);
        try
        {
            CadDrawingViewEditState.View[] selected; CadDrawingViewEditState.Snapshot before;
            CadDrawingViewRetirement269.Plan retirement;
            // Read-only transaction, disposed without commit. The snapshot, the selected views and
            // the plan are kept in locals for use after it closes.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                before = CadDrawingViewEditState.Capture(state, tx, job.CheckCancellation);
                selected = Select(args, before, state, tx, job.CheckCancellation, out retirement);
            }
            // Ids expected to disappear: the retirement plan's set, every selected view for a
            // plain delete, or empty for property edits and refresh.
            var deleted = retirement?.Deleted ?? (args.Operations[0] is DeleteDrawingViewsEdit
                ? selected.Select(view => view.Id).ToHashSet() : []);
            // Predecessor map used by Skip. It comes from the retirement plan, or maps each view
            // to its OrderObjBefore.
            var predecessors = retirement?.Previous ?? before.Views.ToDictionary(view => view.Id,
                view => view.Native.OrderObjBefore);
            var edits = args.Operations.OfType<SetDrawingViewPropertiesEdit>().ToDictionary(edit => edit.Target.Handle, StringComparer.Ordinal);
            var refresh = args.Operations[0] is RefreshDrawingViewsEdit;
            // Refresh and retirement results are verified only once, from Complete, after deferred
            // post-command work.
            var deferredVerification = retirement != null || refresh;
            // Expected metadata for every surviving view. It is derived from the view's pre-edit
            // state, its own property edit if any, the deleted set and the predecessors.
            var expected = before.Views.Where(view => !deleted.Contains(view.Id)).ToDictionary(view => view.Id,
                view => CadDrawingViewEditState.Expected(view,
                    edits.GetValueOrDefault(Validation.NormalizeHandle(view.Entity.Handle.ToString())), deleted, predecessors));
            var depth = selected.ToDictionary(view => view.Id, view => Depth(view, before));

            job.CheckCancellation(); CadDrawingViewEditState.Context(state);
            // startedNative is set only after Start returns. A throw from Start therefore still
            // reports not_started, with rollback marked as possibly leaving an empty step.
            tracker = new McUndoPoint(false); tracker.Start(); startedNative = true; Checkpoint("native_start_not_guaranteed");
            if (deleted.Count > 0)
            {
                // Erase retirement breaks first, then the selected views deepest-first.
                if (retirement?.Breaks is { Length: > 0 }) CadDrawingViewRetirement269.EraseBreaks(retirement, state, job.CheckCancellation);
                // Children are erased before parents. Erase returning false aborts with
                // NATIVE_ERASE_FAILED. With a retirement plan, views already gone are skipped
                // rather than erased twice.
                foreach (var view in selected.OrderByDescending(view => depth[view.Id]))
                {
                    job.CheckCancellation();
                    if (retirement != null && CadDrawingViewEditState.Gone(view.Entity)) continue;
                    CadDrawingViewEditState.Need(view.Native.DbEntity.Erase(), "Native erase refused the selected DrawingView.", "NATIVE_ERASE_FAILED");
                }
                // Finally erase the sections covered by the retirement plan.
                if (retirement != null) CadDrawingViewRetirement269.EraseSections(retirement, state, job.CheckCancellation);
            }
            else foreach (var view in selected.OrderBy(view => depth[view.Id]))
            {
                // Property edits and refreshes run shallowest-first, so a parent is modified
                // before its children.
                job.CheckCancellation();
                var edit = edits.GetValueOrDefault(Validation.NormalizeHandle(view.Entity.Handle.ToString()));
                CadDrawingViewEditState.Need(refresh || edit != null, "The selected native view has no corresponding property request.", "INVALID_OPERATION_ORDER");
                // Every view is flagged for geometry change and 3D preview regeneration; an origin
                // edit also flags a position change. TryModify receives these flags before any
                // property is written.
                var flags = McDbObject.ObjChangesType.Mod3dPreview;
                view.Native.GeomChanged = true;
                if (edit?.Origin != null) { view.Native.PosChanged = true; flags |= McDbObject.ObjChangesType.ModPosition; }
                view.Native.TryModify((uint)flags);
                if (edit != null)
                {
                    if (edit.Origin is { } origin)
                    {
                        var plane = view.Native.ViewPlane;
                        // Only X and Y come from the request; the old Z and both axes are kept.
                        // Example: plane origin (10,20,5) with requested origin (30,40) becomes
                        // (30,40,5).
                        view.Native.ViewPlane = new Plane3d(new Point3d(origin.X, origin.Y, plane.Origin.Z), plane.DirU, plane.DirV);
                    }
                    if (edit.ModelScale is { } scale) view.Native.DbEntity.DScale = scale;
                    if (edit.ShowHiddenLines is { } hidden) view.Native.ShowHiddenLines = hidden;
                    if (edit.ShowHatches is { } hatch) view.Native.ShowHatches = hatch;
                    if (edit.ShowTangentEdges is { } tangent) view.Native.ShowTangentEdges = tangent;
                    if (edit.PreviewMode is { } preview) view.Native.PreviewMode = preview;
                }
            }
            // UpdateAll regenerates the modified objects, so the verification snapshot sees the
            // native result.
            McObjectManager.UpdateAll(); job.CheckCancellation(); Checkpoint("native_update_returned");
            var retirementWarnings = Array.Empty<string>();
            // Captures a new snapshot in its own transaction and runs Verify plus the retirement
            // check, whose warnings are kept for the response. After the transaction, erased views
            // must be gone and every other selected view must still produce geometry.
            void VerifyCommitted()
            {
                CadDrawingViewEditState.Snapshot after;
                using (var verifyTx = state.Document.Database.TransactionManager.StartTransaction())
                {
                    after = CadDrawingViewEditState.Capture(state, verifyTx, job.CheckCancellation);
                    Verify(before, after, expected, deleted, predecessors, job.CheckCancellation, retirement);
                    if (retirement != null)
                        retirementWarnings = CadDrawingViewRetirement269.Verify(retirement, after, state, verifyTx, job.CheckCancellation);
                }
                foreach (var view in selected)
                {
                    if (deleted.Contains(view.Id))
                        CadDrawingViewEditState.Need(CadDrawingViewEditState.Gone(view.Entity), "Erased native view representation still exists.", "NATIVE_ERASE_FAILED");
                    else
                        Geometry(after.Views.Single(item => item.Id == view.Id), state, job.CheckCancellation);
                }
            }
            // Plain property edits are verified before the commit begins and again after the undo
            // point is closed.
            if (!deferredVerification)
            {
                VerifyCommitted();
                job.CheckCancellation(); job.BeginCommit(); Finally(); VerifyCommitted();
            }
            else
            {
                job.CheckCancellation(); job.BeginCommit(); Finally();
            }
            // A delete or refresh reports one change per selected view at index 0, named from the
            // view's metadata. Property edits report one change per operation, with its index and
            // expected name.
            var changes = new List<StructureChange>();
            if (args.Operations[0] is DeleteDrawingViewsEdit) changes.AddRange(selected.Select(view => new StructureChange(0, "delete_drawing_views",
                new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(view.Entity.Handle.ToString())),
                "drawing_view", view.Metadata.GetProperty("name").GetString(), false)));
            else if (refresh) changes.AddRange(selected.Select(view => new StructureChange(0, "refresh_drawing_views",
                new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(view.Entity.Handle.ToString())),
                "drawing_view", view.Metadata.GetProperty("name").GetString(), false)));
            else for (var index = 0; index < args.Operations.Length; index++)
            { var edit = (SetDrawingViewPropertiesEdit)args.Operations[index];
              changes.Add(new StructureChange(index, edit.Operation,
                  new EntityRef(args.BridgeId, args.DocumentId, edit.Target.Handle), "drawing_view",
                  edit.Target.ExpectedName, false)); }
            if (retirement != null) changes.AddRange(CadDrawingViewRetirement269.Changes(retirement, args));
            // Builds, size-checks and records the final response. When deferred, it runs
            // verification first, so a mismatch still fails before anything is recorded.
            Result Complete()
            {
                if (deferredVerification) VerifyCommitted();
                // The rollback warning is always present, followed by plan warnings and then
                // verification warnings.
                var warnings = new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." }
                    .Concat(retirement?.Warnings ?? []).Concat(retirementWarnings).ToArray();
                var response = Result.Ok(job.OriginalRequestId, new ModifiedStructure(args.OperationId, "committed",
                    false, [.. changes], "not_guaranteed"), context, warnings);
                // The full response must serialize to no more than 245,760 bytes.
                CadDrawingViewEditState.Need(JsonSerializer.SerializeToUtf8Bytes(response, Wire.Json).Length <= 245_760,
                    "The complete view-retirement result exceeds the response byte budget.", "RESPONSE_TOO_LARGE");
                job.RecordCommit(response);
                Checkpoint("commit_recorded");
                return response;
            }
            // Retirement and refresh results are verified only after native post-command updates finish.
            return deferredVerification ? NativePostCommandVerification422.Defer(job, Complete) : Complete();
        }
        catch (Exception error)
        {
            // Once a result has been committed, a later exception returns that recorded result
            // instead of an error.
            if (job.CommittedResult is { } recorded) return recorded;
            Exception? finalError = null;
            try { Finally(); } catch (Exception exception) { finalError = exception; }
            // DomainException keeps its own code, cancellation maps to CANCELLED, and anything
            // else maps to MODEL_UPDATE_FAILED. The code is still reported as failureType when the
            // outcome is unknown.
            var code = error is DomainException domain ? domain.Error.code
                : error is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED";
            // After native work starts, every failure becomes WRITE_OUTCOME_UNKNOWN with status
            // unknown, because the undo point does not guarantee rollback.
            return job.Error(startedNative ? "WRITE_OUTCOME_UNKNOWN" : code, startedNative
                ? "Native drawing-view edit started but its complete outcome was not verified. Inspect selected views and retained source/history; replay only the identical request."
                : "Existing native drawing-view request failed before changes started.",
                startedNative ? "unknown" : "not_started", context,
                new { failureType = code, exceptionType = error.GetType().Name,
                      cleanupExceptionType = finalError?.GetType().Name,
                      rollback = startedNative ? "not_guaranteed" : "may_contain_empty_step" });
        }
    }
}
