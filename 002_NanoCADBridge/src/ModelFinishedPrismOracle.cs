/*
 * Predicts the volume, centroid and bounds that a rectangular prism with one terminal native
 * fillet or chamfer will have after an upstream edit, by closed-form arithmetic that is checked
 * against the native model at each step. Three entry points cover three edits: Preview changes the
 * extrusion distance, PreviewSketch changes the profile rectangle, and PreviewCutChain edits a
 * plate with circular through-holes. Each one first requires that the detached native base metrics
 * match an independent analytic measure of the same shape. It then works out which edge or corners
 * were treated from the observed volume loss and centroid shift, and applies the same removal to
 * the edited base. One treated edge is resolved inline; two to four vertical corners go through
 * MultipleVertical, which tries every corner mask. Any shape, count or match these checks reject
 * throws a DomainException through Need instead of returning an estimate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Holds no state: every value comes from the arguments, the constants below or the native objects
/// read inside each call.
/// </summary>
internal static class ModelFinishedPrismOracle
{
    // Cross-section area of a removed edge strip, per squared treatment size.
    private const double FilletAreaFactor = 0.21460183660255172;
    /// <summary>
    /// A chamfer removes a right triangle whose legs equal the size, so its area is half the size
    /// squared; a size-2 chamfer along a 10-long edge removes 2*2*0.5*10 = 20.
    /// </summary>
    private const double ChamferAreaFactor = 0.5;
    // Centroid inset of a removed edge strip, per treatment size.
    private const double FilletCentroidFactor = 0.22336793894575233;
    /// <summary>
    /// The centroid of that triangle lies one third of a leg in from each adjacent face, so a
    /// size-3 chamfer puts its strip centroid 1 unit inside both faces.
    /// </summary>
    private const double ChamferCentroidFactor = 0.3333333333333333;

    /// <summary>
    /// Every guard in this class goes through here, so a failed check stops the preview with a code
    /// such as OUT_OF_SCOPE, INVALID_GEOMETRY or NATIVE_GEOMETRY_MISMATCH.
    /// </summary>
    private static void Need(bool valid, string code, string message)
    {
        if (!valid)
            throw new DomainException(code, message, false, null);
    }

    /// <summary>
    /// The tolerance is relative, 1e-7 of the larger magnitude, with a floor of 1. Near zero it
    /// acts as an absolute 1e-7; at 1000 it allows 1e-4, so 1000 and 1000.00005 compare equal.
    /// </summary>
    private static bool Near(double a, double b)
        => Math.Abs(a - b) <= 1e-07 * Math.Max(1d, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>
    /// Compares points one component at a time with the relative tolerance of Near.
    /// </summary>
    private static bool Same(Point3 a, Point3 b)
        => Near(a.X, b.X) && Near(a.Y, b.Y) && Near(a.Z, b.Z);

    /// <summary>
    /// Requires the plane's X axis to be (1,0,0) and its Y axis (0,1,0). Later code relies on this
    /// when it adds profile coordinates straight onto the plane origin to get world positions.
    /// </summary>
    private static bool IsWcsAligned(SketchPlaneSpec plane)
        => Near(plane.XAxis.X, 1d) && Near(plane.XAxis.Y, 0d) && Near(plane.XAxis.Z, 0d)
            && Near(plane.YAxis.X, 0d) && Near(plane.YAxis.Y, 1d) && Near(plane.YAxis.Z, 0d);

    /// <summary>
    /// Every vertex must sit on one of the four corner combinations, and each corner must be hit
    /// exactly once. With four vertices this makes the list a permutation of the corners with no
    /// repeats.
    /// </summary>
    private static bool IsFourCornerRectangle(Point2[] vertices, double x0, double x1, double y0, double y1)
        => vertices.All(v => (Near(v.X, x0) || Near(v.X, x1)) && (Near(v.Y, y0) || Near(v.Y, y1)))
            && vertices.Count(v => Near(v.X, x0) && Near(v.Y, y0)) == 1
            && vertices.Count(v => Near(v.X, x1) && Near(v.Y, y0)) == 1
            && vertices.Count(v => Near(v.X, x1) && Near(v.Y, y1)) == 1
            && vertices.Count(v => Near(v.X, x0) && Near(v.Y, y1)) == 1;

    /// <summary>
    /// Handles two to four treated edges that run along the extrusion depth at the box's vertical
    /// corners. old and future hold profile extents plus depth in plane coordinates. It checks that
    /// the removed volume equals edgeCount equal strips and that the bounds are unchanged. It then
    /// keeps each corner mask with edgeCount bits whose predicted centroid matches the observed
    /// one, needs exactly one survivor, and applies that mask to the future box and the after
    /// metrics.
    /// </summary>
    private static ModelFeatureOracle.Metrics MultipleVertical(ModelFeatureOracle.Metrics before,
        ModelFeatureOracle.Metrics after, ModelFeatureOracle.Metrics observed, Point3 origin,
        (double X0, double X1, double Y0, double Y1, double Depth) old,
        (double X0, double X1, double Y0, double Y1, double Depth) future,
        double size, bool rounded, int edgeCount)
    {
        // The mask search below only looks at these four vertical corners, so one treated edge or
        // more than four is rejected.
        Need(edgeCount >= 2 && edgeCount <= 4, "OUT_OF_SCOPE",
            "Supports two to four distinct vertical corner treatments in one native feature.");
        // The strip arithmetic below treats every treated edge as running along Depth. Both
        // profile spans of both boxes must exceed that depth before the assumption is used.
        Need(old.X1 - old.X0 > old.Depth && old.Y1 - old.Y0 > old.Depth
            && future.X1 - future.X0 > future.Depth && future.Y1 - future.Y0 > future.Depth, "OUT_OF_SCOPE",
            "Multi-edge orientation requires a flat rectangular prism: both profile spans exceed extrusion depth.");
        double factor = rounded ? FilletAreaFactor : ChamferAreaFactor;
        double offset = size * (rounded ? FilletCentroidFactor : ChamferCentroidFactor);
        // Each strip is its cross-section area times the depth. For a chamfer of size 2 over depth
        // 5 that is 0.5*4*5 = 10, so three edges must account for a loss of exactly 30.
        double oldPerEdge = factor * size * size * old.Depth;
        Need(Near(before.Volume - observed.Volume, edgeCount * oldPerEdge)
            && Same(before.Min, observed.Min) && Same(before.Max, observed.Max), "NATIVE_GEOMETRY_MISMATCH",
            "Current mass or bounds do not match nonoverlapping vertical corner treatments.");
        (bool HighX, bool HighY)[] corners = { (false, false), (true, false), (false, true), (true, true) };

        // A strip's centroid sits offset in from both adjacent faces at mid-depth, shifted by the
        // plane origin. With X0 = 0, X1 = 10 and offset 1, a high-X corner gives origin.X + 9.
        Point3 CornerCentroid((double X0, double X1, double Y0, double Y1, double Depth) box, int index)
        {
            (bool highX, bool highY) = corners[index];
            return new Point3(
                origin.X + (highX ? box.X1 - offset : box.X0 + offset),
                origin.Y + (highY ? box.Y1 - offset : box.Y0 + offset),
                origin.Z + box.Depth / 2d);
        }

        // Subtracts each selected strip's moment (volume times centroid) from the base moment,
        // then divides by the remaining volume. The remaining volume uses edgeCount rather than
        // the mask's bit count, which holds because only masks with edgeCount bits are passed in.
        Point3 Centroid(ModelFeatureOracle.Metrics baseModel,
            (double X0, double X1, double Y0, double Y1, double Depth) box, int mask, double perEdge)
        {
            double volume = baseModel.Volume - edgeCount * perEdge;
            // Stops the division below from running on a zero or negative volume.
            Need(volume > 0d, "INVALID_GEOMETRY", "Multi-edge treatment would leave no positive body volume.");
            double mx = baseModel.Volume * baseModel.Centroid.X;
            double my = baseModel.Volume * baseModel.Centroid.Y;
            double mz = baseModel.Volume * baseModel.Centroid.Z;
            for (int i = 0; i < 4; i++)
            {
                if ((mask & 1 << i) != 0)
                {
                    Point3 corner = CornerCentroid(box, i);
                    mx -= perEdge * corner.X;
                    my -= perEdge * corner.Y;
                    mz -= perEdge * corner.Z;
                }
            }
            return new Point3(mx / volume, my / volume, mz / volume);
        }

        // Masks 1 to 15 are every nonempty subset of the four corners, filtered to edgeCount bits:
        // six candidates for two edges, four for three, one for four.
        int[] masks = Enumerable.Range(1, 15)
            .Where(mask => Enumerable.Range(0, 4).Count(i => (mask & 1 << i) != 0) == edgeCount
                && Same(Centroid(before, old, mask, oldPerEdge), observed.Centroid))
            .ToArray();
        // Candidates with the same centroid cannot be told apart. For example, the two diagonal
        // pairs (masks 6 and 9) have the same summed corner coordinates, so a diagonal selection
        // always fails here.
        Need(masks.Length == 1, "NATIVE_GEOMETRY_MISMATCH",
            "Current mass/centroid do not uniquely identify the selected vertical corners.");
        // The future strips are recomputed from the future depth while size and factor stay the
        // same.
        double perEdge = factor * size * size * future.Depth;
        double volume = after.Volume - edgeCount * perEdge;
        Need(volume > 0d, "INVALID_GEOMETRY", "Future multi-edge body would have nonpositive volume.");
        // The after bounds are returned unchanged, as the observed finished bounds were required
        // to equal the untreated base bounds.
        return new ModelFeatureOracle.Metrics(volume, Centroid(after, future, masks[0], perEdge), after.Min, after.Max);
    }

    /// <summary>
    /// Element 0 of each chain is the rectangular base extrusion and the rest are circular cuts.
    /// After checking the finishing feature and both boxes, it rebuilds plate-minus-cylinders
    /// metrics for old and future and requires them to equal the native before and after metrics.
    /// Corner identification then goes to MultipleVertical, so this path accepts only two to four
    /// treated edges.
    /// </summary>
    internal static ModelFeatureOracle.Metrics PreviewCutChain(ModelExtrusionSpec[] old, ModelExtrusionSpec[] future,
        ModelFeatureOracle.Metrics before, ModelFeatureOracle.Metrics after, ModelFeatureOracle.Metrics observed,
        McObjectId finishingId, Action? cancel = null)
    {
        Need(old.Length >= 2 && future.Length == old.Length, "OUT_OF_SCOPE",
            "Finished sketch batch supports a base and one or more through-hole cuts.");
        FilletFeature? fillet = finishingId.GetObjectOfType<FilletFeature>();
        ChamferFeature? chamfer = finishingId.GetObjectOfType<ChamferFeature>();
        // Exactly one of the two feature types must resolve from the id; having both or neither is
        // rejected.
        Need((fillet != null) != (chamfer != null), "OUT_OF_SCOPE", "One terminal native fillet/chamfer is required.");
        McObjectId[]? edges = fillet?.GetEdges()?.ToArray() ?? chamfer?.GetEdges()?.ToArray();
        // The exclusive check above means chamfer is present whenever fillet is null.
        double size = fillet?.Radius ?? chamfer!.Distance;
        Need(edges != null && edges.Length >= 2 && edges.Length <= 4 && edges.Distinct().Count() == edges.Length
            && size > 0d, "OUT_OF_SCOPE",
            "Finished cut-chain batch requires two to four distinct vertical corners in one native feature.");
        // CutChainBox throws OUT_OF_SCOPE if the base is not a positive WCS-aligned four-corner
        // rectangle.
        var oldBox = CutChainBox(old[0]);
        var futureBox = CutChainBox(future[0]);
        // A size below half of every span keeps neighbouring corner treatments from meeting on a
        // shared face, which the equal-strip arithmetic depends on.
        Need(old[0].Plane == future[0].Plane && Near(oldBox.Depth, futureBox.Depth) && oldBox.Depth > 0d
            && oldBox.X1 - oldBox.X0 > oldBox.Depth && oldBox.Y1 - oldBox.Y0 > oldBox.Depth
            && futureBox.X1 - futureBox.X0 > futureBox.Depth && futureBox.Y1 - futureBox.Y0 > futureBox.Depth
            && size < Math.Min(oldBox.X1 - oldBox.X0, Math.Min(oldBox.Y1 - oldBox.Y0, oldBox.Depth)) / 2d
            && size < Math.Min(futureBox.X1 - futureBox.X0, Math.Min(futureBox.Y1 - futureBox.Y0, futureBox.Depth)) / 2d,
            "OUT_OF_SCOPE",
            "Finished cut-chain prism must stay flat, with unchanged depth and nonoverlapping corner treatments.");

        // Starts from the measured plate and subtracts a full-depth cylinder of volume
        // pi*r*r*Depth for each cut, centred on the hole axis at mid-depth. A radius of 1 through
        // depth 4 removes about 12.57.
        ModelFeatureOracle.Metrics CutChainMetrics(ModelExtrusionSpec[] chain,
            (double X0, double X1, double Y0, double Y1, double Depth) box)
        {
            ExtrusionOracle plate = ModelExtrusionGeometry.Measure(chain[0], (Action?)null);
            double volume = plate.Volume;
            double mx = volume * plate.Centroid.X;
            double my = volume * plate.Centroid.Y;
            double mz = volume * plate.Centroid.Z;
            var holes = new List<(Point2 Center, double Radius)>();
            foreach (ModelExtrusionSpec cut in chain.Skip(1))
            {
                // The cancel callback runs once per cut and once per pairwise comparison below.
                cancel?.Invoke();
                Point2 center = cut.Profile.Center;
                Need(cut.Plane == chain[0].Plane && cut.Direction == "positive" && cut.Profile.Kind == "circle"
                    && center != null && cut.Profile.Radius > 0d && Near(cut.Distance, box.Depth), "OUT_OF_SCOPE",
                    "Finished cut chain allows only same-plane full-depth circular cuts.");
                double r = cut.Profile.Radius;
                // The hole must lie strictly inside the rectangle shrunk by size on every side.
                // With X0 = 0 and size 2, a hole of radius 2 needs its centre x above 4.
                Need(center.X - r > box.X0 + size && center.X + r < box.X1 - size
                    && center.Y - r > box.Y0 + size && center.Y + r < box.Y1 - size, "OUT_OF_SCOPE",
                    "Hole must remain strictly inside the inset clear of every outer corner treatment.");
                // Squared centre distance must strictly exceed the squared sum of the radii, so
                // touching holes are rejected as well as overlapping ones.
                Need(holes.All(other =>
                {
                    cancel?.Invoke();
                    return Math.Pow(center.X - other.Center.X, 2d) + Math.Pow(center.Y - other.Center.Y, 2d)
                        > Math.Pow(r + other.Radius, 2d);
                }), "OUT_OF_SCOPE", "Through-holes must be separate.");
                holes.Add((center, r));
                double cutVolume = Math.PI * r * r * box.Depth;
                Point3 origin = chain[0].Plane.Origin;
                volume -= cutVolume;
                // Hole centres are profile coordinates added to the plane origin; this is valid
                // only because CutChainBox required a WCS-aligned plane.
                mx -= cutVolume * (origin.X + center.X);
                my -= cutVolume * (origin.Y + center.Y);
                mz -= cutVolume * (origin.Z + box.Depth / 2d);
            }
            Need(volume > 0d, "INVALID_GEOMETRY", "Cut chain leaves no positive body volume.");
            return new ModelFeatureOracle.Metrics(volume, new Point3(mx / volume, my / volume, mz / volume),
                plate.Min, plate.Max);
        }

        // ModelFeatureOracle.Same compares whole metrics, unlike the local Same, which compares
        // points.
        Need(ModelFeatureOracle.Same(before, CutChainMetrics(old, oldBox))
            && ModelFeatureOracle.Same(after, CutChainMetrics(future, futureBox)), "NATIVE_GEOMETRY_MISMATCH",
            "Detached cut chain differs from independent plate-minus-holes mass.");
        // The old base origin serves both boxes because the base planes were required to be equal.
        return MultipleVertical(before, after, observed, old[0].Plane.Origin, oldBox, futureBox, size,
            fillet != null, edges!.Length);
    }

    /// <summary>
    /// Previews changing the distance of the body's only extrusion to nextDistance. The history
    /// must contain exactly that extrusion and one fillet or chamfer, which must be the last model
    /// item. After validating the rectangle and the native before and after metrics, it hands
    /// several edges to MultipleVertical. For one edge, it finds the edge's axis from the volume
    /// loss and its side from the centroid.
    /// </summary>
    internal static ModelFeatureOracle.Metrics Preview(Mc3dSolid body, DocumentState state,
        Teigha.DatabaseServices.Transaction tx, Teigha.DatabaseServices.Solid3d current,
        McObjectId extrusionId, double nextDistance, Action cancel)
    {
        List<McObjectId> history = ModelInventoryBudget.History(body, cancel);
        ExtrudeFeature[] extrusions = history
            .Select(id => id.GetObjectOfType<ExtrudeFeature>())
            .Where(item => item != null)
            .ToArray();
        McObjectId[] finishing = history
            .Where(id => id.GetObjectOfType<FilletFeature>() != null || id.GetObjectOfType<ChamferFeature>() != null)
            .ToArray();
        ModelViewFollowers.Snapshot followers = ModelViewFollowers.Resolve(body, history.ToArray(), cancel, false);
        Need(extrusions.Length == 1 && extrusions[0].ID == extrusionId && finishing.Length == 1
            && followers.LastModelItem == finishing[0], "OUT_OF_SCOPE",
            "Upstream finished-model edit requires one rectangular extrusion and one terminal fillet/chamfer.");
        ExtrudeFeature extrusion = extrusions[0];
        DrawingProfileWriter.StraightExtrusion(extrusion, body);
        SketchProfile? profile = extrusion.ProfileID.GetObjectOfType<SketchProfile>();
        Need(profile != null && profile.HostSolidID == body.ID, "OUT_OF_SCOPE", "Retained profile binding is unavailable.");
        ModelExtrusionSpec spec = DrawingProfileWriter.ReadTail(extrusion, profile!.ParentSketchID, cancel, null).Definition;
        SketchPlaneSpec plane = spec.Plane;
        Point2[] vertices = spec.Profile.Vertices;
        Need(spec.Direction == "positive" && spec.Profile.Kind == "polygon" && vertices != null && vertices.Length == 4
            && IsWcsAligned(plane), "OUT_OF_SCOPE",
            "The independent finishing oracle currently requires one positive WCS-aligned rectangular prism.");
        double x0 = vertices!.Min(v => v.X);
        double x1 = vertices.Max(v => v.X);
        double y0 = vertices.Min(v => v.Y);
        double y1 = vertices.Max(v => v.Y);
        // Here depth is the profile's Y span and height is the extrusion distance, unlike
        // MultipleVertical, where Depth is the extrusion length.
        double width = x1 - x0;
        double depth = y1 - y0;
        double height = spec.Distance;
        Need(width > 0d && depth > 0d && height > 0d && nextDistance > 0d
            && IsFourCornerRectangle(vertices, x0, x1, y0, y1), "OUT_OF_SCOPE",
            "The retained four-vertex profile is not a nondegenerate axis-aligned rectangle.");
        // The edge axis is found by matching the removed length to a span. If two spans were
        // equal, say width = height = 10, a loss of 10 strip areas would match both axes.
        Need(!Near(width, depth) && !Near(width, height) && !Near(depth, height), "OUT_OF_SCOPE",
            "Three distinct prism edge lengths are required to identify the treated direction from native mass.");
        FilletFeature? fillet = finishing[0].GetObjectOfType<FilletFeature>();
        ChamferFeature? chamfer = finishing[0].GetObjectOfType<ChamferFeature>();
        // The history filter kept only ids that resolve to a fillet or chamfer, so chamfer is
        // present when fillet is null.
        double size = fillet?.Radius ?? chamfer!.Distance;
        McObjectId[]? edges = fillet?.GetEdges()?.ToArray() ?? chamfer?.GetEdges()?.ToArray();
        // Including nextDistance keeps the treatment under half of the edited height as well.
        Need(edges != null && edges.Length >= 1 && edges.Length <= 4 && edges.Distinct().Count() == edges.Length
            && size > 0d && size < Math.Min(width, Math.Min(depth, Math.Min(height, nextDistance))) / 2d, "OUT_OF_SCOPE",
            "Oracle requires one to four distinct convex treated edges with size below half every prism span.");
        // With no overrides this gives the detached untreated base; the second call overrides only
        // this extrusion's distance.
        ModelFeatureOracle.Metrics before = ModelParameterGeometry.Preview(body, state, tx,
            new Dictionary<McObjectId, double>(), new Dictionary<McObjectId, double>(), cancel, null, true);
        ModelFeatureOracle.Metrics after = ModelParameterGeometry.Preview(body, state, tx,
            new Dictionary<McObjectId, double> { { extrusionId, nextDistance } },
            new Dictionary<McObjectId, double>(), cancel, null, true);
        ExtrusionOracle beforeOracle = ModelExtrusionGeometry.Measure(spec, (Action?)null);
        ExtrusionOracle afterOracle = ModelExtrusionGeometry.Measure(spec with { Distance = nextDistance }, (Action?)null);
        Need(ModelFeatureOracle.Same(before, new ModelFeatureOracle.Metrics(beforeOracle.Volume, beforeOracle.Centroid,
                beforeOracle.Min, beforeOracle.Max))
            && ModelFeatureOracle.Same(after, new ModelFeatureOracle.Metrics(afterOracle.Volume, afterOracle.Centroid,
                afterOracle.Min, afterOracle.Max)), "NATIVE_GEOMETRY_MISMATCH",
            "Detached native prism does not match its independently measured rectangle.");
        // observed is the current finished solid, treatment included.
        ModelFeatureOracle.Metrics observed = ModelFeatureOracle.Read(current);
        Need(Same(before.Min, observed.Min) && Same(before.Max, observed.Max), "NATIVE_GEOMETRY_MISMATCH",
            "Convex edge treatment changed the prism's outer bounds.");
        // Several edges are handed over as vertical corners with the extrusion height as depth.
        if (edges!.Length > 1)
        {
            return MultipleVertical(before, after, observed, plane.Origin, (x0, x1, y0, y1, height),
                (x0, x1, y0, y1, nextDistance), size, fillet != null, edges.Length);
        }
        double factor = fillet != null ? FilletAreaFactor : ChamferAreaFactor;
        double removed = before.Volume - observed.Volume;
        // Dividing the loss by the strip area gives the treated edge's length. A size-2 chamfer
        // that removed 20 gives 20/(0.5*4) = 10, which must equal exactly one of width, depth or
        // height.
        double span = removed / (factor * size * size);
        bool alongX = Near(span, width);
        bool alongY = Near(span, depth);
        bool alongZ = Near(span, height);
        Need(removed > 0d && new[] { alongX, alongY, alongZ }.Count(v => v) == 1
            && Near(removed, (alongX ? width : alongY ? depth : height) * factor * size * size),
            "NATIVE_GEOMETRY_MISMATCH", "Finished volume does not identify one convex prism edge direction.");
        // Axis codes: 0 is along X, 1 along Y, 2 along the extrusion (Z).
        int direction = alongX ? 0 : alongY ? 1 : 2;
        double centroidOffset = size * (fillet != null ? FilletCentroidFactor : ChamferCentroidFactor);

        // On the edge's own axis the centroid sits at the span's midpoint; on the other two axes
        // SideA and SideB pick the high or low face, inset by the offset. Along X, SideA chooses
        // high Y and SideB high Z; along Y, SideA chooses high X and SideB high Z; along Z, SideA
        // chooses high X and SideB high Y.
        Point3 EdgeCentroid(Corner corner, double distance)
        {
            double cx = corner.Direction == 0 ? (x0 + x1) / 2d
                : corner.SideA ? x1 - centroidOffset : x0 + centroidOffset;
            double cy = corner.Direction == 1 ? (y0 + y1) / 2d
                : (corner.Direction == 0 ? corner.SideA : corner.SideB) ? y1 - centroidOffset : y0 + centroidOffset;
            double cz = corner.Direction == 2 ? distance / 2d
                : corner.SideB ? distance - centroidOffset : centroidOffset;
            return new Point3(plane.Origin.X + cx, plane.Origin.Y + cy, plane.Origin.Z + cz);
        }

        // Same moment subtraction as in MultipleVertical, but for a single strip of the given
        // volume.
        Point3 Centroid(ModelFeatureOracle.Metrics baseModel, Corner corner, double distance, double cutVolume)
        {
            Point3 strip = EdgeCentroid(corner, distance);
            double volume = baseModel.Volume - cutVolume;
            return new Point3(
                (baseModel.Volume * baseModel.Centroid.X - cutVolume * strip.X) / volume,
                (baseModel.Volume * baseModel.Centroid.Y - cutVolume * strip.Y) / volume,
                (baseModel.Volume * baseModel.Centroid.Z - cutVolume * strip.Z) / volume);
        }

        // Tries all four side combinations for the known axis and keeps those whose predicted
        // centroid matches the observed one.
        Corner[] corners = new[] { false, true }
            .SelectMany(sideA => new[] { false, true }, (sideA, sideB) => new Corner(direction, sideA, sideB))
            .Where(corner => Same(Centroid(before, corner, height, removed), observed.Centroid))
            .ToArray();
        Need(corners.Length == 1, "NATIVE_GEOMETRY_MISMATCH",
            "Native finished centroid does not uniquely identify the treated rectangular edge.");
        // Only a Z edge changes length with the edit; X and Y edges keep the unchanged profile
        // spans.
        double cutVolume = (direction == 2 ? nextDistance : direction == 0 ? width : depth) * factor * size * size;
        double finishedVolume = after.Volume - cutVolume;
        Need(finishedVolume > 0d, "INVALID_GEOMETRY", "Upstream edit would leave no positive finished volume.");
        return new ModelFeatureOracle.Metrics(finishedVolume, Centroid(after, corners[0], nextDistance, cutVolume),
            after.Min, after.Max);
    }

    /// <summary>
    /// Previews replacing the base rectangle while plane, distance and profile kind stay the same.
    /// The native before and after come from detached tool solids built from the old and new specs,
    /// not from the body's history. The treated edge or corners are identified on the old rectangle
    /// and the same choice is applied to the new one.
    /// </summary>
    internal static ModelFeatureOracle.Metrics PreviewSketch(Mc3dSolid body, McObjectId finishingId,
        ModelExtrusionSpec oldSpec, ModelExtrusionSpec newSpec, ModelFeatureOracle.Metrics observed, Action cancel)
    {
        var old = SketchRectangle(oldSpec);
        var next = SketchRectangle(newSpec);
        Need(oldSpec.Plane == newSpec.Plane && Near(oldSpec.Distance, newSpec.Distance)
            && oldSpec.Profile.Kind == newSpec.Profile.Kind, "OUT_OF_SCOPE",
            "The sketch operation may change only the rectangular profile in its retained plane.");
        double width = old.X1 - old.X0;
        double depth = old.Y1 - old.Y0;
        double height = oldSpec.Distance;
        // Only the old spans must differ, since identification happens there; the new rectangle
        // reuses the side flags it found.
        Need(!Near(width, depth) && !Near(width, height) && !Near(depth, height), "OUT_OF_SCOPE",
            "Old prism spans must differ to identify the treated edge.");
        FilletFeature? fillet = finishingId.GetObjectOfType<FilletFeature>();
        ChamferFeature? chamfer = finishingId.GetObjectOfType<ChamferFeature>();
        Need((fillet != null) != (chamfer != null), "OUT_OF_SCOPE", "One terminal native fillet/chamfer is required.");
        double size = fillet?.Radius ?? chamfer!.Distance;
        McObjectId[]? edges = fillet?.GetEdges()?.ToArray() ?? chamfer?.GetEdges()?.ToArray();
        // The size must also stay under half of the new spans, otherwise the new rectangle cannot
        // carry the same treatment.
        Need(edges != null && edges.Length >= 1 && edges.Length <= 4 && edges.Distinct().Count() == edges.Length
            && size > 0d && size < Math.Min(width, Math.Min(depth, height)) / 2d
            && size < Math.Min(next.X1 - next.X0, Math.Min(next.Y1 - next.Y0, height)) / 2d, "INVALID_GEOMETRY",
            "Changed rectangle cannot retain the selected convex edge treatment.");
        using Teigha.DatabaseServices.Solid3d oldTool = ModelFeatureOracle.Tool(oldSpec, cancel);
        using Teigha.DatabaseServices.Solid3d newTool = ModelFeatureOracle.Tool(newSpec, cancel);
        // Both tool solids are disposed when the method returns, after their metrics have been
        // read.
        ModelFeatureOracle.Metrics before = ModelFeatureOracle.Read(oldTool);
        ModelFeatureOracle.Metrics after = ModelFeatureOracle.Read(newTool);
        ExtrusionOracle oldOracle = ModelExtrusionGeometry.Measure(oldSpec, (Action?)null);
        ExtrusionOracle newOracle = ModelExtrusionGeometry.Measure(newSpec, (Action?)null);
        Need(ModelFeatureOracle.Same(before, new ModelFeatureOracle.Metrics(oldOracle.Volume, oldOracle.Centroid,
                oldOracle.Min, oldOracle.Max))
            && ModelFeatureOracle.Same(after, new ModelFeatureOracle.Metrics(newOracle.Volume, newOracle.Centroid,
                newOracle.Min, newOracle.Max))
            && Same(before.Min, observed.Min) && Same(before.Max, observed.Max), "NATIVE_GEOMETRY_MISMATCH",
            "Detached rectangular bases or current finished bounds differ from their analytic geometry.");
        if (edges!.Length > 1)
        {
            return MultipleVertical(before, after, observed, oldSpec.Plane.Origin,
                (old.X0, old.X1, old.Y0, old.Y1, height), (next.X0, next.X1, next.Y0, next.Y1, height),
                size, fillet != null, edges.Length);
        }
        double factor = fillet != null ? FilletAreaFactor : ChamferAreaFactor;
        // The loss is measured against the old untreated base, so the span below is compared with
        // old spans only.
        double loss = before.Volume - observed.Volume;
        double span = loss / (factor * size * size);
        bool alongX = Near(span, width);
        bool alongY = Near(span, depth);
        bool alongZ = Near(span, height);
        Need(loss > 0d && new[] { alongX, alongY, alongZ }.Count(v => v) == 1, "NATIVE_GEOMETRY_MISMATCH",
            "Current finished mass does not identify one convex prism edge direction.");
        int direction = alongX ? 0 : alongY ? 1 : 2;
        double offset = size * (fillet != null ? FilletCentroidFactor : ChamferCentroidFactor);

        // Taking the rectangle as a parameter lets the same side flags place the strip on the old
        // and then the new profile; z always uses the unchanged height.
        Point3 EdgeCentroid((double X0, double X1, double Y0, double Y1) rect, bool sideA, bool sideB)
        {
            double cx = direction == 0 ? (rect.X0 + rect.X1) / 2d
                : sideA ? rect.X1 - offset : rect.X0 + offset;
            double cy = direction == 1 ? (rect.Y0 + rect.Y1) / 2d
                : (direction == 0 ? sideA : sideB) ? rect.Y1 - offset : rect.Y0 + offset;
            double cz = direction == 2 ? height / 2d : sideB ? height - offset : offset;
            return new Point3(oldSpec.Plane.Origin.X + cx, oldSpec.Plane.Origin.Y + cy, oldSpec.Plane.Origin.Z + cz);
        }

        Point3 Centroid(ModelFeatureOracle.Metrics baseModel, double removed,
            (double X0, double X1, double Y0, double Y1) rect, bool sideA, bool sideB)
        {
            Point3 strip = EdgeCentroid(rect, sideA, sideB);
            double volume = baseModel.Volume - removed;
            return new Point3(
                (baseModel.Volume * baseModel.Centroid.X - removed * strip.X) / volume,
                (baseModel.Volume * baseModel.Centroid.Y - removed * strip.Y) / volume,
                (baseModel.Volume * baseModel.Centroid.Z - removed * strip.Z) / volume);
        }

        (bool SideA, bool SideB)[] sides = (
                from sideA in new[] { false, true }
                from sideB in new[] { false, true }
                select new { sideA, sideB })
            .Where(side => Same(Centroid(before, loss, old, side.sideA, side.sideB), observed.Centroid))
            .Select(side => (side.sideA, side.sideB))
            .ToArray();
        Need(sides.Length == 1, "NATIVE_GEOMETRY_MISMATCH",
            "Current finished centroid does not identify one rectangular edge/corner.");
        // The cut length comes from the new rectangle's span on the treated axis, or the unchanged
        // height for a Z edge.
        double cutVolume = (direction == 0 ? next.X1 - next.X0 : direction == 1 ? next.Y1 - next.Y0 : height)
            * factor * size * size;
        Need(after.Volume - cutVolume > 0d, "INVALID_GEOMETRY", "Changed profile leaves no finished solid volume.");
        return new ModelFeatureOracle.Metrics(after.Volume - cutVolume,
            Centroid(after, cutVolume, next, sides[0].SideA, sides[0].SideB), after.Min, after.Max);
    }

    /// <summary>
    /// Returns the profile's extents together with the extrusion distance as Depth, after requiring
    /// a positive WCS-aligned four-corner rectangle.
    /// </summary>
    internal static (double X0, double X1, double Y0, double Y1, double Depth) CutChainBox(ModelExtrusionSpec spec)
    {
        Point2[] vertices = spec.Profile.Vertices;
        SketchPlaneSpec plane = spec.Plane;
        Need(spec.Direction == "positive" && spec.Profile.Kind == "polygon" && vertices != null && vertices.Length == 4
            && IsWcsAligned(plane), "OUT_OF_SCOPE", "Finished cut chain requires a positive WCS rectangle.");
        double x0 = vertices!.Min(v => v.X);
        double x1 = vertices.Max(v => v.X);
        double y0 = vertices.Min(v => v.Y);
        double y1 = vertices.Max(v => v.Y);
        Need(x1 > x0 && y1 > y0 && IsFourCornerRectangle(vertices, x0, x1, y0, y1), "OUT_OF_SCOPE",
            "Finished cut-chain base is not a rectangular four-corner contour.");
        return (x0, x1, y0, y1, spec.Distance);
    }

    /// <summary>
    /// Applies the same rectangle checks as CutChainBox, without the depth, and reports failures
    /// with the sketch-edit message through RequireSketchRectangle.
    /// </summary>
    internal static (double X0, double X1, double Y0, double Y1) SketchRectangle(ModelExtrusionSpec spec)
    {
        SketchPlaneSpec plane = spec.Plane;
        Point2[] vertices = spec.Profile.Vertices;
        RequireSketchRectangle(spec.Direction == "positive" && spec.Profile.Kind == "polygon" && vertices != null
            && vertices.Length == 4 && IsWcsAligned(plane));
        double x0 = vertices!.Min(v => v.X);
        double x1 = vertices.Max(v => v.X);
        double y0 = vertices.Min(v => v.Y);
        double y1 = vertices.Max(v => v.Y);
        RequireSketchRectangle(x1 > x0 && y1 > y0 && IsFourCornerRectangle(vertices, x0, x1, y0, y1));
        return (x0, x1, y0, y1);
    }

    internal static void RequireSketchRectangle(bool value)
    {
        if (!value)
        {
            throw new DomainException("OUT_OF_SCOPE",
                "Finished sketch edit requires a WCS-aligned four-corner rectangular profile.", false, null);
        }
    }

    /// <summary>
    /// Direction uses the axis codes 0, 1 and 2; SideA and SideB choose high faces in the way
    /// EdgeCentroid in Preview reads them.
    /// </summary>
    private sealed record Corner(int Direction, bool SideA, bool SideB);
}
