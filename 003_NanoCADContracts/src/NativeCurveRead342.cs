using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Authoritative native reported spline data returned by the native actor adapter after
/// every value has crossed the actor boundary and is copied into actor-owned SDK-neutral
/// immutable values. It is reported data, not an upgrade of package sidecar data.
/// </summary>
public sealed record NativeSplineGeometry342(
    int degree,
    bool rational,
    bool periodic,
    bool closed,
    bool planar,
    bool has_fit_data,
    double[][] control_points,
    double[] knots,
    double[] weights,
    double control_point_tolerance,
    double knot_tolerance,
    double start_parameter,
    double end_parameter,
    double[] start_point,
    double[] end_point,
    NativeSplineInspection342 native_inspection);

public static class NativeCurveRead342
{
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes. Token rejects any snapshot whose serialized UTF-8 length
    /// is larger.
    /// </summary>
    public const int SnapshotByteBudget = 8 * 1024 * 1024;
    /// <summary>
    /// 232 * 1024 = 237,568 bytes.
    /// </summary>
    public const int PublicGeometryByteBudget = 232 * 1024;

    /// <summary>
    /// Checks every copied value for completeness and finiteness. No native SDK object
    /// is exposed on this actor-boundary copy; the optional callback is invoked before
    /// each value is checked.
    /// </summary>
    public static void RequireFinite(NativeSplineGeometry342 value, Action? cancel = null)
    {
        // The length is checked before indexing, so an array without exactly three values raises
        // the domain error instead of an index exception.
        static double[] Point(double[] point, Action? c)
        {
            c?.Invoke();
            if (point.Length != 3)
                throw new DomainException("NATIVE_CURVE_READ_FAILED", "Native curve point/vector has no complete XYZ value.");
            for (var i = 0; i < 3; i++)
            {
                c?.Invoke();
                if (!double.IsFinite(point[i]))
                    throw new DomainException("NATIVE_CURVE_READ_FAILED", "Native curve contains a nonfinite reported value.");
            }
            return point;
        }
        static double Number(double n, Action? c)
        {
            c?.Invoke();
            if (!double.IsFinite(n))
                throw new DomainException("NATIVE_CURVE_READ_FAILED", "Native curve contains a nonfinite reported value.");
            return n;
        }
        // Values are checked in this order and the first failure throws. Empty arrays pass.
        foreach (var p in value.control_points) Point(p, cancel);
        foreach (var k in value.knots) Number(k, cancel);
        foreach (var w in value.weights) Number(w, cancel);
        Number(value.control_point_tolerance, cancel);
        Number(value.knot_tolerance, cancel);
        Number(value.start_parameter, cancel);
        Number(value.end_parameter, cancel);
        Point(value.start_point, cancel);
        Point(value.end_point, cancel);
        var plane = value.native_inspection.plane;
        // Plane, fit data and tangents are optional. A null one is skipped, not rejected.
        if (plane is not null) { Point(plane.point, cancel); Point(plane.normal, cancel); }
        var fit = value.native_inspection.fit_data;
        if (fit is not null)
        {
            foreach (var p in fit.points) Point(p, cancel);
            Number(fit.fit_tolerance, cancel);
            if (fit.start_tangent is not null) Point(fit.start_tangent, cancel);
            if (fit.end_tangent is not null) Point(fit.end_tangent, cancel);
        }
        // This runs once more after the last value, so the callback is reached even when every
        // array is empty.
        cancel?.Invoke();
    }

    /// <summary>
    /// Serializes the complete copied value and checks the length of its UTF-8 bytes
    /// against the budget. No value is truncated or converted to precision-losing text
    /// for this check.
    /// </summary>
    public static int CheckSerializedBudget(object? value, int maxBytes, Action? cancel = null)
    {
        cancel?.Invoke();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json);
        cancel?.Invoke();
        // A length exactly equal to maxBytes is accepted. The returned count is bytes, not
        // characters.
        if (bytes.Length > maxBytes)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Complete native curve data exceeds the actual serialized-byte budget; no controls, knots, weights or fit data were truncated.");
        return bytes.Length;
    }

    /// <summary>
    /// The token is the uppercase hex SHA-256 of the serialized snapshot, always 64 characters.
    /// Identical bytes give identical tokens.
    /// </summary>
    public static string Token(JsonElement shape, Action? cancel = null)
    {
        cancel?.Invoke();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(shape, Wire.Json);
        cancel?.Invoke();
        if (bytes.Length > SnapshotByteBudget)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Complete native curve snapshot exceeds the actual serialized-byte budget.");
        // Digest is computed only after the complete canonical snapshot has been checked.
        var token = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        cancel?.Invoke();
        return token;
    }
}
