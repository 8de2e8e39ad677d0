/*
 * Defines the JSON contracts for a structure-changing write: an edit that sets an attribute's
 * text, the arguments that send a list of edits to one document revision, and the change records
 * that come back. Optional members are left out of the JSON when null. The arguments reduce their
 * content to a SHA-256 fingerprint.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record SetAttributeEdit(
    string BlockHandle,
    string AttributeHandle,
    string ExpectedText,
    string Text,
    string ContentType = "single_line",
    string? OwnerDefinitionHandle = null,
    string? ExpectedDefinitionToken = null) : StructureEdit("set_attribute_text")
{
    public string BlockHandle { get; init; } = BlockHandle;

    public string AttributeHandle { get; init; } = AttributeHandle;

    public string ExpectedText { get; init; } = ExpectedText;

    public string Text { get; init; } = Text;

    public string ContentType { get; init; } = ContentType;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OwnerDefinitionHandle { get; init; } = OwnerDefinitionHandle;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedDefinitionToken { get; init; } = ExpectedDefinitionToken;
}
public sealed record StructureWriteArguments(
    string BridgeId,
    string DocumentId,
    string ExpectedRevision,
    string OperationId,
    string Units,
    StructureEdit[] Operations,
    string? TargetSpace = null) : IWriteArguments
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetSpace { get; init; } = TargetSpace;

    [JsonIgnore]
    public string EffectiveTargetSpace => TargetSpace ?? "model";

    public string Operation => "modify_structure";

    public string Fingerprint()
    {
        // The hash covers the snake_case fields serialized with Wire.Json, and OperationId is left
        // out, so two requests that differ only there share a fingerprint. Edits are included in
        // list order, so reordering them changes the 64-character uppercase hex result.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            operation = Operation,
            bridge_id = BridgeId,
            document_id = DocumentId,
            expected_revision = ExpectedRevision,
            units = Units,
            target_space = EffectiveTargetSpace,
            operations = Operations.Select(edit => edit.CanonicalValue()).ToArray()
        }, Wire.Json)));
    }
}
/// <summary>
/// The @ prefix lets the C# keyword ref be used as a parameter name.
/// </summary>
public sealed record StructureChild(
    EntityRef @ref,
    string kind,
    int source_index,
    string tag);
public sealed record StructureChange(
    int operation_index,
    string operation,
    EntityRef @ref,
    string kind,
    string name,
    bool created,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] StructureChild[]? children = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RasterCalibrationResult? raster_calibration = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LayoutDecorationCopy[]? decoration_copies = null);
