/*
 * Collects the IDs of objects appended or reappended to a Teigha database while the instance is
 * alive; disposing detaches both handlers.
 */
using T = Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed class NativeOperationChanges : IDisposable
{
    private readonly T.Database _db;
    private readonly HashSet<T.ObjectId> _appended = new();
    /// <summary>
    /// The set removes duplicate IDs from repeated events, and erased or invalid IDs are filtered
    /// out lazily on each enumeration.
    /// </summary>
    public IEnumerable<T.ObjectId> Appended => _appended.Where(id => id.IsValid && !id.IsErased && !id.IsEffectivelyErased);
    public NativeOperationChanges(T.Database db)
    { _db = db; db.ObjectAppended += Added; db.ObjectReappended += Added; }
    private void Added(object sender, T.ObjectEventArgs e) => _appended.Add(e.DBObject.ObjectId);
    public void Dispose()
    { _db.ObjectAppended -= Added; _db.ObjectReappended -= Added; }
}
