/*
 * Turns the JSON result of a read tool into preparation candidates, each mapping observed values
 * onto arguments of a later write operation. Candidates normalizes the reader and operation names
 * and dispatches to one Adapter method per reader. Every Adapter method appends JsonObjects to the
 * same shared output array. A candidate carries its source JSON pointer, a target description,
 * bindings (argument pointer, value, source pointer) and current_values records. A binding appears
 * only when the selected write schema branch declares that field. Entity references are used only
 * when their bridge and document ids match the ReadContext.
 */
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using System.Text.Json;
namespace NanoCAD.McpServer;

public static class ReadPreparationBindings433
{
    /// <summary>
    /// reader picks the adapter method. targetOperation and variant decide which write arguments
    /// get bound. selectedBranch is the JSON schema branch of the write, walked by Adapter.Field.
    /// context supplies the ids that references must match. An unknown reader name yields an empty
    /// array rather than an error.
    /// </summary>
    public static JsonArray Candidates(string reader, string targetOperation,
        string? variant, JsonElement data, ReadContext context, JsonElement selectedBranch)
    {
        var output = new JsonArray();
        // Non-object data, including arrays and JSON null, returns the empty array before any
        // adapter is built.
        if (data.ValueKind != JsonValueKind.Object) return output;
        // Both names accept the namespaced form, so "nanocad.inspect_objects" and
        // "inspect_objects" dispatch the same way.
        reader = Local(reader); targetOperation = Local(targetOperation);
        var adapter = new Adapter(output, targetOperation, variant, selectedBranch, context);
        switch (reader)
        {
            case "inspect_objects": adapter.Objects(data); break;
            case "get_model_variables": adapter.Variables(data); break;
            case "inspect_model_history": adapter.History(data); break;
            case "inspect_solid_topology": adapter.Topology(data); break;
            case "get_drawing_views": adapter.DrawingViews(data); break;
            // Both constraint readers share one entry point. The reader name is passed on so
            // Constraints can tell drawing constraints from sketch constraints.
            case "inspect_constraints":
            case "inspect_sketch_constraints": adapter.Constraints(data, reader); break;
        }
        return output;
    }

    /// <summary>
    /// Strips the eight-character "nanocad." prefix using an ordinal, case-sensitive test. For
    /// example "nanocad.move" becomes "move", while "NanoCAD.move" stays unchanged.
    /// </summary>
    static string Local(string name)
        => name.StartsWith("nanocad.", StringComparison.Ordinal) ? name[8..] : name;
    /// <summary>
    /// Returns false for any non-object, including a default element, so lookups can be chained on
    /// values that may be missing without first checking their kind. On failure found is left as
    /// default.
    /// </summary>
    static bool Get(JsonElement value, string name, out JsonElement found)
    { found = default; return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out found); }
    /// <summary>
    /// Only JSON strings count. A number, a boolean or a null property gives null, so callers also
    /// use the result as a presence test for string fields.
    /// </summary>
    static string? Text(JsonElement value, string name)
        => Get(value, name, out var found) && found.ValueKind == JsonValueKind.String ? found.GetString() : null;
    /// <summary>
    /// Only a literal JSON true counts. false, a missing property, the string "true" or the number
    /// 1 all give false.
    /// </summary>
    static bool Yes(JsonElement value, string name)
        => Get(value, name, out var found) && found.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Re-parses the raw text into a new mutable node, so a value read from the immutable
    /// JsonElement can be placed inside the output JsonObject trees. A JSON null literal becomes a
    /// null node.
    /// </summary>
    static JsonNode? Node(JsonElement value) => JsonNode.Parse(value.GetRawText());
    /// <summary>
    /// Yields each element of an array property together with its JSON pointer. For example,
    /// pointer "/data" and name "items" give "/data/items/0", then "/data/items/1". A missing or
    /// non-array property yields nothing. The sequence is lazy, so enumerating it twice walks the
    /// array twice.
    /// </summary>
    static IEnumerable<(JsonElement Value, string Pointer)> Array(JsonElement value, string name, string pointer)
    {
        if (!Get(value, name, out var array) || array.ValueKind != JsonValueKind.Array) yield break;
        int index = 0; foreach (var item in array.EnumerateArray())
            yield return (item, $"{pointer}/{name}/{index++}");
    }

    /// <summary>
    /// Holds the settings of one Candidates call and appends every candidate it builds to the
    /// shared output array.
    /// </summary>
    sealed class Adapter
    {
        readonly JsonArray output; readonly string operation; readonly string? variant;
        readonly JsonElement selectedBranch; readonly ReadContext origin; readonly string prefix;
        public Adapter(JsonArray output, string operation, string? variant, JsonElement branch, ReadContext context)
        { this.output = output; this.operation = operation; this.variant = variant;
            selectedBranch = branch; origin = context;
            // prefix is the argument pointer under which write fields live. A field "handle"
            // becomes "/operations/0/handle" for modify_entities or modify_structure,
            // "/entities/0/handle" for create_entities, and "/handle" for any other operation.
            prefix = operation switch { "modify_entities" or "modify_structure" => "/operations/0", "create_entities" => "/entities/0", _ => "" }; }

        /// <summary>
        /// Checks whether the selected schema branch declares a field path by walking JSON-schema
        /// keywords. A numeric segment steps into "items"; any other segment steps into
        /// "properties" and then that name. For example, "targets/0/handle" follows
        /// properties.targets, then items, then properties.handle. Any missing step returns false.
        /// </summary>
        bool Field(string name)
        {
            var value = selectedBranch;
            foreach (var part in name.Split('/'))
                if (int.TryParse(part, out _))
                { if (!Get(value, "items", out value)) return false; }
                else if (!Get(value, "properties", out value) || !Get(value, part, out value)) return false;
            return true;
        }
        /// <summary>
        /// True only under modify_entities. Under any other operation this never matches, even when
        /// the variant string is equal.
        /// </summary>
        bool Variant(params string[] values)
            => operation == "modify_entities" && variant is not null && values.Contains(variant, StringComparer.Ordinal);
        /// <summary>
        /// Lets BindValue skip a property that is present but JSON null, while Current still
        /// records such a value.
        /// </summary>
        static bool Present(JsonElement value) => value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;
        /// <summary>
        /// Starts every candidate with empty bindings and current_values arrays, so BindValue and
        /// Current can append through the indexer without null checks.
        /// </summary>
        static JsonObject Candidate(string pointer, JsonObject target)
            => new() { ["source_pointer"] = pointer, ["target"] = target, ["bindings"] = new JsonArray(),
                ["current_values"] = new JsonArray() };
        /// <summary>
        /// A missing source property is skipped silently. The property name is appended to the
        /// source pointer, so "/data/items/0/entity/geometry" plus "text" points at the text value
        /// itself.
        /// </summary>
        void Bind(JsonObject candidate, string field, JsonElement source, string name, string pointer)
        {
            if (Get(source, name, out var value)) BindValue(candidate, field, value, $"{pointer}/{name}");
        }
        void BindValue(JsonObject candidate, string field, JsonElement value, string pointer)
        {
            // A binding needs both a field declared in the schema and a non-null value. The
            // argument joins prefix and field, e.g. "/operations/0/expected_text", or
            // "/expected_text" when prefix is empty.
            if (!Field(field) || !Present(value)) return;
            candidate["bindings"]!.AsArray().Add(new JsonObject { ["argument"] = $"{prefix}/{field}",
                ["value"] = Node(value), ["source_pointer"] = pointer });
        }
        /// <summary>
        /// Records an observed value by name whether or not the schema declares it. Unlike
        /// BindValue it keeps JSON null values. unit is attached only when supplied, and callers
        /// pass null when the source has no string unit.
        /// </summary>
        static void Current(JsonObject candidate, string name, JsonElement source, string field,
            string pointer, string? unit = null)
        {
            if (!Get(source, field, out var value)) return;
            var current = new JsonObject { ["name"] = name, ["value"] = Node(value),
                ["source_pointer"] = $"{pointer}/{field}" };
            if (unit is not null) current["unit"] = unit;
            candidate["current_values"]!.AsArray().Add(current);
        }
        /// <summary>
        /// Assigns through the indexer, so a later note with the same name replaces the earlier
        /// one.
        /// </summary>
        static void Note(JsonObject candidate, string name, string text, string pointer)
            => candidate[name] = new JsonObject { ["reason"] = text, ["source_pointer"] = pointer };
        /// <summary>
        /// Accepts a reference only when its bridge_instance_id and document_id equal the context's
        /// and its handle is a non-empty string. This check gates every handle binding and most
        /// candidate emission.
        /// </summary>
        bool Reference(JsonElement value)
            => Text(value, "bridge_instance_id") == origin.bridge_instance_id &&
               Text(value, "document_id") == origin.document_id &&
               (Text(value, "handle")?.Length ?? 0) > 0;
        /// <summary>
        /// Binds the handle to "handle" and, when the schema also declares a "handles" array, to
        /// its first element, so either argument shape gets the same value. A reference that fails
        /// Reference binds nothing.
        /// </summary>
        void Handle(JsonObject candidate, JsonElement reference, string pointer)
        {
            if (!Reference(reference) || !Get(reference, "handle", out var handle)) return;
            BindValue(candidate, "handle", handle, pointer + "/handle");
            if (Field("handles"))
                candidate["bindings"]!.AsArray().Add(new JsonObject { ["argument"] = prefix + "/handles/0",
                    ["value"] = Node(handle), ["source_pointer"] = pointer + "/handle" });
        }
        /// <summary>
        /// scope marks the target as an observation only. Some callers later overwrite scope or add
        /// keys to this object.
        /// </summary>
        static JsonObject Target(JsonElement reference)
            => new() { ["ref"] = Node(reference), ["scope"] = "observed_target_not_write_preflight" };

        /// <summary>
        /// coordinate_system and space are recorded for every variant. set_properties records the
        /// whole properties object and stops before geometry. Every other variant records a fixed
        /// list of geometry fields, and names absent from the read are skipped by Current. Variants
        /// with no list of their own, such as move, rotate or erase, use the default list of
        /// placement fields.
        /// </summary>
        void GeometryValues(JsonObject candidate, JsonElement entity, string pointer)
        {
            Current(candidate, "coordinate_system", entity, "coordinate_system", pointer);
            Current(candidate, "space", entity, "space", pointer);
            if (Variant("set_properties"))
            {
                Current(candidate, "properties", entity, "properties", pointer);
                return;
            }
            // An entity without a geometry object keeps only the values recorded above.
            if (!Get(entity, "geometry", out var geometry)) return;
            var geometryPointer = pointer + "/geometry";
            string[] names = variant switch
            {
                "set_point_position" => ["coordinate_frame", "position", "normal", "thickness", "ecs_rotation"],
                "set_curve_geometry" => ["start", "end", "center", "radius", "normal", "thickness",
                    "start_point", "end_point", "start_angle_ocs", "end_angle_ocs", "sweep_angle",
                    "major_axis", "radius_ratio", "start_parameter", "end_parameter", "sweep_parameter",
                    "degree", "control_points", "knots", "weights", "closed", "periodic", "rational"],
                "set_polyline_geometry" or "set_polyline_vertices" or "set_polyline_corners"
                    or "reverse_polyline" => ["closed", "elevation", "normal", "thickness",
                    "constant_width", "vertex_count", "vertices"],
                "replace_text" => ["text", "position", "alignment_point", "rotation"],
                "replace_mtext" => ["contents", "plain_text", "location", "direction", "normal"],
                "replace_dimension_text" => ["dimension_kind", "measurement", "measurement_unit",
                    "measurement_unavailable_reason", "dimension_text", "dimension_text_mode", "text_position"],
                "associate_dimension" or "update_dimension_association" or "detach_dimension_association" =>
                    ["dimension_kind", "definition", "measurement", "measurement_unit", "dimension_text",
                        "dimension_text_mode", "association"],
                "set_dimension_definition" => ["dimension_kind", "definition", "normal", "elevation"],
                "set_dimension_display" => ["dimension_kind", "measurement", "measurement_unit",
                    "dimension_text", "dimension_text_mode", "display", "display_unavailable_reason"],
                "set_dimension_line" => ["dimension_kind", "definition", "text_position"],
                "set_dimension_text_position" => ["dimension_kind", "text_position", "display"],
                "replace_mleader_text" => ["plain_text", "contents", "content_location", "content_type"],
                "set_mleader_vertices" => ["lines", "content_location", "normal", "leader_editing_unavailable_reason"],
                "set_hatch_properties" => ["pattern_name", "pattern_type", "pattern_angle_radians", "pattern_scale",
                    "pattern_space", "pattern_double", "origin_ocs", "hatch_style", "normal", "elevation",
                    "associative", "editing_unavailable_reason"],
                "set_hatch_boundary" => ["normal", "elevation", "boundary_complete", "loops",
                    "editing_unavailable_reason"],
                "set_associative_rectangular_array" => ["associative_array"],
                "replace_table_text" or "set_table_cell_format" or "set_table_cell_layout"
                    or "set_table_grid_layout" or "insert_table_columns" or "delete_table_columns"
                    or "resize_table" or "set_table_cell_formula" or "set_table_cell_text"
                    or "unmerge_table_cells" or "fill_table_formula_range" or "insert_table_rows"
                    or "delete_table_rows" or "merge_table_cells" => ["rows", "columns", "row_heights",
                    "column_widths", "editing_unavailable_reason"],
                _ => ["coordinate_frame", "position", "location", "center", "start", "end", "rotation",
                    "normal", "scale_factors"]
            };
            foreach (var name in names)
                Current(candidate, name, geometry, name, geometryPointer);
        }
        /// <summary>
        /// Handles inspect_objects rows, and only under modify_entities with a variant. A row is
        /// used only when success is true and its entity ref passes Reference. Dimension
        /// association variants also accept a Circle, Arc or Line as a defining source and emit a
        /// source-only candidate for it. Any other row must match the variant's entity type through
        /// ObjectVariant. It then gets handle bindings, observed geometry and a variant-specific
        /// expected value or token.
        /// </summary>
        public void Objects(JsonElement data)
        {
            if (operation != "modify_entities" || variant is null) return;
            foreach (var row in Array(data, "items", "/data"))
            {
                if (!Yes(row.Value, "success") || !Get(row.Value, "entity", out var entity) ||
                    !Get(entity, "ref", out var reference) || !Reference(reference)) continue;
                // geometry stays default when absent. Later Get and Text calls on it then return
                // false or null, so such an entity gets no geometry values or tokens.
                var type = Text(entity, "type"); Get(entity, "geometry", out var geometry);
                var entityPointer = row.Pointer + "/entity"; var geometryPointer = entityPointer + "/geometry";
                // The pattern binds as type is ("Circle" or "Arc" or "Line"). A Dimension under
                // these variants therefore skips this branch and is treated as the edit target
                // below.
                if ((Variant("associate_dimension") || Variant("update_dimension_association")) &&
                    type is "Circle" or "Arc" or "Line")
                {
                    // This candidate binds nothing. It only exposes the source handle and the
                    // defining points as current values, and its scope is rewritten to mark it as
                    // a binding source rather than a write target.
                    var candidate = Candidate(entityPointer, Target(reference));
                    candidate["target"]!["scope"] = "explicitly_inspected_source_for_binding";
                    candidate["target"]!["type"] = type;
                    Current(candidate, "source_handle", reference, "handle", entityPointer + "/ref");
                    foreach (var field in new[] { "center", "start", "end", "start_point", "end_point", "radius", "normal" })
                        Current(candidate, field, geometry, field, geometryPointer);
                    Note(candidate, "mapping_note", "Use this source_handle with its intended defining role and native snap. Two selected circle centers can supply xline1 and xline2 without coordinate input.", entityPointer);
                    output.Add(candidate);
                    continue;
                }
                // ObjectVariant returns false for any unlisted variant, so an unrecognised variant
                // produces no candidates.
                if (!ObjectVariant(type, geometry)) continue;
                var current = Candidate(entityPointer, Target(reference));
                current["target"]!["type"] = type;
                Handle(current, reference, entityPointer + "/ref");
                GeometryValues(current, entity, entityPointer);
                switch (variant)
                {
                    // The expected position is bound only when the frame reads "WCS". Under any
                    // other frame the position is still listed in current_values, but no binding
                    // is made.
                    case "set_point_position" when Text(geometry, "coordinate_frame") == "WCS":
                        Bind(current, "expected_position", geometry, "position", geometryPointer); break;
                    case "replace_text": Bind(current, "expected_text", geometry, "text", geometryPointer); break;
                    case "replace_dimension_text": Bind(current, "expected_text", geometry, "dimension_text", geometryPointer); break;
                    case "replace_mleader_text": Bind(current, "expected_text", geometry, "plain_text", geometryPointer); break;
                    // Token cases with a when guard bind nothing when the object holding the token
                    // is absent. The pattern variable is in scope only because the guard
                    // succeeded.
                    case "associate_dimension" or "update_dimension_association" or "detach_dimension_association" when
                        Get(geometry, "association", out var association): Bind(current, "association_token", association, "association_token", geometryPointer + "/association"); break;
                    case "set_dimension_definition":
                        Bind(current, "dimension_kind", geometry, "dimension_kind", geometryPointer);
                        Bind(current, "expected_definition", geometry, "definition", geometryPointer); break;
                    case "set_hatch_boundary" or "set_hatch_properties" when Get(geometry, "editing", out var hatchEditing):
                        Bind(current, "hatch_token", hatchEditing, "hatch_token", geometryPointer + "/editing"); break;
                    case "set_associative_rectangular_array" when Get(geometry, "associative_array", out var array):
                        Bind(current, "array_token", array, "array_token", geometryPointer + "/associative_array"); break;
                    case "set_mleader_vertices" when Get(geometry, "leader_editing", out var leaderEditing):
                        Bind(current, "expected_geometry_token", leaderEditing, "geometry_token", geometryPointer + "/leader_editing"); break;
                }
                // The table token is bound for any Table that reaches this point. This includes
                // move, copy or erase on a Table, not only the table variants.
                if (type == "Table" && Get(geometry, "editing", out var tableEditing))
                    Bind(current, "table_token", tableEditing, "table_token", geometryPointer + "/editing");
                // Curve and polyline variants get no expected-geometry binding. The note marks
                // their current_values as observations only.
                if (Variant("set_curve_geometry", "set_polyline_geometry", "set_polyline_vertices", "set_polyline_corners", "reverse_polyline"))
                    Note(current, "mapping_note", "Observed geometry is retained as current_values when requested by this read; complete expected geometry must use the selected write schema and its explicit/default coordinate frame.", entityPointer);
                output.Add(current);
            }
        }
        /// <summary>
        /// Maps each variant to the entity type it edits. A rectangular array also needs an
        /// associative_array object whose kind is "rectangular". The generic transform variants and
        /// set_properties accept any entity with a type. A missing type fails every case, and
        /// unlisted variants return false.
        /// </summary>
        bool ObjectVariant(string? type, JsonElement geometry) => variant switch
        {
            "set_point_position" => type == "Point",
            "set_curve_geometry" => type is "Line" or "Circle" or "Arc" or "Ellipse" or "Spline",
            "set_polyline_geometry" or "set_polyline_vertices" or "set_polyline_corners" or "reverse_polyline" => type == "Polyline",
            "replace_text" => type == "Text",
            "replace_mtext" => type == "MText",
            "set_dimension_line" or "set_dimension_display" or "associate_dimension" or "update_dimension_association"
                or "detach_dimension_association" or "replace_dimension_text"
                or "set_dimension_definition" or "set_dimension_text_position" => type == "Dimension",
            "replace_mleader_text" or "set_mleader_vertices" => type == "MLeader",
            "set_hatch_boundary" or "set_hatch_properties" => type == "Hatch",
            "set_associative_rectangular_array" => type == "BlockReference" && Get(geometry, "associative_array", out var array) && Text(array, "kind") == "rectangular",
            "replace_table_text" or "set_table_cell_format" or "set_table_cell_layout" or "set_table_grid_layout" or "insert_table_columns" or "delete_table_columns" or "resize_table"
                or "set_table_cell_text" or "unmerge_table_cells"
                or "set_table_cell_formula" or "fill_table_formula_range" or "insert_table_rows" or "delete_table_rows" or "merge_table_cells" => type == "Table",
            "move" or "copy" or "rotate" or "mirror" or "scale" or "erase" or "set_properties" => type is not null,
            _ => false
        };

        /// <summary>
        /// Handles get_drawing_views under two modes. View maintenance under modify_structure emits
        /// one candidate per matching view. Projected dimension creation under create_entities
        /// reads the selected geometry page of one view. From that page it emits line or arc index
        /// candidates, one center-options candidate for full circles, and corner candidates for
        /// angular dimensions.
        /// </summary>
        public void DrawingViews(JsonElement data)
        {
            // Without a matching layout reference, no view is considered at all.
            if (!Get(data, "layout_ref", out var layout) || !Reference(layout)) return;
            bool visibility = operation == "modify_structure" && variant is
                "set_drawing_view_properties" or "rename_drawing_view" or "add_drawing_view_child" or "set_drawing_view_sources" or "refresh_drawing_views" or "delete_drawing_views";
            bool projection = operation == "create_entities" && variant is
                "projected_aligned" or "projected_diametric" or "projected_radial" or "projected_arc_length" or "projected_angular";
            // Any other operation and variant combination returns here, before the items are read.
            if (!visibility && !projection) return;
            // page is the selected_geometry object, or default when it is absent. In that case its
            // view_ref lookup fails, and the projection path emits nothing.
            Get(data, "selected_geometry", out var page);
            foreach (var viewRow in Array(data, "items", "/data"))
            {
                var view = viewRow.Value; var vp = viewRow.Pointer;
                if (!Get(view, "ref", out var viewReference) || !Reference(viewReference)) continue;
                // This local helper captures view and vp. It records the common view state, plus
                // model_scale tagged with its unit name.
                JsonObject ViewCandidate(string pointer)
                {
                    var viewCandidate = Candidate(pointer, Target(viewReference));
                    foreach (var field in new[] { "name", "status", "direction", "mc_id", "section_id", "suppressed",
                        "auto_update_enabled", "preview_mode", "parent_view_id", "align_on_parent" })
                        Current(viewCandidate, field, view, field, vp);
                    Current(viewCandidate, "model_scale", view, "model_scale", vp, "native_model_scale_denominator");
                    return viewCandidate;
                }
                // Maintenance variants emit one candidate per matching view and never read the
                // selected geometry.
                if (visibility)
                {
                    var candidate = ViewCandidate(vp);
                    // When the schema nests view fields under a targets array, bindings go to
                    // "targets/0/…", e.g. "/operations/0/targets/0/handle". Otherwise they sit
                    // directly under the operation.
                    var viewPrefix = Field("targets") ? "targets/0/" : "";
                    Bind(candidate, viewPrefix + "layout_handle", layout, "handle", "/data/layout_ref");
                    Bind(candidate, viewPrefix + "handle", viewReference, "handle", vp + "/ref");
                    Bind(candidate, viewPrefix + "expected_name", view, "name", vp);
                    Bind(candidate, viewPrefix + "view_token", view, "view_token", vp);
                    if (Get(view, "view_plane", out var plane))
                        Current(candidate, "origin_wcs", plane, "origin", vp + "/view_plane", "drawing_units");
                    foreach (var field in new[] { "show_hidden_lines", "show_hatches", "show_tangent_edges",
                        "source_refs", "child_view_ids", "view_token_unavailable_reason" })
                        Current(candidate, field, view, field, vp);
                    output.Add(candidate); continue;
                }
                // Projection works only on the view named by selected_geometry.view_ref, matched
                // by handle. That view must also have status "Ok" and be neither suppressed nor in
                // preview mode.
                if (!Get(page, "view_ref", out var selected) || !Reference(selected) ||
                    Text(selected, "handle") != Text(viewReference, "handle") ||
                    Text(view, "status") != "Ok" || Yes(view, "suppressed") || Yes(view, "preview_mode")) continue;
                // Only projected_aligned may run outside paper space.
                if (variant != "projected_aligned" && Text(data, "space") != "paper") continue;
                // A section-based view passes only as a root section view, under
                // projected_aligned, in paper space. It must not be a slice or depend on one, must
                // not show hidden lines, and must have auto-update enabled.
                bool section = Text(view, "section_id") is not null || Yes(view, "is_based_on_section");
                if (section && (variant != "projected_aligned" || Text(data, "space") != "paper" ||
                        !Yes(view, "is_root_section_view") || Yes(view, "is_slice") || Yes(view, "depends_on_slice") ||
                        Yes(view, "show_hidden_lines") || !Yes(view, "auto_update_enabled"))) continue;
                // When source_refs is present, it must be an array of exactly one reference that
                // passes Reference. When it is absent, the view passes.
                if (Get(view, "source_refs", out var sources) && !(sources.ValueKind == JsonValueKind.Array &&
                    sources.GetArrayLength() == 1 && Reference(sources[0]))) continue;
                // Views with an outer cut, any local cut or any break are skipped. Any stops at
                // the first element found.
                if (Text(view, "outer_cut_sketch_id") is not null ||
                    Array(view, "attached_local_cut_ids", vp).Any() || Array(view, "attached_break_ids", vp).Any()) continue;
                // rays holds each line as directed rays keyed by their start point, so angular
                // corners can be matched after all rows are read. centers gathers full circles for
                // aligned dimensions.
                var rays = new Dictionary<Point2, List<ProjectedRay>>();
                var centers = new JsonArray();
                // Every projection candidate binds the selected view's handle and records the
                // scale and the page's element_identity.
                JsonObject GeometryCandidate(string path)
                {
                    var geometryCandidate = Candidate(path, Target(viewReference));
                    Bind(geometryCandidate, "view_handle", selected, "handle", "/data/selected_geometry/view_ref");
                    Current(geometryCandidate, "model_scale", view, "model_scale", vp, "native_model_scale_denominator");
                    Current(geometryCandidate, "element_identity", page, "element_identity", "/data/selected_geometry");
                    return geometryCandidate;
                }
                foreach (var geometryRow in Array(page, "items", "/data/selected_geometry"))
                {
                    var row = geometryRow.Value; var rp = geometryRow.Pointer;
                    // A row needs status "read", a string view_marker, a non-negative Int32 index
                    // and a geometry property. An index of 3.5 or -1 skips the row.
                    if (Text(row, "status") != "read" || Text(row, "view_marker") is null ||
                        !Get(row, "index", out var index) || index.ValueKind != JsonValueKind.Number ||
                        !index.TryGetInt32(out var ordinal) || ordinal < 0 ||
                        !Get(row, "geometry", out var geometry)) continue;
                    bool line = Text(geometry, "kind") == "line";
                    // For angular dimensions each line adds two rays, one from each endpoint, so a
                    // corner is found whichever end meets another line. Lines with an endpoint off
                    // z = 0, or shorter than 0.001, are skipped.
                    if (line && variant == "projected_angular")
                    {
                        var tip = Point("start", ref geometry); var end = Point("end", ref geometry);
                        if (tip is null || end is null || AngularDimensionGeometry.Length(tip, end) < 0.001) continue;
                        AddRay(rays, tip, end, row, rp, ordinal); AddRay(rays, end, tip, row, rp, ordinal);
                    }
                    else if (!line && variant == "projected_aligned")
                    {
                        // Under projected_aligned, a full circle becomes a center option rather
                        // than its own candidate. The sweep must equal τ within 1e-8 radians and
                        // the center must have three coordinates. view_marker must parse as an
                        // unsigned decimal integer, since NumberStyles.None rejects signs and
                        // spaces. Arcs that fail any test produce nothing.
                        if (!section && Text(data, "space") == "paper" && Yes(view, "auto_update_enabled") &&
                            Text(geometry, "kind") == "circular_arc" && Text(geometry, "angle_unit") == "radians" &&
                            Get(geometry, "start_angle", out var projectedStart) && projectedStart.ValueKind == JsonValueKind.Number &&
                            projectedStart.TryGetDouble(out var projectedStartAngle) &&
                            Get(geometry, "end_angle", out var projectedEnd) && projectedEnd.ValueKind == JsonValueKind.Number &&
                            projectedEnd.TryGetDouble(out var projectedEndAngle) &&
                            Math.Abs(Math.Abs(projectedEndAngle - projectedStartAngle) - Math.Tau) <= 0.00000001 &&
                            Get(geometry, "center", out var projectedCenter) && projectedCenter.ValueKind == JsonValueKind.Array &&
                            projectedCenter.GetArrayLength() == 3 && int.TryParse(Text(row, "view_marker"), System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var marker))
                            centers.Add(new JsonObject { ["marker"] = marker, ["source_pointer"] = rp + "/view_marker",
                                ["center_wcs"] = Node(projectedCenter), ["geometry_source_pointer"] = rp + "/geometry" });
                    }
                    else if (line == (variant == "projected_aligned"))
                    {
                        if (!line)
                        {
                            if (Text(geometry, "kind") != "circular_arc" || Text(geometry, "angle_unit") != "radians" ||
                                !Get(geometry, "start_angle", out var start) || !Get(geometry, "end_angle", out var end)) continue;
                            // The sweep is the absolute angle difference. For example, start 0 and
                            // end 6.2831853 count as a full circle. Zero sweeps and sweeps above τ
                            // are rejected. Diametric requires a full circle, arc_length and
                            // angular reject one, and radial accepts either.
                            var sweep = Math.Abs(end.GetDouble() - start.GetDouble());
                            bool radial = Math.Abs(sweep - Math.Tau) <= 0.00000001;
                            if (sweep <= 0.00000001 || sweep > Math.Tau + 0.00000001 ||
                                variant == "projected_diametric" && !radial ||
                                variant is "projected_arc_length" or "projected_angular" && radial) continue;
                        }
                        // The row's index is bound as line_index for a line and as arc_index
                        // otherwise.
                        var candidate = GeometryCandidate(rp); Bind(candidate, line ? "line_index" : "arc_index", row, "index", rp);
                        Current(candidate, "view_marker", row, "view_marker", rp);
                        Current(candidate, "projection_source", row, "projection_source", rp);
                        Current(candidate, "geometry_wcs", row, "geometry", rp); output.Add(candidate);
                    }
                }
                // All center options of this view are gathered into one candidate, so the two
                // markers can be chosen together.
                if (centers.Count > 0)
                {
                    var candidate = GeometryCandidate("/data/selected_geometry");
                    candidate["circle_center_options"] = centers;
                    Note(candidate, "mapping_note", "Choose two distinct projected centers on the same view for circle_center_markers. Other geometry pages can contain additional centers.", "/data/selected_geometry");
                    output.Add(candidate);
                }
                // Corner candidates are built once per view after its rows are read. rays is
                // created per view, so lines from different views are never paired.
                AddCorners(rays, GeometryCandidate);
            }
        }

        /// <summary>
        /// Finds vertices where line rays meet. Points are bucketed on a 1e-7 grid, and each vertex
        /// searches its own cell and its eight neighbours, so points within 1e-7 that straddle a
        /// cell border still match. Two or three rays at a vertex yield pairwise corner candidates.
        /// More than three yield a single options candidate that lists every ray.
        /// </summary>
        void AddCorners(Dictionary<Point2, List<ProjectedRay>> rays, Func<string, JsonObject> newCandidate)
        {
            var buckets = rays.Keys.ToLookup(point => Key(point));
            var emittedCorners = new HashSet<(int Left, int Right)>();
            // Keys are the sorted index lists, so the same ambiguous set found from several
            // coincident vertices is emitted once.
            var ambiguousCornerSets = new HashSet<string>(StringComparer.Ordinal);
            foreach (var vertex in rays.Keys)
            {
                var vertexKey = Key(vertex);
                var candidates = new List<ProjectedRay>();
                var neighborKeys = new HashSet<(double X, double Y)>();
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        var neighbor = (vertexKey.X + dx, vertexKey.Y + dy);
                        if (!neighborKeys.Add(neighbor)) continue;
                        // The grid only narrows the search. The distance test keeps only points
                        // within 1e-7 of the vertex, and their rays all join the candidate list.
                        foreach (var other in buckets[neighbor])
                            if (AngularDimensionGeometry.Length(other, vertex) <= 0.0000001)
                                candidates.AddRange(rays[other]);
                    }
                // A single ray marks a line end that meets nothing.
                if (candidates.Count < 2) continue;
                // Sorting by index makes the pair order and the dedup keys independent of
                // dictionary order.
                candidates.Sort((a, b) => a.Index.CompareTo(b.Index));
                // Four or more rays at one point are ambiguous. They are listed as options with
                // their geometry, so the caller chooses the two lines and the sector.
                if (candidates.Count > 3)
                {
                    if (!ambiguousCornerSets.Add(string.Join(",", candidates.Select(r => r.Index)))) continue;
                    var candidate = newCandidate(candidates[0].Path);
                    candidate["ray_options"] = new JsonArray(candidates.Select(r => new JsonObject {
                        ["index"] = r.Index, ["source_pointer"] = r.Path + "/index",
                        ["geometry_wcs"] = Node(r.Row.GetProperty("geometry")),
                        ["geometry_source_pointer"] = r.Path + "/geometry" }).ToArray());
                    Note(candidate, "mapping_note", "Choose two distinct, non-collinear original-view indices with one shared endpoint and the intended dimension sector.", candidates[0].Path);
                    output.Add(candidate);
                    continue;
                }
                for (int i = 0; i < candidates.Count; i++)
                    for (int j = i + 1; j < candidates.Count; j++)
                    {
                        var left = candidates[i]; var right = candidates[j];
                        // Pairs with an equal view_marker are skipped. Also skipped are pairs
                        // whose tips do not coincide and pairs whose far ends coincide, since
                        // those would retrace the same segment.
                        if (Text(left.Row, "view_marker") == Text(right.Row, "view_marker") ||
                            AngularDimensionGeometry.Length(left.Tip, right.Tip) > 0.0000001 ||
                            AngularDimensionGeometry.Length(left.End, right.End) <= 0.0000001) continue;
                        // turn is the angle from the first ray's direction to the second's, both
                        // measured from the shared tip of the first ray.
                        var turn = AngularDimensionGeometry.Turn(
                            AngularDimensionGeometry.Difference(left.End, left.Tip),
                            AngularDimensionGeometry.Difference(right.End, left.Tip));
                        // Non-finite angles and near-collinear pairs (|sin| below 1e-5) are
                        // dropped. emittedCorners keeps an index pair from being emitted again
                        // from another coincident vertex.
                        if (!double.IsFinite(turn) || Math.Abs(Math.Sin(turn)) < 0.00001 ||
                            !emittedCorners.Add((left.Index, right.Index))) continue;
                        var candidate = newCandidate(left.Path);
                        Bind(candidate, "line_indices/0", left.Row, "index", left.Path);
                        Bind(candidate, "line_indices/1", right.Row, "index", right.Path);
                        Current(candidate, "first_ray_wcs", left.Row, "geometry", left.Path);
                        Current(candidate, "second_ray_wcs", right.Row, "geometry", right.Path);
                        // Reports the smaller sector. For example, a turn of 4.712 radians gives
                        // min(4.712, 6.283 − 4.712) = 1.571.
                        candidate["angle_between_rays"] = new JsonObject {
                            ["smaller_sector_radians"] = Math.Min(turn, Math.Tau - turn),
                            ["calculation"] = "angle between observed XY rays at their shared endpoint",
                            ["source_pointers"] = new JsonArray(left.Path + "/geometry", right.Path + "/geometry") };
                        output.Add(candidate);
                    }
            }
        }

        /// <summary>
        /// Serves both the set_model_parameter operation and the name_model_parameter variant of
        /// modify_entities. The operation decides whether the expected expression or the expected
        /// name is bound. The source object must pass Reference before any variable is read.
        /// </summary>
        public void Variables(JsonElement data)
        {
            if (operation != "set_model_parameter" && !Variant("name_model_parameter")) return;
            if (!Get(data, "source_ref", out var source) || !Reference(source)) return;
            foreach (var row in Array(data, "variables", "/data"))
            {
                var variable = row.Value; var pointer = row.Pointer;
                // A variable without a string mc_id cannot be targeted and is skipped. This check
                // also ensures that mc_id exists for the GetProperty call below.
                if (Text(variable, "mc_id") is null) continue;
                var target = Target(source); target["variable_id"] = Node(variable.GetProperty("mc_id"));
                var candidate = Candidate(pointer, target);
                Handle(candidate, source, "/data/source_ref");
                Bind(candidate, "variable_id", variable, "mc_id", pointer);
                if (operation == "set_model_parameter")
                    Bind(candidate, "expected_expression", variable, "expression", pointer);
                else Bind(candidate, "expected_name", variable, "name", pointer);
                foreach (var field in new[] { "name", "type", "expression", "value_available", "value_unit",
                    "host_object_id", "owner_kind", "sketch_id", "constraint_id", "control_kind" })
                    Current(candidate, field, variable, field, pointer);
                // value is tagged with the variable's value_unit when that is a string.
                Current(candidate, "value", variable, "value", pointer, Text(variable, "value_unit"));
                Note(candidate, "mapping_note", "A readable variable/ID and value do not establish supported native control binding or write eligibility. Native units are retained verbatim; no value/expression, scope_handles or propagate choice is supplied.", pointer);
                output.Add(candidate);
            }
        }

        /// <summary>
        /// Handles inspect_model_history under modify_entities. For each body with a matching ref,
        /// it emits a body-level candidate for creation or erase variants and one candidate per
        /// history node whose kind fits the variant. Node candidates record a variant-specific list
        /// of parameters and expected values. The profile, extent and control observation passes
        /// then run over the same data.
        /// </summary>
        public void History(JsonElement data)
        {
            if (operation != "modify_entities" || variant is null) return;
            foreach (var body in Array(data, "items", "/data"))
            {
                if (!Get(body.Value, "ref", out var reference) || !Reference(reference)) continue;
                // Creation variants and erase get one candidate per body. Both this block and the
                // node loop run for every body, but FeatureVariant rejects these variants, so the
                // node loop adds nothing for them.
                if (variant.StartsWith("add_model_", StringComparison.Ordinal) ||
                    Variant("create_model_datum_plane", "create_model_sketch", "create_model_profile", "erase"))
                {
                    var candidate = HistoryCandidate(body.Value, body.Pointer, reference, body.Pointer);
                    Current(candidate, "history_complete", body.Value, "complete", body.Pointer);
                    output.Add(candidate);
                }
                foreach (var node in Array(body.Value, "nodes", body.Pointer))
                {
                    // Nodes without a parameters object, or whose kind does not fit the variant,
                    // are skipped.
                    if (!Get(node.Value, "parameters", out var parameters) ||
                        !FeatureVariant(Text(parameters, "kind"))) continue;
                    var candidate = HistoryCandidate(body.Value, body.Pointer, reference, node.Pointer);
                    // feature_id is set to null when mc_id is missing. The Bind below then binds
                    // nothing.
                    candidate["target"]!["feature_id"] = Get(node.Value, "mc_id", out var featureId) ? Node(featureId) : null;
                    Bind(candidate, "feature_id", node.Value, "mc_id", node.Pointer);
                    // Each feature variant records its own parameter names. Variants without a
                    // list of their own use the extrusion list, which covers
                    // set_model_extrusion_profile and set_model_extrusion_extent.
                    string[] names = variant switch {
                        "set_model_rectangular_pattern" or "set_model_pattern_element" => ["kind", "count_x", "count_y", "step_x", "step_y", "count_x_variable_id", "count_y_variable_id", "step_x_variable_id", "step_y_variable_id", "source_history_feature_id", "source_items_count", "source_items_complete", "has_sub_feature_items", "suppressed_elements_complete"],
                        "set_model_feature_suppressed" => ["kind"],
                        "set_model_shell_thickness" => ["kind", "direction", "thickness", "thickness_unit", "host_feature_id"],
                        "set_model_revolution" => ["kind", "profile_id", "axis_object_id", "extent", "extent2", "angle", "angle2", "angle_unit", "angle_variable_id", "angle2_variable_id"],
                        _ => ["kind", "profile_id", "profile_rebind", "part_operation", "extent", "extent2", "direction", "distance", "distance2", "distance_unit", "taper_angle", "taper_angle2", "angle_unit", "distance_variable_id", "distance2_variable_id"]
                    };
                    foreach (var name in names)
                        Current(candidate, name, parameters, name, node.Pointer + "/parameters");
                    foreach (var name in new[] { "status", "suppressed", "detail_unavailable_reason" })
                        Current(candidate, name, node.Value, name, node.Pointer);
                    // Pattern variants bind the four expected counts and steps. The element
                    // variant also binds the source feature id.
                    if (Variant("set_model_rectangular_pattern", "set_model_pattern_element"))
                    {
                        foreach (var name in new[] { "count_x", "count_y", "step_x", "step_y" })
                            Bind(candidate, "expected_" + name, parameters, name, node.Pointer + "/parameters");
                        if (Variant("set_model_pattern_element"))
                            Bind(candidate, "expected_source_feature_id", parameters, "source_history_feature_id", node.Pointer + "/parameters");
                        Note(candidate, "mapping_note", "native_source_item_ids identify generated copies. The read has no original source_feature_ids group; expected_source_feature_ids and a selected element's expected_suppressed are not inferred.", node.Pointer + "/parameters");
                    }
                    if (Variant("set_model_extrusion_profile"))
                    {
                        Bind(candidate, "expected_current_profile_id", parameters, "profile_id", node.Pointer + "/parameters");
                        Note(candidate, "mapping_note", "expected_sketch_id/profile_token belong to the selected replacement profile, or to the current profile only for replacement_regions. That route and replacement geometry are not chosen by preparation.", node.Pointer + "/parameters");
                    }
                    if (Variant("set_model_feature_suppressed"))
                        Bind(candidate, "expected_suppressed", node.Value, "suppressed", node.Pointer);
                    if (Variant("set_model_shell_thickness"))
                        Bind(candidate, "expected_thickness", parameters, "thickness", node.Pointer + "/parameters");
                    output.Add(candidate);
                }
            }
            // These passes run once, after all bodies. Each checks its own variant and returns
            // when that variant does not apply.
            ProfileObservations(data);
            ExtentObservations(data);
            ControlObservations(data);
        }
        /// <summary>
        /// Shared setup for body and node candidates. expected_last_item_id ties the write to the
        /// body's history state at the time of the read.
        /// </summary>
        JsonObject HistoryCandidate(JsonElement body, string bodyPointer, JsonElement reference, string pointer)
        {
            var candidate = Candidate(pointer, Target(reference));
            Handle(candidate, reference, bodyPointer + "/ref");
            Bind(candidate, "expected_last_item_id", body, "last_item_id", bodyPointer);
            Current(candidate, "body_mc_id", body, "mc_id", bodyPointer);
            Current(candidate, "last_item_id", body, "last_item_id", bodyPointer);
            Current(candidate, "history_complete", body, "complete", bodyPointer);
            return candidate;
        }
        /// <summary>
        /// Maps each feature variant to the node kinds it may edit. Suppression accepts the listed
        /// feature kinds. Any other variant returns false.
        /// </summary>
        bool FeatureVariant(string? kind) => variant switch
        { "set_model_rectangular_pattern" or "set_model_pattern_element" => kind == "rectangular_pattern", "set_model_extrusion_profile" or "set_model_extrusion_extent" => kind == "extrusion", "set_model_revolution" => kind == "revolution", "set_model_shell_thickness" => kind == "shell",
            "set_model_feature_suppressed" => kind is "extrusion" or "revolution" or "sweep" or "shell" or "loft" or "hole" or "thread" or "mirror" or "fillet" or "rectangular_pattern" or "circular_pattern" or "chamfer",
            _ => false };
        /// <summary>
        /// Lists observed document profiles for the three profile variants, each with a scope
        /// marking it as an observation rather than a chosen replacement. Region and element
        /// variants then build one candidate per region or element, binding its ids and token, and
        /// try to attach the owning body.
        /// </summary>
        void ProfileObservations(JsonElement data)
        {
            if (!Variant("set_model_extrusion_profile", "set_model_profile_regions", "edit_model_profile_elements")) return;
            foreach (var row in Array(data, "document_profiles", "/data"))
                if (Get(row.Value, "profile_id", out var profileId))
                {
                    var candidate = Candidate(row.Pointer, new JsonObject { ["profile_id"] = Node(profileId),
                        ["scope"] = "observed_profile_not_selected_replacement" });
                    foreach (var field in new[] { "profile_id", "parent_sketch_id", "profile_editing", "plane", "ownership" })
                        Current(candidate, field, row.Value, field, row.Pointer);
                    Note(candidate, "mapping_note", "Selected contour and forward consumers remain in the original response at this profile's source_pointer. They are not duplicated or selected as replacement geometry.", row.Pointer);
                    output.Add(candidate);
                }
            // set_model_extrusion_profile stops after the document profiles. Only the region and
            // element variants go on to read their own array.
            var array = Variant("set_model_profile_regions") ? "profile_regions" : "profile_elements";
            if (!Variant("set_model_profile_regions", "edit_model_profile_elements")) return;
            foreach (var row in Array(data, array, "/data"))
            {
                var item = row.Value; var pointer = row.Pointer;
                var candidate = Candidate(pointer, new JsonObject { ["scope"] =
                    "observed_profile_edit_metadata_not_write_preflight" });
                Bind(candidate, "profile_id", item, "profile_id", pointer);
                Bind(candidate, "feature_id", item, "feature_id", pointer);
                Bind(candidate, "expected_sketch_id", item, "parent_sketch_id", pointer);
                Bind(candidate, Variant("set_model_profile_regions") ? "expected_region_token" : "expected_element_token",
                    item, Variant("set_model_profile_regions") ? "region_token" : "element_token", pointer);
                foreach (var field in new[] { "profile_id", "parent_sketch_id", "mc_document_id", "plane", "scope" })
                    Current(candidate, field, item, field, pointer);
                // Links the candidate to the body that owns the feature, when exactly one body
                // does.
                BindBodyByFeature(candidate, data, Text(item, "feature_id"));
                output.Add(candidate);
            }
        }
        /// <summary>
        /// Searches every body's history nodes for the feature id. Zero or several matches, or a
        /// match whose ref fails Reference, leave the candidate without a body target. On a unique
        /// match it replaces target.ref and binds the handle and expected_last_item_id.
        /// </summary>
        void BindBodyByFeature(JsonObject candidate, JsonElement data, string? featureId)
        {
            if (featureId is null) return;
            var matches = Array(data, "items", "/data").Where(body =>
                Array(body.Value, "nodes", body.Pointer).Any(node => Text(node.Value, "mc_id") == featureId)).ToArray();
            if (matches.Length != 1 || !Get(matches[0].Value, "ref", out var reference) || !Reference(reference)) return;
            candidate["target"]!["ref"] = Node(reference);
            Handle(candidate, reference, matches[0].Pointer + "/ref");
            Bind(candidate, "expected_last_item_id", matches[0].Value, "last_item_id", matches[0].Pointer);
        }
        /// <summary>
        /// Handles set_model_extrusion_extent. It makes one candidate per extrusion_extents row,
        /// binding the feature, profile, sketch and extent token, attaching the owning body, and
        /// recording the native extent values.
        /// </summary>
        void ExtentObservations(JsonElement data)
        {
            if (!Variant("set_model_extrusion_extent")) return;
            foreach (var row in Array(data, "extrusion_extents", "/data"))
            {
                var item = row.Value; var pointer = row.Pointer;
                var candidate = Candidate(pointer, new JsonObject { ["scope"] =
                    "explicit_extrusion_extent_metadata_not_write_preflight" });
                Bind(candidate, "feature_id", item, "feature_id", pointer);
                Bind(candidate, "expected_profile_id", item, "profile_id", pointer);
                Bind(candidate, "expected_sketch_id", item, "parent_sketch_id", pointer);
                Bind(candidate, "expected_extent_token", item, "extent_token", pointer);
                BindBodyByFeature(candidate, data, Text(item, "feature_id"));
                foreach (var field in new[] { "direction", "extent", "extent2", "native_distance", "native_distance2",
                    "taper_angle", "taper_angle2", "length_semantics", "secondary_driver_scope" })
                    Current(candidate, field, item, field, pointer);
                output.Add(candidate);
            }
        }
        /// <summary>
        /// Handles set_sketch_constraint_parameter. Each edit row binds the constraint id, the
        /// parameter token and the variable id, and control_value is tagged with its unit when it
        /// is a string.
        /// </summary>
        void ControlObservations(JsonElement data)
        {
            if (!Variant("set_sketch_constraint_parameter")) return;
            foreach (var row in Array(data, "sketch_constraint_parameter_edits", "/data"))
            {
                var item = row.Value; var pointer = row.Pointer;
                var candidate = Candidate(pointer, new JsonObject { ["scope"] =
                    "explicit_control_read_metadata_not_write_preflight" });
                Bind(candidate, "constraint_id", item, "constraint_id", pointer);
                Bind(candidate, "expected_parameter_token", item, "parameter_token", pointer);
                Bind(candidate, "expected_variable_id", item, "variable_id", pointer);
                foreach (var field in new[] { "eligible", "unavailable_reason", "kind", "control_value_unit",
                    "variable_expression", "binding_scope" })
                    Current(candidate, field, item, field, pointer);
                Current(candidate, "control_value", item, "control_value", pointer, Text(item, "control_value_unit"));
                output.Add(candidate);
            }
        }
        /// <summary>
        /// Handles inspect_solid_topology, always requiring a matching source_ref. A B-rep edge
        /// snapshot feeds the fillet and chamfer variants. Otherwise, under modify_entities, model
        /// edge rows feed add_model_fillet and add_model_chamfer. If the schema has a
        /// topology_token field, B-rep face rows become face candidates, or one summary candidate
        /// is made when faces/0 is undeclared or the identity space is not brep.
        /// </summary>
        public void Topology(JsonElement data)
        {
            if (!Get(data, "source_ref", out var source) || !Reference(source)) return;
            if (Text(data, "identity_space") == "brep" && Text(data, "boundary_of_face_id") is not null &&
                Text(data, "snapshot_token") is not null)
            {
                // Precedence reads as operation == "create_entities" && (variant is "fillet_copy"
                // or "chamfer_copy").
                bool copied = operation == "create_entities" && variant is "fillet_copy" or "chamfer_copy";
                if (copied || Variant("fillet_solid", "chamfer_solid"))
                    foreach (var row in Array(data, "edges", "/data"))
                    {
                        if (Text(row.Value, "native_id") is null) continue;
                        var candidate = Candidate(row.Pointer, Target(source));
                        // Copy variants bind only source_handle, with no handles entry. Modify
                        // variants bind handle and handles through Handle.
                        if (copied) Bind(candidate, "source_handle", source, "handle", "/data/source_ref");
                        else Handle(candidate, source, "/data/source_ref");
                        Bind(candidate, "topology_token", data, "snapshot_token", "/data");
                        Bind(candidate, "edges/0", row.Value, "native_id", row.Pointer);
                        Bind(candidate, "base_face", data, "boundary_of_face_id", "/data");
                        Current(candidate, "curve_type", row.Value, "curve_type", row.Pointer);
                        output.Add(candidate);
                    }
                // Once the B-rep edge snapshot fields are present, no other topology path runs,
                // even when no variant matched.
                return;
            }
            if (operation != "modify_entities") return;
            // Model edge candidates need both tokens in the read and model_edge_ids in the schema.
            // Each row with a string model_edge_id binds it as the first edge.
            if (Variant("add_model_fillet", "add_model_chamfer") &&
                Text(data, "edge_token") is not null && Text(data, "last_item_id") is not null && Field("model_edge_ids"))
                foreach (var row in Array(data, "edges", "/data"))
                {
                    if (Text(row.Value, "model_edge_id") is null) continue;
                    var candidate = Candidate(row.Pointer, Target(source));
                    Handle(candidate, source, "/data/source_ref");
                    Bind(candidate, "expected_last_item_id", data, "last_item_id", "/data");
                    Bind(candidate, "edge_token", data, "edge_token", "/data");
                    Bind(candidate, "model_edge_ids/0", row.Value, "model_edge_id", row.Pointer);
                    foreach (var field in new[] { "curve_type", "start", "end", "length", "circle" })
                        Current(candidate, field, row.Value, field, row.Pointer);
                    output.Add(candidate);
                }
            else if (!Field("topology_token")) return;
            else if (Text(data, "identity_space") == "brep" && Field("faces/0"))
                foreach (var row in Array(data, "candidates", "/data"))
                {
                    var candidate = Candidate(row.Pointer, Target(source));
                    Handle(candidate, source, "/data/source_ref");
                    Bind(candidate, "topology_token", data, "snapshot_token", "/data");
                    Bind(candidate, "faces/0", row.Value, "native_id", row.Pointer);
                    foreach (var field in new[] { "support_origin", "support_direction", "radius", "datum_distance", "cylinder_role" })
                        Current(candidate, field, row.Value, field, row.Pointer);
                    output.Add(candidate);
                }
            else
            {
                // The summary binds only the snapshot token and handle. The note states that no
                // face is chosen.
                var candidate = Candidate("/data", Target(source));
                Handle(candidate, source, "/data/source_ref");
                Bind(candidate, "topology_token", data, "snapshot_token", "/data");
                foreach (var field in new[] { "coordinate_system", "reference_scope", "complete", "record_history", "show_history" })
                    Current(candidate, field, data, field, "/data");
                Note(candidate, "mapping_note", "Face selection is not supplied. B-rep faces.native_id and native_model_faces.faces.model_face_id belong to different kernels and are never interchanged.", "/data");
                output.Add(candidate);
            }
        }
        /// <summary>
        /// inspect_constraints goes to DrawingConstraints. Sketch constraints emit a single summary
        /// candidate, and only for the three sketch constraint variants.
        /// </summary>
        public void Constraints(JsonElement data, string reader)
        {
            if (reader == "inspect_constraints")
            {
                DrawingConstraints(data);
                return;
            }
            if (!Variant("add_sketch_constraints", "delete_sketch_constraints", "set_sketch_constraint_parameter")) return;
            var candidate = Candidate("/data", new JsonObject { ["scope"] =
                "constraint_observation_only_not_control_edit_eligibility" });
            // The sketch target and handle are attached only when source_ref passes Reference.
            // Without that, the candidate has no ref and no handle binding.
            if (reader == "inspect_sketch_constraints" && Get(data, "source_ref", out var source) && Reference(source))
            { candidate["target"]!["ref"] = Node(source); Handle(candidate, source, "/data/source_ref");
              Bind(candidate, "sketch_id", data, "sketch_id", "/data"); }
            foreach (var field in new[] { "sketch_id", "network", "manager_document_id", "scope_id", "identity_scope",
                "reference_coordinate_system", "solver_status", "complete", "completeness_scope" })
                Current(candidate, field, data, field, "/data");
            Note(candidate, "mapping_note", "Native constraint IDs/values are in the original constraints array. This reader does not provide the owned native_inputs.binding_token or parameter_token needed by internal relation edits.", "/data");
            output.Add(candidate);
        }
        /// <summary>
        /// Handles drawing constraints and drawing variables separately. Dimension and removal
        /// variants produce one candidate per constraint row. Naming, expression and variable
        /// removal variants produce one candidate per variable row, binding its id, name,
        /// expression and value. Both loops are gated by their own variants.
        /// </summary>
        void DrawingConstraints(JsonElement data)
        {
            if (Variant("set_drawing_dimension", "remove_drawing_constraints")) foreach (var row in Array(data, "constraints", "/data"))
            {
                var item = row.Value; var pointer = row.Pointer;
                // Under set_drawing_dimension, only constraints with is_dimensional true are used.
                // remove_drawing_constraints takes every row and binds nothing.
                if (Variant("set_drawing_dimension") && !Yes(item, "is_dimensional")) continue;
                var candidate = Candidate(pointer, new JsonObject { ["scope"] =
                    "ACAD_constraint_observation_not_complete_write_component" });
                if (Variant("set_drawing_dimension"))
                { Bind(candidate, "constraint_id", item, "mc_id", pointer);
                  Bind(candidate, "expected_expression", item, "variable_expression", pointer); }
                foreach (var field in new[] { "mc_id", "type", "variable_id", "variable_expression",
                    "parameter_value_unit", "parameter_value_source" })
                    Current(candidate, field, item, field, pointer);
                Current(candidate, "parameter_value", item, "parameter_value", pointer, Text(item, "parameter_value_unit"));
                Note(candidate, "mapping_note", "A complete connected source component and consuming profile/axis handles must be selected explicitly. Native reference coordinates are not WCS anchors; expected_value is not inferred across unverified native units. No constraint deletion list is selected.", pointer);
                output.Add(candidate);
            }
            if (!Variant("name_drawing_parameter", "set_drawing_expression", "remove_drawing_variable")) return;
            // The variable inventory is an object at data.variables that holds its own variables
            // array, hence pointers such as "/data/variables/variables/0".
            if (!Get(data, "variables", out var inventory)) return;
            foreach (var row in Array(inventory, "variables", "/data/variables"))
            {
                var variable = row.Value; var pointer = row.Pointer;
                var candidate = Candidate(pointer, new JsonObject { ["scope"] =
                    "ACAD_variable_observation_not_complete_write_component" });
                Bind(candidate, "variable_id", variable, "mc_id", pointer);
                Bind(candidate, "expected_name", variable, "name", pointer);
                Bind(candidate, "expected_expression", variable, "expression", pointer);
                Bind(candidate, "expected_value", variable, "value", pointer);
                foreach (var field in new[] { "name", "type", "expression", "value_available", "value_unit", "host_object_id" })
                    Current(candidate, field, variable, field, pointer);
                Current(candidate, "value", variable, "value", pointer, Text(variable, "value_unit"));
                output.Add(candidate);
            }
        }
        /// <summary>
        /// Accepts only a three-element coordinate whose z is exactly 0 and returns its XY. Any
        /// other shape gives null, which drops the line from corner detection.
        /// </summary>
        static Point2? Point(string key, ref JsonElement geometry)
        {
            if (!Get(geometry, key, out var point) || point.ValueKind != JsonValueKind.Array ||
                point.GetArrayLength() != 3 || point[2].GetDouble() != 0) return null;
            return new Point2(point[0].GetDouble(), point[1].GetDouble());
        }
        /// <summary>
        /// Grid cell on a 1e-7 spacing. For example, X = 0.00000035 falls in cell 3 and X =
        /// -0.00000005 in cell -1.
        /// </summary>
        static (double X, double Y) Key(Point2 point)
            => (Math.Floor(point.X / 0.0000001), Math.Floor(point.Y / 0.0000001));
        /// <summary>
        /// Tip is the endpoint the ray starts from, and End is its far endpoint. Row, Path and
        /// Index point back to the source geometry row for bindings and options.
        /// </summary>
        sealed record ProjectedRay(Point2 Tip, Point2 End, JsonElement Row, string Path, int Index);
        /// <summary>
        /// Groups rays in a list under their tip as the dictionary key, creating the list on first
        /// use.
        /// </summary>
        void AddRay(Dictionary<Point2, List<ProjectedRay>> rays, Point2 tip, Point2 end,
            JsonElement row, string path, int index)
        {
            if (!rays.TryGetValue(tip, out var values)) rays[tip] = values = new();
            values.Add(new ProjectedRay(tip, end, row, path, index));
        }
    }
}
