/*
 * Parses and checks the JSON for a native sketch's initial geometry and constraints, and builds a
 * NativeSketchInitialization385 from it. Parse checks each geometry row, collects its keys and any
 * source GUIDs, and maps each constraint operand onto one of them. When a plane is known, it also
 * projects points, rebuilds arcs and runs the mobility plan through CheckInitialPlan. RequirePlane
 * repeats those plane-dependent steps for a value parsed without a plane.
 */
namespace NanoCAD.Contracts;

using System.Text.Json;

public static class NativeSketchValidation385
{
    static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", message, false, new { path });
    /// <summary>
    /// Reads a required string field; a missing, non-string or whitespace-only value fails at
    /// path.field.
    /// </summary>
    static string Text(JsonElement value, string field, string path)
    {
        if (!value.TryGetProperty(field, out var item) || item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
            throw Invalid(path + "." + field, "Expected a nonempty string.");
        return item.GetString()!;
    }
    public static NativeSketchInitialization385 Parse(JsonElement value, JsonElement constraints, SketchPlaneSpec? plane, string path, string[]? referenceIds = null, JsonElement? preserveMotion = null, bool requireVerifiedConstraints = false)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0) throw Invalid(path, "Supply native sketch geometry.");
        // Keys are unique by ordinal comparison. geometry.Count serves as the row index in error
        // paths because exactly one row is added per loop pass.
        List<NativeSketchPrimitive385> geometry = []; var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in value.EnumerateArray())
        {
            var geometryPath = path + "[" + geometry.Count + "]";
            if (item.ValueKind != JsonValueKind.Object) throw Invalid(geometryPath, "Expected a geometry object.");
            var geometryFields = new HashSet<string>(StringComparer.Ordinal);
            // EnumerateObject returns every repeated name, while TryGetProperty matches only one
            // of them, so repeated names are rejected here instead of one being silently chosen.
            foreach (var property in item.EnumerateObject()) if (!geometryFields.Add(property.Name)) throw Invalid(geometryPath, "Duplicate geometry field.");
            var key = Text(item, "key", geometryPath); var kind = Text(item, "kind", geometryPath);
            // A key has at most 64 characters, each a letter, a digit, '_' or '-'.
            // char.IsLetterOrDigit also accepts non-ASCII letters.
            if (key.Length > 64 || key.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-') || !keys.Add(key)) throw Invalid(geometryPath, "Use distinct bounded input keys.");
            // Spline and ellipse rows have their own parser. Every other kind may carry only key,
            // kind, points and radius.
            if (kind is "spline" or "ellipse") geometry.Add(NativeSketchCurveValidation445.Parse(item, key, kind, plane, geometryPath));
            else
            {
                foreach (var property in item.EnumerateObject()) if (property.Name is not ("key" or "kind" or "points" or "radius")) throw Invalid(geometryPath, "Unknown geometry field.");
            // The point count a kind needs; any unknown kind maps to 0 and fails the next check.
            var count = kind switch { "line" => 2, "circle" => 1, "arc" => 3, _ => 0 };
            if (count == 0 || !item.TryGetProperty("points", out var points) || points.ValueKind != JsonValueKind.Array || points.GetArrayLength() != count) throw Invalid(geometryPath, "Line uses two WCS endpoints; Circle uses its WCS center; Arc uses ordered start, through and end WCS points.");
            List<Point3> pointBag = [];
            foreach (var pair in points.EnumerateArray())
            {
                if (pair.ValueKind != JsonValueKind.Array || pair.GetArrayLength() != 3) throw Invalid(geometryPath, "Use three finite WCS coordinates per point.");
                // The throw expression inside the Select raises on the first bad coordinate;
                // ToArray forces evaluation. Each coordinate must be a JSON number, finite, with
                // magnitude at most 1,000,000.
                var coordinates = pair.EnumerateArray().Select(x => x is { ValueKind: JsonValueKind.Number } && x.TryGetDouble(out var d) && double.IsFinite(d) && Math.Abs(d) <= 1_000_000 ? d : throw Invalid(geometryPath, "Use finite WCS coordinates within drawing range.")).ToArray();
                var point = new Point3(coordinates[0], coordinates[1], coordinates[2]);
                if (plane is not null) DrawingWorkplane.Local(plane, point);
                pointBag.Add(point);
            }
            double? radius = null;
            if (kind == "circle")
            {
                // The radius must lie in (0, 1,000,000].
                if (!item.TryGetProperty("radius", out var radiusValue) || radiusValue.ValueKind != JsonValueKind.Number || !radiusValue.TryGetDouble(out var d) || !double.IsFinite(d) || d <= 0 || d > 1_000_000)
                    throw Invalid(geometryPath, "Use a positive finite radius in millimeters.");
                radius = d;
            }
            else if (item.TryGetProperty("radius", out _)) throw Invalid(geometryPath, "Only Circle supplies radius; Arc radius follows its three explicit points.");
            else if (kind == "line" && Math.Sqrt(Math.Pow(pointBag[0].X - pointBag[1].X, 2) + Math.Pow(pointBag[0].Y - pointBag[1].Y, 2) + Math.Pow(pointBag[0].Z - pointBag[1].Z, 2)) <= 1e-7) throw Invalid(geometryPath, "Use a nondegenerate Line.");
            else if (kind == "arc" && plane is not null) NativeSketchArcGeometry390.Curve(pointBag.ToArray(), plane, geometryPath);
            geometry.Add(new(key, kind, pointBag.ToArray(), radius));
            }
        }
        var references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Format "B" requires the braced GUID form. Each GUID is stored upper-case in a
        // case-insensitive set, so two spellings of the same GUID count as duplicates, and the
        // empty GUID is refused.
        foreach (var source in referenceIds ?? []) if (!Guid.TryParseExact(source, "B", out var sourceId) || sourceId == Guid.Empty || !references.Add(sourceId.ToString("B").ToUpperInvariant())) throw Invalid(path, "Initial projected operands require distinct exact source GUIDs from reference_ids.");
        // Resolves an operand to one of the row keys (ordinal match) or to a listed source GUID. A
        // GUID comes back in canonical upper-case braced form, so "{ab…}" and "{AB…}" resolve to
        // the same text.
        string Identity(string identity)
        {
            if (keys.Contains(identity)) return identity;
            if (references.Contains(identity)) return Guid.ParseExact(identity, "B").ToString("B").ToUpperInvariant();
            throw Invalid(path, "Initial operands use own native_geometry keys or exact source GUIDs supplied in reference_ids; no invented projection alias.");
        }
        SketchConstraintSpec IdentitySpec(SketchConstraintSpec spec) => spec with { First = Identity(spec.First), Second = spec.Second is null ? null : Identity(spec.Second), Third = spec.Third is null ? null : Identity(spec.Third) };
        // nativeIds false lets operands be plain keys of up to 64 characters, which Identity then
        // resolves.
        var parsedConstraints = SketchConstraintValidation385.Parse(constraints, path + ".initial_constraints", false).Select(IdentitySpec).ToArray();
        var bindings = new HashSet<string>(StringComparer.Ordinal);
        foreach (var spec in parsedConstraints)
        {
            // Distinctness is checked again after Identity, because different spellings of one
            // GUID only become equal then. && binds tighter than ||, so each clause guards its own
            // null test.
            if (spec.Second is not null && spec.First == spec.Second || spec.Third is not null && (spec.Third == spec.First || spec.Third == spec.Second))
                throw Invalid(path, "Select distinct initial operands, including a separate symmetry axis.");
            // Only First and Second are tested; a symmetry axis alone may be a reference.
            if (!keys.Contains(spec.First) && (spec.Second is null || !keys.Contains(spec.Second)))
                throw Invalid(path, "At least one initial relation operand must be own native_geometry; projected references are not driven directly.");
            // Parse's duplicate check saw raw operand text, so bindings are compared again after
            // GUIDs are normalized.
            if (!bindings.Add(SketchConstraintValidation385.BindingKey(spec))) throw Invalid(path, "Duplicate initial relation binding after native reference normalization; keep one control for each binding.");
        }
        NativeSketchInitialization385 created = new(geometry.ToArray(), parsedConstraints, referenceIds is null ? null : references.ToArray()) { RequireVerifiedConstraints = requireVerifiedConstraints, PreserveMotion = SketchMotionInput.Read(preserveMotion, Identity) };
        if (plane is not null) CheckInitialPlan(created, plane, path);
        return created;
    }
    /// <summary>
    /// Builds sketch-local curves and converted constraints, then runs the mobility plan on them.
    /// It returns at once when there are no constraints and no preserved motion.
    /// </summary>
    static void CheckInitialPlan(NativeSketchInitialization385 input, SketchPlaneSpec plane, string path)
    {
        if (input.Constraints.Length == 0 && input.PreserveMotion is not { Length: > 0 }) return;
        // Angle values arrive in radians and are scaled by 180/π; for example, π/2 becomes 90.
        var constraints = input.Constraints.Select(spec => spec with { Value = spec.Value is null ? null : spec.Kind == "angle" ? spec.Value.Value * 57.29577951308232 : spec.Value }).ToArray();
        // Curves stay in geometry order, so curves[i] matches input.Geometry[i] below. Arcs take
        // the row key in place of the "three_point_arc" id that Curve assigns.
        var curves = input.Geometry.Select(row => row.Kind switch
        {
            "line" => new SketchConstraintCurve(row.Key, row.Kind, Local(row, 0), Local(row, 1), null, 0, 0),
            "circle" => new SketchConstraintCurve(row.Key, row.Kind, null, null, Local(row, 0), row.Radius!.Value, 0),
            "arc" => (NativeSketchArcGeometry390.Curve(row.Points, plane, path + "." + row.Key) with { Id = row.Key }),
            _ => new SketchConstraintCurve(row.Key, row.Kind, null, null, null, 0, 0)
        }).ToArray();
        Point2 Local(NativeSketchPrimitive385 row, int i) => DrawingWorkplane.Local(plane, row.Points[i]);
        // A clockwise arc is stored counterclockwise from its requested end, so its endpoint names
        // swap, as the bridge does for a native arc whose normal opposes the sketch.
        var reversed = input.Geometry.Where((row, i) => row.Kind == "arc" && !DrawingProfileGeometry.Same(curves[i].Start, Local(row, 0))).Select(row => row.Key).ToHashSet();
        // Only start and end swap on reversed arcs; center and null roles pass through unchanged.
        string Role(string id, string name) => name is "start" or "end" && reversed.Contains(id) ? (name == "start" ? "end" : "start") : name;
        constraints = constraints.Select(spec => spec with { FirstPoint = Role(spec.First, spec.FirstPoint), SecondPoint = spec.Second is null ? spec.SecondPoint : Role(spec.Second, spec.SecondPoint) }).ToArray();
        // Preserved motion goes to the plan only when there are no reference GUIDs, and verified
        // constraints are required only under that same condition.
        SketchMobility.Plan(curves, [], constraints, true, input.ReferenceIds, null, input.ReferenceIds is { Length: > 0 } ? null : input.PreserveMotion, false)
            .EffectiveCandidates(constraints, input.RequireVerifiedConstraints && input.ReferenceIds is not { Length: > 0 });
    }
    /// <summary>
    /// Reruns the plane checks that Parse skips with a null plane: each point is projected, arcs
    /// are rebuilt, spline and ellipse rows are delegated, and then the plan check runs.
    /// </summary>
    public static void RequirePlane(NativeSketchInitialization385 value, SketchPlaneSpec plane, string path)
    {
        foreach (var row in value.Geometry)
        {
            foreach (var point in row.Points)
                DrawingWorkplane.Local(plane, point);
            if (row.Kind == "arc") NativeSketchArcGeometry390.Curve(row.Points, plane, path + "." + row.Key);
            if (row.Kind is "spline" or "ellipse") NativeSketchCurveValidation445.RequirePlane(row, plane, path + "." + row.Key);
        }
        CheckInitialPlan(value, plane, path);
    }
}
