/*
 * Records one body feature variable's revolution angle before and after a change, in degrees.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ModelRevolutionChange(
    EntityRef body_ref,
    string feature_id,
    string variable_id,
    double previous_angle_degrees,
    double angle_degrees);
