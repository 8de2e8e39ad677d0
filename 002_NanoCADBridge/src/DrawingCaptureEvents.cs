/*
 * Watches a source database during a capture and records the first object change made to it, while
 * a ForeignHeaderPairs instance tracks header changes. Object or header changes on the source mark
 * the pairs as conflicted. Header changes on the registered side database are passed on with its
 * native pointer. Callers register one side database, toggle Reading, call Finish with whether the
 * result is unchanged, and then Dispose.
 */
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed class DrawingCaptureEvents : IDisposable
{
    private readonly Database source;
    private readonly ForeignHeaderPairs pairs;
    private Database? side;
    /// <summary>
    /// Kept after ReleaseSide clears side, so Finish still gets the side's pointer; stays
    /// IntPtr.Zero if nothing was registered.
    /// </summary>
    private IntPtr sidePointer;

    public string? FirstSourceChange { get; private set; }
    public string? FirstSourceHandle { get; private set; }
    public string? HeaderConflict => pairs.ConflictReason;
    public DrawingCaptureEvents(Database source)
    {
        this.source = source;
        pairs = new ForeignHeaderPairs(source.UnmanagedObject);
        source.ObjectModified += Modified;
        source.ObjectErased += Erased;
        source.ObjectAppended += Appended;
        source.SystemVariableChanged += SourceHeader;
    }
    private void Original(string change, DBObject item)
    {
        // Only the first change is recorded; later ones neither overwrite the fields nor raise
        // another conflict.
        if (FirstSourceChange is not null) return;
        FirstSourceChange = change;
        // If reading the handle throws a Teigha exception, the change still counts, with
        // FirstSourceHandle left null.
        try { FirstSourceHandle = item.Handle.ToString(); } catch (Teigha.Runtime.Exception) { }
        pairs.Conflict("source_object_changed");
    }
    private void Modified(object sender, ObjectEventArgs e) => Original("modified", e.DBObject);
    private void Erased(object? sender, ObjectErasedEventArgs e) => Original("erased", e.DBObject);
    private void Appended(object sender, ObjectEventArgs e) => Original("appended", e.DBObject);
    private void SourceHeader(object sender, SystemVariableChangedEventArgs header) { if (header.Changed) pairs.Conflict("source_header_changed"); }
    /// <summary>
    /// A sender that is not a Database is passed on as IntPtr.Zero.
    /// </summary>
    private void SideHeader(object sender, SystemVariableChangedEventArgs header) { if (header.Changed) pairs.ObserveSide(header.Name, sender is Database candidate ? candidate.UnmanagedObject : IntPtr.Zero); }

    /// <summary>
    /// Registers the side database the capture reads into; its header changes are then paired
    /// with the host's application header changes. Only one side database can be registered.
    /// </summary>
    public void Register(Database side)
    {
        if (this.side != null && !ReferenceEquals(this.side, side))
            throw new InvalidOperationException("A side database is already registered for this capture.");
        // Registering the same database again does nothing.
        if (this.side != null) return;
        this.side = side;
        sidePointer = side.UnmanagedObject;
        side.SystemVariableChanged += SideHeader;
    }

    public void Reading(bool reading) => pairs.Reading = reading;

    public void ReleaseSide()
    {
        if (side != null) side.SystemVariableChanged -= SideHeader;
        // Clearing side lets a later Register attach a different database, which also replaces
        // sidePointer.
        side = null;
        Reading(false);
    }

    public bool Finish(bool unchanged)
    {
        return pairs.Finish(unchanged, sidePointer);
    }

    public void Dispose()
    {
        // The finally block still detaches the source handlers and disposes the pairs if
        // ReleaseSide throws.
        try { ReleaseSide(); }
        finally
        {
            source.ObjectModified -= Modified;
            source.ObjectErased -= Erased;
            source.ObjectAppended -= Appended;
            source.SystemVariableChanged -= SourceHeader;
            pairs.Dispose();
        }
    }
}
