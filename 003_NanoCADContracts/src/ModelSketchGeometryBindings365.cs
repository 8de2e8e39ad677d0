namespace NanoCAD.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Sketch geometry member: native geometry, native marker, canonical marker status and optional full-constraint state.
/// </summary>
public sealed record ModelSketchGeometryMember365(
    string element_id,
    string native_geometry_type,
    bool contained_nonprojection,
    bool contained_projection,
    string native_gs_marker,
    string marker_element_id,
    string marker_status,
    bool? marker_geometry_equivalent)
{
    /// <summary>
    /// Left out of the JSON when null, so a record without a full-constraint state carries no field
    /// at all, rather than an explicit null. Readers must treat a missing field as unknown, not as
    /// false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? fully_constrained { get; init; }

    /// <summary>
    /// Also dropped when null. The shown code does not tie it to fully_constrained, so either field
    /// can appear without the other.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? fully_constrained_unavailable_reason { get; init; }
}

/// <summary>Native solver member with its constraint ids and current geometry binding.</summary>
public sealed record ModelSketchSolverMember365(
    string native_object_id,
    string[] constraint_ids,
    string current_geometry_id,
    bool current_marker_roundtrip_proved);

/// <summary>Solver scope: document, sketch, scope id and network.</summary>
public sealed record ModelSketchSolverScope365(
    string document_id,
    string sketch_id,
    string scope_id,
    string network);

/// <summary>
/// Sketch geometry and solver bindings with completeness flags and unmapped constraint ids.
/// </summary>
public sealed record ModelSketchGeometryBindings365(
    string scope,
    string sketch_id,
    string native_document_id,
    bool geometry_members_complete,
    ModelSketchGeometryMember365[] geometry_members,
    ModelSketchSolverScope365 solver_scope,
    bool solver_mapping_complete,
    ModelSketchSolverMember365[] solver_members,
    string[] unmapped_constraint_ids,
    string unavailable_reason,
    string independent_storage_ownership,
    string edit_context_alias_mapping,
    string driving_edit_scope);
