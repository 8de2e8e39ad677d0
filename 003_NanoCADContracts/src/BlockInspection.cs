/*
 * Defines the serialized result of inspecting a block: the root reference, the collected nodes, a
 * completeness flag and warnings. Every optional section is left out of the JSON whenever it is
 * null.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record BlockInspection(EntityRef root, BlockNode[] nodes, bool complete, string[] warnings,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? definition_editing = null,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? definition_text_editing = null,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? definition_membership = null,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? nested_attribute_editing = null)
{
    /// <summary>
    /// The two dynamic-property members are init-only extras outside the constructor, so callers
    /// may set either one or neither.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DynamicBlockPropertiesInventory? dynamic_properties { get; init; }

    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? dynamic_properties_unavailable_reason { get; init; }
}
