using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// The base kind is always "Solid3d", whatever Kind holds.
/// </summary>
public sealed record ProfileSolidSpec(
    string Kind,
    string ProfileHandle,
    Point3 Vector,
    Point3 Origin,
    double Angle,
    double StartAngle,
    string? LayerName) : EntitySpec("Solid3d", LayerName);

/// <summary>
/// Lowercase parameter names become the JSON property names, because the default options set no
/// naming policy.
/// </summary>
public sealed record DomainError(string code, string message, bool retryable = false, object? details = null);

/// <summary>
/// Arguments stay a raw JsonElement, so each operation's parser decides their shape.
/// </summary>
public sealed record Request(
    string protocolVersion,
    string requestId,
    string operation,
    int timeoutMs,
    JsonElement arguments);

/// <summary>
/// Version boundary for a bridge-scoped read observation.
/// </summary>
public sealed record ReadContext(
    string bridge_instance_id,
    string document_id,
    string revision,
    string captured_at_utc)
{
    /// <summary>
    /// Opaque, scoped proof of exactly this document revision.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? write_revision => ScopedWriteRevision.Format(this);
}

/// <summary>
/// Separates an error from absence without losing useful context.
/// </summary>
public sealed record Result(
    string contract_version,
    string request_id,
    bool success,
    ReadContext? context,
    object? data,
    DomainError? error,
    string[] warnings)
{
    /// <summary>
    /// Post-write verification expressed in terms of committed state.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public WriteReceipt432? receipt { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public WriteStateObservation? write_state { get; init; }

    /// <summary>
    /// With no warnings given, params yields an empty array, so warnings is never null.
    /// </summary>
    public static Result Ok(string id, object data, ReadContext? context = null, params string[] warnings) =>
        new(Wire.Version, id, true, context, data, null, warnings);

    /// <summary>
    /// Builds a failed result carrying the error and no warnings.
    /// </summary>
    public static Result Fail(string id, DomainError error, ReadContext? context = null) =>
        new(Wire.Version, id, false, context, null, error, Array.Empty<string>());
}

/// <summary>
/// JSON envelope and wire-format constants between nanocad-mcp and the .NET bridge.
/// </summary>
public static class Wire
{
    // MCP-localized contract identifier; independent of the server's semantic version.
    public const string Version = "0.149";

    /// <summary>
    /// Version of the product as a whole, advanced with every product release.
    /// </summary>
    public const string ProductVersion = "0.252.0";

    /// <summary>
    /// 256 KiB.
    /// </summary>
    public const int MaxRequestBytes = 262_144;
    /// <summary>
    /// 1 MiB.
    /// </summary>
    public const int MaxResponseBytes = 1_048_576;
    /// <summary>
    /// 245,760 bytes is 240 KiB, which leaves 16,384 bytes below MaxRequestBytes.
    /// </summary>
    public const int PayloadBudget = 245_760;
    /// <summary>
    /// Operations that only read the open document.
    /// </summary>
    public static readonly string[] ReadOperations =
    [
        "get_status",
        "get_operation_result",
        "get_document",
        "get_selection",
        "query_objects",
        "inspect_objects",
        "get_structure",
        "inspect_block",
        "get_documents",
        "analyze_geometry",
        "inspect_model_history",
        "get_model_variables",
        "inspect_sketch_constraints",
        "get_drawing_views",
        "inspect_solid_topology",
        "inspect_constraints",
        "inspect_point_cloud",
        "analyze_point_cloud",
    ];

    /// <summary>
    /// Operations that may change the open NanoCAD document.
    /// </summary>
    public static readonly string[] WriteOperations =
    [
        "create_entities",
        "modify_entities",
        "manage_document",
        "modify_structure",
        "set_model_parameter",
        "set_view",
    ];

    /// <summary>
    /// Static fields initialize in textual order, so ReadOperations and WriteOperations must stay
    /// declared above this line or the spreads would see null. Reads come first, then writes.
    /// </summary>
    public static readonly string[] Operations = [.. ReadOperations, .. WriteOperations];

    /// <summary>
    /// Any JSON nested deeper than 32 levels throws a JsonException when read or written with these
    /// options, Element included.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 32 // default: 64
    };

    public static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, Json);

    /// <summary>
    /// The two named operations are matched before the write list and are absent from Operations.
    /// Write operations go to WriteValidation with an ordinal match, and every other name, reads
    /// included, goes to Validation.
    /// </summary>
    public static string ValidateBridge(string operation, JsonElement input) => operation switch
    {
        "capture_window" => VisualCaptureBridgeArguments.Parse(input).BridgeId,
        "validate_write" => WritePreviewRequest.Parse(input).BridgeId,
        _ when Array.Exists(WriteOperations, item => item == operation) => WriteValidation.Parse(operation, input).BridgeId,
        _ => Validation.Parse(operation, input).BridgeId,
    };
}
