using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

#pragma warning disable CA1050
// Keep TableStyleProperties337 owned by this contract-owned tablestyle barrel.
public sealed record TableStyleProperties337(
    string? Description = null,
    double? HorizontalMargin = null,
    double? VerticalMargin = null,
    TableStyleRowChanges337[]? Rows = null);

// Keep TableStyleEdit337 owned by this contract-owned tablestyle barrel.
public sealed record TableStyleEdit337(
    string Kind,
    string? SourceHandle,
    string? SourceToken,
    string Name,
    string? ExpectedName,
    TableStyleProperties337 Properties)
    : StructureEdit(Kind);

// Keep editing availability metadata narrow and independent of mutation request/response contracts.
public sealed record TableStyleEditing337(
    bool editable,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? table_style_token = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? unavailable_reason = null);

// Keep read-only color/grid data tree-only and independent of mutation contracts.
public sealed record TableStyleColor337(
    string method,
    int? aci,
    int[] rgb = null);

/// <summary>
/// Read-only row shape whose snake_case parameter names become the JSON property names unless a
/// naming policy rewrites them. grids stays a raw JsonElement, so its shape is not fixed by this
/// type. background_color is not nullable, so a value is required even when background_none is
/// true.
/// </summary>
public sealed record TableStyleRowRead337(
    string row_type,
    double text_height,
    string alignment,
    string text_style_handle,
    TableStyleColor337 content_color,
    bool background_none,
    TableStyleColor337 background_color,
    JsonElement grids);
#pragma warning restore CA1050
