/*
 * Describes, as an immutable record for System.Text.Json, the outcome of a structure-changing
 * operation: its identifier, status, replay flag, changes and undo history, plus optional result
 * arrays per category.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The property: target puts JsonIgnore on each generated property, so an optional array left at
/// its null default is omitted from written JSON rather than emitted as null.
/// </summary>
public sealed record ModifiedStructure(
    string operation_id,
    string status,
    bool replayed,
    StructureChange[] changes,
    string undo_history,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ViewportLifecycleChange[]? viewport_lifecycle_results = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] TableStyleChange337[]? table_style_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DrawingViewLifecycleChange345[]? drawing_view_lifecycle_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PaperDrawingViewCreation356[]? drawing_view_creation_results = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ViewportClippingChange358[]? viewport_clipping_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] BlockLibraryDwgResult[]? block_library_results = null);
