/*
 * Placement data with nullable rotation and sizing; System.Text.Json omits Calibration from
 * serialized output whenever it is null.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ReferencePlacement385(
    Point2 Position,
    double? Rotation,
    double? Scale,
    double? Width,
    double? Height,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    RasterCalibration? Calibration = null);
