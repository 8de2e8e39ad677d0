/*
 * Carries one manufacturing change against a body: the operation name, body reference and
 * identifiers, feature id, raw JSON parameters and an optional datum plane. The constructor sets
 * all six init-only properties, and Deconstruct hands them back in the same order, so positional
 * construction and deconstruction line up.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ModelManufacturingChange
{
    /// <summary>
    /// datum_plane defaults to null, so five-argument calls build a change that omits it.
    /// </summary>
    public ModelManufacturingChange(string operation, EntityRef body_ref, string body_mc_id, string feature_id, JsonElement parameters, ModelDatumPlaneRead353? datum_plane = null)
    {
        this.operation = operation;
        this.body_ref = body_ref;
        this.body_mc_id = body_mc_id;
        this.feature_id = feature_id;
        this.parameters = parameters;
        this.datum_plane = datum_plane;
    }

    public string operation { get; init; }

    public EntityRef body_ref { get; init; }

    public string body_mc_id { get; init; }

    public string feature_id { get; init; }

    /// <summary>Operation parameters copied untouched from the native feature history.</summary>
    public JsonElement parameters { get; init; }

    /// <summary>Reviewer prerequisite, present only for the approved datum-offset intent.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ModelDatumPlaneRead353? datum_plane { get; init; }

    /// <summary>
    /// The output order mirrors the constructor, so var (op, body, mc, feat, p, plane) = change
    /// yields values in the positions they were passed.
    /// </summary>
    public void Deconstruct(out string operation, out EntityRef body_ref, out string body_mc_id, out string feature_id, out JsonElement parameters, out ModelDatumPlaneRead353? datum_plane)
    {
        operation = this.operation;
        body_ref = this.body_ref;
        body_mc_id = this.body_mc_id;
        feature_id = this.feature_id;
        parameters = this.parameters;
        datum_plane = this.datum_plane;
    }
}
