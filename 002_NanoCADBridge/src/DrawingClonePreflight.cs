namespace NanoCADBridge;

using System.Collections.Generic;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

internal static class DrawingClonePreflight
{
    private const string Container = "SPDSDIMCONTAINER2";
    private const string Alternatives = "Use windows_graphics_capture for the live drawing, or saved_drawing for the file on disk.";

    private static bool Live(ObjectId id, Database db) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased && id.Database?.UnmanagedObject == db.UnmanagedObject;
    private static bool Owned(DBObject item, ObjectId id, ObjectId owner, Database db) => item.ObjectId == id && item.OwnerId == owner && item.Database?.UnmanagedObject == db.UnmanagedObject;

    private static Match? FindInDimension(Transaction tx, Database db, DBObject dimension, ObjectId block, System.Threading.CancellationToken cancel)
    {
        // Only the dimension's extension dictionary tree is searched; a null, erased or
        // foreign-database dictionary means there is nothing to check.
        var start = dimension.ExtensionDictionary;
        if (!Live(start, db)) return null;
        var pending = new Stack<(ObjectId Id, ObjectId Owner)>();
        // Guards against cycles: each object is inspected once even if several dictionaries point
        // to it.
        var seen = new HashSet<ObjectId>();
        pending.Push((start, dimension.ObjectId));
        while (pending.TryPop(out var item))
        {
            cancel.ThrowIfCancellationRequested();
            var entry = tx.GetObject(item.Id, OpenMode.ForRead);
            // Skips any object whose owner differs from the dictionary that led to it, so only
            // entries really owned along this chain count.
            if (!Owned(entry, item.Id, item.Owner, db) || !seen.Add(item.Id)) continue;
            using (var rx = entry.GetRXClass())
            {
                // A proxy keeps the container's original DXF name when its class is not loaded, so
                // both forms are matched.
                if (rx.DxfName == Container || entry is ProxyObject p && p.OriginalDxfName == Container)
                {
                    // The last flag is true when the match came through a proxy rather than the
                    // live class.
                    return new(item.Id.Handle.ToString(), dimension.ObjectId.Handle.ToString(), item.Owner.Handle.ToString(), block.Handle.ToString(), rx.DxfName != Container);
                }
            }
            if (entry is not DBDictionary d) continue;
            foreach (DBDictionaryEntry child in d)
            {
                cancel.ThrowIfCancellationRequested();
                if (Live(child.Value, db)) pending.Push((child.Value, item.Id));
            }
        }
        return null;
    }

    /// <summary>
    /// The first dimension of any block record (layouts and definitions alike) whose extension
    /// dictionary tree holds a native dimension container that a whole-drawing clone could modify;
    /// null when there is none. Read in its own read-only transaction.
    /// </summary>
    internal static Match? Find(Database db, System.Threading.CancellationToken cancel)
    {
        using var tx = db.TransactionManager.StartOpenCloseTransaction();
        var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId blockId in blocks)
        {
            cancel.ThrowIfCancellationRequested();
            if (!Live(blockId, db)) continue;
            var block = (BlockTableRecord)tx.GetObject(blockId, OpenMode.ForRead);
            foreach (ObjectId id in block)
            {
                cancel.ThrowIfCancellationRequested();
                if (!Live(id, db) || tx.GetObject(id, OpenMode.ForRead) is not Dimension dimension) continue;
                if (FindInDimension(tx, db, dimension, blockId, cancel) is { } match) return match;
            }
        }
        return null;
    }

    internal sealed record Match(string Instance, string Dimension, string Dictionary, string Block, bool OriginalProxyClass)
    {
        /// <summary>
        /// The false argument and drawing_modified report that the refusal happened before anything
        /// was changed.
        /// </summary>
        internal DomainException Refusal() => new("DRAWING_CLONE_UNSAFE", "Taking a current_drawing snapshot can modify an existing native dimension container. " + Alternatives, false, new
        {
            container = Container,
            instance = Instance,
            dimension = Dimension,
            dictionary = Dictionary,
            block = Block,
            original_proxy_class = OriginalProxyClass,
            drawing_modified = false,
        });
    }
}
