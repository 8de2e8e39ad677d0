/*
 * Immutable records for document listings and document operation results; each positional
 * parameter becomes a property with the same snake_case name, and the optional result fields
 * default to null or false.
 */
namespace NanoCAD.Contracts;

public sealed record DocumentInfo(string document_id, string name, string path, bool is_named, bool is_read_only, bool is_active, string revision);
public sealed record DocumentList(string bridge_instance_id, string? active_document_id, DocumentInfo[] documents);
public sealed record DocumentOperationResult(
    string operation_id,
    string status,
    bool replayed,
    string? action,
    DocumentInfo? document,
    string? written_path = null,
    long? written_bytes = null,
    bool reused_open_document = false);
