using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
namespace NanoCADBridge;

internal static partial class ModelFeatureReorderState345 {
    /// <summary>
    /// A captured drawing-view follower of the body may live in the active drawing rather than in
    /// the model owner document, but only when its exact representation is a member of a Paper
    /// layout of that drawing.
    /// </summary>
    private static bool IsLocalPaperFollower(HistoryItem item, McDocument file, McDocument doc,
        ModelViewFollowers.Snapshot views, Database database, Transaction tx) {
        if (file.ID != doc.ID || item is not DrawingView || !views.ViewIds.Contains(item.ID)) return false;
        if (!database.TryGetObjectId(new Handle(item.ID.Handle), out var id) || id.IsNull || id.IsErased ||
            McObjectId.FromHandle(id.Handle.Value, doc.ID) != item.ID) return false;
        var entity = tx.GetObject(id, OpenMode.ForRead) as Entity;
        return entity is not null && tx.GetObject(entity.OwnerId, OpenMode.ForRead) is BlockTableRecord owner &&
            owner.IsLayout && owner.OwnerId == database.BlockTableId &&
            owner.ObjectId != SymbolUtilityServices.GetBlockModelSpaceId(database);
    }
}
