using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Bounded native IFaceEdgeMap query. Exactly one boundary selector is allowed:
/// a <em>model</em> query takes the canonical <c>model_face_id</c> and needs no
/// token; a <em>b-rep</em> query takes that face's transient
/// <c>snapshot_token</c>. The two identity spaces are not interchangeable.
/// </summary>
public sealed record ModelEdgeQuery(
    string BoundaryOfFaceId,
    string Curve,
    int StartIndex,
    int PageSize)
{
    /// <summary>True binds to the resolver's <c>b-rep</c> native boundary space, guarded
    /// by the mandatory snapshot token. False (the default) uses the canonical
    /// <c>model_face_id</c> boundary space, which carries no token.</summary>
    public bool DirectBrep { get; init; }
    /// <summary>Required exactly when <see cref="DirectBrep"/> is true; rejected
    /// otherwise.</summary>
    public string? SnapshotToken { get; init; }

    /// <summary>
    /// Without identity_space the query uses the model space. start_index defaults to 0 and
    /// page_size to 30, so omitting both covers indices 0 through 29.
    /// </summary>
    public static ModelEdgeQuery Parse(JsonElement value)
    {
        DomainException Invalid(string message) => new("INVALID_ARGUMENT", "edge_query: " + message);
        if (value.ValueKind != JsonValueKind.Object) throw Invalid("Expected an object.");
        string? boundary = null, curve = null, snapshot = null;
        bool? directBrep = null;
        var start = 0;
        var pageSize = 30;
        // Names are checked for repeats before their values, so a second valid copy still fails.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            var item = property.Value;
            if (!seen.Add(property.Name)) throw Invalid("Duplicate " + property.Name + ".");
            if (property.Name == "boundary_of_face_id" && item.ValueKind == JsonValueKind.String) boundary = item.GetString();
            // identity_space is optional, but when present it must be a known,
            // exact, unambiguous space. Its absence preserves model behavior.
            else if (property.Name == "identity_space" && item.ValueKind == JsonValueKind.String &&
                item.GetString() is "model" or "brep")
                directBrep = item.GetString() == "brep";
            else if (property.Name == "snapshot_token" && item.ValueKind == JsonValueKind.String) snapshot = item.GetString();
            else if (property.Name == "curve" && item.ValueKind == JsonValueKind.String &&
                     item.GetString() is "line" or "circle" or "circular_arc") curve = item.GetString();
            else if (property.Name == "start_index" && item.ValueKind == JsonValueKind.Number &&
                     item.TryGetInt32(out start) && start >= 0) continue;
            else if (property.Name == "page_size" && item.ValueKind == JsonValueKind.Number &&
                     item.TryGetInt32(out pageSize) && pageSize > 0) continue;
            else throw Invalid("Unknown property or invalid value for " + property.Name + ".");
        }
        // Only an explicit "brep" reaches this branch. The boundary must be a positive decimal in
        // canonical form: NumberStyles.None rejects signs and spaces, and the round-trip check
        // rejects "007" because it formats back as "7".
        if (directBrep == true)
        {
            // The b-rep native space uses the resolver's radix-10 face id and is
            // valid only with a fresh snapshot token; never accept the model GUID.
            if (!long.TryParse(boundary, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var brepId) || brepId <= 0 ||
                boundary != brepId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                throw Invalid("A brep boundary requires the current canonical native face ID.");
            // The token must be exactly 64 uppercase hexadecimal characters. Lowercase digits are
            // rejected, not normalized.
            if (snapshot is null || snapshot.Length != 64 ||
                snapshot.Any(static c => c is not (>= '0' and <= '9' or >= 'A' and <= 'F')))
                throw Invalid("Use the snapshot_token from the same body's B-rep face selection.");
            return new(boundary, curve!, start, pageSize)
            { DirectBrep = true, SnapshotToken = snapshot };
        }
        // Absent identity_space or "model" lands here and needs a non-empty GUID with no token.
        // Any form Guid.TryParse accepts becomes uppercase braced text, so bare and dashed digits
        // yield one ID.
        if (snapshot is not null || !Guid.TryParse(boundary, out var guid) || guid == Guid.Empty)
            throw Invalid("A model boundary requires a current model_face_id. snapshot_token is for brep queries.");
        // Model face references round-trip in native 'B' form; accept any valid
        // form and pass a stable canonical ID into the existing resolver.
        return new(guid.ToString("B").ToUpperInvariant(), curve!, start, pageSize);
    }
}

/// <summary>One bounded bridge-owned placement. No native handle, no copy ordering.</summary>
public sealed record SolidCopyTransform(
    string Kind, Point3 Displacement, Point3 Origin, Point3 Direction, double Angle);

/// <summary>New sibling copy of an unchanged native source.</summary>
public sealed record SolidTransformCopySpec(
    string SourceHandle,
    SolidCopyTransform Transform,
    string? LayerName = null) : EntitySpec("Solid3d", LayerName);

/// <summary>Source-enrolled nonrational 3D fit cubic; explicit semantic mapping, no native handle.</summary>
public sealed record SpatialFitSplineSpec441(
    Point3[] FitPoints, double FitTolerance, Point3 StartTangent, Point3 EndTangent,
    string? LayerName = null) : EntitySpec("Spline", LayerName)
{
    /// <summary>
    /// The degree is fixed and is not among the record's parameters.
    /// </summary>
    public const int NativeDegree = 3;
    public string Construction => "fit_points_3d";
}
