/*
 * Validates one modify request JSON object and turns it into ModifyArguments. Parse first checks
 * the root members, the encoded size, three UUID ids, a decimal revision and the Millimeters unit.
 * It then walks the operations array in order, normalizing each operation's handles and sending it
 * by operation name to a parser that returns one edit spec. A set of erased handles carries state
 * from one iteration to the next, so a later operation cannot reference what an earlier one
 * erases. After the loop, batch-wide rules and the per-type Batch checks run over the whole list,
 * and the target space is attached and checked last; every failure throws, so no partial result is
 * returned.
 */
namespace NanoCAD.Contracts;

using System.Globalization;
using System.Text;
using System.Text.Json;

public static partial class ModifyValidation
{
    public static ModifyArguments Parse(JsonElement value)
    {
        // Local helper shared by the three id fields: reads the member from the root object,
        // requires an exact hyphenated UUID, and returns its canonical text so ids that differ
        // only in letter case produce the same string.
        string Id(string name)
        {
            // The 36 passed here equals the length of a D-format UUID: 32 hex digits plus four
            // hyphens.
            var text = Text(value, name, "$", 36);
            // TryParseExact with "D" accepts only the hyphenated form without braces, so "{...}"
            // or a bare 32-digit string fails. The all-zero UUID parses successfully but is
            // rejected explicitly.
            if (!Guid.TryParseExact(text, "D", out var id) || id == Guid.Empty)
            {
                throw Invalid("$." + name, "Expected nonempty UUID.");
            }
            // Re-formatting the parsed Guid gives lowercase hex, so an upper-case id in the
            // request is stored in lowercase.
            return id.ToString("D");
        }
        // Receives the complete list of member names the root object may carry. It runs before any
        // field is read, so a root-level shape error is reported ahead of the size or id errors.
        Shape(value, "$", ["bridge_instance_id", "document_id", "operation_id", "expected_revision", "units", "operations", "target_space"]);
        // The budget is 256 * 1024 - 1024 = 261120 bytes of UTF-8 in the raw JSON text of the root
        // object. A request of exactly 261120 bytes passes; one byte more fails.
        if (Encoding.UTF8.GetByteCount(value.GetRawText()) > 256 * 1024 - 1024) throw Invalid("$", "Request exceeds IPC budget.");
        var bridge = Id("bridge_instance_id");
        var document = Id("document_id");
        var operation = Id("operation_id");
        // The revision is a string field with a 20-character cap, which matches the number of
        // decimal digits in the largest uint64 value.
        var revision = Text(value, "expected_revision", "$", 20);
        var units = Text(value, "units", "$", 32);
        // The digit scan and the parse each cover a separate case. The scan rejects any non-digit
        // character, including signs and spaces. TryParse rejects an empty string and anything
        // above 18446744073709551615, for example "18446744073709551616".
        if (revision.Any(static c => c is < '0' or > '9') ||
            !ulong.TryParse(revision, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedRevision))
        {
            throw Invalid("$.expected_revision", "Expected decimal uint64 string.");
        }
        if (units != "Millimeters")
        {
            // Uses a separate error code, UNSUPPORTED_UNITS, and lists the single accepted value,
            // so callers can tell a units mismatch apart from a malformed field.
            throw InputError.Create("$.units", "Expected Millimeters.", new[] { "Millimeters" }, "UNSUPPORTED_UNITS");
        }
        var operations = Required(value, "operations", "$");
        // An empty array fails the same way a non-array does, so every request carries at least
        // one edit and edits is never empty after the loop.
        if (operations.ValueKind != JsonValueKind.Array || operations.GetArrayLength() is < 1)
        {
            throw Invalid("$.operations", "Expected a nonempty operation list.");
        }
        // Receives exactly one spec per accepted operation, in request order. Each case below adds
        // one entry or throws, and the batch rules after the loop depend on that.
        var edits = new List<EditSpec>();
        var allHandles = new HashSet<string>(StringComparer.Ordinal);
        // Handles removed by earlier operations in this request. It is filled by erase, by
        // non-native trim_curve, and by native finishing edits that set EraseSource. Any later
        // operation that names one of these handles, as a target or as a boundary, fails with
        // INVALID_OPERATION_ORDER.
        var erased = new HashSet<string>(StringComparer.Ordinal);
        var carrierTotal = 0;
        var addedHandles = 0;
        foreach (var edit in operations.EnumerateArray())
        {
            // Because each earlier iteration added exactly one edit, edits.Count equals the index
            // of the current element. The third operation therefore reports errors under
            // "$.operations[2]".
            var path = $"$.operations[{edits.Count}]";
            if (edit.ValueKind != JsonValueKind.Object)
            {
                throw Invalid(path, "Expected object.");
            }
            // int.MaxValue sets no practical length limit on the name. An unrecognized name is
            // rejected only at the switch's default case.
            var name = Text(edit, "operation", path, int.MaxValue);
            // The handles array is required for every operation kind, including kinds whose parser
            // also reads other handle fields.
            var handlesJson = Required(edit, "handles", path);
            if (handlesJson.ValueKind != JsonValueKind.Array || handlesJson.GetArrayLength() is < 1)
            {
                throw Invalid(path + ".handles", "Expected a nonempty handle list.");
            }
            var handleList = new List<string>();
            // Detects duplicates only within this operation, after normalization. Two spellings
            // that NormalizeHandle maps to the same string count as one handle and fail here. The
            // same handle may still appear in several different operations.
            var local = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in handlesJson.EnumerateArray())
            {
                if (raw.ValueKind != JsonValueKind.String)
                {
                    throw Invalid(path + ".handles", "Expected hex strings.");
                }
                var handle = Validation.NormalizeHandle(raw.GetString());
                if (!local.Add(handle))
                {
                    throw Invalid(path + ".handles", "Duplicate normalized handle in an operation.");
                }
                // Compared against handles erased by earlier operations only. An operation's own
                // erasures are recorded after its handles are checked, so an erase that lists a
                // handle once is accepted.
                if (erased.Contains(handle))
                {
                    throw Invalid(path + ".handles", "An earlier operation erases this handle.", "INVALID_OPERATION_ORDER");
                }
                handleList.Add(handle);
                allHandles.Add(handle);
            }
            carrierTotal += handleList.Count;
            var handles = handleList.ToArray();
            // For these three names, native mode is tested first. The `is ... or ...` pattern
            // binds before &&, so NativeMode runs only for these names. When it returns false,
            // split_curve falls through to ParseContourAssembly, and trim_curve or extend_curve to
            // ParseContourEdit.
            if (name is "trim_curve" or "split_curve" or "extend_curve" &&
                NativeContourFinishingValidation342.NativeMode(edit, path))
            {
                var native = NativeContourFinishingValidation342.Parse(
                    edit, path, handles, name);
                // Boundary curves are read-only references, but they still must not have been
                // erased earlier in this batch; the error path names the boundary_handles member.
                foreach (var boundary in native.BoundaryHandles)
                {
                    if (erased.Contains(boundary))
                    {
                        throw Invalid(path + ".boundary_handles",
                            "An earlier operation erases this boundary.",
                            "INVALID_OPERATION_ORDER");
                    }
                    allHandles.Add(boundary);
                    carrierTotal++;
                }
                edits.Add(native);
                // Only the first handle is marked erased. The nonempty check on handles guarantees
                // that handles[0] exists.
                if (native.EraseSource)
                {
                    erased.Add(handles[0]);
                }
                // Skips the switch, so a native-mode curve edit never also reaches the non-native
                // cases for the same name.
                continue;
            }
            switch (name)
            {
                case "set_dynamic_block_property":
                    edits.Add(DynamicBlockPropertiesValidation.Parse(edit, path)); break;
                case "set_associative_path_array":
                case "create_associative_polar_array":
                case "create_associative_path_array":
                case "set_associative_polar_array":
                    edits.Add(AssociativeArrayValidation441.Parse(edit, path, handles, name)); break;
                case "create_associative_rectangular_array":
                case "set_associative_rectangular_array":
                    edits.Add(AssociativeArrayValidation431.Parse(edit, path, handles, name)); break;
                // One operation name, two parsers: Selects inspects the edit and chooses the
                // extents parser; otherwise the manufacturing parser handles it.
                case "set_model_extrusion_extent":
                    if (ModelExtrusionExtentsValidation351.Selects(edit))
                        edits.Add(ModelExtrusionExtentsValidation351.Parse(edit, path, handles));
                    else edits.Add(ParseManufacturing(edit, path, handles, name));
                    break;
                case "name_model_parameter": edits.Add(ParseParameterName(edit, path, handles)); break;
                case "add_model_circular_pattern":
                case "set_model_circular_pattern":
                case "add_model_mirror":
                case "set_model_mirror":
                case "add_model_loft":
                case "set_model_loft":
                case "add_model_sweep":
                case "set_model_sweep":
                case "add_model_thread":
                case "set_model_thread":
                case "add_model_hole":
                case "set_model_hole":
                case "set_model_sketch_support":
                case "set_model_sketch_frame":
                    edits.Add(ParseManufacturing(edit, path, handles, name)); break;
                case "add_model_rectangular_pattern":
                case "set_model_rectangular_pattern":
                    edits.Add(ParseModelPattern(edit, path, handles, name)); break;
                case "set_model_pattern_element":
                    edits.Add(ParseModelPatternElement(edit, path, handles)); break;
                case "add_model_extrusion":
                    edits.Add(ParseModelFeature(edit, path, handles)); break;
                case "add_model_revolution":
                    edits.Add(ParseModelFeatureRevolution(edit, path, handles)); break;
                case "set_model_revolution":
                    edits.Add(ParseModelRevolution(edit, path, handles)); break;
                case "add_model_placement":
                case "set_model_placement":
                    edits.Add(ParseModelPlacement(edit, path, handles, name)); break;
                case "add_model_shell":
                    edits.Add(ParseModelShell(edit, path, handles)); break;
                case "name_model_body":
                    edits.Add(ParseModelBodyName(edit, path, handles)); break;
                case "set_model_sketch_geometry":
                    edits.Add(ParseModelSketch(edit, path, handles)); break;
                case "set_model_extrusion_profile":
                    edits.Add(ModelProfileRebindValidation349.Parse(edit, path, handles)); break;
                case "explode_polyline":
                case "join_curves":
                case "split_curve":
                    edits.Add(ParseContourAssembly(edit, path, handles, name)); break;
                case "add_model_fillet":
                case "add_model_chamfer":
                    edits.Add(ParseModelEdgeFeature(edit, path, handles, name)); break;
                case "name_drawing_parameter":
                case "create_drawing_variable":
                case "remove_drawing_variable":
                case "add_drawing_constraints":
                case "remove_drawing_constraints":
                case "set_drawing_dimension":
                case "extrude_drawing_profile":
                case "revolve_drawing_profile":
                case "set_drawing_expression":
                    edits.Add(ParseDrawingProfile(edit, path, handles, name)); break;
                case "add_drawing_radius":
                case "set_drawing_radius":
                case "extrude_drawing_circle":
                    edits.Add(ParseDrawingCircle(edit, path, handles, name)); break;
                case "create_model_sketch":
                case "create_model_profile_on_sketch":
                case "add_model_revolution_from_profile":
                case "add_model_sweep_from_profile":
                    edits.Add(ModelSketchLifecycleValidation362.Parse(edit, path, handles)); break;
                case "create_model_profile":
                case "add_model_extrusion_from_profile":
                    edits.Add(ModelProfileLifecycleValidation340.Parse(edit, path, handles)); break;
                case "add_model_loft_from_profiles":
                    edits.Add(ModelProfileLoftValidation446.Parse(edit, path, handles)); break;
                case "set_model_profile_regions":
                    edits.Add(ModelProfileRegionsValidation350.Parse(edit, path, handles)); break;
                case "edit_model_profile_elements":
                    edits.Add(ModelProfileElementsValidation358.Parse(edit, path, handles)); break;
                case "create_model_variable":
                    edits.Add(ParseUserVariable(edit, path, handles)); break;
                case "create_model_datum_plane":
                    edits.Add(ModelDatumPlaneValidation353.Parse(edit, path, handles)); break;
                case "set_model_datum_plane":
                    edits.Add(ModelDatumPlaneRevisionValidation354.Parse(edit, path, handles)); break;
                case "set_model_sketch_visibility":
                    edits.Add(ModelSketchVisibilityValidation436.Parse(edit, path, handles)); break;
                case "delete_model_feature":
                    edits.Add(ModelFeatureDeletionValidation378.Parse(edit, path, handles)); break;
                case "set_model_feature_suppressed":
                    edits.Add(ParseModelFeatureSuppression(edit, path, handles)); break;
                case "rebuild_model":
                    edits.Add(ParseModelRebuild419(edit, path, handles)); break;
                case "reorder_model_feature":
                    edits.Add(ModelFeatureReorderValidation345.Parse(edit, path, handles)); break;
                case "set_model_shell_thickness":
                    edits.Add(ParseModelShellThickness(edit, path, handles)); break;
                case "add_sketch_constraints":
                    edits.Add(ParseSketchConstraints(edit, path, handles)); break;
                case "set_sketch_constraint_parameter":
                    edits.Add(ModelSketchConstraintParameterValidation379.Parse(edit, path, handles)); break;
                case "delete_sketch_constraints":
                    edits.Add(ModelSketchConstraintRemovalValidation430.Parse(edit, path, handles)); break;
                case "set_properties":
                    // set_properties is validated inline. The member list here limits the
                    // operation to its name, handles and a properties object, and the next Shape
                    // call limits which properties are allowed.
                    Shape(edit, path, ["operation", "handles", "properties"]);
                    var props = Required(edit, "properties", path);
                    var ppath = path + ".properties";
                    Shape(props, ppath, ["layer", "color_aci", "linetype", "lineweight_hundredth_mm", "linetype_scale", "visible", "color_rgb", "transparency"]);
                    // An empty properties object is rejected, so at least one property is always
                    // set.
                    if (!props.EnumerateObject().Any()) throw Invalid(ppath, "At least one property is required.");
                    // Local reader for optional integer properties. It returns null when the
                    // member is absent and throws when it is not a JSON number that fits in Int32,
                    // so 1.5 and 3000000000 both fail.
                    int? Integer(string name)
                    {
                        if (!props.TryGetProperty(name, out var item)) return null;
                        if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var n)) throw Invalid(ppath + "." + name, "Expected integer.");
                        return n;
                    }
                    var aci = Integer("color_aci");
                    var weight = Integer("lineweight_hundredth_mm");
                    // A null aci matches neither range pattern, so an absent color passes.
                    // Accepted values run from 0 to 256 inclusive; 257 and -1 fail.
                    if (aci is < 0 or > 256) throw Invalid(ppath + ".color_aci", "Use 0 (ByBlock), 1–255 (ACI), 256 (ByLayer).");
                    // Only values found in the Lineweights set are accepted, and the check runs
                    // only when the property is present.
                    if (weight.HasValue && !Lineweights.Contains(weight.Value)) throw Invalid(ppath + ".lineweight_hundredth_mm", "Unsupported native lineweight value.");
                    double? scale = null;
                    if (props.TryGetProperty("linetype_scale", out var scaleValue))
                    {
                        // Zero, negative and non-finite values fail, so 0 is rejected and 0.5 is
                        // accepted. The number must also read as a double.
                        if (scaleValue.ValueKind != JsonValueKind.Number ||
                            !scaleValue.TryGetDouble(out var factor) ||
                            !double.IsFinite(factor) || factor <= 0)
                        {
                            throw Invalid(ppath + ".linetype_scale",
                                "Expected a finite positive linetype scale.");
                        }
                        scale = factor;
                    }
                    bool? visible = null;
                    if (props.TryGetProperty("visible", out var visibleValue))
                    {
                        // Only JSON true or false is accepted. Strings such as "true" and the
                        // numbers 0 and 1 fail.
                        if (visibleValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                            throw Invalid(ppath + ".visible", "Expected boolean.");
                        visible = visibleValue.GetBoolean();
                    }
                    // The RGB color and transparency are parsed by the shared appearance
                    // validator, not inline.
                    var appearance = AppearanceValidation.Parse(props, ppath, false);
                    // Layer and linetype are read only when present and are limited to 255
                    // characters; absent properties become null in the spec.
                    edits.Add(new PropertiesSpec(handles, new(
                        props.TryGetProperty("layer", out _) ? Text(props, "layer", ppath, 255) : null, aci,
                        props.TryGetProperty("linetype", out _) ? Text(props, "linetype", ppath, 255) : null,
                        weight, scale, visible, appearance.ColorRgb, appearance.Transparency)));
                    break;
                case "trim_curve":
                case "extend_curve":
                case "offset_curve":
                    // Only offset_curve has a native mode checked here. trim_curve and
                    // extend_curve arrive here only when the earlier native check returned false.
                    if (name == "offset_curve" && NativeContourOffsetValidation341.NativeMode(edit, path))
                        { edits.Add(NativeContourOffsetValidation341.Parse(edit, path, handles)); break; }
                    var contour = ParseContourEdit(edit, path, handles);
                    edits.Add(contour);
                    // Boundaries referenced by the contour spec get the same erased-handle
                    // ordering check as native finishing boundaries.
                    foreach (var boundary in EditReferences.Boundaries(contour))
                    {
                        if (erased.Contains(boundary))
                            throw Invalid(path + ".boundary_handles", "An earlier operation erases this boundary.", "INVALID_OPERATION_ORDER");
                        allHandles.Add(boundary);
                        carrierTotal++;
                    }
                    // Only trim_curve consumes its source curve. After an extend_curve or
                    // offset_curve, later operations may still target the source.
                    if (name == "trim_curve") erased.Add(handles[0]);
                    addedHandles += name == "trim_curve" ? 2 : name == "offset_curve" ? 1 : 0;
                    break;
                case "fillet_curves":
                case "chamfer_curves":
                    edits.Add(IndependentContourCornersValidation343.Parse(edit, path, handles, name)); break;
                case "offset_solid":
                    edits.Add(ParseSolidOffset353(edit, path, handles)); break;
                case "fillet_solid":
                case "chamfer_solid":
                case "shell_solid":
                    edits.Add(ParseSolidFinishingEdit(edit, path, handles, name)); break;
                case "offset_faces":
                case "extrude_faces":
                case "presspull_faces":
                case "transform_faces":
                case "remove_faces":
                case "taper_faces":
                case "extrude_faces_along_path":
                    edits.Add(ParseFaceEdit(edit, path, handles, name)); break;
                case "transform_solid":
                    edits.Add(ParseSolidEdit(edit, path, handles)); break;
                case "set_dimension_format":
                    edits.Add(ParseDimensionFormat(edit, path, handles)); break;
                case "set_dimension_display":
                case "set_dimension_definition":
                    edits.Add(DimensionEditingValidation341.Parse(edit, path, handles)); break;
                case "set_dimension_text_position":
                    edits.Add(ParseDimensionTextPosition(edit, path, handles)); break;
                case "associate_dimension":
                case "update_dimension_association":
                case "detach_dimension_association":
                    edits.Add(DimensionAssociationValidation385.Parse(edit, path, handles, name)); break;
                case "set_hatch_pattern":
                    var hatchPattern = ParseHatchPattern(edit, path, handles);
                    edits.Add(hatchPattern); break;
                case "set_hatch_properties":
                    edits.Add(ParseHatchProperties(edit, path, handles)); break;
                case "set_hatch_fill":
                    edits.Add(HatchFillValidation377.Parse(edit, path, handles)); break;
                case "set_hatch_association":
                    edits.Add(HatchAssociationValidation358.Parse(edit, path, handles)); break;
                case "erase":
                    Shape(edit, path, ["operation", "handles"]);
                    // Every listed handle joins the erased set, so a later operation naming any of
                    // them fails.
                    erased.UnionWith(handles);
                    edits.Add(new EraseSpec(handles));
                    break;
                case "copy_transform_2d":
                    edits.Add(ParseCopyTransform407(edit, path, handles)); break;
                case "set_draw_order":
                    edits.Add(DrawOrderValidation407.Parse(edit, path, handles));
                    break;
                case "transform_point_cloud":
                    edits.Add(ParsePointCloudPlacement(edit, path, handles)); break;
                case "polar_repeat":
                    edits.Add(ParsePolarRepeat407(edit, path, handles)); break;
                case "set_legacy_polyline":
                    edits.Add(ParseLegacyPolyline408(edit, path, handles)); break;
                case "set_polyline_vertices":
                    var polylineVertices = ParsePolylineVertices(edit, path, handles);
                    edits.Add(polylineVertices);
                    break;
                case "set_polyline_geometry":
                case "set_polyline_corners":
                case "reverse_polyline":
                    var polyline = ParsePolylineTopology(edit, path, handles, name);
                    edits.Add(polyline);
                    break;
                case "explode_native":
                    edits.Add(NativeExplodeValidation386.Parse(edit, path, handles));
                    break;
                case "move":
                case "copy":
                    // move and copy accept the same members and share parsing. They differ only in
                    // which spec is built.
                    Shape(edit, path, ["operation", "handles", "displacement", "workplane"]);
                    var displacement = Point(edit, "displacement", path);
                    if (name == "copy") addedHandles += handles.Length;
                    edits.Add(name == "copy"
                        ? new CopySpec(handles, displacement, PlaneCurveTransforms394.Parse(edit))
                        : new MoveSpec(handles, displacement, PlaneCurveTransforms394.Parse(edit)));
                    break;
                case "rotate":
                    Shape(edit, path, ["operation", "handles", "center", "angle", "workplane"]);
                    // The angle bounds passed are -2π to 2π, about ±6.283. An angle of 3π/2 (about
                    // 4.712) is in range, and 7 is not.
                    edits.Add(new RotateSpec(handles, Point(edit, "center", path),
                        Number(Required(edit, "angle", path), path + ".angle", -2 * Math.PI, 2 * Math.PI),
                        PlaneCurveTransforms394.Parse(edit)));
                    break;
                case "scale":
                    Shape(edit, path, ["operation", "handles", "center", "factor", "workplane"]);
                    edits.Add(new ScaleSpec(handles, Point(edit, "center", path),
                        Number(Required(edit, "factor", path), path + ".factor", .000001, 1_000_000),
                        PlaneCurveTransforms394.Parse(edit)));
                    break;
                case "mirror":
                    var mirror = ParseMirror2d(edit, path, handles);
                    edits.Add(mirror);
                    if (mirror.Copy) addedHandles += handles.Length;
                    break;
                case "boolean_region": edits.Add(ParseRegionBooleanEdit(edit, path, handles)); break;
                case "stretch_curve":
                    // Only the presence of selection_window is tested, not its value, to choose
                    // the window-based stretch parser.
                    if (edit.TryGetProperty("selection_window", out _))
                    {
                        edits.Add(NativeWindowStretchValidation387.Parse(edit, path, handles));
                        break;
                    }
                    edits.Add(NativeStretchValidation345.Parse(edit, path, handles)); break;
                case "set_curve_geometry":
                    var curveGeometry = ParseCurveGeometry(edit, path, handles);
                    edits.Add(curveGeometry); break;
                case "replace_solid":
                    edits.Add(ParseSolidReplacement409(edit, path, handles)); break;
                case "boolean_solid":
                    edits.Add(ParseSolidBooleanEdit(edit, path, handles)); break;
                case "imprint_solid":
                    edits.Add(ParseSolidImprint393(edit, path, handles)); break;
                case "slice_solid":
                    edits.Add(ParseSolidSlice(edit, path, handles)); break;
                case "separate_solid":
                    Shape(edit, path, ["operation", "handles"]);
                    edits.Add(new SeparateSolidSpec(handles)); break;
                case "drill_solid":
                    edits.Add(ParseSolidDrill(edit, path, handles)); break;
                case "replace_text":
                    var replace = ParseReplaceText(edit, path, handles);
                    edits.Add(replace); break;
                case "insert_table_rows":
                case "insert_table_columns":
                case "delete_table_rows":
                case "delete_table_columns":
                case "merge_table_cells":
                case "unmerge_table_cells":
                case "set_table_cell_text":
                case "set_table_cell_format":
                    edits.Add(TableEditingValidation.Parse(edit, path, handles));
                    break;
                case "set_table_cell_value":
                case "set_table_style":
                    edits.Add(TableValueEditingValidation336.Parse(edit, path, handles)); break;
                case "edit_table_contents":
                    edits.Add(TableContentsValidation364.Parse(edit, path, handles)); break;
                case "set_table_cell_formula":
                    edits.Add(TableFormulaValidation343.Parse(edit, path, handles)); break;
                case "fill_table_formula_range":
                    edits.Add(TableFormulaRangeValidation350.Parse(edit, path, handles)); break;
                case "resize_table":
                    var size = ParseTableSize(edit, path, handles);
                    edits.Add(size); break;
                case "set_table_cell_layout":
                    edits.Add(TableCellLayoutValidation340.Parse(edit, path, handles)); break;
                case "set_table_grid_layout":
                    edits.Add(TableGridLayoutValidation341.Parse(edit, path, handles)); break;
                case "replace_table_text":
                    var tableText = ParseTableText(edit, path, handles);
                    edits.Add(tableText); break;
                case "replace_mtext":
                    var mtext = ParseReplaceMText(edit, path, handles);
                    edits.Add(mtext); break;
                case "set_mtext_format":
                    var format = ParseMTextFormat(edit, path, handles);
                    edits.Add(format); break;
                case "set_text_format":
                    edits.Add(TextFormatValidation442.Parse(edit, path, handles)); break;
                case "set_mleader_vertices":
                    edits.Add(MLeaderGeometryValidation388.Parse(edit, path, handles)); break;
                case "set_mleader_instance":
                    edits.Add(MLeaderInstanceValidation442.Parse(edit, path, handles)); break;
                case "edit_mleader_topology":
                    edits.Add(MLeaderTopologyValidation431.Parse(edit, path, handles)); break;
                case "replace_mleader_text":
                    var leaderText = ParseMLeaderText(edit, path, handles);
                    edits.Add(leaderText); break;
                case "replace_dimension_text":
                    var dimension = ParseDimensionText(edit, path, handles);
                    edits.Add(dimension); break;
                case "set_tolerance":
                    edits.Add(ExtendedAnnotationValidation356.ParseTolerance(edit, path, handles)); break;
                case "set_wipeout_boundary":
                    edits.Add(WipeoutValidation431.ParseEdit(edit, path, handles)); break;
                case "set_point_position":
                    edits.Add(ParsePointPosition408(edit, path, handles)); break;
                case "set_dimension_line":
                    var dimensionLine = ParseDimensionLine(edit, path, handles);
                    edits.Add(dimensionLine);
                    break;
                case "set_hatch_boundary":
                    edits.Add(HatchBoundaryValidation349.Parse(edit, path, handles)); break;
                // Unknown names stop the whole request; no operation after this one is parsed.
                default: throw Invalid(path + ".operation", "Unknown edit operation. Read the published modify_entities schema or its exact operation guidance before writing.");
            }
        }
        // Each rule of this form checks that the batch holds exactly one edit whenever any edit of
        // the given kind appears. Because the list is never empty, a Count other than 1 means
        // other operations are present.
        if (edits.Any(edit => edit is ContourAssemblySpec) && edits.Count != 1)
            throw Invalid("$.operations", "Contour assembly/split/explode must be the only operation in its request; use returned handles in the next request.");
        if (edits.Any(edit => edit is SliceSolidSpec or SeparateSolidSpec) && edits.Count != 1)
            throw Invalid("$.operations", "Solid slicing must be the sole operation; use returned pieces in subsequent edits.");
        if (edits.Any(edit => edit is SolidImprintEditSpec393) && edits.Count != 1)
            throw Invalid("$.operations", "Native solid imprint must be the sole operation; read fresh topology before a later face edit.");
        if (edits.Any(edit => edit is SolidReplacement409) && edits.Count != 1)
            throw Invalid("$.operations", "Native solid replacement must be the sole operation; the source is a read-only input.");
        if (edits.Any(edit => edit is SolidBooleanEditSpec) && edits.Count != 1)
            throw Invalid("$.operations", "In-place solid boolean must be the sole operation; tool shapes are read-only inputs.");
        if (edits.Any(edit => edit is TableEditingSpec) && edits.Count != 1)
            throw Invalid("$.operations", "Native table lifecycle/format edit requires one operation and its current table_token; read the next token after commit.");
        // One combined rule for model history and placement specs: any one of these types must be
        // the only edit in the request.
        if (edits.Any(edit => edit is ModelManufacturingEdit or ModelFeatureExtrusionSpec or
            ModelPatternSpec or ModelPatternElementSpec or ModelShellSpec or
            ModelShellThicknessSpec or ModelFeatureSuppressionSpec or
            ModelRebuildSpec419 or ModelEdgeFeatureSpec or ModelPlacementEdit or
            ModelRevolutionEdit) && edits.Count != 1)
            throw Invalid("$.operations", "Native history or placement operation must be the only operation in its request.");
        // Unlike the sole-operation rules, this allows several sketch edits together, but forbids
        // mixing them with any edit of another kind.
        if (edits.Any(edit => edit is ModelSketchEdit) &&
            edits.Any(edit => edit is not ModelSketchEdit))
            throw Invalid("$.operations", "A model sketch batch requires only sketch edits and no other operations.");
        if (edits.Any(edit => edit is SketchConstraintsEdit) && edits.Count != 1)
            throw Invalid("$.operations", "Sketch constraints must be the only operation in the request.");
        if (edits.Any(edit => edit is DrawingCircleEdit) && edits.Count != 1)
            throw Invalid("$.operations", "A drawing driver or linked extrusion must be the only operation in the request.");
        if (edits.Any(edit => edit is DrawingProfileEdit) && edits.Count != 1)
            throw Invalid("$.operations", "A drawing profile/constraint operation must be the only operation in the request.");
        if (edits.Any(edit => edit is ModelUserVariableEdit) && edits.Count != 1)
            throw Invalid("$.operations", "Creating a document variable must be the only operation.");
        if (edits.Any(edit => edit is ModelParameterNameEdit) && edits.Count != 1)
            throw Invalid("$.operations", "Parameter naming must be the only operation in the request.");
        if (edits.Any(edit => edit is SolidFaceEditSpec) && edits.Count != 1)
            throw Invalid("$.operations", "Face edits require a fresh topology snapshot between operations.");
        // Machining edits are solid finishing, solid offset and solid drill. For each one, no
        // other edit may list the machined solid, which is that edit's first handle.
        // ReferenceEquals excludes only the edit itself, so two machining edits on the same solid
        // both fail.
        foreach (var machining in edits.Where(edit =>
            edit is SolidFinishingEditSpec or SolidOffsetEdit353 or SolidDrillEditSpec))
        {
            if (edits.Any(other => !ReferenceEquals(other, machining) &&
                    other.Handles.Contains(machining.Handles[0], StringComparer.Ordinal)))
                throw Invalid("$.operations",
                    "A machined solid cannot have another edit in the same batch; inspect its geometry after commit.",
                    "INVALID_OPERATION_ORDER");
        }
        // The per-type Batch checks receive the finished list. They run only after the
        // sole-operation and machining rules above have passed, so those errors are reported
        // first.
        DrawOrderValidation407.Batch(edits);
        DynamicBlockPropertiesValidation.Batch(edits);
        HatchPropertiesValidation.Batch(edits);
        HatchFillValidation377.Batch(edits);
        NativeExplodeValidation386.Batch(edits);
        DimensionAssociationValidation385.Batch(edits);
        HatchBoundaryValidation349.Batch(edits);
        HatchAssociationValidation358.Batch(edits);
        MTextFormatValidation.Batch(edits);
        TextFormatValidation442.Batch(edits);
        MLeaderInstanceValidation442.Batch(edits);
        TableContentsValidation364.Batch(edits);
        TableValueEditingValidation336.Batch(edits);
        TableCellLayoutValidation340.Batch(edits);
        TableGridLayoutValidation341.Batch(edits);
        DimensionEditingValidation341.Batch(edits);
        // Counts the edits that share at least one handle with this frame. The frame's own handles
        // are nonempty, so it always counts itself; any other edit that touches the same handles
        // raises the count above 1 and throws.
        foreach (var frame in edits.OfType<ToleranceEdit356>())
            if (edits.Count(edit => edit.Handles.Intersect(frame.Handles, StringComparer.Ordinal).Any()) != 1)
                throw new DomainException("INVALID_OPERATION_ORDER",
                    "Each tolerance frame requires its own operation only in this request.",
                    false, null);
        NativeContourOffsetValidation341.Batch(edits);
        NativeContourFinishingValidation342.Batch(edits);
        IndependentContourCornersValidation343.Batch(edits);
        LegacyPolylineValidation408.Batch(edits);
        TableFormulaValidation343.Batch(edits);
        TableFormulaRangeValidation350.Batch(edits);
        RegionBooleanValidation.Batch(edits);
        ModelFeatureRevolutionValidation.Batch(edits);
        ModelProfileLifecycleValidation340.Batch(edits);
        ModelSketchLifecycleValidation362.Batch(edits);
        NativeStretchValidation345.Batch(edits);
        MLeaderGeometryValidation388.Batch(edits);
        ModelFeatureReorderValidation345.Batch(edits);
        ModelFeatureDeletionValidation378.Batch(edits);
        ModelSketchConstraintParameterValidation379.Batch(edits);
        ModelSketchConstraintRemovalValidation430.Batch(edits);
        ModelSketchVisibilityValidation436.Batch(edits);
        MLeaderTopologyValidation431.Batch(edits);
        WipeoutValidation431.Batch(edits);
        AssociativeArrayValidation431.Batch(edits);
        ModelProfileRebindValidation349.Batch(edits);
        ModelDatumPlaneValidation353.Batch(edits);
        ModelDatumPlaneRevisionValidation354.Batch(edits);
        ModelProfileRegionsValidation350.Batch(edits);
        ModelProfileElementsValidation358.Batch(edits);
        ModelExtrusionExtentsValidation351.Batch(edits);
        // Body-name checks run last among the edit-list checks, after every per-type Batch check.
        CheckModelBodyNames(edits);
        // The revision is rebuilt from the parsed number, so leading zeros are dropped: "007" is
        // stored as "7". The edit list is copied into an array in request order.
        var args = new ModifyArguments(
            bridge, document, parsedRevision.ToString(CultureInfo.InvariantCulture), operation, units, [.. edits])
        { TargetSpace = WriteSpace.Parse(value) };
        // Check takes the fully built arguments, so it runs after TargetSpace has been assigned
        // and can compare the target space with the parsed edits.
        WriteSpace.Check(args);
        return args;
    }
}
