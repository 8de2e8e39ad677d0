/*
 * Keeps one DocumentState per open host document, all sharing a single ContextEpoch. The
 * constructor subscribes to document-manager and system-variable events, then registers documents
 * already open. Later creation, activation, header changes and closing keep the map and epoch
 * current until Dispose unsubscribes and disposes every remaining state.
 */
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal sealed class DocumentRegistry : IDisposable
{
    private readonly Dictionary<Document, DocumentState> _open = new();
    /// <summary>
    /// Handed to every DocumentState, so one Advance here reaches all open documents at once.
    /// </summary>
    private readonly ContextEpoch _context = new();

    public DocumentRegistry()
    {
        var documents = Application.DocumentManager;
        documents.DocumentCreated += Created;
        documents.DocumentToBeDestroyed += Closing;
        documents.DocumentActivated += ContextChanged;
        Application.SystemVariableChanged += SystemVariableChanged;
        // Get is idempotent, so a document seen both here and through DocumentCreated still gets
        // only one state.
        foreach (Document document in documents) Get(document);
    }

    public DocumentState Get(Document document)
    {
        if (!_open.TryGetValue(document, out var state))
        {
            state = new DocumentState(document, _context);
            _open.Add(document, state);
        }
        return state;
    }

    public bool IsOpen(string id) => _open.Values.Any(s => s.Id == id);
    private void Created(object sender, DocumentCollectionEventArgs args) => Get(args.Document);
    private void ContextChanged(object sender, DocumentCollectionEventArgs args)
    {
        // An activated document missing from the map is still reported, under a fixed placeholder
        // id, before the epoch advances.
        PointCloudReadScope402.ContextChanged("DocumentActivated", _open.TryGetValue(args.Document, out var state) ? state.Id : "unregistered_document");
        _context.Advance();
    }
    private void SystemVariableChanged(object sender, SystemVariableChangedEventArgs args)
    {
        // Unchanged notifications are ignored. When AttributeForeign returns true, the header is
        // not invalidated here and AttributeForeign is handed InvalidateHeader instead.
        if (args.Changed && !ForeignHeaderPairs.AttributeForeign(args.Name, InvalidateHeader)) InvalidateHeader(args.Name);
    }
    private void InvalidateHeader(string name) { PointCloudReadScope402.ContextChanged("SystemVariableChanged", name); _context.Advance(); }
    private void Closing(object sender, DocumentCollectionEventArgs args)
    {
        // Remove returns false for an unregistered document, so only tracked states are disposed.
        if (_open.Remove(args.Document, out var state)) state.Dispose();
    }

    public void Dispose()
    {
        Application.DocumentManager.DocumentCreated -= Created;
        Application.DocumentManager.DocumentToBeDestroyed -= Closing;
        Application.DocumentManager.DocumentActivated -= ContextChanged;
        Application.SystemVariableChanged -= SystemVariableChanged;
        foreach (var state in _open.Values) state.Dispose();
        _open.Clear();
    }
}
