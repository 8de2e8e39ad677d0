using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class ModelParameterGeometry
{
    /// <summary>
    /// Replays the body's straight-extrusion history on a detached solid, with extrusion distances
    /// (and taper angles, which the detached tool supports only at zero) replaced by the given
    /// overrides, and returns its mass and bounds. The first extrusion must be a join; each later one
    /// joins or cuts. Fillets and chamfers are skipped only when skipFinishing is set; any other
    /// forming item is out of scope. Replay stops after the item through, when given. Nothing in the
    /// drawing is changed.
    /// </summary>
    internal static ModelFeatureOracle.Metrics Preview(Mc3dSolid body, DocumentState state, Transaction tx,
        IReadOnlyDictionary<McObjectId, double> distances, IReadOnlyDictionary<McObjectId, double> angles, Action cancel,
        McObjectId? through = null, bool skipFinishing = false)
    {
        var history = ModelInventoryBudget.History(body, cancel);
        Need(through is null || history.Contains(through.Value), "OUT_OF_SCOPE", "The preview end item is not in this body's history.");
        Need(distances.Keys.Concat(angles.Keys).All(history.Contains), "OUT_OF_SCOPE", "A preview override names an item outside this body's history.");
        Solid3d? detached = null;
        try
        {
            foreach (var id in history)
            {
                cancel();
                if (id.GetObjectOfType<FilletFeature>() is not null || id.GetObjectOfType<ChamferFeature>() is not null)
                {
                    Need(skipFinishing, "OUT_OF_SCOPE", "The detached preview does not replay edge treatments.");
                    Need(!distances.ContainsKey(id) && !angles.ContainsKey(id), "OUT_OF_SCOPE", "A skipped edge treatment cannot take a preview override.");
                }
                else if (ModelFeatureReorderState345.Forming(id))
                {
                    var feature = id.GetObjectOfType<ExtrudeFeature>();
                    Need(feature is not null && feature.ID == id, "OUT_OF_SCOPE", "The detached preview supports straight extrusion histories only.");
                    DrawingProfileWriter.StraightExtrusion(feature!, body);
                    var profile = feature!.ProfileID.GetObjectOfType<SketchProfile>();
                    Need(profile is not null && profile.HostSolidID == body.ID, "OUT_OF_SCOPE", "Retained profile binding is unavailable.");
                    var tail = DrawingProfileWriter.ReadTail(feature, profile!.ParentSketchID, cancel, null);
                    var spec = tail.Definition;
                    if (distances.TryGetValue(id, out var distance))
                    {
                        Need(double.IsFinite(distance) && distance >= .001 && distance <= 1000000, "INVALID_ARGUMENT", "A preview distance is out of range.");
                        spec = spec with { Distance = distance };
                    }
                    if (angles.TryGetValue(id, out var angle))
                        Need(DrawingProfileGeometry.Near(angle, 0), "OUT_OF_SCOPE", "The detached preview supports untapered extrusions only.");
                    if (detached is null)
                    {
                        Need(tail.Operation == "join", "OUT_OF_SCOPE", "The first previewed extrusion must create material.");
                        detached = ModelFeatureOracle.Tool(spec, cancel);
                    }
                    else ModelFeatureOracle.Apply(detached, spec, tail.Operation, cancel);
                }
                if (through is { } end && end == id) break;
            }
            Need(detached is not null, "OUT_OF_SCOPE", "The body's history has no extrusion to preview.");
            return ModelFeatureOracle.Read(detached!);
        }
        finally { detached?.Dispose(); }
    }
}
