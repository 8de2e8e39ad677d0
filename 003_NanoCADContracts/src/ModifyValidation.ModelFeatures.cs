/*
 * Checks JSON operation items for sparse polyline edits, mirroring, MLeader text replacement, body
 * naming and model-history features, and turns each one into a typed spec. Each parser first
 * limits the item to its allowed keys with Shape and then checks the handle count. It reads fields
 * through the Text, Number, Point and Required helpers and stops at the first bad value by
 * throwing Invalid with the field's JSON path and INVALID_ARGUMENT. Stored identifiers are put in
 * one canonical form: history and edge GUIDs become uppercase braced strings, and most hex tokens
 * are uppercased. CheckModelBodyNames works on the whole parsed batch rather than on a single
 * item.
 */
using System.Globalization;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static partial class ModifyValidation
{
    /// <summary>
    /// Builds a sparse edit of one polyline from four optional change lists (closure, vertex edits,
    /// inserts, removals), at least one of which must be present.
    /// </summary>
    private static LegacyPolylineEdit408 ParseLegacyPolyline408(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "polyline_token", "closed", "vertices", "inserts", "remove_vertices");
        // Requires exactly one handle; several polylines need several items in the same batch.
        if (handles.Length != 1) throw Invalid($"{path}.handles", "Choose one actual native Polyline2d root per sparse edit; multiple roots can be edited in the same operations batch.", "INVALID_ARGUMENT");
        var token = Text(item, "polyline_token", path, 64);
        // Text caps the length at 64, and this line also rejects shorter values, so a 63-character
        // token fails. It also rejects any non-hex character; case does not matter, because the
        // token is uppercased on return.
        if (token.Length != 64 || token.Any(c => !Uri.IsHexDigit(c))) throw Invalid($"{path}.polyline_token", "Use the complete current 64-character polyline_token from editing detail.", "INVALID_ARGUMENT");
        // Checks the JSON kind before normalizing, so a number or null is reported at its own path
        // instead of reaching NormalizeHandle.
        string Handle(JsonElement value, string at) { if (value.ValueKind != JsonValueKind.String) throw Invalid(at, "Expected an actual hexadecimal vertex handle.", "INVALID_ARGUMENT"); return Validation.NormalizeHandle(value.GetString()); }
        JsonElement[] Items(string key)
        {
            // A missing list counts as empty, so every list is optional here; a present value that
            // is not an array is still an error.
            if (!item.TryGetProperty(key, out var value)) return [];
            if (value.ValueKind != JsonValueKind.Array) throw Invalid($"{path}.{key}", "Expected array.", "INVALID_ARGUMENT");
            return value.EnumerateArray().ToArray();
        }
        // closed stays null when the key is absent, which means "leave closure alone", as distinct
        // from an explicit false.
        bool? closed = null; if (item.TryGetProperty("closed", out var closedValue)) { if (closedValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid($"{path}.closed", "Expected boolean.", "INVALID_ARGUMENT"); closed = closedValue.GetBoolean(); }
        // editedVertices is kept after this loop because the removal pass checks it to forbid
        // editing and removing the same vertex.
        var vertices = new List<LegacyPolylineVertex408>(); var editedVertices = new HashSet<string>(StringComparer.Ordinal);
        foreach (var v in Items("vertices"))
        {
            // vertices.Count is the current array index, because each accepted entry is appended
            // before the next one and any failure throws.
            var vp = $"{path}.vertices[{vertices.Count}]"; Shape(v, vp, "vertex_handle", "position", "bulge", "start_width", "end_width");
            // Duplicates are detected after normalization, so two spellings that normalize to the
            // same handle count as a repeat.
            var base_ = Handle(Required(v, "vertex_handle", vp), vp + ".vertex_handle"); if (!editedVertices.Add(base_)) throw Invalid(vp + ".vertex_handle", "Each existing vertex may be changed once within this edit.", "INVALID_ARGUMENT");
            var position = v.TryGetProperty("position", out var positionValue) ? Point(v, "position", vp) : null;
            // Each vertex field is optional and null when absent; bulge may go down to -1e9 and
            // widths must be at least 0.
            var edited_ = new LegacyPolylineVertex408(base_, position, OptionalNumber(v, "bulge", vp, -1e9), OptionalNumber(v, "start_width", vp, 0), OptionalNumber(v, "end_width", vp, 0));
            // An entry that names a vertex but changes nothing is rejected rather than ignored.
            if (edited_.Position == null && edited_.Bulge == null && edited_.StartWidth == null && edited_.EndWidth == null) throw Invalid(vp, "Supply at least one requested vertex change.", "INVALID_ARGUMENT");
            vertices.Add(edited_);
        }
        var inserts = new List<LegacyPolylineInsert408>(); foreach (var v in Items("inserts"))
        {
            var vp = $"{path}.inserts[{inserts.Count}]"; Shape(v, vp, "after_vertex_handle", "position", "bulge", "start_width", "end_width");
            // Unlike vertex edits, an insert must give every field: bulge within [-1e9, 1e9] and
            // both widths within [0, 1e9]. Anchors may repeat, so several vertices can follow the
            // same vertex.
            inserts.Add(new(Handle(Required(v, "after_vertex_handle", vp), vp + ".after_vertex_handle"), Point(v, "position", vp), Number(Required(v, "bulge", vp), vp + ".bulge", -1e9, 1e9), Number(Required(v, "start_width", vp), vp + ".start_width", 0, 1e9), Number(Required(v, "end_width", vp), vp + ".end_width", 0, 1e9)));
        }
        // Removals are parsed after inserts and vertex edits because the check below looks at both
        // finished collections.
        var removed = new List<string>(); var removedVertices = new HashSet<string>(StringComparer.Ordinal); foreach (var v in Items("remove_vertices"))
        { var vp = $"{path}.remove_vertices[{removed.Count}]"; var base_ = Handle(v, vp); if (!removedVertices.Add(base_) || editedVertices.Contains(base_) || inserts.Any(i => i.AfterVertexHandle == base_)) throw Invalid(vp, "A removed vertex must be distinct and cannot also be edited or used as an insertion anchor.", "INVALID_ARGUMENT"); removed.Add(base_); }
        // Rejects an item whose only content is the handle and token.
        if (closed == null && vertices.Count == 0 && inserts.Count == 0 && removed.Count == 0) throw Invalid(path, "Supply a closure, vertex, insertion or removal change.", "INVALID_ARGUMENT");
        return new(handles, token.ToUpperInvariant(), closed, [.. vertices], [.. inserts], [.. removed]);
    }

    /// <summary>
    /// Builds a 2D mirror spec from two axis points, a required copy flag and the optional
    /// workplane data.
    /// </summary>
    private static Mirror2dSpec ParseMirror2d(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "axis_start", "axis_end", "copy", "workplane");
        var start = Point(item, "axis_start", path);
        var end = Point(item, "axis_end", path);
        // Only X and Y go into the length, so endpoints that differ only in Z still count as
        // coincident. For example, (0,0) and (0,1e-10) are rejected.
        if (Math.Sqrt(Math.Pow(start.X - end.X, 2) + Math.Pow(start.Y - end.Y, 2)) < 1e-9)
            throw Invalid(path, "Mirror axis endpoints must differ.", "INVALID_ARGUMENT");
        // copy has no default; leaving it out fails in Required.
        var copy = Required(item, "copy", path);
        if (copy.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw Invalid(path, "copy must be boolean.", "INVALID_ARGUMENT");
        // The workplane is read from the whole item by PlaneCurveTransforms394.Parse, not from a
        // single field.
        return new(handles, start, end, copy.GetBoolean(), PlaneCurveTransforms394.Parse(item));
    }

    /// <summary>
    /// Replaces the text of one MLeader. The current text may be empty (length 0 to 16384); the new
    /// text must have 1 to 4096 characters. Both are checked by MLeaderTextLiteral.Supported.
    /// </summary>
    private static ReplaceMLeaderTextSpec ParseMLeaderText(JsonElement item, string path, string[] handles)
    {
        static string Literal(JsonElement item, string name, string path, int min, int max)
        {
            var value = Required(item, name, path);
            // The kind test runs first, so GetString is called only on JSON strings.
            if (value.ValueKind != JsonValueKind.String || !MLeaderTextLiteral.Supported(value.GetString()!, min, max))
                throw Invalid($"{path}.{name}", "Expected bounded single-line literal without fields or formatting codes.", "INVALID_ARGUMENT");
            return value.GetString()!;
        }
        Shape(item, path, "operation", "handles", "expected_text", "text");
        if (handles.Length != 1) throw Invalid($"{path}.handles", "Exactly one native MLeader required.", "INVALID_ARGUMENT");
        return new(handles, Literal(item, "expected_text", path, 0, 16384), Literal(item, "text", path, 1, 4096));
    }

    /// <summary>
    /// Builds a rename for one solid body. It can also carry the name the body is expected to have
    /// now.
    /// </summary>
    private static ModelBodyNameEdit ParseModelBodyName(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "name", "expected_name");
        if (handles.Length != 1) throw Invalid($"{path}.handles", "Select one solid handle for each body name.", "INVALID_ARGUMENT");
        var name = Text(item, "name", path);
        // Names made only of whitespace are rejected as well as empty ones.
        if (string.IsNullOrWhiteSpace(name)) throw Invalid($"{path}.name", "A body display name needs visible text.", "INVALID_ARGUMENT");
        string? expected = null;
        // An explicit empty string is kept as "" without going through Text; any other value goes
        // through Text. If the key is absent, expected stays null, so "expect no name" and "no
        // expectation" stay distinct.
        if (item.TryGetProperty("expected_name", out var expectedValue)) expected = expectedValue.ValueKind == JsonValueKind.String && expectedValue.ValueEquals("") ? "" : Text(item, "expected_name", path);
        return new(handles, name, expected);
    }

    /// <summary>
    /// Checks a whole parsed batch: body-name edits must not be mixed with other operations, and
    /// each body may be named once.
    /// </summary>
    private static void CheckModelBodyNames(List<EditSpec> edits)
    {
        if (!edits.Any(edit => edit is ModelBodyNameEdit)) return;
        if (edits.Any(edit => edit is not ModelBodyNameEdit)) throw Invalid("$.operations", "Group body name changes in a separate request.", "INVALID_ARGUMENT");
        // Handles[0] is enough because ParseModelBodyName allows one handle per edit. Two renames
        // of the same handle give one distinct value for a count of 2 and fail.
        if (edits.Select(edit => edit.Handles[0]).Distinct(StringComparer.Ordinal).Count() != edits.Count) throw Invalid("$.operations", "Each body handle may occur only once in a naming request.", "INVALID_ARGUMENT");
    }

    /// <summary>
    /// Builds a fillet or other edge feature on one body. Edges are picked either as native GUID
    /// edge IDs with edge_token or as decimal B-rep edge IDs with topology_token.
    /// </summary>
    private static ModelEdgeFeatureSpec ParseModelEdgeFeature(
        JsonElement item, string path, string[] handles, string kind)
    {
        // Only add_model_fillet reads radius; every other kind reads distance, and Shape then
        // rejects the other key.
        var magnitude = kind == "add_model_fillet" ? "radius" : "distance";
        Shape(item, path, "operation", "handles", "expected_last_item_id",
            "topology_token", "edges", "edge_token", "model_edge_ids", magnitude);
        if (handles.Length != 1)
            throw Invalid($"{path}.handles", "Append one native edge feature to one model body.", "INVALID_ARGUMENT");
        // The ID must be a 38-character braced GUID ("B" format) and not all zeros; it is stored
        // in uppercase braced form.
        if (!Guid.TryParseExact(Text(item, "expected_last_item_id", path, 38), "B", out var expectedLast) || expectedLast == Guid.Empty)
            throw Invalid($"{path}.expected_last_item_id", "Use the current last_item_id from inspect_model_history.", "INVALID_ARGUMENT");
        // Either native key picks the native mode, and then both native keys are needed further
        // down. Mixing one native key with a B-rep key is rejected.
        var useNative = item.TryGetProperty("edge_token", out _) || item.TryGetProperty("model_edge_ids", out _);
        if (useNative && (item.TryGetProperty("edges", out _) || item.TryGetProperty("topology_token", out _)))
            throw Invalid(path, "Choose model_edge_ids with edge_token, or B-rep edges with topology_token.", "INVALID_ARGUMENT");
        var tokenName = useNative ? "edge_token" : "topology_token";
        var edgeName = useNative ? "model_edge_ids" : "edges";
        // In both modes the token must be exactly 64 hex characters.
        var expectedToken = Text(item, tokenName, path, 64);
        if (expectedToken.Length != 64 || expectedToken.Any(character => !Uri.IsHexDigit(character)))
            throw Invalid($"{path}.{tokenName}", "Use the current matching token from inspect_solid_topology.", "INVALID_ARGUMENT");
        var selected = Required(item, edgeName, path);
        if (selected.ValueKind != JsonValueKind.Array || selected.GetArrayLength() < 1)
            throw Invalid($"{path}.{edgeName}", "Select a nonempty set of current edges.", "INVALID_ARGUMENT");
        // The radius or distance must lie within [0.001, 1,000,000].
        var value = Number(Required(item, magnitude, path), $"{path}.{magnitude}", 0.001, 1_000_000);
        if (useNative)
        {
            var nativeEdges = new List<string>(); var seenNative = new HashSet<Guid>();
            foreach (var edge in selected.EnumerateArray())
            {
                // Each native edge must be a braced GUID that is not all zeros and has not been
                // seen before in this list.
                if (edge.ValueKind != JsonValueKind.String || !Guid.TryParseExact(edge.GetString(), "B", out var id) || id == Guid.Empty || !seenNative.Add(id))
                    throw Invalid($"{path}.model_edge_ids", "Select unique native model_edge_id values from the current body.", "INVALID_ARGUMENT");
                nativeEdges.Add(id.ToString("B").ToUpperInvariant());
            }
            // In native mode the topology token slot is null and the uppercased token goes into
            // ModelEdgeToken.
            return new(kind, handles, expectedLast.ToString("B").ToUpperInvariant(), null, nativeEdges.ToArray(), value)
            { ModelEdgeToken = expectedToken.ToUpperInvariant() };
        }
        var edges = new List<string>();
        var seen = new HashSet<long>();
        foreach (var edge in selected.EnumerateArray())
        {
            // NumberStyles.None accepts digits only, so "+5", " 5" and "5.0" fail. "007" passes
            // and is stored as "7", so "7" and "007" count as duplicates.
            if (edge.ValueKind != JsonValueKind.String || !long.TryParse(edge.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0 || !seen.Add(id))
                throw Invalid($"{path}.edges", "Edge IDs must be unique positive decimal strings from inspect_solid_topology.", "INVALID_ARGUMENT");
            edges.Add(id.ToString(CultureInfo.InvariantCulture));
        }
        // In B-rep mode the topology token is passed on in the case it arrived in, not uppercased.
        return new(kind, handles, expectedLast.ToString("B").ToUpperInvariant(), expectedToken, edges.ToArray(), value);
    }

    /// <summary>
    /// Builds a join or cut extrusion that adds a feature to one body's history. It can use
    /// existing drawing objects as the profile.
    /// </summary>
    private static ModelFeatureExtrusionSpec ParseModelFeature(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "expected_last_item_id", "part_operation",
            "definition", "source_handles");
        if (handles.Length != 1)
            throw Invalid($"{path}.handles", "Append one feature to one existing native model history.", "INVALID_ARGUMENT");
        if (!Guid.TryParseExact(Text(item, "expected_last_item_id", path, 38), "B", out var expectedLast) || expectedLast == Guid.Empty)
            throw Invalid($"{path}.expected_last_item_id", "Read the nonempty last_item_id from current inspect_model_history.", "INVALID_ARGUMENT");
        var partOperation = Text(item, "part_operation", path, 8);
        if (partOperation is not ("join" or "cut"))
            throw Invalid($"{path}.part_operation", "Use join for added material or cut for a pocket/hole.", "INVALID_ARGUMENT");
        var definition = Required(item, "definition", path);
        // The definition's keys are checked here, then it is handed to
        // CreateValidation.ParseModelExtrusion with index "0" and cast to ModelExtrusionSpec.
        Shape(definition, $"{path}.definition", "plane", "profile", "distance", "direction", "name", "editable_profile");
        var extrusion = (ModelExtrusionSpec)CreateValidation.ParseModelExtrusion(
            definition, $"{path}.definition", "0");
        string[]? sources = null;
        if (item.TryGetProperty("source_handles", out var sourceValues))
        {
            if (sourceValues.ValueKind != JsonValueKind.Array || sourceValues.GetArrayLength() < 1)
                throw Invalid($"{path}.source_handles", "Use a nonempty committed profile selection from the active Model Space.", "INVALID_ARGUMENT");
            sources = [.. sourceValues.EnumerateArray().Select(value =>
            {
                if (value.ValueKind != JsonValueKind.String)
                    throw Invalid($"{path}.source_handles", "Every source must be a current object handle.", "INVALID_ARGUMENT");
                return Validation.NormalizeHandle(value.GetString());
            })];
            // Handles are compared ignoring case, both with each other and with the body handle;
            // for example "1A" and "1a" count as a duplicate.
            if (sources.Distinct(StringComparer.OrdinalIgnoreCase).Count() != sources.Length
                || sources.Contains(handles[0], StringComparer.OrdinalIgnoreCase))
                throw Invalid($"{path}.source_handles", "Source handles must be distinct and separate from the body handle.", "INVALID_ARGUMENT");
            // When source handles are given, editable_profile must not also be set.
            if (extrusion.EditableProfile)
                throw Invalid($"{path}.definition.editable_profile", "Projected drawing sources already retain editable geometry; do not also create hidden editable copies.", "INVALID_ARGUMENT");
        }
        // sources stays null when source_handles is absent, which is different from an empty list;
        // an empty list is rejected above.
        return new(handles, expectedLast.ToString("B").ToUpperInvariant(),
            partOperation, extrusion, sources);
    }


    /// <summary>
    /// Builds a join or cut revolution for one body. It needs a profile made of source handles, a
    /// separate axis handle, a plane and an angle.
    /// </summary>
    private static ModelFeatureRevolutionSpec ParseModelFeatureRevolution(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "expected_last_item_id", "part_operation", "source_handles", "axis_handle", "plane", "angle_degrees", "name");
        if (handles.Length != 1) throw Invalid($"{path}.handles", "Append one native revolution to one existing body's history.", "INVALID_ARGUMENT");
        if (!Guid.TryParseExact(Text(item, "expected_last_item_id", path, 38), "B", out var expectedLast) || expectedLast == Guid.Empty)
            throw Invalid($"{path}.expected_last_item_id", "Read the current nonempty last_item_id from inspect_model_history.", "INVALID_ARGUMENT");
        var partOperation = Text(item, "part_operation", path, 8);
        if (partOperation is not ("join" or "cut")) throw Invalid($"{path}.part_operation", "Use join or cut.", "INVALID_ARGUMENT");
        // The axis handle is read with a 16-character cap and normalized before it is compared
        // with the body and source handles.
        var axis = Validation.NormalizeHandle(Text(item, "axis_handle", path, 16));
        if (axis == handles[0]) throw Invalid($"{path}.axis_handle", "Axis must be a separate committed native Line.", "INVALID_ARGUMENT");
        var rawSources = Required(item, "source_handles", path);
        if (rawSources.ValueKind != JsonValueKind.Array || rawSources.GetArrayLength() < 1)
            throw Invalid($"{path}.source_handles", "Select a complete closed Circle or Line/Arc contour.", "INVALID_ARGUMENT");
        var sourceValues = new List<string>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        var sourceIndex = 0;
        foreach (var value in rawSources.EnumerateArray())
        {
            var field = $"{path}.source_handles[{sourceIndex++}]";
            if (value.ValueKind != JsonValueKind.String) throw Invalid(field, "Expected a committed source handle.", "INVALID_ARGUMENT");
            string rawHandle;
            // An InvalidOperationException while reading the string becomes an error at this
            // source's path.
            try { rawHandle = value.GetString()!; } catch (InvalidOperationException) { throw Invalid(field, "Expected a valid Unicode handle.", "INVALID_ARGUMENT"); }
            var handle = Validation.NormalizeHandle(rawHandle);
            // Each profile handle must be new in this list and different from both the body handle
            // and the axis handle.
            if (!seen.Add(handle) || handle == handles[0] || handle == axis)
                throw Invalid(field, "Profile handles must be distinct and separate from body and axis.", "INVALID_ARGUMENT");
            sourceValues.Add(handle);
        }
        var plane = DrawingWorkplane.Parse(Required(item, "plane", path));
        // Number already limits the angle to [0, 360]; the next check also rejects 0 itself.
        var angle = Number(Required(item, "angle_degrees", path), $"{path}.angle_degrees", 0, 360);
        // The second test rejects positive angles that become 0 when turned into radians; for
        // example, the smallest positive double gives 0 after multiplying by pi and dividing by
        // 180.
        if (angle <= 0 || angle * Math.PI / 180 <= 0)
            throw Invalid($"{path}.angle_degrees", "Use a positive angle representable in native radians, at most 360 degrees.", "INVALID_ARGUMENT");
        // The name is optional and defaults to "Revolution"; it is capped at 64 characters.
        var name = item.TryGetProperty("name", out var consumedName) ? Text(item, "name", path, 64) : "Revolution";
        return new ModelFeatureRevolutionSpec(handles, expectedLast.ToString("B").ToUpperInvariant(), partOperation, sourceValues.ToArray(), axis, plane, angle, name);
    }

    /// <summary>
    /// Builds a request to suppress or unsuppress one history feature on one body. It is checked
    /// against the current last history item and the feature's current state.
    /// </summary>
    private static ModelFeatureSuppressionSpec ParseModelFeatureSuppression(
        JsonElement item, string path, string[] handles)
    {
        // Shares the GUID rule with the feature parsers: a braced, nonzero GUID stored in
        // uppercase.
        static string Id(JsonElement item, string field, string path)
        {
            if (!Guid.TryParseExact(Text(item, field, path, 38), "B", out var value) || value == Guid.Empty)
                throw Invalid($"{path}.{field}", "Use an exact current history ID.", "INVALID_ARGUMENT");
            return value.ToString("B").ToUpperInvariant();
        }
        // Both flags are required; a missing flag fails in Required and a non-boolean fails here.
        static bool Flag(JsonElement item, string field, string path)
        {
            var value = Required(item, field, path);
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw Invalid($"{path}.{field}", "Expected boolean.", "INVALID_ARGUMENT");
            return value.GetBoolean();
        }
        Shape(item, path, "operation", "handles", "expected_last_item_id",
            "feature_id", "expected_suppressed", "suppressed");
        if (handles.Length != 1)
            throw Invalid($"{path}.handles", "Select exactly one native model body.", "INVALID_ARGUMENT");
        var expectedLast = Id(item, "expected_last_item_id", path);
        var feature = Id(item, "feature_id", path);
        var expected = Flag(item, "expected_suppressed", path);
        var requested = Flag(item, "suppressed", path);
        // A request that leaves the state as it is, such as expected true with suppressed true, is
        // rejected.
        if (expected == requested) throw Invalid($"{path}.suppressed", "Feature state must change.", "INVALID_ARGUMENT");
        return new(handles, expectedLast, feature, expected, requested);
    }

    /// <summary>An optional number of at least min: null when the field is absent.</summary>
    private static double? OptionalNumber(JsonElement value, string field, string path, double min) =>
        value.TryGetProperty(field, out var number) ? Number(number, path + "." + field, min) : null;
}
