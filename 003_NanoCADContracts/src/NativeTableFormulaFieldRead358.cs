namespace NanoCAD.Contracts;

/// <summary>Read-only snapshot of one native field attached to a table formula cell.</summary>
public sealed record NativeTableFormulaFieldRead358(
    string handle,
    string owner_handle,
    string runtime_type,
    string field_code,
    string object_reference_code,
    string evaluator_id,
    string format,
    string evaluation_options,
    string filing_options,
    bool is_text_field,
    bool has_fields,
    bool private_state_complete,
    string scope);
