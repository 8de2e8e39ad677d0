/*
 * Parses requests to import a saved DWG as a new local block or to redefine an existing block from
 * one, and defines the records that report such an edit's result. Parse checks the operation name,
 * the allowed fields for that operation, the normalized path, the block name or handle, and any
 * SHA-256 tokens, then builds a LibraryBlockDwgEdit. Batch is then applied to the parsed list so
 * such an edit never shares a request with other operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Import or exact-token redefine one caller-selected saved DWG as a library INSERT.</summary>
public sealed record LibraryBlockDwgEdit(
    string Action,
    string SourcePath,
    string? Name,
    string? DefinitionHandle,
    string? ExpectedDefinitionToken,
    string? ExpectedFileSha256) : StructureEdit(Action)
{
    /// <summary>
    /// The path is upper-cased with invariant culture, so two edits whose paths differ only in
    /// letter case yield the same canonical value; Parse already upper-cases the tokens.
    /// </summary>
    public override object CanonicalValue() => new
    {
        Operation,
        Action,
        SourcePath = SourcePath.ToUpperInvariant(),
        Name,
        DefinitionHandle,
        ExpectedDefinitionToken,
        ExpectedFileSha256
    };
}

/// <summary>Exact source-to-output symbol mapping; never name-only.</summary>
public sealed record BlockLibrarySymbolMapping(string source_handle, string source_name, EntityRef target_ref, string target_name);

public sealed record BlockLibraryNativeCreationTime(
    string source_handle,
    EntityRef target_ref,
    EntityRef owner_ref,
    EntityRef registered_application_ref,
    string native_value_hex16,
    JsonElement raw_records,
    bool source_application_absent,
    string corroboration);

/// <summary>
/// When native_creation_times is null it is left out of the serialized JSON entirely rather than
/// written as null.
/// </summary>
public sealed record BlockLibraryDwgResult(
    string source_path,
    string source_sha256,
    double[] source_base_point,
    double[] target_base_point,
    int source_root_count,
    BlockLibrarySymbolMapping[] renamed_symbols,
    EntityRef[] retained_attribute_definitions,
    EntityRef[] referring_insertions)
{
    /// <summary>Present iff the import introduced native creation times into the output; null when every native record and timestamp was unchanged.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BlockLibraryNativeCreationTime[]? native_creation_times { get; init; }
}

/// <summary>Separate request shape; the main ordered batch never admits these operations.</summary>
public static class LibraryBlockDwgValidation
{
    public static bool Handles(string operation) => operation is "import_block_dwg" or "redefine_block_from_dwg";

    /// <summary>
    /// Text is capped at 64 characters, and the value must then be exactly 64 hex digits, so a
    /// 63-digit or non-hex value fails. Lowercase input is accepted and returned upper-cased, so
    /// one digest always takes one form.
    /// </summary>
    private static string Token(JsonElement value, string field, string path)
    {
        string result = StructureWriteValidation.Text(value, field, path, 64);
        if (result.Length != 64 || result.Any(character => !Uri.IsHexDigit(character)))
            throw StructureWriteValidation.Invalid(path + "." + field, "Use the exact 64-hexadecimal SHA-256 token.");
        return result.ToUpperInvariant();
    }
    public static LibraryBlockDwgEdit Parse(JsonElement value, string path)
    {
        string operation = StructureWriteValidation.Text(value, "operation", path, 64);
        if (!Handles(operation))
            throw StructureWriteValidation.Invalid(path + ".operation", "Select import_block_dwg or redefine_block_from_dwg.");
        bool import = operation == "import_block_dwg";
        // The allowed field set depends on the operation: import takes a name, while redefine
        // takes a definition handle and an expected definition token instead; expected_file_sha256
        // may appear in either.
        StructureWriteValidation.Shape(value, path, import ? ["operation", "path", "name", "expected_file_sha256"]
            : ["operation", "path", "definition_handle", "expected_definition_token", "expected_file_sha256"]);
        string rawPath = StructureWriteValidation.Text(value, "path", path, 240);
        string normalized;
        // Path normalization failures are rethrown against the path field, keeping the original
        // message and error code.
        try { normalized = ExternalReferenceValidation385.NormalizePath(rawPath, "xref"); }
        catch (DomainException exception) { throw StructureWriteValidation.Invalid(path + ".path", exception.Error.message, exception.Error.code); }
        string? name = null, handle = null, token = null;
        if (import)
        {
            name = StructureWriteValidation.Text(value, "name", path, 255);
            // The name must pass the ordinary-name check and must not start with an asterisk, so
            // an anonymous-style name such as *U1 is rejected.
            if (!BlockWriteValidation.OrdinaryName(name) || name.StartsWith('*'))
                throw StructureWriteValidation.Invalid(path + ".name", "Use a new ordinary non-anonymous local block name.");
        }
        else
        {
            string rawHandle = StructureWriteValidation.Text(value, "definition_handle", path, 16);
            // Handle normalization errors are reported at the definition_handle field with their
            // original message and code.
            try { handle = Validation.NormalizeHandle(rawHandle); }
            catch (DomainException exception) { throw StructureWriteValidation.Invalid(path + ".definition_handle", exception.Error.message, exception.Error.code); }
            token = Token(value, "expected_definition_token", path);
        }
        // The file digest is optional; it is validated only when the property is present and is
        // otherwise null.
        string? expected = value.TryGetProperty("expected_file_sha256", out _) ? Token(value, "expected_file_sha256", path) : null;
        return new(operation, normalized, name, handle, token, expected);
    }

    public static void Batch(IReadOnlyList<StructureEdit> operations)
    {
        // A list holding any library DWG edit must contain exactly one operation, so a two-item
        // list with one such edit throws INVALID_OPERATION_ORDER. Empty lists and lists without
        // these edits pass unchanged.
        if (operations.Any(operation => operation is LibraryBlockDwgEdit) && operations.Count != 1)
            throw StructureWriteValidation.Invalid("$.operations", "Import or redefine one DWG library block in a separate structural request.", "INVALID_OPERATION_ORDER");
    }
}
