/*
 * Reads and fingerprints native drawing views for lifecycle edits. One check accepts a view only
 * if its outer cut sketch holds exactly one closed polyline and nothing about the view, the cut
 * sketch or the document context changed during the inspection. The lifecycle helpers capture a
 * size-limited snapshot and hash a view's entity, metadata, xdata and persistent reactors into a
 * token. They also resolve a target only while its token still matches, map a view's source IDs to
 * Model Space solid references, and build a change record from these pieces. Size limits are
 * checked against the actual serialized UTF-8 byte count.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Numerics;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;

namespace NanoCADBridge;

internal static class CadDrawingViewGeometry280
{
    /// <summary>
    /// Returns true only when every condition holds both before and after the geometry reads. A
    /// failed check returns false instead of throwing.
    /// </summary>
    internal static bool AllowsEmptyOuterProjection(DrawingView view, DocumentState state, Action cancel)
    {
        // The context, its top document and the state revision are recorded first, so the final
        // comparison can detect any change made while the geometry was being read.
        cancel(); var expected = CadDrawingViewEditState.Context(state); var topBefore = expected.TopDoc; var revision = state.Revision;
        var viewId = view.ID; var document = ((McDbObject)view.DbEntity).DocumentID; var cutId = view.OuterCutSketch;
        // Status is compared by its enum name. Any status other than Ok is rejected, as are
        // preview, suppressed and erased views.
        if (viewId.IsNull || document.IsNull || cutId.IsNull || topBefore is null || topBefore.ID.IsNull || view.PreviewMode || view.Status.ToString() != "Ok" || view.IsSuppressed || (view.DbEntity.StatusFlags&DbObjectStatus.Erased)!=0) return false;
        // The child list is copied once. The final check compares the live list with this copy
        // element by element, so a reordering also counts as a change.
        var children = view.DbEntity.ChildrenIds?.ToArray();
        // The cut sketch must appear among the view's children exactly once; zero or two
        // occurrences are both rejected.
        if (children is null || children.Count(id => id == cutId) != 1)
            return false;
        // The cut must be this view's own outer-cut sketch in the same document. The host-document
        // and host-top-document comparisons apply only when those IDs are set.
        var cut = cutId.GetObjectOfType<PlanarSketch>(); if (cut is null || cut.ID != cutId || cut.Status.ToString() != "Ok" || cut.IsSuppressed || cut.IsBeyondEndOfPart || cut.IsInEditMode || (cut.DbEntity.StatusFlags&DbObjectStatus.Erased)!=0 || cut.DbEntity.DocumentID!=document || cut.DbEntity.ParentId!=viewId || !cut.IsDrawingViewCutSketch || cut.ViewIdForOuterCut!=viewId || cutId.IdHostDoc.IsNull==false && cutId.IdHostDoc!=document || cutId.IdHostTopDoc.IsNull==false && cutId.IdHostTopDoc!=topBefore.ID) return false;
        // The geometry dictionary is fetched before the try block so that the finally block can
        // dispose its values. A null dictionary returns before the try block is entered.
        var owners = cut.GetContainingObjects(true,true,true)?.ToArray(); var sketch = cut.GetAllItemsGeometry(false); if (sketch is null) return false;
        try {
            // Exactly one contained object is allowed. It must be the only key of the geometry
            // dictionary, and its geometry must be a polyline.
            if (owners is not { Length:1 } || owners[0].IsNull || !cut.ContainsObject(owners[0]) || sketch.Count!=1 || !sketch.TryGetValue(owners[0], out var bodyGeometry) || bodyGeometry is null || bodyGeometry.GeometryType != GeomTypes.GEOM_POLYLINE)
                return false;
            // The same item is read a second time through the single-item call and compared with
            // the dictionary's copy, so both read paths must agree.
            using var geometry = cut.GetItemGeometry(owners[0], false); if (geometry is null || geometry.GeometryType != GeomTypes.GEOM_POLYLINE) return false;
            using var polyline=geometry.Polyline;
            // An open polyline, or any difference between the two reads, rejects the view.
            if(!polyline.IsClosed() || !ModelParameterSnapshot.Equivalent(NativeSketchPolylineGeometry.Read(bodyGeometry,cancel),NativeSketchPolylineGeometry.Read(geometry,cancel))) return false;
            // The second pass requires the revision, context, view IDs, child sequence, cut flags
            // and the cut's containing objects to equal the values seen at the start.
            cancel(); var actual = CadDrawingViewEditState.Context(state); var done = state.Revision==revision && actual.ID == expected.ID && actual.TopDoc?.ID == topBefore.ID &&
                view.ID == viewId && ((McDbObject)view.DbEntity).DocumentID == document && view.OuterCutSketch == cutId && view.DbEntity.ChildrenIds is not null && view.DbEntity.ChildrenIds.SequenceEqual(children) &&
                !view.PreviewMode && view.Status.ToString() == "Ok" && !view.IsSuppressed && (view.DbEntity.StatusFlags&DbObjectStatus.Erased)==0 && cut.ID==cutId && ((McDbObject)cut.DbEntity).DocumentID==document && cut.DbEntity.ParentId==viewId && cut.Status.ToString()=="Ok" && !cut.IsSuppressed && !cut.IsBeyondEndOfPart && !cut.IsInEditMode && (cut.DbEntity.StatusFlags&DbObjectStatus.Erased)==0 && cut.IsDrawingViewCutSketch && cut.ViewIdForOuterCut==viewId && cut.GetContainingObjects(true,true,true) is { } ownersAfter && ownersAfter.SequenceEqual(owners);
            // Each distinct instance is disposed once, even if several dictionary keys refer to
            // the same object.
            return done; } finally { foreach (var value in sketch.Values.Distinct(ReferenceEqualityComparer.Instance)) if (value is IDisposable disposable) disposable.Dispose(); }
    }
}

internal static class CadDrawingViewLifecycleState345
{
    internal const string Warning = "Native drawing-view lifecycle retains sources and native links; recovery/Undo is not guaranteed. A section's processing inventory is separate from the view's selected sources. Multi-body model-follower edits and association-aware annotation updates require their owning routes.";
    /// <summary>
    /// 8 × 1024 × 1024 bytes (8 MiB), the default cap for serialized native view state.
    /// </summary>
    internal const int SnapshotBytes = 8388608;
    internal static string Handle(ObjectId id)
    {
        return Validation.NormalizeHandle(id.Handle.ToString());
    }
    /// <summary>
    /// Serializes the whole value with the wire JSON options and measures its UTF-8 byte count. For
    /// example, 8388609 bytes fails the default cap with RESPONSE_LIMIT_EXCEEDED, while 8388608
    /// passes.
    /// </summary>
    internal static void Bytes(object value, Action cancel, int maximum = SnapshotBytes)
    {
        cancel(); CadDrawingViewEditState.Need(JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length <= maximum,"Native view state exceeds the actual serialized-byte budget.","RESPONSE_LIMIT_EXCEEDED");
    }
    internal static CadDrawingViewEditState.Snapshot Capture(DocumentState state, Transaction transaction, Action cancel)
    {
        // The budget's Add method is passed to the capture as a per-item callback, so the
        // inventory is counted while it is built.
        var budget=new ModelInventoryBudget(cancel);
        var snapshot=CadDrawingViewEditState.Capture(state,transaction,cancel,budget.Add,true);
        // The byte check measures a reduced form of the snapshot: views contribute only their
        // metadata, and body contents count as ID strings. The full snapshot is still returned.
        Bytes(new{snapshot.Context,snapshot.Layouts,snapshot.Entities,Views=snapshot.Views.Select(view=>view.Metadata),Bodies=snapshot.Bodies.Select(body=>new{body.Geometry,Contents=body.Contents.Select(id=>id.ToString()),body.Nodes}),snapshot.Sections},cancel,SnapshotBytes);
        return snapshot;
    }
    /// <summary>
    /// These are the fields the token hashes: the normalized handles of the entity, its owner and
    /// its layout, the stored entity properties, the view metadata and the owned root data.
    /// </summary>
    private static object TokenState(DrawingView view, Entity entity, ObjectId layout, Transaction transaction, Action cancel)
    {
        cancel(); JsonElement metadata = CadDrawingViewEditState.Metadata(view), root = RootData(entity, transaction, cancel);
        var state = new { handle = Handle(entity.ObjectId), owner = Handle(entity.OwnerId), layout = Handle(layout), properties = EntityAdapter.StoredProperties(entity), metadata, root };
        Bytes(state, cancel,SnapshotBytes); return state;
    }
    /// <summary>
    /// SHA-256 of the serialized state, written as 64 uppercase hexadecimal characters. A change to
    /// any hashed field gives a different token.
    /// </summary>
    internal static string Token(DrawingView view, Entity entity, ObjectId layout, Transaction transaction, Action cancel) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(TokenState(view, entity, layout, transaction, cancel), Wire.Json)));

    /// <summary>
    /// Turns failures into blocker text instead of an exception. Domain errors with code
    /// RESPONSE_LIMIT_EXCEEDED or RESPONSE_TOO_LARGE are not caught and still propagate; the other
    /// two handlers invoke cancel again before returning.
    /// </summary>
    internal static (string? Token, string? Blocker) TryToken(DrawingView view, Entity entity, ObjectId layout, Transaction transaction, Action cancel)
    {
        try { return (Token(view, entity, layout, transaction, cancel), null); }
        catch (DomainException error) when (error.Error.code is not ("RESPONSE_LIMIT_EXCEEDED" or "RESPONSE_TOO_LARGE")) { return (null, error.Error.code + ": native view token needs its owning metadata adapter."); }
        catch (Teigha.Runtime.Exception error) { cancel(); return (null, "Native view token metadata unavailable: " + error.ErrorStatus.ToString()); }
        catch (NotSupportedException) { cancel(); return (null, "Native view token metadata adapter unavailable."); } }
    /// <summary>
    /// Maps native source IDs to Model Space solid references. A null inventory or a missing active
    /// document yields a blocker. An empty inventory yields an empty array with no blocker. Null or
    /// repeated IDs fail through Need.
    /// </summary>
    internal static (EntityRef[]? Value, string? Blocker) SourceRefs(IEnumerable<McObjectId>? ids, Database database, Transaction transaction, string instance, string document, Action cancel)
    {
        if (ids is null)
            return (null, "native_source_inventory_unavailable");
        var distinct = new HashSet<McObjectId>(); var budget=new ModelInventoryBudget(cancel);
        foreach (var id in ids) { cancel(); budget.Add(id.ToString()); CadDrawingViewEditState.Need(!id.IsNull && distinct.Add(id), "Native view source inventory contains null/duplicate IDs.", "DRAWING_VIEW_STATE_UNAVAILABLE"); }
        if (distinct.Count == 0)
            return (Array.Empty<EntityRef>(), null);
        var comparable = new Dictionary<McObjectId, EntityRef>();
        if (McDocument.ActiveDocument is not { } active) return (null, "native_document_context_unavailable");
        // Model Space is scanned instead of looking up each ID, so only entities at the top level
        // of Model Space can match.
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        // Each Model Space handle is converted to an ID in the active document. A matching entity
        // must be exactly Solid3d, so a derived type also fails, and it must be owned by Model
        // Space itself.
        foreach (var id in model) { cancel(); if (CadDrawingViewEditState.Gone(id)) continue; var nativeId = McObjectId.FromHandle(id.Handle.Value, active.ID); if(!distinct.Contains(nativeId)) continue; if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || entity.GetType() != typeof(Solid3d) || entity.OwnerId != model.ObjectId)
                return (null, "source_not_an_addressable_top_level_model_solid");
            // Fails when two Model Space entities map to the same native ID.
            CadDrawingViewEditState.Need(comparable.TryAdd(nativeId, new(instance, document, Handle(id))), "Native source has multiple physical representations.", "DRAWING_VIEW_STATE_UNAVAILABLE"); }
        // A count mismatch means some requested IDs were not found among the live Model Space
        // entities.
        if (comparable.Count != distinct.Count)
            return (null, "foreign_complex_or_unmapped_native_source_ids");
        // Sorting by the ordinal order of the ID strings makes the result independent of input
        // order. For example, IDs given as B then A come back as A's reference, then B's.
        return (comparable.OrderBy(static item => item.Key.ToString(), StringComparer.Ordinal).Select(item => item.Value).ToArray(), null); } 
    /// <summary>
    /// Resolves the target view, then requires a freshly computed token to equal the caller's
    /// token. A view that changed since it was listed is refused with STALE_VIEW_TOKEN.
    /// </summary>
    internal static CadDrawingViewEditState.View Resolve(DrawingViewLifecycleTarget345 target, CadDrawingViewEditState.Snapshot snapshot, Transaction transaction, Action cancel)
    {
        var view = CadDrawingViewEditState.Resolve(target.Target, snapshot, transaction, cancel);
        var entity = (Entity)transaction.GetObject(view.Entity, OpenMode.ForRead);
        CadDrawingViewEditState.Need(Token(view.Native, entity, view.Layout, transaction, cancel) == target.ViewToken, "View token differs; refresh get_drawing_views.", "STALE_VIEW_TOKEN");
        return view;
    }
    internal static JsonElement Owned(CadDrawingViewEditState.View view, Transaction transaction, Action cancel) => RootData((Entity)transaction.GetObject(view.Entity, OpenMode.ForRead), transaction, cancel);
    /// <summary>
    /// Collects the owned metadata, the xdata buffers (null when there is no xdata) and the
    /// persistent reactors, all counted against one inventory budget.
    /// </summary>
    private static JsonElement RootData(Entity entity, Transaction transaction, Action cancel)
    {
        var budget=new ModelInventoryBudget(cancel);
        var entityMetadata = NativeOwnedMetadata.Capture(entity, transaction, cancel);
        budget.Add(entityMetadata);
        using var xdata = entity.XData;
        using var reactors = entity.GetPersistentReactorIds(); var buffers = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, budget.Add, "buffer"); var dependents = new List<object>();
        // Each reactor must exist, must not be gone and must belong to the same database. Only its
        // handle, its owner's handle and its class name are recorded.
        foreach (ObjectId id in reactors) { cancel(); CadDrawingViewEditState.Need(!id.IsNull && !CadDrawingViewEditState.Gone(id), "A selected view persistent reactor is unavailable.", "DRAWING_VIEW_DEPENDENTS"); var dependent = transaction.GetObject(id,OpenMode.ForRead); CadDrawingViewEditState.Need(dependent.Database==entity.Database,"A selected view reactor belongs to another drawing.","DRAWING_VIEW_DEPENDENTS"); var item = new { handle = Handle(id), owner = dependent.OwnerId.IsNull ? null : Handle(dependent.OwnerId), @class = dependent.GetType().FullName }; budget.Add(item); dependents.Add(item); }
        // Reactors are sorted by handle with ordinal comparison, so the serialized form, and
        // therefore the token, does not depend on reactor order.
        var result = Wire.Element(new { entity = entityMetadata, buffers, persistent_reactors = dependents.OrderBy(item=>Wire.Element(item).GetProperty("handle").GetString(),StringComparer.Ordinal) }); Bytes(result,cancel,SnapshotBytes); return result; }
    /// <summary>
    /// Accepts a view's persistent reactors only when each one is a snapshot view with the matching
    /// entity and belongs to the given group; anything else throws DRAWING_VIEW_DEPENDENTS.
    /// SingleOrDefault throws if two snapshot views match the same reactor.
    /// </summary>
    internal static void ReactorGroup(CadDrawingViewEditState.View view, CadDrawingViewEditState.Snapshot snapshot, HashSet<McObjectId> group, Transaction transaction, Action cancel)
    {
        using var reactors = ((Entity)transaction.GetObject(view.Entity, OpenMode.ForRead)).GetPersistentReactorIds(); var budget=new ModelInventoryBudget(cancel);
        var anchors = McDocument.ActiveDocument; foreach (ObjectId id in reactors) { cancel(); CadDrawingViewEditState.Need(!id.IsNull && !CadDrawingViewEditState.Gone(id), "A view reactor is unavailable.", "DRAWING_VIEW_DEPENDENTS"); budget.Add(Handle(id)); var current = McObjectId.FromHandle(id.Handle.Value,anchors.ID); if(snapshot.Views.SingleOrDefault(item=>item.Id == current && item.Entity == id) is null || !group.Contains(current)) throw new DomainException("DRAWING_VIEW_DEPENDENTS","This view has an external persistent association requiring its owning edit route; sources/tree were not changed.",false,new{view=Handle(view.Entity),dependent=Handle(id),class_=id.ObjectClass.Name}); }
    }
    /// <summary>
    /// Beyond the Plain check, the view must follow its model automatically, report status Ok and
    /// not be suppressed.
    /// </summary>
    internal static void Ordinary(CadDrawingViewEditState.View view) { CadDrawingViewEditState.Plain(view); CadDrawingViewEditState.Need(view.Native.EnableAutoUpdate && view.Native.Status.ToString()=="Ok" && !view.Native.IsSuppressed,"Use a healthy ordinary native projection.","MODEL_NOT_READY"); }
    /// <summary>
    /// Reads the view's sources once and uses that one list for both the resolved references and
    /// the raw IDs. It then records the current token and the parent, root and child views.
    /// </summary>
    internal static DrawingViewLifecycleChange345 Change(CadDrawingViewEditState.View view, CadDrawingViewEditState.Snapshot snapshot, Transaction transaction, StructureWriteArguments args, Action cancel)
    {
        var entity = (Entity)transaction.GetObject(view.Entity, OpenMode.ForRead);
        var sources=view.Native.GetTop3dEntitiesInView();
        var source = SourceRefs(sources,entity.Database,transaction,args.BridgeId,args.DocumentId,cancel);
        // Every source must resolve. A blocker from SourceRefs becomes
        // DRAWING_VIEW_SOURCE_UNAVAILABLE.
        CadDrawingViewEditState.Need(source.Value is not null,"Selected native view sources cannot all resolve to current Model solid references.","DRAWING_VIEW_SOURCE_UNAVAILABLE");
        return new(DrawingViewLifecycleOperation345.Change,new EntityRef(args.BridgeId,args.DocumentId,Handle(view.Entity)),Token(view.Native,entity,view.Layout,transaction,cancel),source.Value!,CadDrawingViewEditState.Ids(sources,"Selected view sources"),CadDrawingViewEditState.Id(view.Native.ParentViewID),CadDrawingViewEditState.Id(view.Native.RootViewID),CadDrawingViewEditState.Ids(view.Native.ChildViews,"Selected child views")); 
    }
}
