/*
 * Builds JSON Schema fragments for a face-angle datum plane. Definition describes the input a
 * caller supplies: a face and a straight edge, each given by token and ID, plus a signed angle.
 * Relation describes the record of source IDs, geometry and angles that is read back. Both are
 * closed objects whose kind is fixed to face_angle, with token and ID slots filled from
 * ModelDatumPlaneSchema353. Each call builds a new JsonObject tree, so a caller can attach or
 * change the result without affecting another schema.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Native same-part/feature-face angular datum boundary.</summary>
internal static class ModelFaceDatumPlaneSchema356
{
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Number() => new() { ["type"] = "number" };
    /// <summary>
    /// Every listed property is required, and additionalProperties false rejects any other key. The
    /// angle bounds are inclusive, so -π and π both pass; for example, 1.5708 is accepted and 3.2
    /// fails.
    /// </summary>
    internal static JsonObject Definition() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new JsonArray { "kind", "face_token", "face_id", "edge_token", "edge_id", "native_angle_radians" },
        ["properties"] = new JsonObject { ["kind"] = new JsonObject { ["const"] = "face_angle" }, ["face_token"] = ModelDatumPlaneSchema353.Token(), ["face_id"] = ModelDatumPlaneSchema353.Id(), ["edge_token"] = ModelDatumPlaneSchema353.Token(), ["edge_id"] = ModelDatumPlaneSchema353.Id(), ["native_angle_radians"] = new JsonObject { ["type"] = "number", ["minimum"] = -Math.PI, ["maximum"] = Math.PI } },
        ["description"] = "Native PlaneLineNAngle from a current planar face and one straight boundary edge of this same part, using inspect_solid_topology with include_native_model_faces/include_native_model_edges and the returned native_model_faces/native_model_edges tokens and MultiCAD IDs. Teigha B-rep IDs are a different identity system. Signed radians follow the SDK source/frame convention, not a requested WCS rotation. The actual oriented physical plane and unsigned dihedral are read before retained Mirror reuse. No fixed-coordinate substitute or internal sketch solver."
    };

    /// <summary>
    /// face_geometry and edge_geometry are checked only as objects, with no inner shape.
    /// observed_native_parameter_radians uses a type array, so null is accepted as well as a
    /// number, but the key itself must still be present.
    /// </summary>
    internal static JsonObject Relation() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new JsonArray { "kind", "source_body_id", "face_id", "edge_id", "face_geometry", "edge_geometry", "source_token", "unsigned_dihedral_radians", "observed_native_parameter_radians", "angle_scope" },
        ["properties"] = new JsonObject { ["kind"] = new JsonObject { ["const"] = "face_angle" }, ["source_body_id"] = ModelDatumPlaneSchema353.Id(), ["face_id"] = ModelDatumPlaneSchema353.Id(), ["edge_id"] = ModelDatumPlaneSchema353.Id(), ["face_geometry"] = new JsonObject { ["type"] = "object" }, ["edge_geometry"] = new JsonObject { ["type"] = "object" }, ["source_token"] = ModelDatumPlaneSchema353.Token(), ["unsigned_dihedral_radians"] = Number(),
            ["observed_native_parameter_radians"] = new JsonObject { ["type"] = new JsonArray { "number", "null" } }, ["angle_scope"] = Text() },
        ["description"] = "Actual native definition source IDs/geometry for an observable same-part face-angle datum. IDs are retained definition references, not a durable generated topology marker claim. ParamVal is the current SDK scalar in radians; SetDefinition can rebase its internal frame, so no initial scalar equality or WCS handedness is inferred. Missing source_relationship is not an empty source network."
    };
}
