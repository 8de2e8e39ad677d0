/*
 * Describes two rectangular-array edits, each handing EditSpec a fixed operation name plus its
 * Targets.
 */
namespace NanoCAD.Contracts;

public sealed record CreateAssociativeRectangularArray431(string[] Targets, Point2 BasePoint, int Columns, int Rows, double ColumnSpacing, double RowSpacing) : EditSpec("create_associative_rectangular_array", Targets);

/// <summary>
/// Identified by ArrayToken; every numeric setting is nullable, and angle and position default to
/// null.
/// </summary>
public sealed record SetAssociativeRectangularArray431(string[] Targets, string ArrayToken, int? Columns, int? Rows, double? ColumnSpacing, double? RowSpacing, double? AxesAngleDegrees = null, Point3? PositionWcs = null) : EditSpec("set_associative_rectangular_array", Targets);
