using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>Rich entity detail with bounded geometry.</summary>
public sealed record EntityDetail(
    EntityRef @ref,
    string type,
    string runtime_type,
    LayerDto layer,
    string space,
    string detail_support,
    string coordinate_system,
    object? geometry,
    object? properties,
    string[] warnings)
{
    /// <summary>
    /// Body name resolved for this entity. Omitted when nothing resolved.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? body_name { get; init; }

    /// <summary>
    /// Provenance of <see cref="body_name"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? body_name_source { get; init; }

    /// <summary>
    /// Contextual custom-attribute part name.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? part_name { get; init; }

    /// <summary>
    /// Native model-tree feature name. Omitted when no value resolved.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? native_tree_name { get; init; }

    /// <summary>
    /// DWG group whose description belongs to the entity. Omitted when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ModelBodyNameGroup? body_name_group { get; init; }

    /// <summary>
    /// True when more than one group description fits the entity.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool body_name_group_ambiguous { get; init; }
}
