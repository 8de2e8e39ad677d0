/*
 * Tracks edits to one document's database and its implied selection, and records them in a
 * DocumentVersion built on the registry's shared ContextEpoch. Object append, unappend, reappend
 * and erase events, and command end, cancel or failure, all call Changed, while selection changes
 * call SelectionChanged instead. Every handler first reports to PointCloudReadScope402. A
 * modification for which PointCloudReadScope402.Modified returns true skips Changed, and
 * RecordDeferredPointCloudChange lets other code call Changed later. Dispose detaches every
 * handler the constructor attached.
 */
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal sealed class DocumentState : IDisposable
{
    private readonly DocumentVersion _version;

    public DocumentState(Document document, ContextEpoch context)
    {
        Document = document;
        // Receives the shared ContextEpoch; Revision and SelectionRevision are read from this
        // version.
        _version = new DocumentVersion(context);
        // Dispose reads Document.Database again, so it must still return this database for the
        // handlers to be removed.
        var database = document.Database;
        database.ObjectAppended += Appended;
        database.ObjectModified += Modified;
        database.ObjectErased += Erased;
        database.ObjectUnappended += Unappended;
        database.ObjectReappended += Reappended;
        document.ImpliedSelectionChanged += SelectionChanged;
        // Ended, cancelled and failed commands share one handler, so any command finishing counts
        // as a change whatever its outcome.
        document.CommandEnded += CommandFinished;
        document.CommandCancelled += CommandFinished;
        document.CommandFailed += CommandFinished;
    }

    public Document Document { get; }
    /// <summary>
    /// Each state gets a fresh GUID, so a closed and reopened document gets a new Id and IsOpen no
    /// longer matches the old one.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("D");
    public string Revision => _version.Revision;
    public string SelectionRevision => _version.SelectionRevision;
    private void Appended(object sender, Teigha.DatabaseServices.ObjectEventArgs args)

    {PointCloudReadScope402.Other(this, "ObjectAppended", args, null); _version.Changed(); }
    private void Unappended(object sender, Teigha.DatabaseServices.ObjectEventArgs args)
    {PointCloudReadScope402.Other(this, "ObjectUnappended", args, null); _version.Changed(); }
    private void Reappended(object sender, Teigha.DatabaseServices.ObjectEventArgs args)
    {PointCloudReadScope402.Other(this, "ObjectReappended", args, null); _version.Changed(); }
    private void Modified(object sender, Teigha.DatabaseServices.ObjectEventArgs args)
    {if (!PointCloudReadScope402.Modified(this, args)) _version.Changed(); }
    private void Erased(object sender, Teigha.DatabaseServices.ObjectErasedEventArgs args)
    {PointCloudReadScope402.Other(this, "ObjectErased", null, null); _version.Changed(); }
    private void SelectionChanged(object sender, EventArgs args)
    {PointCloudReadScope402.Other(this, "SelectionChanged", null, null); _version.SelectionChanged(); }
    private void CommandFinished(object sender, CommandEventArgs args)
    {PointCloudReadScope402.Other(this, "CommandFinished", null, args.GlobalCommandName); _version.Changed(); }

    internal void RecordDeferredPointCloudChange() => _version.Changed();

    public void Dispose()
    {
        var database = Document.Database;
        database.ObjectAppended -= Appended;
        database.ObjectModified -= Modified;
        database.ObjectErased -= Erased;
        database.ObjectUnappended -= Unappended;
        database.ObjectReappended -= Reappended;
        Document.ImpliedSelectionChanged -= SelectionChanged;
        Document.CommandEnded -= CommandFinished;
        Document.CommandCancelled -= CommandFinished;
        Document.CommandFailed -= CommandFinished;
    }
}
