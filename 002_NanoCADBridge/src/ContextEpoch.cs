namespace NanoCADBridge;

/// <summary>
/// Session-wide counter advanced when the active document or a system variable changes; every
/// document revision includes it.
/// </summary>
internal sealed class ContextEpoch
{
    private long _value;
    public long Value => Interlocked.Read(ref _value);
    public void Advance() => Interlocked.Increment(ref _value);
}

/// <summary>
/// Revision of one document: the shared context epoch plus the document's own change and
/// selection counters, formatted as opaque strings compared ordinally.
/// </summary>
internal sealed class DocumentVersion
{
    private readonly ContextEpoch _context;
    private long _changes;
    private long _selection;
    public DocumentVersion(ContextEpoch context) => _context = context;
    // Writes take expected_revision as a decimal uint64: both counters only grow, so their sum
    // changes whenever either does.
    public string Revision => (_context.Value + Interlocked.Read(ref _changes)).ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string SelectionRevision => (_context.Value + Interlocked.Read(ref _selection)).ToString(System.Globalization.CultureInfo.InvariantCulture);
    public void Changed() => Interlocked.Increment(ref _changes);
    public void SelectionChanged() => Interlocked.Increment(ref _selection);
}
