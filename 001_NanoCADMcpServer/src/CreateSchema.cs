/*
 * Builds the JSON Schema for a create request as a System.Text.Json node tree and returns it as a
 * JsonElement. The root object carries bridge, document and operation ids, an expected revision, a
 * target space, fixed millimeter units and an entities array. Each entity must match exactly one
 * branch of a oneOf list. Input fills that list step by step, using small factory helpers (Text,
 * Number, Point, Object, Entity) and branches built by other schema classes. Some Solid3d branches
 * are deep-cloned from modelExtrusion and some are changed after they are added, so statement
 * order inside Input decides what each branch finally contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer
{
  internal static class CreateSchema
  {
    /// <summary>
    /// Used for the box, cylinder, frustum, wedge and pyramid branches. Their "center" is never
    /// marked required, so the oneOf added here needs exactly one of center or base_frame. For
    /// example, a box with both is rejected, and a box with neither is also rejected.
    /// </summary>
    static void AllowStockBase(JsonObject primitive) => AllowBaseFrame(primitive, "center", "WCS center of the stock base and its perpendicular local unit X/Y axes. Height increases in X cross Y. Supply this frame or the WCS mass center.");
    /// <summary>
    /// Adds base_frame as an allowed property, so additionalProperties=false does not reject it. It
    /// then replaces any existing oneOf on the shape. Because oneOf demands exactly one match,
    /// supplying both legacyField and base_frame fails. The legacy field must therefore be passed
    /// to Entity as optional, or base_frame alone could never validate. The shape must already have
    /// a "properties" object.
    /// </summary>
    static void AllowBaseFrame(JsonObject shape, string legacyField, string description)
    {
      var frame = WorkplaneSchema.Input();
      frame["description"] = description;
      shape["properties"]!["base_frame"] = frame;
      shape["oneOf"] = new JsonArray(
        new JsonObject { ["required"] = new JsonArray(legacyField) },
        new JsonObject { ["required"] = new JsonArray("base_frame") });
    }
    /// <summary>
    /// Nonempty string of at most max characters. A caller that needs empty strings must override
    /// minLength afterwards, as paragraphText does.
    /// </summary>
    static JsonObject Text(int max) => new() { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = max };
    /// <summary>
    /// Inclusive bounds, defaulting to ±1e9. Number(1e-9) therefore accepts only values from 1e-9
    /// to 1e9. Each call returns a new object, because callers later remove "maximum" or set a
    /// description on it.
    /// </summary>
    static JsonObject Number(double min = -1e9, double max = 1e9) => new() { ["type"] = "number", ["minimum"] = min, ["maximum"] = max };
    /// <summary>
    /// Exactly two numbers, each within ±1e9. A new instance on each call, because a JsonNode can
    /// have only one parent and reusing one instance in two places would throw.
    /// </summary>
    static JsonObject Point() => new() { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = Number(), ["description"] = "Coordinate pair in millimeters. WCSXY/Z0 by default; for Line/Circle/Arc/Ellipse/Spline/Polyline with workplane, coordinates are local to that frame." };
    /// <summary>
    /// Closed object: any property not listed fails validation. The required names are cast to
    /// JsonNode so that the JsonArray params constructor receives nodes rather than strings.
    /// </summary>
    static JsonObject Object(JsonObject properties, params string[] required) => new()
    {
      ["type"] = "object", ["additionalProperties"] = false,
      ["properties"] = properties, ["required"] = new JsonArray(required.Select(static s => (JsonNode)JsonValue.Create(s)).ToArray())
    };
    /// <summary>
    /// Each tuple is (property name, schema, required). Properties are written in the order type,
    /// layer, optional workplane, then the fields. A field with an existing name overwrites the
    /// earlier schema through the indexer. "type" is always required. layer is optional and
    /// defaults to "0".
    /// </summary>
    static JsonObject Entity(string kind, params (string, JsonObject, bool)[] fields)
    {
      var layer = Text(255);
      layer["default"] = "0";
      // The const kind is what tells the oneOf branches apart: a request with type "Circle" can
      // only satisfy Circle branches.
      var primitiveFields = new JsonObject { ["type"] = new JsonObject { ["type"] = "string", ["const"] = kind } };
      primitiveFields["layer"] = layer;
      // Only these six planar curve kinds get an optional workplane. The same test at 46 attaches
      // the shared description to them.
      if (kind is "Line" or "Circle" or "Arc" or "Ellipse" or "Spline" or "Polyline")
        primitiveFields["workplane"] = WorkplaneSchema.Input();
      var required = new List<string> { "type" };
      foreach (var field in fields)
      {
        primitiveFields[field.Item1] = field.Item2;
        if (field.Item3)
          required.Add(field.Item1);
      }
      // Wraps the collected properties as a closed object.
      var schema = Object(primitiveFields, required.ToArray());
      // Other kinds get no description here. Many callers set their own description after Entity
      // returns.
      if (kind is "Line" or "Circle" or "Arc" or "Ellipse" or "Spline" or "Polyline")
        schema["description"] = "Planar source geometry; coordinate pairs and vectors are local to optional workplane, otherwise WCSXY/Z0. No projection or UCS change. Arc start/sweep, Ellipse parameters and polyline bulges use the frame normal; Spline retains its complete native creation grammar.";
      return schema;
    }
    /// <summary>
    /// Builds a fresh tree on every call, so nothing is shared between returned schemas.
    /// </summary>
    public static JsonElement Input()
    {
      // Length is capped at 36, the length of a canonical hyphenated UUID.
      static JsonObject Id() { var s = Text(36); s["format"] = "uuid"; return s; }
      // Requires at least min coordinate pairs, with no upper bound on the count.
      static JsonObject Points(int min) => new() { ["type"] = "array", ["minItems"] = min, ["items"] = Point() };
      // Narrower than Point: ±1e6 instead of ±1e9. Used for the angular and ordinate dimension
      // points.
      static JsonObject DimensionPoint() => new()
      {
        ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2,
        ["items"] = Number(-1e6, 1e6),
        ["description"] = "WCS XY millimeters, Z=0; coordinates within +/-1000000."
      };
      // Model-space XYZ within ±1e6, used for sketch planes and region_point.
      static JsonObject ModelXyz() => new()
      {
        ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
        ["items"] = Number(-1e6, 1e6)
      };
      // Local XY within ±1e6, used for model_extrusion circle and polygon profiles.
      static JsonObject ModelXy() => new()
      {
        ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2,
        ["items"] = Number(-1e6, 1e6)
      };
      // The schema only bounds each component to [-1, 1]. Unit length and perpendicularity appear
      // only in the description text.
      static JsonObject UnitAxis() => new()
      {
        ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = Number(-1, 1),
        ["description"] = "Unit WCS vector, perpendicular to the other in-plane axis; no implicit scaling."
      };
      // Full ±1e9 range per component. Used for solid transforms, drilling and sweep paths.
      static JsonObject Xyz() => new()
      {
        ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
        ["items"] = Number(), ["description"] = "WCS XYZ coordinates in millimeters."
      };
      // Only the component range is checked here, so [0,0,0] passes the schema. The nonzero
      // requirement appears only in the description.
      static JsonObject Direction() => new()
      {
        ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
        ["items"] = Number(), ["description"] = "Nonzero WCS direction vector; normalized by the bridge, magnitude at least 1e-9."
      };
      // Decimal text with 1 to 19 digits, no sign and no leading zero. For example, "42" passes
      // while "042" and "0" fail.
      static JsonObject NativeId() => new()
      {
        ["type"] = "string", ["pattern"] = "^[1-9][0-9]{0,18}$",
        ["description"] = "Canonical positive Int64 ID from the current source topology."
      };
      // Arc start angle in [0, 2π). Number would make 2π inclusive, so the maximum is removed and
      // replaced with exclusiveMaximum: 0 passes, 2π fails.
      var angle = Number(0, System.Math.PI * 2);
      angle.Remove("maximum");
      angle["exclusiveMaximum"] = System.Math.PI * 2;
      // Arc sweep runs from 1e-9 up to but excluding 2π, so a full-circle sweep cannot be given as
      // an Arc.
      var sweep = Number(1e-9, System.Math.PI * 2);
      sweep.Remove("maximum");
      sweep["exclusiveMaximum"] = System.Math.PI * 2;
      // Used only for Text, which defaults to "Standard". The MText text_style at 156 is a
      // separate required field without a default.
      var style = Text(255);
      style["default"] = "Standard";
      // The revision is sent as a string of 1 to 20 digits. Twenty digits is enough for the
      // largest UInt64 value.
      var expectedRevision = Text(20);
      expectedRevision["pattern"] = "^[0-9]{1,20}$";
      // Line comes from its own builder. Circle and Arc centers, and each polyline vertex, are
      // wrapped by NativeCurveSnapSchema.WithPointAlternative using the named point field.
      // Polyline vertices are closed objects needing at least "point", with an optional bulge
      // within ±1000. The last three entries come from the MLeader and construction-curve schema
      // classes.
      var create = new JsonArray
      {
        Line(),
        NativeCurveSnapSchema.WithPointAlternative(Entity("Circle", ("center", Point(), true), ("radius", Number(1e-9), true)), "center"),
        NativeCurveSnapSchema.WithPointAlternative(Entity("Arc", ("center", Point(), true), ("radius", Number(1e-9), true), ("start_angle", angle, true), ("sweep_angle", sweep, true)), "center"),
        Entity("Polyline",
          ("vertices", new JsonObject
          {
            ["type"] = "array", ["minItems"] = 2,
            ["items"] = NativeCurveSnapSchema.WithPointAlternative(Object(
              new JsonObject
              {
                ["point"] = Point(),
                ["bulge"] = Number(-1000, 1000)
              }, "point"), "point"),
            ["description"] = "Ordered vertices. Each outgoing bulge belongs to that vertex, including the last-to-first segment when closed. Two distinct vertices may close a non-retracing circular segment or lens."
          }, true),
          ("closed", new JsonObject { ["type"] = "boolean", ["default"] = false }, false)),
        Entity("Text", ("text", Text(4096), true), ("position", Point(), true), ("height", Number(1e-9), true), ("text_style", style, false), ("format", TextFormatSchema442.CreateFormat(), false)), MLeaderInstanceSchema442.Create(), ConstructionCurveSchema443.Create("Ray"), ConstructionCurveSchema443.Create("Xline")
      };
      // MText paragraphs may be empty strings, such as blank lines, so minLength is lowered from 1
      // to 0. The 2048 cap stays.
      var paragraphText = Text(2048);
      paragraphText["minLength"] = 0;
      // Only the count floor and the [0,1] range are enforced here. Worked example: degree 3 with
      // 4 controls needs 4+3+1 = 8 knots, i.e. [0,0,0,0,1,1,1,1].
      var knots = new JsonObject
      {
        ["type"] = "array", ["minItems"] = 4, ["items"] = Number(0, 1),
        ["description"] = "Clamped knot vector: count=controls+degree+1, degree+1 zeros and ones, ordered internal knots with multiplicity<=degree; distinct knots at least1e-6 apart."
      };
      // Required field, but it may be an empty array. Each weight is bounded to 0.01..100.
      var weights = new JsonObject
      {
        ["type"] = "array", ["items"] = Number(0.01, 100),
        ["description"] = "Empty for nonrational; otherwise exactly one positive weight per control. No automatic normalization."
      };
      // The minimum counts fit together: degree 1 with the minimum of 2 control points needs 2+1+1
      // = 4 knots, which matches knots minItems 4.
      create.Add(Entity("Spline",
        ("degree", new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 5 }, true),
        ("control_points", new JsonObject
        {
          ["type"] = "array", ["minItems"] = 2, ["items"] = Point(),
          ["description"] = "At least degree+1 controls. Neighboring controls and open endpoints at least1e-6 mm apart. Closed curves require at least4 controls and exactly repeated first/last control. WCS XY; no fit or unclamped periodic input."
        }, true),
        ("knots", knots, true),
        ("weights", weights, true),
        ("closed", new JsonObject { ["type"] = "boolean", ["default"] = false }, false)));
      // Reuses the Point shape, but replaces its description to say it is a vector from center,
      // not an endpoint.
      var majorAxis = Point();
      majorAxis["description"] = "WCS XY major-axis vector from center, not an endpoint; length0.001..1e6 mm, minor radius at least0.001 mm.";
      // Same [0, 2π) treatment as angle. sweepParameter below keeps its inclusive 2π maximum, so a
      // full ellipse passes the schema, unlike a full Arc.
      var startParameter = Number(0, Math.PI * 2);
      startParameter.Remove("maximum");
      startParameter["exclusiveMaximum"] = Math.PI * 2;
      var sweepParameter = Number(1e-6, Math.PI * 2);
      sweepParameter["description"] = "Parametric sweep in radians, not polar angle. Full2pi requires start0; partial sweep must be at least1e-6 below2pi.";
      create.Add(Entity("Ellipse",
        ("center", Point(), true), ("major_axis", majorAxis, true), ("radius_ratio", Number(0.01, 1), true),
        ("start_parameter", startParameter, true), ("sweep_parameter", sweepParameter, true)));
      // At least one paragraph is needed. Each paragraph may be empty because of paragraphText.
      var paragraphs = new JsonObject
      {
        ["type"] = "array", ["minItems"] = 1, ["items"] = paragraphText
      };
      // MText bounds are narrower than Text: height 0.1..10000, width 1..1e6, and text_style is
      // required without a default.
      create.Add(Entity("MText", ("paragraphs", paragraphs, true), ("position", Point(), true),
        ("height", Number(0.1, 10000), true), ("width", Number(1, 1e6), true), ("text_style", Text(255), true)));
      // Emits one Dimension branch per kind. The kind const keeps the four apart, and every
      // iteration builds fresh nodes.
      foreach (string kind in new[] { "aligned", "rotated", "radial", "diametric" })
      {
        // Common to all four kinds. Only text_override is optional.
        var dimensionFields = new List<(string, JsonObject, bool)>
        {
          ("kind", new JsonObject { ["type"] = "string", ["const"] = kind }, true),
          ("dimension_style", Text(255), true), ("text_override", Text(4096), false)
        };
        // aligned and rotated both take two extension-line points and a dimension-line point.
        // rotated also requires an angle in [0, 2π).
        if (kind is "aligned" or "rotated")
        {
          dimensionFields.Add(("xline1", Point(), true)); dimensionFields.Add(("xline2", Point(), true));
          dimensionFields.Add(("dimline_point", Point(), true));
          if (kind == "rotated")
            dimensionFields.Add(("rotation", new JsonObject { ["type"] = "number", ["minimum"] = 0, ["exclusiveMaximum"] = Math.PI * 2 }, true));
        }
        else
        {
          // The ternaries pick the two point names: radial uses center and chord_point, diametric
          // uses chord_point and far_chord_point.
          dimensionFields.Add(((kind == "radial" ? "center" : "chord_point"), Point(), true));
          dimensionFields.Add(((kind == "radial" ? "chord_point" : "far_chord_point"), Point(), true));
          // Optional and may be zero.
          dimensionFields.Add(("leader_length", Number(0, 1e9), false));
        }
        // The association schema is chosen per kind by DimensionAssociationSchema385.Bindings.
        dimensionFields.Add(("associations", DimensionAssociationSchema385.Bindings(kind), false));
        create.Add(Entity("Dimension", dimensionFields.ToArray()));
      }
      // Sheet-view dimensions that refer to visible geometry by index instead of coordinates.
      foreach (string kind in new[] { "projected_aligned", "projected_diametric", "projected_radial", "projected_arc_length", "projected_angular" })
      {
        // Aligned selects by line_index, the others by arc_index. The required flag is true only
        // for diametric, radial and arc_length. For aligned and angular, the oneOf added below
        // decides between this selector and an alternative.
        string selector = kind == "projected_aligned" ? "line_index" : "arc_index";
        // Used only in the selector's description text.
        string member = kind == "projected_aligned" ? "Line" : kind == "projected_diametric" ? "full circle" : kind == "projected_radial" ? "circle or finite circular arc" : "finite non-full circular arc";
        var point = Point();
        // projected_aligned keeps the default Point description.
        if (kind is "projected_diametric" or "projected_radial") point["description"] = "XY text position outside the circle on the active paper sheet.";
        else if (kind is "projected_arc_length" or "projected_angular")
          point["description"] = "XY dimension-arc placement in the selected circular arc sector on the active paper sheet.";
        // The kind const here has no "type" keyword. The const alone still restricts the value.
        // view_handle accepts 1 to 16 hex digits.
        var projected = Entity("Dimension", ("kind", new JsonObject { ["const"] = kind }, true),
          ("view_handle", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }, true),
          (selector, new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = int.MaxValue,
            ["description"] = $"Current visible {member} index from get_drawing_views." }, kind != "projected_angular" && kind != "projected_aligned"),
          ("dimline_point", point, true));
        // projected_angular also receives this text, but its description is replaced again at 233.
        if (kind is "projected_radial" or "projected_arc_length" or "projected_angular")
          projected["description"] = "Create an associative native DWG dimension from the actual visible circular primitive in " +
            $"an ordinary auto-updating Paper view of one local body, including 1:1 and scaled Paper views " +
            "(native DScale is the denominator). " +
            (kind == "projected_radial" ? "Measure the native radius of a full circle or finite circular arc. " :
              kind == "projected_arc_length" ? "Measure the length of the selected finite non-full circular arc. " :
              "Measure the angle subtended by the selected finite non-full circular arc. ") +
            "Use arc_index from the current get_drawing_views geometry page and place dimline_point in sheet XY. " +
            "Native original-view parameters retain the association; this does not invent a 3D source-edge key. " +
            "No independent defining coordinates, generic _snap inputs, workplane, text override or dimension_style is accepted. " +
            "Create projected dimensions as their own group. Native preflight verifies the actual primitive, source/owner and placement. No implicit save.";
        // Aligned supports a second mode, two distinct circle markers. The oneOf makes line_index
        // and circle_center_markers mutually exclusive: giving both, or neither, fails.
        if (kind == "projected_aligned")
        {
          projected["properties"]!["circle_center_markers"] = new JsonObject
          {
            ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["uniqueItems"] = true,
            ["items"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = int.MaxValue },
            ["description"] = "Two visible full-circle GS markers on this ordinary Paper view. Each must retain its own native center reference."
          };
          projected["oneOf"] = new JsonArray(
            new JsonObject { ["required"] = new JsonArray("line_index") },
            new JsonObject { ["required"] = new JsonArray("circle_center_markers") });
          // Replaces the entity description for the aligned kind only.
          projected["description"] = "Dimension one visible straight line using line_index, or the distance between " +
            "two distinct projected hole centers with circle_center_markers in an ordinary Paper view. Supply an off-axis " +
            "dimline_point. Circle centers require verified native center snaps on both actual markers.";
        }
        // Angular mode chooses between one arc_index and a pair of distinct line_indices. The
        // oneOf rejects both together and rejects neither.
        if (kind == "projected_angular")
        {
          projected["properties"]!["line_indices"] = new JsonObject
          {
            ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["uniqueItems"] = true,
            ["items"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = int.MaxValue },
            ["description"] = "Two distinct current visible projected lines sharing one endpoint in this Paper view; " +
              "the first line anchors the common vertex."
          };
          projected["oneOf"] = new JsonArray(
            new JsonObject { ["required"] = new JsonArray("arc_index") },
            new JsonObject { ["required"] = new JsonArray("line_indices") });
          // Reaches the shared point node through the properties path, so this overrides the
          // description set at 188.
          projected["properties"]!["dimline_point"]!["description"] = "Paper XY point strictly inside the intended angular sector.";
          projected["description"] = "Create an associative angular dimension on one ordinary auto-updating Paper view, including 1:1 and scaled " +
            "views. Supply exactly one selector from the current original-view geometry: arc_index for a finite circular arc, " +
            "or line_indices for two straight rays with a common endpoint. The second mode binds the two outer ends and the first line's common endpoint. " +
            "Place dimline_point strictly inside the desired sector. Native verification reads the resident view anchor identities and measured sector for a two-line angle.";
        }
        // Added after all per-kind changes, so each branch's final form is what enters the list.
        create.Add(projected);
      }
      // Coordinate-defined dimensions. All their points use DimensionPoint's ±1e6 bound.
      foreach (string kind in new[] { "angular_3point", "angular_2line", "ordinate" })
      {
        // Shorter override limit (256) than the 4096 used by the earlier dimension kinds. A new
        // node is built each iteration.
        var txt = Text(256);
        txt["description"] = "Optional plain prefix/suffix around one <> measurement token; default <>. No fields or formatting.";
        var fields = new List<(string, JsonObject, bool)> { ("kind", new JsonObject { ["const"] = kind }, true), ("dimension_style", Text(255), true), ("text_override", txt, false) };
        // Point counts per kind: angular_3point has 4, angular_2line has 5, ordinate has 3. All
        // are required.
        string[] names = kind == "angular_3point" ? new[] { "center", "xline1", "xline2", "arc_point" } :
          kind == "angular_2line" ? new[] { "xline1_start", "xline1_end", "xline2_start", "xline2_end", "arc_point" } :
          new[] { "origin", "defining_point", "leader_end_point" };
        foreach (string name in names)
          fields.Add((name, DimensionPoint(), true));
        // Only ordinate has an axis field, limited to "x" or "y".
        if (kind == "ordinate")
          fields.Add(("axis", new JsonObject
          {
            ["enum"] = new JsonArray("x", "y"),
            ["description"] = "Coordinate measured from explicit origin. Nonzero coordinate and perpendicular leader extension, each at least0.001 mm."
          }, true));
        var schema = Entity("Dimension", fields.ToArray());
        // Ordinal comparison, so the match is culture-independent. It covers both angular kinds.
        if (kind.StartsWith("angular", StringComparison.Ordinal))
        {
          schema["description"] = "Ray/line directions are ordered counterclockwise, angle1e-5..pi-1e-5 radians. Arc point strictly inside that sector " +
            "at radius0.001..1000000. Parallel, reflex and degenerate cases are rejected.";
        }
        create.Add(schema);
      }
      // Adds every branch from ExtendedAnnotationSchema356.Creates, in the order it returns them.
      foreach (var dimension in ExtendedAnnotationSchema356.Creates())
        create.Add(dimension);
      // Needs at least two leader vertices. mleader_style is required, while text_style is
      // optional without a default.
      create.Add(Entity("MLeader", ("vertices", Points(2), true), ("text_position", Point(), true),
        ("text", Text(4096), true), ("text_height", Number(1e-6), true), ("text_style", Text(255), false),
        ("mleader_style", Text(255), true)));
      // The non-true hatch variant is added here. The true variant is added at 276, after the
      // curve branches.
      create.Add(NativeHatchCreateSchema407.Entity(false));
      create.Add(PointSchema408.Create());
      create.Add(FitSplineSchema408.Entity());
      foreach (var curve in CurveCreationSchema441.Creates())
        create.Add(curve);
      create.Add(SmoothPolylineSchema409.Entity());
      create.Add(CurveSplineSchema408.Entity());
      create.Add(NativeHatchCreateSchema407.Entity(true));
      // Polygon hole shape: at least three points, kind const "polygon".
      var boundary = new JsonObject
      {
        ["type"] = "object", ["additionalProperties"] = false,
        ["required"] = new JsonArray("kind", "vertices"),
        ["properties"] = new JsonObject { ["kind"] = new JsonObject { ["const"] = "polygon" }, ["vertices"] = Points(3) }
      };
      // Circular hole shape. The differing kind const lets the holes oneOf match exactly one of
      // the two shapes.
      var circleBoundary = new JsonObject
      {
        ["type"] = "object", ["additionalProperties"] = false,
        ["required"] = new JsonArray("kind", "center", "radius"),
        ["properties"] = new JsonObject
        {
          ["kind"] = new JsonObject { ["const"] = "circle" }, ["center"] = Point(),
          ["radius"] = Number(1e-6)
        }
      };
      // Outer boundary is a polygon of at least three points. holes is optional, but if present it
      // needs at least one item. Pattern is SOLID or ANSI31, with an angle in [0, 2π).
      create.Add(Entity("Hatch",
        ("boundary", Points(3), true),
        ("holes", new JsonObject
        {
          ["type"] = "array", ["minItems"] = 1,
          ["items"] = new JsonObject
          {
            ["oneOf"] = new JsonArray
            {
              boundary,
              circleBoundary
            }
          },
          ["description"] = "Optional exact polygonal or circular voids strictly inside the outer polygon; disjoint, non-touching and non-nested. Complete actual geometry must fit its byte budget; circles use two exact semicircular bulges. Non-associative."
        }, false),
        ("pattern_name", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("SOLID", "ANSI31"), ["default"] = "SOLID" }, false),
        ("pattern_angle", new JsonObject { ["type"] = "number", ["minimum"] = 0, ["exclusiveMaximum"] = System.Math.PI * 2, ["default"] = 0 }, false),
        ("pattern_scale", Number(0.01, 100), false)));
      // Sets the description on this Points call's own item node, so other Points results are
      // unaffected.
      var vertex = Points(3); vertex["items"]!["description"] = "XY vertex in millimeters, local to base_frame or WCS XY at base_z.";
      // "not" excludes the open interval (-0.001, 0.001). For example, 0.0005 fails while -0.001
      // and 0.001 pass. The result is a signed height of at least 0.001 in magnitude.
      var positiveSize = Number(-1e6, 1e6);
      positiveSize["not"] = new JsonObject { ["exclusiveMinimum"] = -0.001, ["exclusiveMaximum"] = 0.001 };
      // base_z is optional so that AllowBaseFrame's oneOf can accept base_frame alone.
      var extrusion = Entity("Solid3d", ("kind", new JsonObject { ["const"] = "extrusion" }, true), ("profile", vertex, true),
        ("base_z", Number(), false), ("height", positiveSize, true));
      AllowBaseFrame(extrusion, "base_z", "Local profile frame. Signed height follows X cross Y; base_z uses positive WCS Z height.");
      // When base_z is present, height must also lie in 0.001..1e6. So height = -5 is rejected
      // with base_z but accepted with base_frame.
      extrusion["if"] = new JsonObject { ["required"] = new JsonArray("base_z") };
      extrusion["then"] = new JsonObject { ["properties"] = new JsonObject { ["height"] = Number(0.001, 1000000) } };
      create.Add(extrusion);
      // Plane, profile, distance and direction are all required at first. The required list and
      // oneOf are rewritten at 367 after the clones below are taken.
      var modelExtrusion = Entity("Solid3d", ("kind", new JsonObject { ["const"] = "model_extrusion" }, true),
        ("plane", Object(new JsonObject { ["origin"] = ModelXyz(), ["x_axis"] = UnitAxis(), ["y_axis"] = UnitAxis() }, "origin", "x_axis", "y_axis"), true),
        ("profile", new JsonObject { ["oneOf"] = new JsonArray(
          Object(new JsonObject { ["kind"] = new JsonObject { ["const"] = "circle" }, ["center"] = ModelXy(), ["radius"] = Number(0.001, 1e6) }, "kind", "center", "radius"),
          Object(new JsonObject { ["kind"] = new JsonObject { ["const"] = "polygon" }, ["vertices"] = new JsonObject { ["type"] = "array", ["minItems"] = 3, ["items"] = ModelXy() } }, "kind", "vertices"),
          ModelPolycurveSchema.Variant()) }, true),
        ("distance", Number(0.001, 1e6), true),
        ("direction", new JsonObject { ["enum"] = new JsonArray("positive", "negative") }, true),
        ("name", Text(64), false),
        ("editable_profile", new JsonObject { ["type"] = "boolean", ["description"] = "Retain hidden source curves so the profile can later be reshaped with set_model_sketch_geometry. Default false keeps the prior compact profile. Neither choice creates MCS constraints." }, false));
      // This description is extended at 382 with the alternative native-sketch text.
      modelExtrusion["description"] = "Legacy profile branch: create one native MultiCAD Mc3dSolid history with PlanarSketch, closed profile and ExtrudeFeature. Must be the only entity in this request and requires a named Model Space millimeter drawing with MultiCAD already loaded. Plane axes are orthogonal unit WCS vectors; profile coordinates are local millimeters; direction follows x_axis cross y_axis. One circle, simple straight polygon or exact Line/Arc polycurve (vertices plus outgoing bulges), no holes/taper. name is a prefix for history items. Return native body handle, then inspect_model_history for sketch and distance-variable IDs; this model uses the history/view adapter, not direct solid editing. This legacy branch creates no sketch constraints or automatic variable formulas. ROLLBACK_NOT_GUARANTEED: failed creation can retain partial native objects; inspect the reported outcome, never assume rollback.";
      create.Add(modelExtrusion);
      // Cloned before 364-382 change modelExtrusion, so the sweep keeps profile and
      // editable_profile without the native sketch fields. DeepClone is needed because nodes
      // cannot share a parent, and edits must not leak between branches.
      var modelSweep = (JsonObject)modelExtrusion.DeepClone();
      var sweepProperties = (JsonObject)modelSweep["properties"]!;
      sweepProperties["kind"] = new JsonObject { ["const"] = "model_sweep" };
      // The cloned required list still names distance and direction, so it is replaced as a whole
      // at 339.
      sweepProperties.Remove("distance"); sweepProperties.Remove("direction");
      sweepProperties["path_handles"] = BasicModelingSchema.List(BasicModelingSchema.Handle(), 1);
      sweepProperties["orientation"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("normal_to_path", "parallel_to_profile") };
      // The taper range sits just under π/2 in magnitude on both sides, and both ends are
      // inclusive.
      sweepProperties["taper_angle"] = Number(-1.5707953267948966, 1.5707953267948966);
      modelSweep["required"] = new JsonArray("type", "kind", "plane", "profile", "path_handles", "orientation", "taper_angle");
      modelSweep["description"] = "Native parametric sweep: create sketch/profile and ExtrudeAlongPathFeature with persistent references to ordered connected path_handles. Named Model document, sole entity in request. Circle, polygon or line/arc polycurve section on explicit plane. Path entities remain in the drawing. orientation selects native normal-to-path or parallel-to-original-profile; taper_angle is radians, not accumulated twist. Inspect resulting feature and dependent shape. ROLLBACK_NOT_GUARANTEED. editable_profile retains native sketch geometry; later profile reshaping depends on the supported existing-history editor and must not be assumed for a sweep.";
      create.Add(modelSweep);
      // Leaves plane, profile and editable_profile. Each loft section is a closed object that
      // requires plane and profile.
      var withoutPlacement = (JsonObject)modelExtrusion["properties"]!.DeepClone();
      foreach (string field in new[] { "type", "kind", "layer", "distance", "direction" })
        withoutPlacement.Remove(field);
      var loftProfile = Object(withoutPlacement, "plane", "profile");
      var loftProfiles = BasicModelingSchema.List(loftProfile, 2);
      // Overwrites the handle schema's "type" keyword with ["string","null"]. path_handle stays
      // required, so a loft without a path sends null explicitly.
      var loftPath = BasicModelingSchema.Handle();
      loftPath["type"] = new JsonArray("string", "null");
      // guide_handles is required, and is built from nested BasicModelingSchema.List calls over
      // handles.
      var modelLoft = Entity("Solid3d", ("kind", new JsonObject { ["const"] = "model_loft" }, true), ("sections", loftProfiles, true),
        ("path_handle", loftPath, true),
        ("guide_handles", BasicModelingSchema.List(BasicModelingSchema.List(BasicModelingSchema.Handle(), 1), 0), true));
      modelLoft["description"] = "Native parametric loft with ordered circle/polygon/line-arc sketch sections on explicit planes. Creates retained sketches/profiles and LoftFeature. Choose null path_handle and empty guide_handles for regular loft, a centerline path, or guide chains intersecting all sections. Each guide_handles item is an ordered connected list of existing curve handles. Native links are retained; no replacement by independent direct geometry. Named Model document, sole entity. ROLLBACK_NOT_GUARANTEED. Inspect history and resulting form; free end conditions.";
      create.Add(modelLoft);
      // Another pre-change clone. It is never added to create. It serves only as the source of the
      // native sketch property schemas and of the description appended at 382.
      var initial = (JsonObject)modelExtrusion.DeepClone();
      var initialProperties = (JsonObject)initial["properties"]!;
      // Removes the profile fields and adds the sketch fields, so this clone describes the
      // native-geometry mode alone.
      initialProperties.Remove("profile"); initialProperties.Remove("editable_profile");
      initialProperties["native_geometry"] = NativeSketchSchema385.Geometry();
      initialProperties["require_verified_constraints"] = NativeSketchSchema385.RequireVerified();
      initialProperties["preserve_motion"] = NativeSketchSchema385.PreserveMotion();
      initialProperties["initial_constraints"] = NativeSketchSchema385.InitialConstraints(false);
      // region_point is ModelXyz, so its coordinates are bounded to ±1e6.
      initialProperties["region_point"] = ModelXyz();
      initialProperties["region_point"]!["description"] = "One unambiguous interior WCS point in the sketch plane, in the wanted bounded material region and outside its holes. Select the region after native constraints solve; do not infer it from input ordering.";
      initial["description"] = "Start one native Mc3dSolid from its own internal PlanarSketch geometry, optional initial native relations/controls, one selected bounded profile and the first distance ExtrudeFeature. No pre-existing solid is needed. Explicit plane uses orthonormal WCS axes; native Line/Circle/three-point Arc, complete clamped NURBS Spline and Ellipse inputs use actual WCS points in that plane. Initial constraint operands are native_geometry keys from this request; angles radians and linear controls millimeters. region_point selects one actual bounded native area after solving, outside its holes; SDK region membership verifies complete native Line/Arc/Circle/Spline/Ellipse boundaries without faceting. The native sketch retains service geometry/relations separately from requested input identities. This branch accepts native_geometry instead of profile and does not use editable_profile. Named Millimeters Model drawing, sole entity, uncertain Undo/rollback. Returned model_sketch_creation identifies actual sketch/profile/feature/member/relation/variable IDs. Read fresh history sketch_ids/control tokens before later edits. A stored value or VarId alone does not establish an observed driving effect. When changing a driver, assess actual sketch/dependent geometry at a meaningful checkpoint; a create-only receipt does not show that later propagation was observed.";
      // Not a clone: these are the properties of the branch already added at 331. Writing here
      // changes that branch. Each value is deep-cloned because it already has a parent in initial.
      var initialExisting = (JsonObject)modelExtrusion["properties"]!;
      foreach (string field in new[] { "native_geometry", "initial_constraints", "region_point", "preserve_motion", "require_verified_constraints" })
        initialExisting[field] = initial["properties"]![field]!.DeepClone();
      // profile leaves the required list. Whether profile or native_geometry must appear is
      // decided by the oneOf below.
      modelExtrusion["required"] = new JsonArray("type", "kind", "plane", "distance", "direction");
      // Two exclusive modes. Mode 1 has profile and none of the native sketch fields. Mode 2 has
      // native_geometry and region_point, with no profile or editable_profile. A request with
      // profile plus native_geometry fails both modes, and one with neither fails both too.
      modelExtrusion["oneOf"] = new JsonArray(new JsonObject
      {
        ["required"] = new JsonArray("profile"),
        ["not"] = new JsonObject { ["anyOf"] = new JsonArray(
          new JsonObject { ["required"] = new JsonArray("native_geometry") },
          new JsonObject { ["required"] = new JsonArray("require_verified_constraints") },
          new JsonObject { ["required"] = new JsonArray("preserve_motion") },
          new JsonObject { ["required"] = new JsonArray("initial_constraints") },
          new JsonObject { ["required"] = new JsonArray("region_point") }) }
      }, new JsonObject
      {
        ["required"] = new JsonArray("native_geometry", "region_point"),
        ["not"] = new JsonObject { ["anyOf"] = new JsonArray(new JsonObject { ["required"] = new JsonArray("profile") }, new JsonObject { ["required"] = new JsonArray("editable_profile") }) }
      });
      // The string values are read with GetValue and joined into one description covering both
      // modes.
      modelExtrusion["description"] = modelExtrusion["description"]!.GetValue<string>() + " Alternatively, " + initial["description"]!.GetValue<string>();
      // Exactly two distinct handles, each 1 to 16 hex digits.
      create.Add(Entity("Solid3d",
        ("kind", new JsonObject { ["const"] = "boolean" }, true),
        ("operator", new JsonObject { ["enum"] = new JsonArray("union", "intersection", "subtract") }, true),
        ("source_handles", new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2,
          ["uniqueItems"] = true, ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" } }, true)));
      // The three transform shapes are told apart by their kind const. The rotation angle is
      // within ±2π, both ends inclusive.
      create.Add(Entity("Solid3d",
        ("kind", new JsonObject { ["const"] = "transform_copy" }, true),
        ("source_handle", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }, true),
        ("transform", new JsonObject { ["oneOf"] = new JsonArray(
          Object(new JsonObject { ["kind"] = new JsonObject { ["const"] = "translation" }, ["displacement"] = Xyz() }, "kind", "displacement"),
          Object(new JsonObject { ["kind"] = new JsonObject { ["const"] = "rotation" },
            ["axis_origin"] = Xyz(), ["axis_direction"] = Direction(), ["angle"] = Number(-2 * Math.PI, 2 * Math.PI) }, "kind", "axis_origin", "axis_direction", "angle"),
          Object(new JsonObject { ["kind"] = new JsonObject { ["const"] = "mirror" },
            ["plane_origin"] = Xyz(), ["plane_normal"] = Direction() }, "kind", "plane_origin", "plane_normal")) }, true)));
      // Radius and depth both need at least 0.001.
      create.Add(Entity("Solid3d",
        ("kind", new JsonObject { ["const"] = "drilled_copy" }, true),
        ("source_handle", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }, true),
        ("start", Xyz(), true), ("direction", Direction(), true),
        ("radius", Number(0.001, 1e6), true),
        ("depth", Number(0.001, 1e6), true)));
      // All three operations require a source handle and a topology token of exactly 64 uppercase
      // hex characters.
      foreach (var operation in new[] { "fillet_copy", "chamfer_copy", "shell_copy" })
      {
        // shell_copy lists remove_faces, which may be empty. Fillet and chamfer list edges and
        // need at least one. All ids in the list must be distinct.
        var fields = new List<(string, JsonObject, bool)>
        {
          ("kind", new JsonObject { ["const"] = operation }, true),
          ("source_handle", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }, true),
          ("topology_token", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" }, true),
          (operation == "shell_copy" ? "remove_faces" : "edges", new JsonObject { ["type"] = "array", ["minItems"] = operation == "shell_copy" ? 0 : 1,
            ["uniqueItems"] = true, ["items"] = NativeId() }, true)
        };
        // Chamfer takes a base face and two distances. Fillet takes a radius and shell a
        // thickness, both at least 0.001.
        if (operation == "chamfer_copy")
        {
          fields.Add(("base_face", NativeId(), true));
          fields.Add(("base_distance", Number(0.001, 1e6), true));
          fields.Add(("other_distance", Number(0.001, 1e6), true));
        }
        else fields.Add((operation == "fillet_copy" ? "radius" : "thickness", Number(0.001, 1e6), true));
        // Only shell has a side choice, defaulting to inward.
        if (operation == "shell_copy")
          fields.Add(("side", new JsonObject { ["enum"] = new JsonArray("inward", "outward"), ["default"] = "inward" }, false));
        create.Add(Entity("Solid3d", fields.ToArray()));
      }
      // Circular-section loft: at least two closed {center, radius} objects.
      create.Add(Entity("Solid3d",
        ("kind", new JsonObject { ["const"] = "loft" }, true), ("interpolation",
          new JsonObject
          {
            ["enum"] = new JsonArray("smooth", "ruled"),
            ["description"] = "smooth: native smooth interpolation. ruled: native two-profile pieces united into linear center/radius transitions, with verified mass and direct face-surface observations."
          }, true),
        ("sections", new JsonObject
        {
          ["type"] = "array", ["minItems"] = 2,
          ["items"] = Object(new JsonObject { ["center"] = Xyz(), ["radius"] = Number(0.001, 1000000) }, "center", "radius"),
          ["description"] = "Circular sections parallel to WCS XY, strictly ascending Z with at least 0.001 mm separation. Smooth capped solid, no guides or twist. Total height and adjacent center distance <=1000000 mm."
        }, true)));
      // Profile points are at least three pairs, read as radius and axial coordinate per the item
      // description.
      var vertices = Points(3);
      vertices["items"]!["description"] = "Nonnegative radius and signed axial coordinate in millimeters.";
      // The revolve angle is 0.001..2π inclusive. start_angle is [0, 2π) and defaults to 0.
      var revolve = Entity("Solid3d", ("kind", new JsonObject { ["const"] = "revolve" }, true), ("profile", vertices, true),
        ("axis_origin", Xyz(), false), ("angle", Number(0.001, System.Math.PI * 2), true),
        ("start_angle", new JsonObject { ["type"] = "number", ["minimum"] = 0, ["exclusiveMaximum"] = System.Math.PI * 2, ["default"] = 0 }, false));
      // axis_origin was passed as optional, so exactly one of axis_origin or base_frame is needed.
      AllowBaseFrame(revolve, "axis_origin", "Axis through origin along X cross Y. Zero-angle ray is local +X; start_angle and angle are radians toward +Y. With axis_origin use WCS axes.");
      create.Add(revolve);
      // Despite the variable name, this is the straight-line path shape, kind "line".
      var start = new JsonObject
      {
        ["type"] = "object", ["additionalProperties"] = false,
        ["required"] = new JsonArray("kind", "start", "end"),
        ["properties"] = new JsonObject { ["kind"] = new JsonObject { ["const"] = "line" }, ["start"] = Xyz(), ["end"] = Xyz() }
      };
      // The arc path sweep is capped at π inclusive, narrower than the 2D Arc sweep.
      var arc = new JsonObject
      {
        ["type"] = "object", ["additionalProperties"] = false,
        ["required"] = new JsonArray("kind", "center", "radius", "start_angle", "sweep_angle"),
        ["properties"] = new JsonObject
        {
          ["kind"] = new JsonObject { ["const"] = "arc" }, ["center"] = Xyz(),
          ["radius"] = Number(0.001, 1e6),
          ["start_angle"] = new JsonObject { ["type"] = "number", ["minimum"] = 0, ["exclusiveMaximum"] = Math.PI * 2 },
          ["sweep_angle"] = Number(0.001, Math.PI)
        }
      };
      // The oneOf picks the line or arc path by its kind const.
      create.Add(Entity("Solid3d", ("kind", new JsonObject { ["const"] = "sweep" }, true),
        ("radius", Number(0.001, 1e6), true),
        ("path", new JsonObject { ["oneOf"] = new JsonArray(start, arc) }, true)));
      // center is required only for sphere. box and cylinder get AllowStockBase, so they need
      // exactly one of center or base_frame. Sphere gets no base_frame.
      foreach (var shape in new[] { "box", "sphere", "cylinder" })
      {
        var fields = new List<(string, JsonObject, bool)> { ("kind", new JsonObject { ["const"] = shape }, true), ("center", CenterOrSize(), shape == "sphere") };
        if (shape == "box")
          fields.Add(("size", CenterOrSize(true), true));
        else
          fields.Add(("radius", Number(0.001, 1e6), true));
        if (shape == "cylinder")
          fields.Add(("height", Number(0.001, 1e6), true));
        var schema = Entity("Solid3d", fields.ToArray());
        if (shape is "box" or "cylinder")
          AllowStockBase(schema);
        create.Add(schema);
      }
      // center is optional so that AllowStockBase's oneOf can accept base_frame alone.
      var frustum = Entity("Solid3d", ("kind", new JsonObject { ["const"] = "frustum" }, true), ("center", CenterOrSize(), false),
        ("base_radius", Number(0.001, 1e6), true),
        ("top_radius", Number(0.001, 1e6), true), ("height", Number(0.001, 1e6), true));
      frustum["description"] = "Creates direct circular stock with the given positive base and top radii and axial height in millimeters.";
      AllowStockBase(frustum);
      create.Add(frustum);
      // center is required and no base_frame is added, so a torus is placed only by center.
      var torus = Entity("Solid3d", ("kind", new JsonObject { ["const"] = "torus" }, true),
        ("center", CenterOrSize(), true),
        ("major_radius", Number(0.001, 1e6), true),
        ("minor_radius", Number(0.001, 1e6), true));
      torus["description"] = "Create one direct native ring torus in Model Space. major_radius is the ring " +
        "radius and minor_radius is the circular tube radius, in millimeters; require 0 < minor_radius < " +
        "major_radius. center is the WCS native center of volume. The native initial orientation is retained without a workplane or extra rotation; use existing native transforms for another pose. No self-intersecting spindle/horn torus or retained feature graph is requested. Inspect the actual body and useful view for the intended radii, placement and orientation.";
      create.Add(torus);
      // Like frustum, exactly one of center or base_frame is needed.
      var wedge = Entity("Solid3d", ("kind", new JsonObject { ["const"] = "wedge" }, true), ("center", CenterOrSize(), false),
        ("size", CenterOrSize(true), true));
      wedge["description"] = "Creates a direct wedge of the requested native X/Y/Z dimensions. The stock frame carries its native slope direction into WCS.";
      AllowStockBase(wedge);
      create.Add(wedge);
      // Either exactly 0 or 0.001..1e6. A value such as 0.0005 matches neither alternative and is
      // rejected.
      var top = new JsonObject
      {
        ["oneOf"] = new JsonArray(
          new JsonObject { ["type"] = "number", ["const"] = 0 }, Number(0.001, 1e6)),
        ["description"] = "Zero requests a pointed apex; a positive value requests a regular truncated pyramid, in millimeters."
      };
      // Any integer from 3 up to int.MaxValue.
      var sides = new JsonObject
      {
        ["type"] = "integer", ["minimum"] = 3, ["maximum"] = int.MaxValue,
        ["description"] = "Polygon side count. At least three; maximum is the actual native Int32 parameter representation, not a model-size ceiling."
      };
      // center is optional for the same base_frame oneOf reason as frustum.
      var pyramid = Entity("Solid3d", ("kind", new JsonObject { ["const"] = "pyramid" }, true), ("center", CenterOrSize(), false),
        ("base_radius", Number(0.001, 1e6), true), ("top_radius", top, true),
        ("height", Number(0.001, 1e6), true), ("sides", sides, true));
      pyramid["description"] = "Creates a regular polygonal pyramid with the specified native polygon radii and axial height. A zero top radius gives a pointed apex.";
      AllowStockBase(pyramid);
      create.Add(pyramid);
      // Cells have no minLength, so empty cell strings pass. Equal row lengths are stated only in
      // the description, not enforced by the schema.
      var table = Entity("Table",
        ("position", Point(), true), ("row_height", Number(1e-6), true), ("column_width", Number(1e-6), true),
        ("table_style", Text(255), true),
        ("cells", new JsonObject { ["type"] = "array", ["minItems"] = 1, ["items"] = new JsonObject
        {
          ["type"] = "array", ["minItems"] = 1, ["items"] = new JsonObject { ["type"] = "string", ["maxLength"] = 4096 }
        }}, true));
      table["description"] = "Create an editable native nanoCAD Table. Use this branch for requested tables instead of drawing grid lines and separate text. " +
        "cells is a rectangular row-major array of literal strings; rows must have equal column counts. position is WCSXY/Z0 (sheet millimeters for target_space=paper); " +
        "row_height and column_width are initial uniform cell sizes in millimeters. table_style must name an existing native TableStyle " +
        "from get_structure(section=table_styles). No formulas, data links or merged-cell inputs. Creation uses a nonempty rectangular grid within actual request and result byte budgets. Existing cell text uses modify_entities/replace_table_text; row heights and column widths use resize_table, for plain unmerged tables within complete observation-byte admission. If a required native table feature is unsupported, disclose the specific gap and obtain agreement before substituting linework/text. Do not infer unsupported creation from missing transform/delete support.";
      create.Add(table);
      // Appends the BasicModelingSchema and SolidFaceProfileCreateSchema390 branches in the order
      // they are returned.
      foreach (var basic in BasicModelingSchema.Creates())
        create.Add(basic);
      foreach (var face in SolidFaceProfileCreateSchema390.Creates())
        create.Add(face);
      // The wipeout branch gets an optional workplane added after it is built.
      var wipeout = WipeoutSchema431.Create();
      wipeout["properties"]!["workplane"] = WorkplaneSchema.Input();
      create.Add(wipeout);
      // Called after the last branch is added, so it receives the complete list.
      DimensionCreateSnapSchema.Apply(create);
      // target_space is optional and defaults to "model". units must be exactly "Millimeters".
      // entities needs at least one item, and each item must match exactly one branch in create.
      var root = new JsonObject
      {
        ["bridge_instance_id"] = Id(), ["document_id"] = Id(), ["operation_id"] = Id(),
        ["expected_revision"] = expectedRevision,
        ["target_space"] = new JsonObject
        {
          ["enum"] = new JsonArray("model", "paper"), ["default"] = "model",
          ["description"] = "Explicit write destination: default Model; paper requires an active sheet outside a model viewport. " +
            "Sheet coordinates are millimeters, XY/Z0, no workplane. Supports ordinary2D curves, text, dimensions, leaders, " +
            "tables and non-associative hatches. Never switches tabs or writes to another layout implicitly."
        },
        ["units"] = new JsonObject { ["type"] = "string", ["const"] = "Millimeters" },
        ["entities"] = new JsonObject
        {
          ["type"] = "array", ["minItems"] = 1, ["items"] = new JsonObject { ["oneOf"] = create }
        }
      };
      // Object makes the root closed and lists every root field as required except target_space.
      // It is then serialized to a JsonElement.
      return JsonSerializer.SerializeToElement(Object(root, "bridge_instance_id", "document_id", "operation_id", "expected_revision", "units", "entities"));
    }
    /// <summary>
    /// Line is built apart from the other curves because each endpoint may be given as a literal
    /// point or as a snap.
    /// </summary>
    static JsonObject Line()
    {
      // A subschema that only requires the named field.
      static JsonObject Required(string field) => new() { ["required"] = new JsonArray(field) };
      // oneOf makes the literal field and its "_snap" form mutually exclusive. For example, start
      // plus start_snap is rejected, and so is neither.
      static JsonObject Endpoint(string field) => new()
      {
        ["oneOf"] = new JsonArray(Required(field), Required(field + "_snap"))
      };
      // All four endpoint fields are optional at the property level. The allOf below enforces the
      // actual combination.
      var schema = Entity("Line", ("start", Point(), false), ("end", Point(), false),
        ("start_snap", NativeCurveSnapSchema.Input(), false), ("end_snap", NativeCurveSnapSchema.Input(), false));
      // Both endpoint rules apply, and if either snap is present, workplane is forbidden. For
      // example, start plus end_snap is valid only without a workplane.
      schema["allOf"] = new JsonArray(Endpoint("start"), Endpoint("end"), new JsonObject
      {
        ["if"] = new JsonObject { ["anyOf"] = new JsonArray(Required("start_snap"), Required("end_snap")) },
        ["then"] = new JsonObject { ["not"] = Required("workplane") }
      });
      schema["description"] = "Create a native Line. Supply start or start_snap and end or end_snap. With only literal endpoints, coordinates are WCS XY/Z0 or local XY in the optional workplane. If either endpoint uses a snap, omit workplane. Snapped endpoints use resolved WCS XYZ and any literal endpoint remains WCS XY/Z0. The created Line is independent.";
      return schema;
    }
    /// <summary>
    /// Internal, so it is reachable from other classes. The size variant has three lengths of
    /// 0.001..1e6. The center variant has three coordinates within ±1e9.
    /// </summary>
    internal static JsonObject CenterOrSize(bool size = false) => new() { ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = size ? Number(0.001, 1e6) : Number(), ["description"] = size ? "WCS X/Y/Z lengths in millimeters." : "WCS XYZ center of volume in millimeters." };
  }
}
