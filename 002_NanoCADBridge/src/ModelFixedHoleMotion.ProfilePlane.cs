using Multicad;
using Multicad.Mc3D;

namespace NanoCADBridge;
internal static partial class ModelFixedHoleMotion
{
    /// <summary>
    /// The current profile, parent sketch and sketch frame of one extrusion in this body's history.
    /// Null when the id is not such an extrusion or its profile or sketch does not resolve to
    /// itself inside the body.
    /// </summary>
    private static ProfileSupport? ProfilePlane(Mc3dSolid body, string featureId, HashSet<McObjectId> history)
    {
        if (!Guid.TryParse(featureId, out var guid)) return null;
        var id = new McObjectId(guid);
        if (!history.Contains(id)) return null;
        var extrusion = id.GetObjectOfType<ExtrudeFeature>();
        if (extrusion is null || extrusion.ID != id || extrusion.HostSolidID != body.ID) return null;
        var profile = extrusion.ProfileID.GetObjectOfType<SketchProfile>();
        if (profile is null || profile.ID != extrusion.ProfileID || profile.HostSolidID != body.ID) return null;
        var sketch = profile.ParentSketchID.GetObjectOfType<PlanarSketch>();
        if (sketch is null || sketch.ID != profile.ParentSketchID || sketch.HostSolidID != body.ID) return null;
        return new(profile.ID, sketch.ID, DrawingWorkplaneNative.FromSketch(sketch));
    }
}
