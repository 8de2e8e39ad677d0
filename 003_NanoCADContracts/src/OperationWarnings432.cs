/*
 * Positional records describe the outcome of looking up an operation, including one page of
 * warnings and one page of references. They hold data only and perform no checks, so no relation
 * between counts, flags and items is enforced.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// The parameters are snake_case, so the generated properties keep those exact names.
/// </summary>
public sealed record OperationWarning432(
    int warning_index,
    string text,
    int text_offset,
    int total_characters,
    bool complete);

public sealed record OperationWarningsPage432(
    OperationWarning432[] items,
    int total_count,
    int returned_count,
    bool complete,
    string next_cursor);

public sealed record OperationResultLookup432(
    string bridge_instance_id,
    string operation_id,
    bool found,
    string operation,
    string original_request_id,
    string phase,
    bool job_finished,
    bool commit_recorded,
    string outcome,
    Result recorded_result,
    bool recorded_result_included,
    string result_fingerprint,
    OperationReferencesPage432 references_page,
    OperationWarningsPage432 warnings_page,
    string detail);
