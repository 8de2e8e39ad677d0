/*
 * Edge feature edit specification whose model edge token is left out of the serialized JSON when
 * it is null.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ModelEdgeFeatureSpec(
    string Kind,
    string[] Targets,
    string ExpectedLastItemId,
    string TopologyToken,
    string[] EdgeIds,
    double Size) : EditSpec(Kind, Targets)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ModelEdgeToken { get; init; }
}
