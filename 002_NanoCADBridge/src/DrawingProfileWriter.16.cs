using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using DbColumn = Multicad.DatabaseServices.StandardObjects.DBColumn;
using DbPolygon = Multicad.DatabaseServices.StandardObjects.DBPolygon;
using DbPolyline2d = Multicad.DatabaseServices.StandardObjects.DBPolyline2d;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class DrawingProfileWriter
{
    /// <summary>
    /// Ties a sheet to its selected sources and network; Plan and Effective stay null unless
    /// supplied. Record equality compares the dictionary by reference, not contents.
    /// </summary>
    private sealed record Binding(
        McDocument Sheet,
        Dictionary<string, Source> Selected,
        Network Network,
        SketchMobilityReport? Plan = null,
        SketchConstraintSpec[]? Effective = null);

    /// <summary>
    /// Relations is an array, so two networks compare equal only when they share the same array
    /// instance.
    /// </summary>
    private sealed record Network(
        bool Available,
        Dictionary<string, Source> Sources,
        Relation[] Relations);

    /// <summary>
    /// Value is nullable, so a relation can carry no numeric value.
    /// </summary>
    private sealed record Relation(
        McObjectId Id,
        string Type,
        SketchConstraintSpec Spec,
        McObjectId Variable,
        string Name,
        string Expression,
        double? Value,
        string References);
}
