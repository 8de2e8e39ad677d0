using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Basic fields of one block definition. external_path is set only for external and overlay
/// references.
/// </summary>
public sealed record BlockInfo(
    EntityRef @ref,
    string name,
    bool is_layout,
    bool is_anonymous,
    bool is_dynamic,
    bool is_xref,
    bool is_overlay,
    bool is_dependent,
    double[] origin,
    string units,
    string? external_path);

/// <summary>One attribute or attribute definition; multiline is null for single-line text.</summary>
public sealed record AttributeInfo(
    EntityRef @ref,
    string tag,
    string text,
    double[] position,
    double height,
    double rotation,
    bool invisible,
    bool constant,
    string coordinate_system,
    double[] transform_to_wcs,
    LayerDto layer,
    object properties,
    object text_format,
    object? multiline);

/// <summary>One block insertion with its definition, placement and attributes.</summary>
public sealed record InsertInfo(
    BlockInfo definition,
    double[] position,
    double[] normal,
    double[] scale_factors,
    double rotation,
    double[] transform_to_parent,
    double[] transform_to_wcs,
    AttributeInfo[] attributes,
    bool is_dynamic,
    string expansion,
    object properties);

/// <summary>
/// One node of a flat block inspection; nesting is carried by occurrence_path. entity, insert and
/// attribute_definition are null when they do not apply.
/// </summary>
public sealed record BlockNode(
    string[] occurrence_path,
    EntitySummary summary,
    double[] parent_to_wcs,
    EntityDetail? entity,
    InsertInfo? insert,
    AttributeInfo? attribute_definition);
