/*
 * Records that carry hatch-to-boundary association data in two forms: a read form with a candidate
 * flag, actions, required inputs, boundary types and optional per-loop source handles, and a
 * change form for one operation, with previous and current sources, verified boundaries and
 * optional verified loops.
 */
namespace NanoCAD.Contracts
{
    /// <summary>
    /// When source_loops is left at its null default, the WhenWritingNull attribute makes
    /// System.Text.Json omit the property rather than write null.
    /// </summary>
    public sealed record HatchAssociationRead358(
        bool candidate,
        string scope,
        string[] actions,
        string[] required_inputs,
        string boundary_scope,
        string[] boundary_types,
        string topology_verification,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        HatchAssociationLoopRead390[]? source_loops = null);

    public sealed record HatchAssociationLoopRead390(
        int loop_index,
        int loop_type,
        string[] source_handles);

    public sealed record HatchAssociationLoopChange390(
        int boundary_group_index,
        string role,
        EntityRef[] source_refs,
        string geometry_scope);
    public sealed record HatchAssociationSource362(
        EntityRef source_ref,
        string boundary_type,
        string role);

    /// <summary>
    /// verified_loops keeps the same rule, so change output has no loop entry unless loops are
    /// supplied.
    /// </summary>
    public sealed record HatchAssociationChange358(
        int operation_index,
        EntityRef hatch_ref,
        string action,
        string hatch_token,
        bool associative,
        EntityRef[] previous_sources,
        EntityRef[] current_sources,
        int loop_count,
        string association_scope,
        HatchAssociationSource362[] verified_boundaries,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        HatchAssociationLoopChange390[]? verified_loops = null);
}
