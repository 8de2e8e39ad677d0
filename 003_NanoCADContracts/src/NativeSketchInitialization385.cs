/*
 * Immutable records carry a sketch to build from native primitives and constraints, the native
 * members bound to a sketch with raw JSON geometry, and the ids returned after creation.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record NativeSketchInitialization385(
    NativeSketchPrimitive385[] Geometry,
    SketchConstraintSpec[] Constraints,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? ReferenceIds = null)
{
    public SketchMobilityMotion[]? PreserveMotion { get; init; }
    public bool RequireVerifiedConstraints { get; init; }
}

/// <summary>
/// Default System.Text.Json naming writes these snake_case parameter names unchanged, and
/// reference_only is dropped from output when false.
/// </summary>
public sealed record NativeSketchMember385(
    string member_id,
    string object_id,
    string native_type,
    int? segment_index,
    JsonElement geometry,
    bool independently_owned,
    string unavailable_reason,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool reference_only = false);

/// <summary>
/// mobility, like ReferenceIds above, is omitted when null.
/// </summary>
public sealed record NativeSketchBindings385(
    bool complete,
    string unavailable_reason,
    string binding_token,
    NativeSketchMember385[] members,
    string identity_scope,
    string scope,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SketchMobilityReport? mobility = null);

public sealed record NativeSketchCreated385(string key, string object_id, string[] member_ids);
