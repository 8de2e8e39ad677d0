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
        Relation[] Relations)
    {
        /// <summary>The relations bound to each dimension variable, by variable id.</summary>
        internal Dictionary<McObjectId, McObjectId[]> VariableConstraints => Relations.Where(r => !r.Variable.IsNull)
            .GroupBy(r => r.Variable).ToDictionary(g => g.Key, g => g.Select(r => r.Id).ToArray());
    }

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
        string References)
    {
        /// <summary>Operands and kind of the decoded relation; radial drivers are named Radius and Diameter.</summary>
        internal string? A => Spec?.First;
        internal string? B => Spec?.Second;
        internal string Kind => Spec?.Kind switch { "radius" => "Radius", "diameter" => "Diameter", _ => Type };
        /// <summary>A relation read from the network is live unless a copy says otherwise.</summary>
        internal bool Available { get; init; } = true;
    }
}
