/*
 * Turns one JSON edit item into a typed edit spec for solid face edits, solid finishing, imprint,
 * replacement, slicing, offset, table resizing and text replacement. Each parser gives Shape the
 * fields its kind may carry, checks the handle count where it needs one, and validates tokens,
 * subentity IDs and numeric ranges. It then builds a spec record. Every failure is thrown through
 * Invalid with a JSON path such as path + ".faces", so errors point at the offending field. Apart
 * from the static Lineweights table, no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static partial class ModifyValidation
{
    /// <summary>
    /// The list of accepted fields grows with kind. For example, "extrude_faces" adds distance and
    /// angle, while "taper_faces" adds angle, base_point and draft_direction. Later steps test
    /// allowed.Contains rather than kind, so the field list and the reads stay in step.
    /// </summary>
    private static SolidFaceEditSpec ParseFaceEdit(JsonElement item, string path, string[] handles, string kind)
    {
        // Face IDs only make sense against one body's topology snapshot, so exactly one handle is
        // accepted.
        if (handles.Length != 1) throw Invalid(path, "Select one body with faces from its current topology snapshot.");
        var allowed = new List<string> { "operation", "handles", "topology_token", "faces" };
        if (kind is "offset_faces" or "presspull_faces" or "extrude_faces") allowed.Add("distance");
        if (kind is "extrude_faces" or "taper_faces") allowed.Add("angle");
        if (kind == "taper_faces") allowed.AddRange(["base_point", "draft_direction"]);
        if (kind == "transform_faces") allowed.Add("transform");
        if (kind == "extrude_faces_along_path") allowed.AddRange(["path_handle", "path_token"]);
        Shape(item, path, [.. allowed]);
        var token = Text(item, "topology_token", path, 64);
        // The token must be exactly 64 characters, each a hex digit with no lowercase letter, so
        // "0A…F" passes and "0a…f" fails.
        if (token.Length != 64 || token.Any(static c => !Uri.IsHexDigit(c) || char.IsLower(c))) throw Invalid(path, "Read topology_token from inspect_solid_topology.");
        var fs = Required(item, "faces", path);
        if (fs.ValueKind != JsonValueKind.Array || fs.GetArrayLength() == 0) throw Invalid(path, "Select at least one face.");
        var faces = fs.EnumerateArray().Select(FaceId).ToArray();
        // IDs are compared after Identity has checked them, so two identical strings such as "12"
        // and "12" count as duplicates.
        if (faces.Distinct().Count() != faces.Length) throw Invalid(path, "Duplicate face IDs.");
        // Kinds without a distance field get 0. Kinds that have one must stay within ±1e6 and, by
        // the next check, not be zero (absolute value below 1e-9).
        double distance = allowed.Contains("distance") ? Number(Required(item, "distance", path), path, -1e6, 1e6) : 0;
        if (allowed.Contains("distance") && System.Math.Abs(distance) < 1e-9) throw Invalid(path, "Distance must be nonzero.");
        // The bound is π/2 minus 1e-6 (1.5707963267948966 − 0.000001), so an angle of exactly ±90°
        // is rejected.
        double angle = allowed.Contains("angle") ? Number(Required(item, "angle", path), path, -1.5707953267948966, 1.5707953267948966) : 0;
        var direction = kind == "taper_faces" ? Point3(Required(item, "draft_direction", path)) : null;
        // The squared length is compared with 1e-18, which means the direction's length must be at
        // least 1e-9.
        if (direction != null && direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z < 1e-18) throw Invalid(path, "Draft direction must be nonzero.");
        // The transform is wrapped in a synthetic transform_solid item and passed through
        // ParseSolidEdit, so a face transform gets the same validation as a whole-solid transform.
        // Only its Transform is kept.
        var transform = kind == "transform_faces" ? ParseSolidEdit(JsonSerializer.SerializeToElement(new { operation = "transform_solid", handles, transform = Required(item, "transform", path) }), path, handles).Transform : null;
        string? routeHandle = kind == "extrude_faces_along_path" ? Validation.NormalizeHandle(Text(item, "path_handle", path, 16)) : null;
        // The path handle is normalized before the comparison, so a differently written form of a
        // target handle is still caught.
        if (routeHandle != null && handles.Contains(routeHandle)) throw Invalid(path + ".path_handle", "The retained path must be a distinct current native curve.");
        string? routeToken = null;
        // path_token is optional. When absent, routeToken stays null; when present, it must pass
        // the same 64-character uppercase-hex rule as the topology token.
        if (kind == "extrude_faces_along_path" && item.TryGetProperty("path_token", out _))
        {
            routeToken = Text(item, "path_token", path, 64);
            if (routeToken.Length != 64 || routeToken.Any(static c => !Uri.IsHexDigit(c) || char.IsLower(c))) throw Invalid(path + ".path_token", "Use the exact current uppercase geometry.native_curve.curve_token.");
        }
        // base_point is read only for taper_faces and only here, after every other field has been
        // checked.
        return new(kind, handles, token, faces, distance, angle, kind == "taper_faces" ? Point3(Required(item, "base_point", path)) : null, direction, transform, routeHandle, routeToken);
        // Face IDs come from the topology snapshot: decimal without a leading zero.
        string FaceId(JsonElement value) => value.ValueKind == JsonValueKind.String ? Identity(value.GetString(), path + ".faces") : throw Invalid(path + ".faces", "Expected face ID strings.");
        // Requires a three-element array, with each coordinate within ±1e6. Errors carry the
        // INVALID_GEOMETRY code.
        Point3 Point3(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3) throw Invalid(path, "Expected WCS XYZ.", "INVALID_GEOMETRY");
            return new(Number(value[0], path, -1e6, 1e6), Number(value[1], path, -1e6, 1e6), Number(value[2], path, -1e6, 1e6));
        }
    }
    /// <summary>A topology subentity ID: 1 to 19 decimal digits without a leading zero.</summary>
    private static string Identity(string? v, string path) =>
        v is { Length: >= 1 and <= 19 } && v[0] is >= '1' and <= '9' && v.All(char.IsAsciiDigit)
            ? v : throw Invalid(path, "Use subentity IDs from the current topology snapshot.");
    /// <summary>
    /// The operation picks the ID collection and the size field. shell_solid uses remove_faces,
    /// thickness and side. fillet_solid uses edges and radius. chamfer_solid uses edges plus
    /// base_face, base_distance and other_distance. Any other operation uses edges and
    /// base_distance.
    /// </summary>
    private static SolidFinishingEditSpec ParseSolidFinishingEdit(JsonElement item, string path, string[] handles, string operation)
    {
        if (handles.Length != 1) throw Invalid(path + ".handles", "Finish exactly one direct solid per operation.");
        var collection = operation == "shell_solid" ? "remove_faces" : "edges";
        var distanceField = operation == "fillet_solid" ? "radius" : operation == "shell_solid" ? "thickness" : "base_distance";
        if (operation == "chamfer_solid") Shape(item, path, "operation", "handles", "topology_token", collection, "base_face", "base_distance", "other_distance");
        else if (operation == "shell_solid") Shape(item, path, "operation", "handles", "topology_token", collection, distanceField, "side");
        else Shape(item, path, "operation", "handles", "topology_token", collection, distanceField);
        var token = Text(item, "topology_token", path, 64);
        // Accepts only the characters 0–9 and A–F, which is the same rule as the uppercase-hex
        // check in ParseFaceEdit, written with explicit ranges.
        if (token.Length != 64 || token.Any(static c => (c < '0' || c > '9') && (c < 'A' || c > 'F'))) throw Invalid(path + ".topology_token", "Expected the exact uppercase topology snapshot token.");
        var subentities = Required(item, collection, path);
        // shell_solid may list no faces to remove. Every other operation needs at least one edge.
        if (subentities.ValueKind != JsonValueKind.Array || (operation != "shell_solid" && subentities.GetArrayLength() < 1)) throw Invalid(path + "." + collection, "Select at least one subentity from the current topology snapshot.");
        var ids = subentities.EnumerateArray().Select(v => Identity(v.GetString(), path + "." + collection)).ToArray();
        // Duplicates are found with ordinal comparison, after each ID has passed Identity.
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) throw Invalid(path + "." + collection, "Duplicate subentities.");
        string? baseFace = operation == "chamfer_solid" ? Identity(Required(item, "base_face", path).GetString(), path + ".base_face") : null;
        // Radius, thickness or base distance must lie between 0.001 and 1e6, so zero and negative
        // sizes are rejected.
        var distance = Number(Required(item, distanceField, path), path + "." + distanceField, .001, 1e6);
        var other = operation == "chamfer_solid" ? Number(Required(item, "other_distance", path), path + ".other_distance", .001, 1e6) : 0;
        // other_distance is 0 unless the operation is a chamfer. side is parsed only for
        // shell_solid; every other operation gets "inward".
        return new(operation, handles, token, ids, baseFace, distance, other, operation == "shell_solid" ? SolidShellSide353.Parse(item, path) : "inward");
    }
    private static EditSpec ParseSolidImprint393(JsonElement item, string path, string[] handles)
    {
        // Shared by the topology token and each curve token, so both use the same 64-character
        // uppercase-hex rule and error wording.
        static string Token(JsonElement value, string name, string at)
        {
            var token = Text(value, name, at, 64);
            if (token.Length != 64 || token.Any(static c => (c < '0' || c > '9') && (c < 'A' || c > 'F'))) throw Invalid(at + "." + name, "Use the exact current uppercase SHA-256 read token.");
            return token;
        }
        Shape(item, path, "operation", "handles", "topology_token", "source_curves");
        if (handles.Length != 1) throw Invalid(path + ".handles", "Native imprint needs one existing direct solid.");
        var token = Token(item, "topology_token", path);
        var array = Required(item, "source_curves", path);
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() == 0) throw Invalid(path + ".source_curves", "Use retained curve handle/token pairs from actual native-curve inspection.");
        var curves = new List<SolidImprintCurve393>();
        // After normalization, a source handle may match neither the target nor an earlier source.
        // For example, a second entry repeating the first entry's handle fails at seen.Add.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in array.EnumerateArray())
        {
            // curves.Count equals the index of the element being read, because each accepted
            // element adds exactly one curve before the next iteration.
            var item2 = path + ".source_curves[" + curves.Count + "]";
            Shape(value, item2, "handle", "curve_token");
            var handle = Validation.NormalizeHandle(Text(value, "handle", item2, 16));
            if (handles.Contains(handle) || !seen.Add(handle)) throw Invalid(item2 + ".handle", "Target and retained source handles must be distinct.");
            curves.Add(new(handle, Token(value, "curve_token", item2)));
        }
        return new SolidImprintEditSpec393(handles, token, [.. curves]);
    }
    private static SolidReplacement409 ParseSolidReplacement409(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "source_handle");
        if (handles.Length != 1) throw Invalid(path + ".handles", "Replace one direct solid per operation.");
        var value = Required(item, "source_handle", path);
        if (value.ValueKind != JsonValueKind.String) throw Invalid(path + ".source_handle", "Expected a committed native solid handle.");
        var source = Validation.NormalizeHandle(value.GetString());
        // The check catches a source that normalizes to the same string as the single target
        // handle.
        if (source == handles[0]) throw Invalid(path + ".source_handle", "Replacement source must differ from the target.");
        return new SolidReplacement409(handles, source);
    }
    private static SliceSolidSpec ParseSolidSlice(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "plane_origin", "plane_normal");
        // Index 0 reads plane_origin, and indexes 1 and 2 both read plane_normal. Only origin[0]
        // (the origin) and origin[1] (the normal) are used afterward. Coordinates may range to
        // ±1e9.
        var origin = new[] { 0, 1, 2 }.Select(index =>
        {
            var value = Required(item, index == 0 ? "plane_origin" : "plane_normal", path);
            return value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3 ? throw Invalid(path + (index == 0 ? ".plane_origin" : ".plane_normal"), "Expected WCS [x,y,z].") : new Point3(Number(value[0], path, -1e9, 1e9), Number(value[1], path, -1e9, 1e9), Number(value[2], path, -1e9, 1e9));
        }).ToArray();
        // The normal is scaled to unit length, so (0, 0, 2) has length 2 and becomes (0, 0, 1). A
        // length below 1e-12 is rejected first, so the division never uses a near-zero length.
        var length = System.Math.Sqrt(origin[1].X * origin[1].X + origin[1].Y * origin[1].Y + origin[1].Z * origin[1].Z);
        if (length < 1e-12) throw Invalid(path + ".plane_normal", "Plane normal must be nonzero.", "INVALID_GEOMETRY");
        return new SliceSolidSpec(handles, origin[0], new Point3(origin[1].X / length, origin[1].Y / length, origin[1].Z / length));
    }
    private static SolidOffsetEdit353 ParseSolidOffset353(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "topology_token", "distance");
        if (handles.Length != 1) throw Invalid(path + ".handles", "Offset exactly one direct solid per operation.");
        var token = Text(item, "topology_token", path, 64);
        if (token.Length != 64 || token.Any(static c => (c < '0' || c > '9') && (c < 'A' || c > 'F'))) throw Invalid(path + ".topology_token", "Expected the exact uppercase topology snapshot token.");
        var distance = Number(Required(item, "distance", path), path + ".distance", -1e6, 1e6);
        // The sign is kept, so the offset can go either way, but a magnitude below 0.001 is
        // rejected.
        if (System.Math.Abs(distance) < .001) throw Invalid(path + ".distance", "Native offset magnitude must be at least0.001mm.", "INVALID_GEOMETRY");
        return new SolidOffsetEdit353(handles, token, distance);
    }
    private static ResizeTableSpec ParseTableSize(JsonElement item, string path, string[] handles)
    {
        // Parses one size array. Each entry needs a unique non-negative Int32 index, plus
        // expected_size and size within 0.001 to 1e6. Indexes are unique only within one array, so
        // row 0 and column 0 can both appear.
        static TableSizeEdit[] Sizes(JsonElement item, string field, string path)
        {
            var array = Required(item, field, path); var at = path + "." + field;
            if (array.ValueKind != JsonValueKind.Array) throw Invalid(at, "Expected a row/column size array.");
            var edits = new List<TableSizeEdit>(); var indices = new HashSet<int>();
            foreach (var value in array.EnumerateArray())
            {
                var at2 = at + "[" + edits.Count + "]"; Shape(value, at2, "index", "expected_size", "size");
                // TryGetInt32 rejects fractional numbers and values beyond the Int32 range, for
                // example 1.5 or 3000000000.
                var idNode = Required(value, "index", at2); if (idNode.ValueKind != JsonValueKind.Number || !idNode.TryGetInt32(out var index) || index < 0 || !indices.Add(index)) throw Invalid(at2 + ".index", "Expected unique zero-based index within supported bounds.");
                edits.Add(new(index, Number(Required(value, "expected_size", at2), at2 + ".expected_size", .001, 1e6), Number(Required(value, "size", at2), at2 + ".size", .001, 1e6)));
            }
            return edits.ToArray();
        }
        Shape(item, path, "operation", "handles", "rows", "columns");
        if (handles.Length != 1) throw Invalid(path + ".handles", "Exactly one native Table handle required.");
        var rows = Sizes(item, "rows", path); var columns = Sizes(item, "columns", path);
        // Either array may be empty on its own, but together they must carry at least one edit.
        if (rows.Length + columns.Length == 0) throw Invalid(path, "At least one row height or column width required.");
        return new ResizeTableSpec(handles, rows, columns);
    }
    private static ReplaceTableTextSpec ParseTableText(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "cells");
        if (handles.Length != 1) throw Invalid(path + ".handles", "Exactly one native Table handle required.");
        var array = Required(item, "cells", path);
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() < 1) throw Invalid(path + ".cells", "Expected at least one literal cell edit.");
        var edits = new List<TableTextCellEdit>(); var seen = new HashSet<(int, int)>();
        foreach (var cell in array.EnumerateArray())
        {
            var label = path + ".cells[" + edits.Count + "]";
            // The callers pass int.MaxValue as max, so in practice the check only requires a
            // non-negative Int32.
            int Index(string name, int max) { var n = Required(cell, name, label); if (n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out var i) || i < 0 || i > max) throw Invalid(label + "." + name, "Index outside supported bounds."); return i; }
            // Cell text is limited to 4096 characters. It may not contain control characters,
            // backslashes, braces, "%<" or "%%", so the value can only be plain literal text.
            string Literal(string name) { var n = Required(cell, name, label); if (n.ValueKind != JsonValueKind.String) throw Invalid(label + "." + name, "Literal string required."); var s = n.GetString()!; if (s.Length > 4096 || s.Any(char.IsControl) || s.IndexOfAny(['\\', '{', '}']) >= 0 || s.Contains("%<") || s.Contains("%%")) throw Invalid(label + "." + name, "Unsupported literal or formatting/field code."); return s; }
            Shape(cell, label, "row", "column", "expected_text", "text");
            var row = Index("row", int.MaxValue); var column = Index("column", int.MaxValue);
            // Cells are keyed by the (row, column) pair, so two edits to the same cell within one
            // operation are rejected.
            if (!seen.Add((row, column))) throw Invalid(label, "Duplicate cell within one operation; use explicit ordered operations.");
            edits.Add(new(row, column, Literal("expected_text"), Literal("text")));
        }
        return new ReplaceTableTextSpec(handles, [.. edits]);
    }
    private static ReplaceTextSpec ParseReplaceText(JsonElement item, string path, string[] handles)
    {
        // This check has no backslash or brace rule, unlike table cells. It rejects control
        // characters, "%<" and "%%", and enforces each field's own length bounds.
        string Literal(string name, int min, int max) { var n = Required(item, name, path); if (n.ValueKind != JsonValueKind.String) throw Invalid(path + "." + name, "Expected literal text."); var s = n.GetString()!; if (s.Length < min || s.Length > max || s.Any(char.IsControl) || s.Contains("%<") || s.Contains("%%")) throw Invalid(path + "." + name, "Expected bounded single-line literal without fields or CAD percent codes."); return s; }
        Shape(item, path, "operation", "handles", "expected_text", "text");
        if (handles.Length != 1) throw Invalid(path + ".handles", "Text replacement requires exactly one native Text handle.");
        // expected_text may be empty and run to 16384 characters, while the new text must be 1 to
        // 4096 characters.
        return new ReplaceTextSpec(handles, Literal("expected_text", 0, 16384), Literal("text", 1, 4096));
    }
    /// <summary>
    /// Holds 27 integers in ascending order: three negative values, then zero, then positive
    /// values.
    /// </summary>
    public static readonly int[] Lineweights = [-3, -2, -1, 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211];
}
