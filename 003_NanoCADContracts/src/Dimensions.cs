using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Arc-length dimension spec (entityType "Dimension"). Measures the
/// arc length of an arc given by its center, the two end points and
/// a point on the arc. An optional dimension style and text override
/// apply.
/// </summary>
public sealed record ArcLengthDimensionSpec356(
    Point2 Center,
    Point2 First,
    Point2 Second,
    Point2 ArcPoint,
    string DimensionStyle,
    string TextOverride,
    string LayerName)
: EntitySpec("Dimension", LayerName), IDimensionCreation;

/// <summary>
/// Jogged-radius dimension spec (entityType "Dimension"). Given by
/// the arc center, a chord point, the overriding center, the jog
/// point and the jog angle.
/// </summary>
public sealed record JoggedRadiusDimensionSpec356(
    Point2 Center,
    Point2 ChordPoint,
    Point2 OverrideCenter,
    Point2 JogPoint,
    double JogAngle,
    string DimensionStyle,
    string TextOverride,
    string LayerName)
: EntitySpec("Dimension", LayerName), IDimensionCreation;

/// <summary>
/// Tolerance spec (entityType "Tolerance"). A feature control frame
/// built from the tolerance codes, placed at a position with a
/// rotation and drawn in the given dimension style.
/// </summary>
public sealed record ToleranceSpec356(
    string Codes,
    Point2 Position,
    double Rotation,
    string DimensionStyle,
    string LayerName)
: EntitySpec("Tolerance", LayerName);

/// <summary>
/// Edit verb "set_tolerance" applied to the target entities. The
/// properties to set travel as an opaque JSON envelope.
/// </summary>
public sealed record ToleranceEdit356(
    string[] Targets,
    string Token,
    JsonElement Properties)
: EditSpec("set_tolerance", Targets);
