/*
 * Reads a drawing view's local-cut data for a planar sketch through a native reader and checks
 * identities before and after that call. The dictionary overload picks the path. A sketch with its
 * own current physical entity is read directly. Otherwise the reader goes through its parent
 * view's physical entity and also proves that the sketch and the view name each other. Both paths
 * record the active context and document revision, call the native function with caller-sized
 * buffers, and then require that nothing changed before passing the buffers to Decode. Every
 * failed check throws a DomainException through Need.
 */
using System.Diagnostics.CodeAnalysis;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class CadDrawingViewLocalCutDataReader
{
    /// <summary>
    /// Throws a DomainException when the condition is false. The DoesNotReturnIf attribute lets
    /// nullable analysis treat the condition as true after the call, so values proven non-null
    /// inside a Need stay non-null afterwards.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool condition, string message,
        string code = "DRAWING_VIEW_STATE_UNAVAILABLE", object? details = null)
    {
        if (!condition) throw new DomainException(code, message, false, details);
    }

    /// <summary>
    /// An item is live only when its Status text is not "Erased" and the ERASED bit in its database
    /// object's status flags is clear.
    /// </summary>
    private static bool Live(Multicad.Mc3D.HistoryItem item) => item.Status.ToString() != "Erased" &&
        (((Multicad.DatabaseServices.McDbObject)((Multicad.DatabaseServices.McEntity)item).DbEntity).StatusFlags &
        Multicad.DatabaseServices.FlagStatus.ERASED) == 0;

    internal static Data Read(Multicad.Mc3D.PlanarSketch sketch, DocumentState state, Transaction tx,
        IReadOnlyDictionary<Multicad.McObjectId, Teigha.DatabaseServices.ObjectId> currentRepresentations,
        Action cancel)
    {
        // cancel returns nothing, so it can stop the read only by throwing.
        cancel();
        if (currentRepresentations.TryGetValue(sketch.ID, out var physical))
            return Read(sketch, state, tx, physical, cancel);
        // Otherwise the sketch must have a parent view with a current physical entity. A null or
        // unmapped parent fails here, and the parent's entity goes to the view-owned path.
        var parentView = sketch.DbEntity.ParentId;
        Need(!parentView.IsNull && currentRepresentations.TryGetValue(parentView, out physical),
            "The local-cut sketch has neither a current physical representation nor a current physical native parent view.");
        return ReadOwned(sketch, state, tx, physical, cancel);
    }

    internal static Data Read(Multicad.Mc3D.PlanarSketch sketch, DocumentState state, Transaction tx,
        Teigha.DatabaseServices.ObjectId physical, Action cancel)
    {
        cancel();
        var activeContext = CadDrawingViewEditState.Context(state);
        var topContext = activeContext.TopDoc;
        var logicalId = sketch.ID;
        var documentId = sketch.DbEntity.DocumentID;
        var database = state.Document.Database;
        Need(!logicalId.IsNull && !documentId.IsNull && topContext is not null &&
            !topContext.ID.IsNull && !CadDrawingViewEditState.Gone(physical) &&
            physical.Database?.UnmanagedObject == database.UnmanagedObject,
            "A local-cut sketch has no exact current native owner/physical context.");
        // Rejects the entity unless it is exactly this object in this database and its owner is a
        // block table record that is not dependent, external or overlay. Its handle must also map
        // back to the sketch's ID in the active context.
        if (tx.GetObject(physical, OpenMode.ForRead) is not Entity obj ||
            obj.ObjectId != physical || obj.Database?.UnmanagedObject != database.UnmanagedObject ||
            obj.OwnerId.IsNull || tx.GetObject(obj.OwnerId, OpenMode.ForRead) is not BlockTableRecord owner ||
            owner.IsDependent || owner.IsFromExternalReference || owner.IsFromOverlayReference ||
            Multicad.McObjectId.FromHandle(physical.Handle.Value, activeContext.ID) != logicalId)
            Need(false, "The supplied current physical sketch does not match its actual local native identity.",
                "OBJECT_IDENTITY_MISMATCH");
        // The revision is taken before the native function is loaded, so the later checks cover
        // both the loading and the call.
        var beforeRevision = state.Revision;
        var native = NativeModelHistory421.LoadDrawingViewLocalCutData();
        Need(state.Revision == beforeRevision,
            "Loading the native local-cut reader changed the current revision.", "STALE_DOCUMENT");
        // Output buffers for the native call. The text length is passed as its capacity, and
        // status and phase also come back for Decode.
        var text = new char[234];
        var values = new double[4];
        var status = native(activeContext.ID.ToString(), documentId.ToString(), topContext.ID.ToString(),
            (ulong)physical.Handle.Value, logicalId.ToString(), text, text.Length, values, out var phase);
        // Every identity fact recorded earlier is compared again. Any difference throws
        // STALE_DOCUMENT, with the status as eight hex digits and the phase in the details.
        cancel();
        var afterContext = CadDrawingViewEditState.Context(state);
        Need(state.Revision == beforeRevision && afterContext.ID == activeContext.ID &&
            afterContext.TopDoc?.ID == topContext.ID && !CadDrawingViewEditState.Gone(physical) &&
            physical.Database?.UnmanagedObject == database.UnmanagedObject &&
            Multicad.McObjectId.FromHandle(physical.Handle.Value, afterContext.ID) == logicalId &&
            sketch.ID == logicalId && sketch.DbEntity.DocumentID == documentId,
            "The actual native sketch context changed during the read-only local-cut observation.", "STALE_DOCUMENT",
            new { status = $"0x{status:X8}", phase });
        return Decode(status, phase, text, values, new(activeContext.ID.ToString(), topContext.ID.ToString(),
            documentId.ToString(), logicalId.ToString()));
    }

    /// <summary>
    /// Reads through the parent drawing view's physical entity for a sketch that has none of its
    /// own. It first proves that the view and the sketch are live and refer to each other. It then
    /// calls the view-owned native reader with both ids and rejects a result that targets any other
    /// view.
    /// </summary>
    private static Data ReadOwned(Multicad.Mc3D.PlanarSketch sketch, DocumentState state, Transaction tx,
        Teigha.DatabaseServices.ObjectId physicalView, Action cancel)
    {
        cancel();
        var activeContext = CadDrawingViewEditState.Context(state);
        var topContext = activeContext.TopDoc;
        var logicalId = sketch.ID;
        var documentId = sketch.DbEntity.DocumentID;
        var targetId = sketch.DbEntity.ParentId;
        // Either host id may be null, but when set it must match the document or top document, and
        // neither may change across the native call.
        var hostDocument = logicalId.IdHostDoc;
        var hostTopDocument = logicalId.IdHostTopDoc;
        var database = state.Document.Database;
        Need(!logicalId.IsNull && !documentId.IsNull && !targetId.IsNull && topContext is not null &&
            !topContext.ID.IsNull && !CadDrawingViewEditState.Gone(physicalView) &&
            physicalView.Database?.UnmanagedObject == database.UnmanagedObject,
            "The view-owned local-cut sketch lacks its exact current native parent/document context.");
        var livePhysical = tx.GetObject(physicalView, OpenMode.ForRead) as Entity;
        // A null logical view id yields no view and fails the next check.
        var logicalView = Multicad.McObjectId.FromHandle(physicalView.Handle.Value, activeContext.ID);
        var view = logicalView.IsNull ? null : logicalView.GetObjectOfType<Multicad.Mc3D.DrawingView>();
        Need(livePhysical is not null && livePhysical.ObjectId == physicalView &&
            livePhysical.Database?.UnmanagedObject == database.UnmanagedObject &&
            !livePhysical.OwnerId.IsNull &&
            tx.GetObject(livePhysical.OwnerId, OpenMode.ForRead) is BlockTableRecord owner &&
            !owner.IsDependent && !owner.IsFromExternalReference && !owner.IsFromOverlayReference &&
            view is not null && view.ID == logicalView && logicalView == targetId &&
            view.DbEntity.DocumentID == documentId && Live(view) && Live(sketch),
            "The actual local physical parent is not the same native drawing view/document.",
            "OBJECT_IDENTITY_MISMATCH");
        // Copied into arrays so the post-call check can compare them in order with SequenceEqual.
        var originalCuts = view.AttachedLocalCuts?.ToArray();
        var originalChildren = ((Multicad.DatabaseServices.McEntity)view).DbEntity.ChildrenIds?.ToArray();
        // Membership must be reciprocal and unambiguous. The cut ids must be non-null and
        // distinct, and the sketch must appear exactly once. It must also be among the view's
        // children, be flagged as a local cut and name this view. For example, cuts [A, S, S] fail
        // the distinctness check even though S is present.
        Need(originalCuts is not null && originalCuts.All(value => !value.IsNull) &&
            originalCuts.Distinct().Count() == originalCuts.Length &&
            originalCuts.Count(value => value == logicalId) == 1 && originalChildren is not null &&
            originalChildren.Contains(logicalId) && sketch.IsLocalCutSketch &&
            sketch.ViewIdForLocalCut == logicalView &&
            (hostDocument.IsNull || hostDocument == documentId) &&
            (hostTopDocument.IsNull || hostTopDocument == topContext.ID),
            "The native local-cut sketch lacks complete reciprocal parent-view membership or has conflicting available host identities.");
        var beforeRevision = state.Revision;
        var native = NativeModelHistory421.LoadOwnedDrawingViewLocalCutData();
        Need(state.Revision == beforeRevision,
            "Loading the view-owned local-cut reader changed the current revision.", "STALE_DOCUMENT");
        var text = new char[234];
        var values = new double[4];
        var status = native(activeContext.ID.ToString(), documentId.ToString(),
            topContext.ID.ToString(), (ulong)physicalView.Handle.Value, logicalView.ToString(),
            logicalId.ToString(), text, text.Length, values, out var phase);
        cancel();
        var afterContext = CadDrawingViewEditState.Context(state);
        // Beyond the direct path's checks, the cut and child lists must match the copies element
        // by element, so a reordering counts as a change. The sketch must still have this view as
        // its parent.
        Need(state.Revision == beforeRevision && afterContext.ID == activeContext.ID &&
            afterContext.TopDoc?.ID == topContext.ID && !CadDrawingViewEditState.Gone(physicalView) &&
            physicalView.Database?.UnmanagedObject == database.UnmanagedObject &&
            Multicad.McObjectId.FromHandle(physicalView.Handle.Value, afterContext.ID) == logicalView &&
            view.ID == logicalView && view.DbEntity.DocumentID == documentId &&
            view.AttachedLocalCuts is not null &&
            view.AttachedLocalCuts.SequenceEqual(originalCuts!) &&
            view.DbEntity.ChildrenIds is not null && view.DbEntity.ChildrenIds.SequenceEqual(originalChildren!) &&
            sketch.ID == logicalId && sketch.DbEntity.DocumentID == documentId &&
            sketch.DbEntity.ParentId == logicalView && Live(view) && Live(sketch) &&
            logicalId.IdHostDoc == hostDocument && logicalId.IdHostTopDoc == hostTopDocument,
            "The current view-owned local-cut association changed during its read-only native observation.",
            "STALE_DOCUMENT", new { status = $"0x{status:X8}", phase });
        var result = Decode(status, phase, text, values, new(activeContext.ID.ToString(),
            topContext.ID.ToString(), documentId.ToString(), logicalId.ToString()));
        // The direct path has no such check. Here the decoded target must be the parent view
        // proven above.
        Need(result.TargetView == logicalView,
            "The actual native local-cut data names another target than its proven parent view.", "OBJECT_IDENTITY_MISMATCH");
        return result;
    }

    private static Data Decode(int status, int phase, char[] text, double[] values,
        NativeDrawingViewLocalCutExpected expected)
    {
        // Parse handles the raw buffers against the expected ids. This method only converts the
        // reference strings to ids and the depth point to a Multicad point.
        var native = NativeDrawingViewLocalCutData.Parse(status, phase, text, values, expected);
        return new(ParseReference(native.TargetView), ParseReference(native.DepthView),
            new Multicad.Geometry.Point3d(native.DepthPoint.X, native.DepthPoint.Y, native.DepthPoint.Z),
            native.Depth);
    }

    internal static Multicad.McObjectId ParseReference(string? value)
    {
        // A null string means no reference.
        if (value is null) return Multicad.McObjectId.Null;
        // Format "B" accepts only a braced GUID and throws FormatException on anything else.
        var result = new Multicad.McObjectId(Guid.ParseExact(value, "B"));
        // The id's string form must equal the input ignoring case, so text that does not
        // round-trip exactly is rejected.
        Need(!result.IsNull && string.Equals(result.ToString(), value, StringComparison.OrdinalIgnoreCase),
            "An actual native local-cut reference could not be represented exactly.");
        return result;
    }

    internal sealed record Data(Multicad.McObjectId TargetView, Multicad.McObjectId DepthView,
        Multicad.Geometry.Point3d DepthPoint, double Depth);
}
