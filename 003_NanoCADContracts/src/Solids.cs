/*
 * A 3D point record and a record of one boolean operation's target, tools and volume before and
 * after.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record Point3(double X, double Y, double Z);

public sealed record SolidBooleanChange(int operation_index, string @operator, EntityRef target,
    EntityRef[] tools, double volume_before, double volume_after);
