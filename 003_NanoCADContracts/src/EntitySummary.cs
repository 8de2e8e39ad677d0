using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record LayerDto(string name, string handle);

/// <summary>Lightweight entity info returned by list_entities.</summary>
public sealed record EntitySummary(
    EntityRef @ref,
    string type,
    string runtime_type,
    LayerDto layer,
    string space,
    string detail_support)
{
    /// <summary>
    /// Body name resolved for this entity. Omitted when nothing resolved.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? body_name { get; init; }

    /// <summary>
    /// Provenance of <see cref="body_name"/>, for example <c>native_part_name</c>.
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

    /// <summary>
    /// Source through which a body name was matched. Only included when set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? body_name_match_source { get; init; }

    /// <summary>
    /// Source that answers a caller-supplied name (compared case-insensitively), or null
    /// when the entity does not answer it. A match on <see cref="body_name"/> returns
    /// <see cref="body_name_source"/>; for native part names an unambiguous group
    /// description yields <c>dwg_group_description</c>, otherwise the native tree name
    /// yields <c>native_tree</c>.
    /// </summary>
    public string? BodyNameMatchSource(string name)
    {
        // An exact body_name match wins before any fallback, even when body_name_source is null,
        // which then reads as no match. A null name also matches a null body_name here.
        if (string.Equals(body_name, name, StringComparison.OrdinalIgnoreCase))
        {
            return body_name_source;
        }

        // Fallbacks apply only to native part names. An ambiguous group suppresses the tree-name
        // fallback as well as the group match.
        if (body_name_source != "native_part_name"
            || body_name_group_ambiguous)
        {
            return null;
        }

        // An attached group decides alone, so the tree name is never tried, even if it would
        // match.
        if (body_name_group is { } group)
        {
            return string.Equals(group.description, name, StringComparison.OrdinalIgnoreCase)
                ? "dwg_group_description"
                : null;
        }

        // Reached only for an unambiguous native part name with no group attached.
        return string.Equals(native_tree_name, name, StringComparison.OrdinalIgnoreCase)
            ? "native_tree"
            : null;
    }
}
