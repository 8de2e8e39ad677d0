/*
 * Defines three immutable edit requests, each passing its own fixed operation string and its
 * Targets to the EditSpec base record. The profile request refers to a sketch by SketchId, and the
 * sweep request refers to a profile and a sketch by id.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Plane, Support and ReferenceIds are left out of the serialized JSON when they are null.
/// </summary>
public sealed record ModelSketchCreate362(
    string[] Targets,
    string ExpectedLastItemId,
    string[] SourceHandles,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchPlaneSpec Plane,
    string Name,
    NativeSketchInitialization385? NativeGeometry = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelSketchSupportSpec396? Support = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? ReferenceIds = null) : EditSpec("create_model_sketch", Targets);

public sealed record ModelSketchProfileCreate362(
    string[] Targets,
    string ExpectedLastItemId,
    string SketchId,
    string ExpectedSketchToken,
    Point3 RegionPoint,
    string Name) : EditSpec("create_model_profile_on_sketch", Targets);

/// <summary>
/// Orientation and PartOperation are plain strings, and nothing here checks their values.
/// </summary>
public sealed record ModelProfileSweep362(
    string[] Targets,
    string ExpectedLastItemId,
    string ProfileId,
    string ExpectedSketchId,
    string ExpectedProfileToken,
    string[] PathHandles,
    string Orientation,
    double TaperAngle,
    string PartOperation,
    string Name) : EditSpec("add_model_sweep_from_profile", Targets);
