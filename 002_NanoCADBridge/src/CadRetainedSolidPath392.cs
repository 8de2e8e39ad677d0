/*
 * Reads a retained path curve for solid modeling and issues or checks a token identifying its
 * shape. Shape hands ordinary curves to CadNativeCurveInspection342; an exact Helix is read here
 * as its full NURBS data plus helix parameters, with planarity, plane and length reported as
 * optional values whose failure becomes a reason string. StableShape strips those optional fields,
 * so the token from ReadHelix and the check in RequireCurrentToken rest on the same content. Array
 * elements are checked as finite and charged to a byte budget as they are read, and cancel is
 * polled between native calls.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadRetainedSolidPath392
{
    /// <summary>
    /// Helix is accepted only as its exact type, matching the exact-type checks in Shape and
    /// RequireCurrentToken.
    /// </summary>
    internal static bool Supported(Curve path) => CadNativeCurveInspection342.Supported(path) || path.GetType() == typeof(Helix);
    /// <summary>
    /// A nonfinite value throws with code NATIVE_CURVE_READ_FAILED, which Plane and Shape catch to
    /// turn a bad plane or length into a reason string.
    /// </summary>
    private static double Number(double value) => double.IsFinite(value) ? value : throw new DomainException("NATIVE_CURVE_READ_FAILED", "Native path contains a nonfinite reported value.", false);
    private static double[] Point(Point3d value) => [Number(value.X), Number(value.Y), Number(value.Z)];
    private static double[] Vector(Vector3d value) => [Number(value.X), Number(value.Y), Number(value.Z)];
    /// <summary>
    /// Refuses a negative native count before the loops use it as a bound.
    /// </summary>
    private static void Count(int count) { if (count < 0) throw new DomainException("NATIVE_CURVE_READ_FAILED", "Native path reported a negative collection count.", false); }
    private static JsonElement Nurbs(Helix helix, Action cancel)
    {
        cancel();
        var data = helix.NurbsData;
        long bytes = 2;
        // Running total of 2 bytes plus each element's serialized length and one separator; past 8
        // MiB the read fails instead of truncating.
        void Add(object value) { cancel(); bytes += JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1; if (bytes > 8L * 1024 * 1024) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Complete native Helix arrays exceed the actual serialized-byte budget; no entries were truncated.", false); }
        using var points = data.GetControlPoints();
        Count(points.Count);
        var knots = data.GetKnots(); var weights = data.GetWeights();
        Count(knots.Count); Count(weights.Count);
        var control = new List<double[]>(); var outKnots = new List<double>(); var outWeights = new List<double>();
        for (int i = 0; i < points.Count; ++i) { cancel(); var v = Point(points[i]); Add(v); control.Add(v); }
        for (int i = 0; i < knots.Count; ++i) { cancel(); var v = Number(knots[i]); Add(v); outKnots.Add(v); }
        for (int i = 0; i < weights.Count; ++i) { cancel(); var v = Number(weights[i]); Add(v); outWeights.Add(v); }
        cancel();
        var e = Wire.Element(new
        {
            degree = data.Degree, rational = data.Rational, periodic = data.Periodic, closed = data.Closed,
            control_points = control.ToArray(), knots = outKnots.ToArray(), weights = outWeights.ToArray(),
            control_point_tolerance = Number(data.ControlPointTolerance), knot_tolerance = Number(data.KnotTolerance),
            start_parameter = Number(helix.StartParam), end_parameter = Number(helix.EndParam),
            start_point = Point(helix.StartPoint), end_point = Point(helix.EndPoint),
            reported = new { degree = helix.Degree, control_point_count = helix.NumControlPoints, rational = helix.IsRational, closed = helix.Closed },
            representation_scope = "complete_reported_native_nurbs; optional fit construction metadata is not observed",
        });
        // The per-element total leaves out field names and scalar fields, so the finished element
        // is checked again against the same limit.
        NativeCurveRead342.CheckSerializedBudget(e, 8 * 1024 * 1024, cancel);
        return e;
    }
    /// <summary>
    /// Returns planarity, a reason planarity is unreadable, the plane, and a reason the plane is
    /// absent. If IsPlanar fails, one reason fills both reason slots; a non-planar helix never
    /// calls GetPlane; other DomainException codes propagate.
    /// </summary>
    private static (bool? Planar, string? Unavailable, NativeCurvePlane342? Plane, string? PlaneReason) Plane(Helix helix, Action cancel)
    {
        bool? planar = null;
        try { cancel(); planar = helix.IsPlanar; cancel(); }
        catch (Teigha.Runtime.Exception exception) { cancel(); var reason = "NATIVE_PLANAR_UNAVAILABLE: " + exception.ErrorStatus; return (null, reason, null, reason); }
        if (planar == false) return (false, null, null, "native_curve_is_non_planar");
        try
        {
            cancel();
            using var plane = helix.GetPlane();
            if (plane == null) return (planar, null, null, "native_plane_getter_returned_null");
            var value = new NativeCurvePlane342(Point(plane.PointOnPlane), Vector(plane.Normal));
            cancel();
            return (planar, null, value, null);
        }
        catch (Teigha.Runtime.Exception exception) { cancel(); return (planar, null, null, "NATIVE_PLANE_UNAVAILABLE: " + exception.ErrorStatus); }
        catch (DomainException exception) when (exception.Error.code == "NATIVE_CURVE_READ_FAILED") { cancel(); return (planar, null, null, "NATIVE_PLANE_UNAVAILABLE: " + exception.Message); }
    }
    internal static JsonElement Shape(Curve path, Action cancel)
    {
        if (path.GetType() != typeof(Helix)) return CadNativeCurveInspection342.Shape(path, cancel, null);
        cancel();
        var helix = (Helix)path;
        var geometry = Nurbs(helix, cancel);
        // The NURBS element is reparsed into a mutable object so the helix section can sit beside
        // it.
        var root = JsonNode.Parse(geometry.GetRawText())!.AsObject();
        root["helix"] = JsonNode.Parse(Wire.Element(new
        {
            axis_point = Point(helix.GetAxisPoint()), axis_vector = Vector(helix.AxisVector),
            base_radius = Number(helix.BaseRadius), top_radius = Number(helix.TopRadius), height = Number(helix.Height),
            turns = Number(helix.Turns), twist = helix.Twist, constrain = helix.Constrain.ToString()
        }).GetRawText())!;
        var plane = Plane(helix, cancel);
        double start = Number(path.StartParam), end = Number(path.EndParam);
        double? length = null; string? lengthReason = null;
        // Length is the distance between the start and end parameters; a native failure or
        // nonfinite result leaves length null with a reason instead of failing the read.
        try { cancel(); length = Number(path.GetDistanceAtParameter(end) - path.GetDistanceAtParameter(start)); cancel(); }
        catch (Teigha.Runtime.Exception exception) { cancel(); lengthReason = "NATIVE_LENGTH_UNAVAILABLE: " + exception.ErrorStatus; }
        catch (DomainException exception) when (exception.Error.code == "NATIVE_CURVE_READ_FAILED") { cancel(); lengthReason = "NATIVE_LENGTH_UNAVAILABLE: " + exception.Message; }
        var result = Wire.Element(new
        {
            curve_type = path.GetType().FullName, closed = path.Closed,
            planar = plane.Planar, planar_unavailable_reason = plane.Unavailable,
            start_parameter = start, end_parameter = end, start_point = Point(path.StartPoint), end_point = Point(path.EndPoint),
            length, length_unavailable_reason = lengthReason,
            plane = plane.Plane, plane_unavailable_reason = plane.PlaneReason,
            native_inspection = root,
        });
        CadContourBudget344.Check(result, cancel);
        return result;
    }
    internal static JsonElement ReadHelix(Helix helix, Action cancel)
    {
        var shape = Shape(helix, cancel);
        var root = JsonNode.Parse(shape.GetRawText())!.AsObject();
        // JsonObject.Remove does nothing when the key is absent; the token below is computed from
        // the stable form of the full shape, before the scope note is added.
        root.Remove("geometry");
        // Because the token excludes plane and length fields, a plane read that fails now and
        // succeeds later leaves it unchanged.
        root["curve_token"] = NativeCurveRead342.Token(StableShape(shape), cancel);
        root["inspection_scope"] = "Token covers complete reported native NURBS and Helix parameters; optional length/plane availability and fit construction metadata are excluded. Ownership, fields and external association graphs are separate. Parameter values are native parameters, not drawing lengths.";
        var result = Wire.Element(root);
        NativeCurveRead342.CheckSerializedBudget(result, 232 * 1024, cancel);
        return result;
    }
    internal static void RequireCurrentToken(Curve path, string? token, Action cancel)
    {
        // A missing token is accepted for non-Helix paths but refused for a Helix.
        if (token is null)
        {
            if (path.GetType() == typeof(Helix)) throw new DomainException("PATH_TOKEN_REQUIRED", "Read this retained native Helix with inspect_objects include_native_curve=true and supply geometry.native_curve.curve_token as path_token.", false);
            return;
        }
        var current = Shape(path, cancel);
        // A Helix is compared in the stable form ReadHelix issued; other paths use the full shape,
        // so a change in any reported field, optional ones included, makes their token stale.
        if (NativeCurveRead342.Token(path.GetType() == typeof(Helix) ? StableShape(current) : current, cancel) != token) throw new DomainException("STALE_NATIVE_PATH", "The native path shape changed; read its current geometry.native_curve.curve_token before face modeling.", false);
    }
    internal static JsonElement StableShape(Curve path, Action cancel) => StableShape(Shape(path, cancel));
    private static JsonElement StableShape(JsonElement observed)
    {
        var root = JsonNode.Parse(observed.GetRawText())!.AsObject();
        // These names are removed at the top level and, for shapes that nest them, under geometry
        // and its native_inspection too.
        foreach (var name in new[] { "length", "length_unavailable_reason", "plane", "plane_unavailable_reason", "planar", "planar_unavailable_reason" }) root.Remove(name);
        if (root["geometry"] is JsonObject geometry)
        {
            geometry.Remove("planar");
            if (geometry["native_inspection"] is JsonObject inspection) { inspection.Remove("plane"); inspection.Remove("plane_unavailable_reason"); }
        }
        return Wire.Element(root);
    }
}
