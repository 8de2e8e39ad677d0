using System;
using System.Collections.Generic;
using Multicad;
using Multicad.DatabaseServices;
using Teigha.DatabaseServices;
namespace NanoCADBridge;

internal static partial class ModelFeatureDeletionMetadata383
{
    /// <summary>
    /// Maps each current history member's native id to the DWG handle of its resident record.
    /// Only handles that round-trip to the same native id in the body's owner document or the
    /// drawing are bound; members without resident storage are left out.
    /// </summary>
    internal static Dictionary<string, string> Bindings(ModelFeatureReorderState345.Snapshot after, DocumentState state, Transaction tx, Action cancel)
    {
        var result = new Dictionary<string, string>(Ids);
        var owner = ModelProfileDiscovery348.OwnerDocument(after.Body, state);
        var drawing = McDocument.ActiveDocument;
        var database = state.Document.Database;
        foreach (var id in after.Contents)
        {
            cancel();
            var raw = id.Handle;
            if (raw == 0 || !database.TryGetObjectId(new Handle(raw), out var resident) || resident.IsNull ||
                resident.IsErased || resident.IsEffectivelyErased) continue;
            if (McObjectId.FromHandle(resident.Handle.Value, owner.ID) != id &&
                (drawing is null || McObjectId.FromHandle(resident.Handle.Value, drawing.ID) != id)) continue;
            if (tx.GetObject(resident, OpenMode.ForRead) is null) continue;
            result[id.ToString()] = NanoCAD.Contracts.Validation.NormalizeHandle(resident.Handle.ToString());
        }
        return result;
    }
}
