/*
 * Reads history features of a solid through the Multicad 3D API and copies their metadata into
 * plain records. HoleDiameter checks that a measured and a projected diameter both come from one
 * simple hole on a given face, and returns a Driver or null. Read chooses the feature's kind and
 * gathers its driving values through the local Add helper. Add links each value to its named
 * document variable only when the parameters manager reports that variable as hosted by this same
 * feature.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>Read-only feature/source metadata.</summary>
internal static class ProjectedFeatureSource
{
    /// <summary>
    /// Returns null unless every check passes. The id must be a hole whose own ID matches it, with
    /// a simple type and seat, status text "Ok" and not suppressed. The kind must be "face" with
    /// the hole's face id, and both inputs must lie within 1e-7 of its finite diameter. For a
    /// diameter of 10, an input of 10.00000005 passes and 10.001 fails.
    /// </summary>
    internal static Driver? HoleDiameter(
        McObjectId creator, string topologyId, string kind, double diameter,
        double projected)
    {
        var hole = creator.GetObjectOfType<HoleFeature>();
        if (hole is null || hole.ID != creator || hole.HoleType != HoleFeatureType.Simple ||
            hole.SeatType != HoleSeatType.Simple || hole.Status.ToString() != "Ok" ||
            hole.IsSuppressed || kind != "face" || hole.FaceId.IsNull ||
            hole.FaceId.ToString() != topologyId || !double.IsFinite(hole.Diameter) ||
            Math.Abs(diameter - hole.Diameter) > 1e-7 ||
            Math.Abs(projected - hole.Diameter) > 1e-7)
            return null;
        // The reported value is the feature's own diameter, not either input.
        return new Driver(
            creator.ToString(), "diameter", hole.Diameter, "drawing_units",
            "creating_hole_cylindrical_face_and_projected_diameter");
    }

    /// <summary>
    /// Returns null unless id is a history item hosted on body. Only the first matching type
    /// supplies parameters, and any other feature type yields an empty array.
    /// </summary>
    internal static Feature? Read(McObjectId id, McObjectId body)
    {
        var history = id.GetObjectOfType<HistoryItem>();
        if (history is null || history.ID != id || history.HostSolidID != body) return null;
        var document = history.DbEntity.Document;
        var parameters = new List<Parameter>();
        if (id.GetObjectOfType<HoleFeature>() is { } hole) {
            // Hole values pass a null variable id, so Add never looks up a variable for them.
            Add("diameter", hole.Diameter, "drawing_units", McObjectId.Null);
            if (!hole.IsFullDepth) Add("depth", hole.Depth, "drawing_units", McObjectId.Null);
        } else if (id.GetObjectOfType<ExtrudeFeature>() is { } extrude) {
            if (extrude.Extent == ExtrudeParamExtType.Distance)
                Add("distance", extrude.Distance, "drawing_units", extrude.DistanceParamVarID);
            // A second distance exists only for two-sided extrusions whose second extent is a
            // distance.
            if (extrude.Direction == FeatureExtentDirection.TwoSides &&
                extrude.Extent2 == ExtrudeParamExtType.Distance)
                Add("distance2", extrude.Distance2, "drawing_units", extrude.Distance2ParamVarID);
        } else if (id.GetObjectOfType<FilletFeature>() is { } fillet) {
            Add("radius", fillet.Radius, "drawing_units", fillet.RadiusParamVarID);
        } else if (id.GetObjectOfType<ChamferFeature>() is { } chamfer) {
            Add("distance", chamfer.Distance, "drawing_units", chamfer.DistanceParamVarID);
        } else if (id.GetObjectOfType<RevolveFeature>() is { IsFull: false } revolve) {
            Add("angle", revolve.Angle, "radians", revolve.RotationAngleParamVarID);
        } else if (id.GetObjectOfType<ThreadFeature>() is { } thread) {
            Add("pitch", thread.Pitch, "drawing_units", thread.PitchVarID);
            if (!thread.IsFullLength)
                Add("length", thread.Length, "drawing_units", thread.LengthVarID);
        }
        return new Feature(
            id.ToString(), history.Name, id.QueryObjectType()?.FullName ?? history.GetType().FullName,
            history.Status.ToString(), history.IsSuppressed, parameters.ToArray());

        // Captures document, id and parameters from Read, so it is usable only inside that call.
        void Add(string role, double value, string unit, McObjectId variable)
        {
            // Non-finite values are dropped entirely rather than stored.
            if (!double.IsFinite(value)) return;
            Variable? info = null;
            if (document is not null && !variable.IsNull) {
                try {
                    using var manager = document.GetDocumentVariablesManager(
                        Constraint2dNetType.Parameters);
                    // The variable is attached only if the manager belongs to this document, uses
                    // the Parameters network, and hosts the variable on this feature.
                    if (manager?.DocumentId == document.ID &&
                        manager.ConstraintsNetworkType == Constraint2dNetType.Parameters &&
                        manager.GetVariableHostObjectId(variable) == id) {
                        var value_info = manager.GetVariableInfo(variable);
                        if (value_info is not null)
                            info = new Variable(variable.ToString(), value_info.Name, value_info.Expression);
                    }
                } catch (System.Exception e) when (e is NotImplementedException or NotSupportedException or
                    Teigha.Runtime.Exception) {
                }
            }
            parameters.Add(new Parameter(role, value, unit, info));
        }
    }

    internal sealed record Variable(string mc_id, string name, string expression);
    internal sealed record Parameter(
        string property, double value, string unit, Variable? variable);
    internal sealed record Feature(
        string mc_id, string name, string runtime_type, string status, bool suppressed,
        Parameter[] parameters);
    internal sealed record Driver(
        string feature_mc_id, string property, double value, string unit, string evidence);
}
