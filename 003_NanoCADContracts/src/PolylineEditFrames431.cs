/*
 * Works out which explicit workplane governs a Polyline handle within a batch of edits. The
 * single-edit Frame reads Workplane from four Polyline edit kinds. The batch overload collects
 * edits targeting the handle, takes the first non-null frame, and throws if any non-PropertiesSpec
 * edit carries a different one.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class PolylineEditFrames431 {
    public static SketchPlaneSpec? Frame(EditSpec edit) => edit switch {
        PolylineVerticesSpec { Workplane: var frame } => frame,
        PolylineGeometrySpec { Workplane: var frame } => frame,
        PolylineReverseSpec { Workplane: var frame } => frame,
        PolylineCornersSpec { Workplane: var frame } => frame,
        _ => null
    };

    public static bool ChangesSegments(PolylineVerticesSpec edit) => edit.Vertices.Any(vertex => vertex.Bulge.HasValue || vertex.StartWidth.HasValue || vertex.EndWidth.HasValue);

    public static SketchPlaneSpec? Frame(IEnumerable<EditSpec> edits, string handle) {
        var relevant = edits.Where(edit => edit.Handles.Contains(handle, StringComparer.Ordinal)).ToArray();
        var frame = relevant.Select(Frame).FirstOrDefault(value => value is not null);
        if (frame is null) return null;
        // An edit with no frame, including any edit kind not matched above, yields null here and
        // so also throws when a frame exists.
        if (relevant.Any(edit => edit is not PropertiesSpec && Frame(edit) != frame)) throw new DomainException("INVALID_OPERATION_ORDER", "A framed Polyline target may share its batch only with appearance edits or Polyline edits using the same explicit workplane. Refresh geometry before changing frames or using legacy transforms.");
        return frame;
    }
}
