/*
 * Declares immutable records that System.Text.Json turns into the JSON shapes of a sketch mobility
 * result: motions applied to objects, decisions about candidates, and components that nest
 * movements and existing constraint issues. The attributes fix each JSON key and the order in
 * which the keys are written. Nullable reference checking is enabled only for this span.
 */
#nullable enable
#pragma warning disable CS8618

using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The name key has no JsonPropertyOrder, so it takes the default order of zero and is written
/// first, ahead of object_ids, dx and dy.
/// </summary>
public sealed record SketchMobilityMotion(
    [property: JsonPropertyName("name")] string name,
    [property: JsonPropertyName("object_ids"), JsonPropertyOrder(1)] string[] object_ids,
    [property: JsonPropertyName("dx"), JsonPropertyOrder(2)] double dx,
    [property: JsonPropertyName("dy"), JsonPropertyOrder(3)] double dy
);

/// <summary>
/// candidate_index leads by the same default-order rule. dof_before and dof_after are nullable
/// ints, so a count that was not computed can be carried as null instead of zero.
/// </summary>
public sealed record SketchMobilityDecision(
    [property: JsonPropertyName("candidate_index")] int candidate_index,
    [property: JsonPropertyName("classification"), JsonPropertyOrder(1)] string classification,
    [property: JsonPropertyName("dof_before"), JsonPropertyOrder(2)] int? dof_before,
    [property: JsonPropertyName("dof_after"), JsonPropertyOrder(3)] int? dof_after,
    [property: JsonPropertyName("reason"), JsonPropertyOrder(4)] string reason,
    [property: JsonPropertyName("witnesses"), JsonPropertyOrder(5)] string[] witnesses
);

/// <summary>
/// Both name and status have no explicit order and share the default of zero, so both come ahead of
/// witnesses and requested.
/// </summary>
public sealed record SketchMobilityMovement(
    [property: JsonPropertyName("name")] string name,
    [property: JsonPropertyName("status")] string status,
    [property: JsonPropertyName("witnesses"), JsonPropertyOrder(1)] string[] witnesses,
    [property: JsonPropertyName("requested"), JsonPropertyOrder(2)] bool requested
);

/// <summary>
/// constraint_id takes the default order and leads, followed in turn by classification, witnesses
/// and reason.
/// </summary>
public sealed record SketchMobilityExistingIssue(
    [property: JsonPropertyName("constraint_id")] string constraint_id,
    [property: JsonPropertyName("classification"), JsonPropertyOrder(1)] string classification,
    [property: JsonPropertyName("witnesses"), JsonPropertyOrder(2)] string[] witnesses,
    [property: JsonPropertyName("reason"), JsonPropertyOrder(3)] string reason
);

/// <summary>
/// The nullable "remaining_dof" and "planned_dof" keep an unknown count distinct from zero. The
/// nested arrays serialize using their own records' property orders. The id (first member), the
/// classification and the driving fields serve only the bridge's plan comparison and stay off the wire.
/// </summary>
public sealed record SketchMobilityComponent(
    [property: JsonPropertyName("members")] string[] members,
    [property: JsonPropertyName("remaining_dof"), JsonPropertyOrder(1)] int? remaining_dof,
    [property: JsonPropertyName("planned_dof"), JsonPropertyOrder(2)] int? planned_dof,
    [property: JsonPropertyName("reasons"), JsonPropertyOrder(3)] string[] reasons,
    [property: JsonPropertyName("movements_before"), JsonPropertyOrder(4)] SketchMobilityMovement[] movements_before,
    [property: JsonPropertyName("movements_after"), JsonPropertyOrder(5)] SketchMobilityMovement[] movements_after,
    [property: JsonPropertyName("existing_issues"), JsonPropertyOrder(6)] SketchMobilityExistingIssue[] existing_issues,
    [property: JsonIgnore] string? id = null,
    [property: JsonIgnore] string? classification = null,
    [property: JsonIgnore] string? driving_operation = null,
    [property: JsonIgnore] int? driving_remaining_dof = null
);

#pragma warning restore CS8618
#nullable restore
