/*
 * Turns JSON sketch geometry into a flat list of constraint curves, and separately clears the
 * geometric values out of a JSON tree in place. Curves walks each element and hands it to
 * GeometryCurve, which expands polylines into their segments recursively, passes splines and
 * elliptical arcs to NativeSketchCurveGeometry445, and builds lines and arcs directly; every curve
 * goes through the shared budget before it is kept. Motion walks a JsonNode tree and sets
 * coordinates, radii and angles to null while keeping the tree's shape and its frame, normal and
 * plane branches. The cancel callback runs at every step of both walks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class NativeSketchGeometry385
{
    /// <summary>
    /// Results keep element order, with a polyline's segments in place of the polyline; one budget
    /// covers the whole call.
    /// </summary>
    internal static SketchConstraintCurve[] Curves(
        JsonElement geometry,
        SketchPlaneSpec plane,
        Action cancel)
    {
        var result = new List<SketchConstraintCurve>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var element in geometry.GetProperty("elements").EnumerateArray())
            GeometryCurve(
                element.GetProperty("element_id").GetString(),
                element.GetProperty("geometry"),
                plane,
                budget,
                result,
                cancel);
        return result.ToArray();
    }

    /// <summary>
    /// Nested segment IDs extend the parent ID, e.g. element e1 segment 0 becomes e1/boundary/0,
    /// and deeper nesting keeps appending.
    /// </summary>
    private static void GeometryCurve(
        string id,
        JsonElement g,
        SketchPlaneSpec plane,
        ModelInventoryBudget budget,
        List<SketchConstraintCurve> result,
        Action cancel)
    {
        cancel();
        if (g.GetProperty("kind").GetString() == "polyline")
        {
            // A polyline whose segment details are incomplete is rejected instead of yielding a
            // partial boundary.
            NativeSketchMembers385.Need(
                g.GetProperty("geometry_details_complete").GetBoolean(),
                "SKETCH_GEOMETRY_UNAVAILABLE",
                "Polyline segment geometry is incomplete.");
            foreach (var segment in g.GetProperty("segments").EnumerateArray())
                GeometryCurve(
                    id + "/boundary/" + segment.GetProperty("index").GetInt32(),
                    segment.GetProperty("geometry"),
                    plane,
                    budget,
                    result,
                    cancel);
            return;
        }

        if (g.GetProperty("kind").GetString() is "spline" or "elliptical_arc")
        {
            var typed = NativeSketchCurveGeometry445.Curve(id, g, plane, cancel);
            budget.Add(typed);
            result.Add(typed);
            return;
        }

        // Lines are converted to plane-local points here, while arcs receive world-space points
        // and the plane; any kind other than line, polyline, spline or elliptical_arc is read as
        // an arc.
        var curve = g.GetProperty("kind").GetString() == "line"
            ? new SketchConstraintCurve(
                id,
                "line",
                DrawingWorkplane.Local(plane, Point(g.GetProperty("start"))),
                DrawingWorkplane.Local(plane, Point(g.GetProperty("end"))),
                null,
                0,
                0)
            : ModelPolycurve.FromSketchArc(
                id,
                Point(g.GetProperty("center")),
                g.GetProperty("radius").GetDouble(),
                Point(g.GetProperty("normal")),
                Point(g.GetProperty("reference_direction")),
                g.GetProperty("start_angle").GetDouble(),
                g.GetProperty("end_angle").GetDouble(),
                plane);
        budget.Add(curve);
        result.Add(curve);
    }

    /// <summary>
    /// Mutates value in place; only properties that already exist are set to null, so no keys are
    /// added.
    /// </summary>
    internal static void Motion(JsonNode value, Action cancel)
    {
        cancel();
        if (value is JsonObject source
            && source["kind"] is JsonValue kindValue
            && kindValue.TryGetValue<string>(out var kind)
            && kind is "spline" or "elliptical_arc")
        {
            // For splines and elliptical arcs the point and vector lists are emptied slot by slot
            // rather than removed, keeping their lengths.
            foreach (var name in new[]
            {
                "start", "end", "center", "start_tangent", "end_tangent", "major_axis", "minor_axis"
            })
                PruneFiniteBranches(source[name], cancel);
            if (kind == "spline"
                && source["definition"] is JsonObject definition)
            {
                foreach (var name in new[] { "control_points", "start_point", "end_point" })
                    PruneFiniteBranches(definition[name], cancel);
                if (definition["fit_data"] is JsonObject fit)
                    foreach (var name in new[] { "points", "start_tangent", "end_tangent" })
                        PruneFiniteBranches(fit[name], cancel);
            }
            // Elliptical-arc radii and angles are scalars, so they are nulled outright, and this
            // branch returns without visiting other children.
            if (kind == "elliptical_arc")
                foreach (var name in new[]
                {
                    "major_radius",
                    "minor_radius",
                    "start_angle",
                    "end_angle"
                })
                    if (source.ContainsKey(name)) source[name] = null;
            return;
        }
        if (value is JsonObject obj)
        {
            // Listed keys are nulled before the walk, so the later recursion sees null there and
            // does nothing more.
            foreach (var name in new[]
            {
                "start", "end", "center", "radius", "reference_direction", "start_angle", "end_angle"
            })
                if (obj.ContainsKey(name)) obj[name] = null;
            // Walks a snapshot of the properties; frame, normal and plane are skipped, so they
            // keep their values at any depth.
            foreach (var item in obj.ToArray())
                if (item.Key is not ("frame" or "normal" or "plane"))
                    Motion(item.Value, cancel);
        }
        else if (value is JsonArray array)
            foreach (var item in array) Motion(item, cancel);
    }

    /// <summary>
    /// Non-array nodes, including null or missing ones, are left as they are.
    /// </summary>
    private static void PruneFiniteBranches(JsonNode? node, Action cancel)
    {
        cancel();
        if (node is not JsonArray array) return;
        for (var index = 0; index < array.Count; index += 1)
        {
            // Drop scalar slots, but retain the nested point/tangent/axis lists.
            if (array[index] is JsonArray vector)
                PruneFiniteBranches(vector, cancel);
            else
                array[index] = null;
        }
    }

    /// <summary>
    /// Reads the first three array items as x, y and z, e.g. [1, 2, 3] gives Point3(1, 2, 3); extra
    /// items are ignored.
    /// </summary>
    internal static Point3 Point(JsonElement point)
        => new(point[0].GetDouble(), point[1].GetDouble(), point[2].GetDouble());
}
