/*
 * Creates one Front drawing view and optional projected child views on a Paper sheet through the
 * native drawing-view factory, then verifies the result after commit. Execute prepares a scope
 * inside a short transaction and builds the placement list. It then starts an undo point, creates
 * and registers the root view, derives each child from that root, and calls UpdateAll before
 * beginning the commit. Verification is deferred: it captures the drawing state again, uses
 * Retained to check that nothing but the fresh views changed, and checks each view against its
 * placement by index. Failures become error results whose code depends on whether native work had
 * started.
 */
namespace NanoCADBridge;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

internal static partial class PaperDrawingViewWriter356
{
    /// <summary>
    /// One planned view, holding the suffix used in its name, its native direction and its sheet XY
    /// origin; list order matters because verification pairs placements[index] with viewIds[index].
    /// </summary>
    internal sealed record Placement(
        string Name,
        DrawingView.ViewDirectionType Direction,
        Point2 Origin
    );

    /// <summary>
    /// Front at FrontOrigin always comes first, then Top when TopOrigin is present, then projected
    /// views in request order; for example TopOrigin set with projected ["left","iso_top_right"]
    /// gives Front, Top, Left, IsoTopRight, so one root and three children.
    /// </summary>
    internal static Placement[] Placements(CreateDrawingViewsEdit spec)
    {
        var result = new List<Placement> { new("Front", DrawingView.ViewDirectionType.Front, spec.FrontOrigin) };
        if (spec.TopOrigin is { } top) result.Add(new("Top", DrawingView.ViewDirectionType.Top, top));
        foreach (var view in spec.ProjectedViews)
        {
            // Matching is exact and case-sensitive, and "top" is not accepted here, so Top can
            // only come from TopOrigin; any other string throws INVALID_ARGUMENT, and because
            // Execute calls this before the undo point starts, that error is reported as not
            // started.
            var (name, direction) = view.Direction switch
            {
                "bottom" => ("Bottom", DrawingView.ViewDirectionType.Bottom),
                "left" => ("Left", DrawingView.ViewDirectionType.Left),
                "right" => ("Right", DrawingView.ViewDirectionType.Right),
                "iso_top_left" => ("IsoTopLeft", DrawingView.ViewDirectionType.IsoTopLeft),
                "iso_top_right" => ("IsoTopRight", DrawingView.ViewDirectionType.IsoTopRight),
                "iso_bottom_left" => ("IsoBottomLeft", DrawingView.ViewDirectionType.IsoBottomLeft),
                "iso_bottom_right" => ("IsoBottomRight", DrawingView.ViewDirectionType.IsoBottomRight),
                _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported native child direction.", false),
            };
            result.Add(new(name, direction, view.Origin));
        }
        return result.ToArray();
    }

    /// <summary>
    /// After creation only the fresh views may be new: drawing/layout context, sections, other
    /// entities, pre-existing views, source bodies and the selected sources' metadata must be as
    /// captured before; a body's history may gain only the fresh views.
    /// </summary>
    internal static void Retained(PaperDrawingViewScope356.Scope scope, CadDrawingViewEditState.Snapshot after, McObjectId[] viewIds, Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction transaction, Action cancel)
    {
        // fresh holds the ids the writer created; every later check tolerates differences only
        // where they involve these ids.
        var before = scope.Before; var fresh = viewIds.ToHashSet();
        PaperDrawingViewScope356.Need(ModelParameterSnapshot.Equivalent(before.Context, after.Context) && ModelParameterSnapshot.Equivalent(before.Layouts, after.Layouts), "Native Paper view creation changed drawing/layout context.", "DOCUMENT_CONTEXT_MISMATCH");
        // Views present after but absent before; this list must match fresh exactly, since the
        // count must be equal and each added id must be in fresh.
        var added = after.Views.Where(view => before.Views.All(old => old.Id != view.Id)).ToArray();
        PaperDrawingViewScope356.Need(added.Length == fresh.Count && added.All(view => fresh.Contains(view.Id)), "Native Paper view creation added or lost an unexpected view.", "DRAWING_VIEW_UPDATE_MISMATCH");
        // The added views' own entities are removed from the after listing by handle, so the
        // entity comparison with before tolerates only the new views' entities.
        var addedEntities = added.Select(view => CadDrawingViewLifecycleState345.Handle(view.Entity)).ToHashSet(StringComparer.Ordinal);
        var retainedEntities = Wire.Element(after.Entities.EnumerateArray().Where(item => !addedEntities.Contains(item.GetProperty("id").GetString()!)).ToArray());
        PaperDrawingViewScope356.Need(ModelParameterSnapshot.Equivalent(before.Entities, retainedEntities) && ModelParameterSnapshot.Equivalent(before.Sections, after.Sections), "Native Paper view creation changed other entities or section processing.", "DRAWING_VIEW_UPDATE_MISMATCH");
        foreach (var old in before.Views)
        {
            // SingleOrDefault throws if an id appears twice, so a duplicated existing view also
            // fails the check; cancel is checked on every pass.
            cancel(); var current = after.Views.SingleOrDefault(view => view.Id == old.Id);
            PaperDrawingViewScope356.Need(current is not null && current.Entity == old.Entity && current.Layout == old.Layout && current.Space == old.Space && ModelParameterSnapshot.Equivalent(old.Metadata, current.Metadata), "Native Paper view creation changed an existing view.", "DRAWING_VIEW_UPDATE_MISMATCH");
        }
        // Equal body counts plus a lookup of every old body by entity mean no source body was
        // added, removed or replaced.
        PaperDrawingViewScope356.Need(before.Bodies.Length == after.Bodies.Length, "Native Paper view creation added/removed a source body.", "DRAWING_VIEW_UPDATE_MISMATCH");
        foreach (var old in before.Bodies)
        {
            cancel(); var current = after.Bodies.SingleOrDefault(body => body.Entity == old.Entity);
            PaperDrawingViewScope356.Need(current is not null && current.Id == old.Id && current.Model == old.Model && ModelParameterSnapshot.Equivalent(old.Geometry, current.Geometry), "Source body identity/geometry changed.", "DRAWING_VIEW_UPDATE_MISMATCH");
            // History nodes whose id string equals a fresh view id are removed before the old and
            // current node lists are compared.
            var nodes = Wire.Element(current!.Nodes.EnumerateArray().Where(item => !fresh.Any(id => id.ToString() == item.GetProperty("id").GetString())).ToArray());
            // Contents without fresh ids must equal the old set, and Last may either be unchanged
            // or now point to one of the fresh views.
            PaperDrawingViewScope356.Need(current.Contents.Where(id => !fresh.Contains(id)).ToHashSet().SetEquals(old.Contents) && (current.Last == old.Last || fresh.Contains(current.Last)) && ModelParameterSnapshot.Equivalent(old.Nodes, nodes), "Source body history changed beyond the fresh views.", "DRAWING_VIEW_UPDATE_MISMATCH");
        }
        foreach (var (entity, metadata) in scope.SourceMetadata)
        {
            cancel();
            // The Gone check short-circuits before GetObject, and the metadata is re-read live and
            // compared by raw JSON text, so any textual difference fails with
            // SOURCE_SCOPE_MISMATCH.
            PaperDrawingViewScope356.Need(!CadDrawingViewEditState.Gone(entity) && CadNativeStyleIdentityMetadata352.Metadata(transaction.GetObject(entity, Teigha.DatabaseServices.OpenMode.ForRead), db, transaction, cancel).GetRawText() == metadata.GetRawText(), "Native Paper view creation changed a selected source's identity/style metadata.", "SOURCE_SCOPE_MISMATCH");
        }
    }

    /// <summary>
    /// A sheet placement plane at Z 0 with X and Y axes; for example (120, 80) becomes origin (120,
    /// 80, 0).
    /// </summary>
    private static Plane3d Place(Point2 point) =>
        new(new Point3d(point.X, point.Y, 0), Vector3d.XAxis, Vector3d.YAxis);

    /// <summary>
    /// A null ProjectionPlane gives a default plane from the WCS origin and X axis; otherwise the
    /// requested origin and two axes are copied component by component.
    /// </summary>
    private static Plane3d Projection(CreateDrawingViewsEdit spec)
    {
        var plane = spec.ProjectionPlane;
        return plane is null
            ? new(Point3d.Origin, Vector3d.XAxis)
            : new(new Point3d(plane.Origin.X, plane.Origin.Y, plane.Origin.Z), new Vector3d(plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z), new Vector3d(plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z));
    }

    /// <summary>
    /// Scans the block record of every layout for entities whose handle maps to this view's
    /// McObjectId. Each match must be a live entity of this database, owned by that space, of type
    /// ImpCurve. More than one match fails, none returns false, and a single match must lie in the
    /// scope's space and layout with the sheet as its document. The transaction is only read and is
    /// disposed without commit.
    /// </summary>
    private static bool Resident(DrawingView view, PaperDrawingViewScope356.Scope scope, DocumentState state, Action cancel)
    {
        using var transaction = state.Document.Database.TransactionManager.StartTransaction();
        var layouts = (Teigha.DatabaseServices.DBDictionary)transaction.GetObject(state.Document.Database.LayoutDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead);
        var matches = new List<(Teigha.DatabaseServices.ObjectId Id, Teigha.DatabaseServices.ObjectId Space, Teigha.DatabaseServices.ObjectId Layout)>();
        foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in layouts)
        {
            cancel();
            var layout = (Teigha.DatabaseServices.Layout)transaction.GetObject(entry.Value, Teigha.DatabaseServices.OpenMode.ForRead);
            var space = (Teigha.DatabaseServices.BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, Teigha.DatabaseServices.OpenMode.ForRead);
            foreach (Teigha.DatabaseServices.ObjectId id in space)
            {
                cancel();
                if (CadDrawingViewEditState.Gone(id)) continue;
                // The handle is converted with the scope's lookup database id so it can be
                // compared with the native view id.
                if (McObjectId.FromHandle(id.Handle.Value, scope.Lookup.ID) != view.ID) continue;
                var entity = transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) as Teigha.DatabaseServices.Entity;
                PaperDrawingViewScope356.Need(entity is not null && entity.Database == state.Document.Database && entity.OwnerId == space.ObjectId && entity.GetType().FullName == "Teigha.DatabaseServices.ImpCurve",
                    "Fresh native view has an invalid resident representation.", "OBJECT_IDENTITY_MISMATCH");
                matches.Add((id, space.ObjectId, layout.ObjectId));
            }
        }
        PaperDrawingViewScope356.Need(matches.Count <= 1, "Fresh native view has multiple physical representations.", "OBJECT_IDENTITY_MISMATCH");
        if (matches.Count == 0) return false;
        PaperDrawingViewScope356.Need(matches[0].Space == scope.Space && matches[0].Layout == scope.Layout && view.DbEntity.DocumentID == scope.Sheet.ID && view.DbEntity.Document.ID == scope.Sheet.ID,
            "Native factory placed a fresh view in another layout or native document.", "OBJECT_IDENTITY_MISMATCH");
        return true;
    }

    /// <summary>
    /// Runs right after each view is constructed and before its properties are set. The id must be
    /// non-null, absent from the before snapshot and not already created, and the document affinity
    /// must be unset or the sheet. Insertion happens only when the view is not yet resident.
    /// Finally the id must be unchanged and the document must be the sheet; created.Add also
    /// rejects a duplicate id.
    /// </summary>
    private static void Register(DrawingView view, PaperDrawingViewScope356.Scope scope, DocumentState state, HashSet<McObjectId> created, Action cancel)
    {
        cancel();
        var old = view.ID;
        PaperDrawingViewScope356.Need(!old.IsNull && scope.Before.Views.All(item => item.Id != old) && !created.Contains(old),
            "Native factory returned an existing/duplicate/null view identity.", "OBJECT_IDENTITY_MISMATCH");
        var entity = view.DbEntity;
        PaperDrawingViewScope356.Need(entity is not null && (entity.DocumentID.IsNull || entity.DocumentID == scope.Sheet.ID),
            "Fresh native view has foreign document affinity.", "OBJECT_IDENTITY_MISMATCH");
        if (!Resident(view, scope, state, cancel))
        {
            // Add2Document runs only for a view that is not yet resident, so a view the factory
            // already placed is not added a second time; a second copy would trip the
            // multiple-representation check in Resident.
            PaperDrawingViewScope356.Need(McObjectManager.Add2Document(entity, scope.Sheet),
                "Native registration in the exact Paper sheet was rejected.", "NATIVE_INSERT_FAILED");
            PaperDrawingViewScope356.Need(Resident(view, scope, state, cancel),
                "Native registration supplied no unique exact Paper representation.", "OBJECT_IDENTITY_MISMATCH");
        }
        PaperDrawingViewScope356.Need(view.ID == old && view.DbEntity.DocumentID == scope.Sheet.ID && view.DbEntity.Document.ID == scope.Sheet.ID && created.Add(old),
            "New native view registration changed identity or acquired another document.", "OBJECT_IDENTITY_MISMATCH");
    }

    /// <summary>
    /// Probes GetViewGeometry and reduces the outcome to a status string; the geometry itself is
    /// not returned. Unsupported and unimplemented getters become states, and other exceptions
    /// propagate. Each distinct returned item that is disposable is disposed, and all dispose
    /// failures are collected before one AggregateException is thrown.
    /// </summary>
    private static string Geometry(DrawingView view, Action cancel)
    {
        cancel();
        List<EntityGeometry>? geometry = null;
        string? error = null;
        try { geometry = view.GetViewGeometry(true, 0); }
        catch (NotSupportedException) { cancel(); error = "native_projection_getter_not_supported"; }
        catch (NotImplementedException) { cancel(); error = "native_projection_getter_not_implemented"; }
        // A thrown getter wins, then null, then an empty list; for example three returned items
        // give "native_projection_elements_observed_rendered_image_pending".
        string state = error ?? (geometry is null ? "native_projection_inventory_null" : geometry.Count == 0 ? "native_projection_empty" : "native_projection_elements_observed_rendered_image_pending");
        var cleanup = new List<Exception>();
        // Items are de-duplicated by reference so a wrapper returned twice is disposed only once.
        if (geometry is not null) foreach (var item in geometry.Cast<object>().Distinct(ReferenceEqualityComparer.Instance)) if (item is IDisposable disposable) try { disposable.Dispose(); } catch (Exception e) { cleanup.Add(e); }
        if (cleanup.Count > 0) throw new AggregateException("Paper projection wrapper cleanup failed.", cleanup);
        cancel();
        return state;
    }

    private static bool Same(JsonElement left, JsonElement right) => ModelParameterSnapshot.Equivalent(left, right);

    /// <summary>
    /// Both planes are serialized the same way and each of the twelve components (origin, dir_u,
    /// dir_v and normal, three each) must agree within 1e-8; for example an origin X of 0.000000005
    /// against 0 passes, while 0.00000002 fails.
    /// </summary>
    private static bool RequestedPlane(Plane3d actual, Plane3d requested)
    {
        var actualElement = Wire.Element(CadDrawingViewEditState.Plane(actual));
        var requestedElement = Wire.Element(CadDrawingViewEditState.Plane(requested));
        foreach (var name in new[] { "origin", "dir_u", "dir_v", "normal" })
            for (var index = 0; index < 3; index++)
                if (Math.Abs(actualElement.GetProperty(name)[index].GetDouble()
                        - requestedElement.GetProperty(name)[index].GetDouble()) > 0.00000001) return false;
        return true;
    }

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // tracker holds the active undo point; StopTracking clears it first, so a second call does
        // nothing, and Dispose runs even if Stop throws.
        McUndoPoint? tracker = null;
        bool started = false;
        var observedIds = new List<string>();
        void StopTracking()
        {
            var active = tracker; tracker = null;
            if (active is not null) try { active.Stop(); } finally { active.Dispose(); }
        }
        Result Fail(Exception error, Exception? cleanup = null)
        {
            // An error before native work started, with no cleanup failure, keeps a
            // DomainException's own code or becomes MODEL_UPDATE_FAILED. Anything after Start, or
            // any cleanup failure, is WRITE_OUTCOME_UNKNOWN with state "unknown". For example a
            // bad direction from Placements yields INVALID_ARGUMENT and "not_started".
            var code = !started && cleanup is null ? error is DomainException domain ? domain.Error.code : "MODEL_UPDATE_FAILED" : "WRITE_OUTCOME_UNKNOWN";
            return job.Error(code, "Native Paper view creation did not complete verified readback; inspect the exact affected sheet and Model sources.",
                started || cleanup is not null ? "unknown" : "not_started", context, new
                {
                    type = error.GetType().Name,
                    message = error.Message,
                    error = (error as DomainException)?.Error.details,
                    created_candidates_observed = observedIds,
                    cleanup_failure = cleanup?.GetType().Name
                });
        }
        try
        {
            PaperDrawingViewScope356.Scope scope;
            // The scope is prepared in its own transaction, and that transaction is disposed
            // before any native view is created.
            using (var transaction = state.Document.Database.TransactionManager.StartTransaction())
            {
                scope = PaperDrawingViewScope356.Prepare(args, state, transaction, job.CheckCancellation);
            }
            // Only the first operation is read; a different operation type fails the cast and
            // reports MODEL_UPDATE_FAILED because nothing has started yet.
            var spec = (CreateDrawingViewsEdit)args.Operations[0];
            var placements = Placements(spec);
            PaperDrawingViewScope356.Current(scope, state, job.CheckCancellation);
            // started is set only after Start returns, while tracker is assigned first, so the
            // catch block can still stop an undo point whose Start threw.
            tracker = new McUndoPoint(false);
            tracker.Start();
            started = true;
            var created = new HashSet<McObjectId>();
            var views = new List<DrawingView>();
            var root = new DrawingView();
            // Each candidate id is recorded before Register so a failure report lists views that
            // were created but rejected.
            observedIds.Add(root.ID.ToString());
            Register(root, scope, state, created, job.CheckCancellation);
            // Properties are set only after registration. Verification later expects this
            // direction, the given name, DScale equal to spec.Scale and Scale fixed at 1, so
            // changing any of these assignments needs the matching check changed too.
            root.DirectionType = DrawingView.ViewDirectionType.Front;
            root.SetIsSection(false);
            root.ProjPlane = Projection(spec);
            root.ViewPlane = Place(spec.FrontOrigin);
            // Sources are assigned to the root only; children come from CreateChildView on the
            // root, and verification still requires every view to show exactly these sources.
            root.Set3dEntsIds(scope.Sources, true);
            root.Name = $"{spec.NamePrefix} Front";
            root.DbEntity.DScale = spec.Scale;
            root.DbEntity.Scale = 1;
            views.Add(root);
            // Skip(1) drops the Front placement, which is the root, so children are added in the
            // same order as their placements.
            foreach (var placement in placements.Skip(1))
            {
                job.CheckCancellation();
                var child = root.CreateChildView(placement.Direction, Place(placement.Origin));
                PaperDrawingViewScope356.Need(child is not null, "Native projection factory returned no child.", "NATIVE_INSERT_FAILED");
                observedIds.Add(child.ID.ToString());
                Register(child, scope, state, created, job.CheckCancellation);
                child.Name = $"{spec.NamePrefix} {placement.Name}";
                child.DbEntity.DScale = spec.Scale;
                child.DbEntity.Scale = 1;
                views.Add(child);
            }
            // UpdateAll runs once after every view is configured and before the commit begins.
            McObjectManager.UpdateAll();
            job.CheckCancellation();
            var viewIds = views.Select(view => view.ID).ToArray();
            var rootId = viewIds[0];
            var warnings = new[]
            {
                "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
                "NATIVE_PAPER_VIEW_CREATION: Fresh views belong to the explicit active native Paper sheet; their selected sources remain Model solids. Opaque source internals are unobserved; layout transfer and annotation association are not inferred. Inspect the rendered sheet before relying on projection detail."
            };
            job.CheckCancellation();
            // The commit begins before the undo point stops; once a commit result is recorded, the
            // catch block returns it instead of an error.
            job.BeginCommit();
            StopTracking();
            // Verification runs through Defer; by then started is true, so any error it raises
            // maps to WRITE_OUTCOME_UNKNOWN through Fail.
            return NativePostCommandVerification422.Defer(job, () =>
            {
                PaperDrawingViewScope356.Current(scope, state, job.CheckCancellation);
                (StructureChange[] changes, PaperDrawingViewCreation356[] createdViews) VerifyAndBuild()
                {
                    using var transaction = state.Document.Database.TransactionManager.StartTransaction();
                    // The after snapshot is captured in a new transaction that is also used for
                    // every per-view read below.
                    var after = CadDrawingViewLifecycleState345.Capture(state, transaction, job.CheckCancellation);
                    PaperDrawingViewWriter356.Retained(scope, after, viewIds, state.Document.Database, transaction, job.CheckCancellation);
                    var items = new List<StructureChange>();
                    var retained = new List<PaperDrawingViewCreation356>();
                    // viewIds follow placement order (root first, then children), so index selects
                    // the matching placement.
                    for (var index = 0; index < viewIds.Length; index++)
                    {
                        var id = viewIds[index];
                        var view = after.Views.SingleOrDefault(item => item.Id == id);
                        var placement = placements[index];
                        PaperDrawingViewScope356.Need(view is not null && view.Space == scope.Space && view.Layout == scope.Layout
                            && view.Native.DbEntity.DocumentID == scope.Sheet.ID,
                            "New native view has no unique representation in the exact requested Paper layout.", "OBJECT_IDENTITY_MISMATCH");
                        var native = view!.Native;
                        PaperDrawingViewScope356.Need(native.Name == $"{spec.NamePrefix} {placement.Name}" && native.DirectionType == placement.Direction
                            && native.Status.ToString() == "Ok" && !native.IsSuppressed
                            && native.DbEntity.DScale == spec.Scale && native.DbEntity.Scale == 1
                            && native.SectionID.IsNull && !native.IsBasedOnSection && !native.IsSlice,
                            "New ordinary Paper view name/direction/status/scale/section state differs.", "DRAWING_VIEW_UPDATE_MISMATCH");
                        // The root's root id is itself and its parent is null, while each child
                        // must have the root as both parent and root.
                        PaperDrawingViewScope356.Need(native.RootViewID == rootId && (index == 0 ? native.ParentViewID.IsNull : native.ParentViewID == rootId),
                            "Created native projection tree differs.", "DRAWING_VIEW_UPDATE_MISMATCH");
                        // Sheet origin X and Y must match the request within 1e-8, and Z must be 0
                        // within 1e-8.
                        PaperDrawingViewScope356.Need(Math.Abs(native.ViewPlane.Origin.X - placement.Origin.X) <= 0.00000001
                            && Math.Abs(native.ViewPlane.Origin.Y - placement.Origin.Y) <= 0.00000001
                            && Math.Abs(native.ViewPlane.Origin.Z) <= 0.00000001,
                            "Native Paper placement differs from requested sheet XY coordinates.", "DRAWING_VIEW_UPDATE_MISMATCH");
                        // The projection basis is checked only on the root; children take their
                        // projection from the factory.
                        if (index == 0) PaperDrawingViewScope356.Need(RequestedPlane(native.ProjPlane, Projection(spec)),
                            "Native root projection basis differs from requested WCS basis.", "DRAWING_VIEW_UPDATE_MISMATCH");
                        var observed = DrawingViewSources356.Capture(native, job.CheckCancellation);
                        DrawingViewSources356.Exact(observed, scope.Sources, job.CheckCancellation);
                        var source = CadDrawingViewLifecycleState345.SourceRefs(scope.Sources, state.Document.Database, transaction,
                            args.BridgeId, args.DocumentId, job.CheckCancellation);
                        PaperDrawingViewScope356.Need(source.Item1 is not null, "New native Paper sources cannot resolve to current Model references.", "SOURCE_SCOPE_MISMATCH");
                        var reference = new EntityRef(args.BridgeId, args.DocumentId, CadDrawingViewLifecycleState345.Handle(view.Entity));
                        var entity = (Teigha.DatabaseServices.Entity)transaction.GetObject(view.Entity, Teigha.DatabaseServices.OpenMode.ForRead);
                        CadNativeStyleIdentityMetadata352.Metadata(entity, state.Document.Database, transaction, job.CheckCancellation);
                        string? editToken = null; string? lifecycleState = null;
                        // Only UNSUPPORTED_OWNED_METADATA is tolerated: the token stays null and
                        // lifecycleState tells callers to refresh before lifecycle edits, while
                        // other errors propagate.
                        try { editToken = CadDrawingViewLifecycleState345.Token(native, entity, view.Layout, transaction, job.CheckCancellation); }
                        catch (DomainException error) when (error.Error.code == "UNSUPPORTED_OWNED_METADATA")
                        { job.CheckCancellation(); lifecycleState = "native_owned_inner_state_adapter_unavailable; refresh get_drawing_views before lifecycle edits"; }
                        items.Add(new(0, spec.Operation, reference, "drawing_view", native.Name, true, null, null, null));
                        retained.Add(new(reference, new(args.BridgeId, args.DocumentId, spec.LayoutHandle), scope.Sheet.ID.ToString(),
                            editToken, lifecycleState, source.Item1, observed.top_source_ids, CadDrawingViewEditState.Id(native.ParentViewID),
                            native.RootViewID.ToString(), CadDrawingViewEditState.Ids(native.ChildViews, "Created view children"),
                            PaperDrawingViewWriter356.Geometry(native, job.CheckCancellation)));
                    }
                    // The root's children must be exactly the other fresh ids, compared as a set,
                    // and no fresh child may have children of its own.
                    var group = after.Views.Where(view => viewIds.Contains(view.Id)).ToArray();
                    var rootView = group.Single(view => view.Id == rootId);
                    PaperDrawingViewScope356.Need(rootView.Native.ChildViews.ToHashSet().SetEquals(viewIds.Skip(1))
                        && group.Where(view => view.Id != rootId).All(view => view.Native.ChildViews.Count == 0),
                        "New native group has unexpected children.", "DRAWING_VIEW_UPDATE_MISMATCH");
                    return (items.ToArray(), retained.ToArray());
                }
                var (changes, createdViews) = VerifyAndBuild();
                var response = Result.Ok(job.OriginalRequestId, new ModifiedStructure(args.OperationId, "committed", false, changes, "not_guaranteed", null, null, null, createdViews, null, null), context, warnings);
                // The serialized response must fit in 237568 bytes (232 KiB), or verification
                // fails after the commit.
                PaperDrawingViewScope356.Need(JsonSerializer.SerializeToUtf8Bytes(response, Wire.Json).Length <= 237568,
                    "Committed Paper view response exceeds wire bytes.", "RESPONSE_LIMIT_EXCEEDED");
                // The response is recorded as committed before it is returned.
                job.RecordCommit(response); return response;
            }, error => Fail(error));
        }
        catch (Exception error)
        {
            // A commit that was already recorded takes priority over the exception, so the caller
            // gets the committed result.
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? cleanup = null;
            try
            {
                // Stops an undo point that may still be active; a failure here is passed to Fail,
                // which turns the result into WRITE_OUTCOME_UNKNOWN.
                StopTracking();
            }
            catch (Exception cleanupError) { cleanup = cleanupError; }
            return Fail(error, cleanup);
        }
    }
}
