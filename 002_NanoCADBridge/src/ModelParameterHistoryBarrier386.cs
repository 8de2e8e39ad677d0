using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// The point after a native model write where pending history work must be settled before the
/// drawing is read back: native objects are brought up to date, and every model part of the
/// requested drawing must then have no history item left open for editing.
/// </summary>
internal static class ModelParameterHistoryBarrier386
{
    internal static void Run(DocumentState state, WriteJob job)
    {
        job.CheckCancellation();
        McObjectManager.UpdateAll();
        var document = CadDrawingViewEditState.Context(state);
        var database = state.Document.Database;
        using var tx = database.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        foreach (ObjectId id in model)
        {
            job.CheckCancellation();
            if (id.IsErased) continue;
            var part = McObjectId.FromHandle(id.Handle.Value, document.ID).GetObjectOfType<Mc3dSolid>();
            if (part is null) continue;
            foreach (var item in part.GetPartContents())
                if (item.GetObjectOfType<HistoryItem>() is { IsInEditMode: true })
                    throw new DomainException("MODEL_UPDATE_FAILED", "A native model part still has a history item open for editing; its history did not settle.", false,
                        new { part_handle = Validation.NormalizeHandle(id.Handle.ToString()), item_id = item.ToString() });
        }
        tx.Commit();
    }
}

/// <summary>Operation indexes of drawing-view lifecycle changes; a lifecycle request holds one edit.</summary>
internal static class DrawingViewLifecycleOperation345
{
    internal const int Change = 0;
}
