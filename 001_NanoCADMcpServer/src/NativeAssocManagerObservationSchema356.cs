/*
 * Builds the JSON Schema for a read result that describes a drawing-owned AssocManager anchor.
 * Read requires all seven listed properties and forbids any others. It takes identifier shapes
 * from ModelDatumPlaneSchema353.Id and BasicModelingSchema.Handle, and uses the local Text helper
 * for free-form string fields.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Read schema for the resident drawing-owned AssocManager anchor.
/// </summary>
internal static class NativeAssocManagerObservationSchema356
{
    /// <summary>
    /// Returns a fresh, unconstrained string node on each call, used for subject_scope,
    /// runtime_type and observation_scope.
    /// </summary>
    private static JsonObject Text()
    {
        return new JsonObject { ["type"] = "string" };
    }

    internal static JsonObject Read()
    {
        // private_state_complete is the constant false, so any result reporting true fails
        // validation.
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray(
                "subject_scope",
                "mcs_owner_document_id",
                "manager_handle",
                "owner_handle",
                "runtime_type",
                "private_state_complete",
                "observation_scope"),
            ["properties"] = new JsonObject
            {
                ["subject_scope"] = Text(),
                ["mcs_owner_document_id"] = ModelDatumPlaneSchema353.Id(),
                ["manager_handle"] = BasicModelingSchema.Handle(),
                ["owner_handle"] = BasicModelingSchema.Handle(),
                ["runtime_type"] = Text(),
                ["private_state_complete"] = new JsonObject { ["const"] = false },
                ["observation_scope"] = Text(),
            },
            ["description"] = "Exact readable resident drawing-owned AssocManager anchor. mcs_owner_document_id names the separately verified body-owner MCS scope; it does not equate ACAD association storage with that network. Private manager state is unavailable through this SDK and is explicitly unobserved. Exact readable metadata and actual native engineering dependencies remain checked; no network initialization/evaluation or empty-inventory claim.",
        };
    }
}
