/*
 * Converts nanoCAD native profile geometry into bridge JSON and checks profile areas and region
 * points. Loop walks a closed Polyline3d segment by segment and turns lines, arcs, ellipse arcs
 * and NURBS segments into indexed GeometryVertex entries, which are charged to an inventory budget
 * and wrapped in a closed GeometryLoop. HasCurves recursively scans any JSON value for spline or
 * elliptical-arc kinds. Area and RequireRegionPoint each fetch the profile's contours, validate
 * them, and dispose every distinct contour in a finally block even when a check throws. Loop, Area
 * and RequireRegionPoint call the cancel callback before each unit of work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Multicad.CustomObjects;
using Multicad.Geometry;
using Multicad.Mc3D;
using Multicad.Symbols;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class ModelProfileCurvedGeometry445
{
    /// <summary>
    /// A failed check becomes a DomainException with the given code. DoesNotReturnIf(false) tells
    /// the compiler the condition holds afterwards, so later lines can dereference checked values
    /// without nullable warnings.
    /// </summary>
    static void Need([DoesNotReturnIf(false)] bool value, string code, string message) { if (!value) throw new DomainException(code, message); }
    internal static JsonElement Loop(Polyline3d loop, JsonElement frame, Action cancel)
    {
        cancel();
        Need(loop != null && loop.IsClosed(), "PROFILE_GEOMETRY_UNAVAILABLE", "An actual selected native loop is unavailable or open.");
        // The segment collection is disposed when Loop returns. An empty collection is rejected
        // because a closed loop with no segments has no geometry to emit.
        using var segments = loop.Segments; Need(segments.Count > 0, "INVALID_GEOMETRY", "A selected native loop is empty.");
        var vertices = new List<object?>(); var budget = new ModelInventoryBudget(cancel);
        // The loop index doubles as the vertex id, so the third segment becomes vertex "2".
        for (uint index = 0; index < segments.Count; index++) { cancel(); var type = segments.SegType(index); object? geometry;
            if (type == SegPlType.segLine) { using var line = segments.GetLineSegAt(index); geometry = SketchGeometryReader.Line(line); }
            else if (type == SegPlType.segArc) { using var arc = segments.GetArcSegAt(index); geometry = SketchGeometryReader.Arc(arc); }
            else if (type == SegPlType.segEllips) { using var ellipse = segments.GetEllipsSegAt(index); geometry = NativeSketchCurveGeometry445.Ellipse(ellipse, cancel); }
            else if (type == SegPlType.segNurb) { using var nurb = segments.GetNurbSegAt(index); geometry = NativeSketchCurveGeometry445.Spline(nurb, cancel); }
            else throw new DomainException("PROFILE_GEOMETRY_UNAVAILABLE", "The selected native profile contains an unreadable or degenerate boundary segment.");
            // Each vertex is passed to the budget before it is kept in the list.
            var vertex = new GeometryVertex(index.ToString(CultureInfo.InvariantCulture), geometry); budget.Add(vertex); vertices.Add(vertex);
        }
        // The label states that vertex order follows the boundary but carries no native element
        // identity.
        return Wire.Element(new GeometryLoop(frame, true, vertices, "boundary_order_only_not_native_element_identity"));
    }
    internal static bool HasCurves(JsonElement geometry)
    {
        if (geometry.ValueKind == JsonValueKind.Object)
        {
            // Because && binds tighter than ||, an object matches on its own kind first and
            // otherwise searches every property value. For example,
            // {"vertices":[{"geometry":{"kind":"spline"}}]} returns true two recursion levels
            // down.
            return geometry.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String && (kind.GetString() is "spline" or "elliptical_arc") ||
                geometry.EnumerateObject().Any(property => HasCurves(property.Value));
        }
        if (geometry.ValueKind == JsonValueKind.Array) return geometry.EnumerateArray().Any(HasCurves);
        // Strings, numbers, booleans and null can never hold curves.
        return false;
    }

    internal static double Area(SketchProfile profile, Action cancel)
    {
        // The whole area hierarchy is gathered first, every actual contour is disposed, and only finite positive totals are exposed.
        cancel(); List<LocationLoops>? contours = profile.GetContours(false);
        Need(contours is { Count: > 0 }, "PROFILE_GEOMETRY_UNAVAILABLE", "The native profile has no readable selected closed area.");
        // Each contour area must be finite and positive, and the running sum is rechecked so that
        // finite areas overflowing to infinity are rejected. Areas 2 and 3 give 5.
        try { double area = 0; foreach (LocationLoops contour in contours) { cancel(); Need(contour is not null, "PROFILE_GEOMETRY_UNAVAILABLE", "A selected native area is unavailable."); double native = contour.GetArea(); Need(double.IsFinite(native) && native > 0, "INVALID_GEOMETRY", "A selected native area has no positive finite SDK area measurement."); area += native; Need(double.IsFinite(area), "INVALID_GEOMETRY", "The native selected area total is not finite."); } return area; }
        finally { foreach (var contour in contours!.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>()) contour.Dispose(); }
    }

    internal static void RequireRegionPoint(SketchProfile profile, SketchPlaneSpec plane, Point3 point, Action cancel)
    {
        // This is only an output slot required by IsOn and is shared by every boundary test.
        double parameter = 0;
        DrawingWorkplane.Local(plane, point); Point3d native = new(point.X, point.Y, point.Z); cancel(); List<LocationLoops>? contours = profile.GetContours(false);
        Need(contours is { Count: > 0 }, "PROFILE_GEOMETRY_UNAVAILABLE", "The native selected profile regions are unavailable.");
        try
        {
            int matches = 0;
            foreach (LocationLoops contour in contours)
            {
                cancel(); Need(contour is not null, "PROFILE_GEOMETRY_UNAVAILABLE", "An actual selected native area is unavailable.");
                // Containment is recorded first, but a point on any boundary throws regardless of
                // this result.
                bool inside = contour.IsPointIn(native, Service.Tol3d);
                using (Polyline3d outer = contour.External)
                {
                    Need(outer is not null && outer.IsClosed(), "PROFILE_GEOMETRY_UNAVAILABLE", "The selected native outer boundary is unavailable or open.");
                    // A point on the outer edge cannot pick out a single region, so it is rejected
                    // even if IsPointIn counted it as inside.
                    Need(!outer.IsOn(native, ref parameter, Service.Tol3d), "PROFILE_REGION_AMBIGUOUS", "The region point lies on the selected native outer boundary.");
                    var holes = contour.Internal; Need(holes is not null, "PROFILE_GEOMETRY_UNAVAILABLE", "The selected native hole inventory is unavailable.");
                    // Holes are disposed once per distinct reference, so an object listed twice is
                    // not disposed twice.
                    try { foreach (Polyline3d hole in holes!) { cancel(); Need(hole is not null && hole.IsClosed(), "PROFILE_GEOMETRY_UNAVAILABLE", "A selected native hole boundary is unavailable or open."); Need(!hole.IsOn(native, ref parameter, Service.Tol3d), "PROFILE_REGION_AMBIGUOUS", "The region point lies on a selected native hole boundary."); } }
                    finally { foreach (var hole in holes!.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>()) hole.Dispose(); }
                }
                // All contours are counted instead of stopping at the first hit, so a point inside
                // two nested or overlapping contours yields 2 matches and fails.
                if (inside) matches++;
            }
            // Zero matches, meaning the point lies outside every area or inside a hole, fails here
            // as well.
            Need(matches == 1, "PROFILE_REGION_AMBIGUOUS", "The region point must lie inside exactly one selected native area and outside its holes.");
        }
        finally { foreach (var contour in contours!.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>()) contour.Dispose(); }
    }
}
