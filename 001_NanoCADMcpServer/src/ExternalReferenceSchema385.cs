/*
 * Builds JSON Schema fragments as System.Text.Json.Nodes trees. They describe the inputs for
 * native xref, raster image and underlay mutation operations, and the shapes returned when those
 * references are read back. Small factory helpers return fresh nodes for strings, numbers, points,
 * closed objects, nullable unions, enums, tokens and handles. Object marks every listed property
 * required, and Optional later removes chosen names from that list. Operations lazily yields one
 * schema per operation variant, while Read and DefinitionRead wrap a caller-supplied reference
 * schema and deep-clone it at each use, because a JsonNode can belong to only one parent.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Native xref, raster and underlay mutation contracts.</summary>
internal static class ExternalReferenceSchema385
{
    /// <summary>
    /// A null maximum gives an unbounded string; Text(255) adds maxLength 255, so a 256-character
    /// layer name fails validation.
    /// </summary>
    static JsonObject Text(int? maximum = null) => maximum is null
        ? new() { ["type"] = "string" }
        : new() { ["type"] = "string", ["maxLength"] = maximum.Value };

    /// <summary>
    /// With positive set, exclusiveMinimum 0 rejects zero itself: a scale of 0 fails, while 0.001
    /// passes.
    /// </summary>
    static JsonObject Number(bool positive = false) => positive
        ? new() { ["type"] = "number", ["exclusiveMinimum"] = 0 }
        : new() { ["type"] = "number" };

    /// <summary>
    /// minItems and maxItems are equal, so the array length is fixed: Point(2) accepts [10, 20] but
    /// rejects [10, 20, 0], which only Point(3) accepts.
    /// </summary>
    static JsonObject Point(int count = 3) => new()
    {
        ["type"] = "array",
        ["items"] = Number(),
        ["minItems"] = count,
        ["maxItems"] = count
    };

    /// <summary>
    /// The object is closed through additionalProperties false, and every listed name starts out
    /// required; callers relax this afterwards with Optional or by adding properties after
    /// construction.
    /// </summary>
    static JsonObject Object(params (string Name, JsonNode Schema)[] properties) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = new JsonObject(properties.Select(p => KeyValuePair.Create(p.Name, p.Schema))),
        ["required"] = new JsonArray(properties.Select(p => (JsonNode)p.Name).ToArray())
    };

    /// <summary>
    /// anyOf lets the value match either the given shape or JSON null; the passed node becomes a
    /// child here, so each call needs a node that has no other parent.
    /// </summary>
    static JsonObject Nullable(JsonNode value) => new()
    {
        ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" })
    };

    static JsonObject Enum(params string[] values) => new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray(values.Select(v => (JsonNode)v).ToArray())
    };

    /// <summary>
    /// Accepts exactly 64 hexadecimal characters in either case; the length is fixed, so shorter or
    /// longer strings fail.
    /// </summary>
    static JsonObject Token() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^[0-9A-Fa-f]{64}$",
        ["description"] = "Exact fresh readback token for the native entity or definition named by handle. Definition lifecycle may affect all disclosed occurrence refs."
    };

    /// <summary>
    /// Accepts one to sixteen hexadecimal characters, so an empty handle is rejected.
    /// </summary>
    static JsonObject Handle() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
    };

    /// <summary>
    /// The const "operation" property is put ahead of the others, so each schema is required to
    /// carry its exact operation name and is told apart from the rest by it.
    /// </summary>
    static JsonObject Input(string operation, params (string Name, JsonNode Schema)[] properties) =>
        Object(new (string Name, JsonNode Schema)[]
        {
            ("operation", new JsonObject { ["const"] = operation })
        }.Concat(properties).ToArray());

    /// <summary>
    /// Mutates the shape's required array in place, so the shape must come from Object or Input,
    /// which create that array. Names missing from the list are skipped, and each call removes only
    /// the first matching entry.
    /// </summary>
    static void Optional(JsonObject shape, params string[] names)
    {
        var required = shape["required"]!.AsArray();
        foreach (var name in names)
        {
            var item = required.FirstOrDefault(n => n?.GetValue<string>() == name);
            if (item is not null) required.Remove(item);
        }
    }

    static JsonObject Name() => new()
    {
        ["type"] = "string",
        ["minLength"] = 1,
        ["maxLength"] = 255,
        ["description"] = "Unique ordinary native definition name; existing definitions are never replaced."
    };

    static JsonObject Path() => new()
    {
        ["type"] = "string",
        ["minLength"] = 1,
        ["maxLength"] = 240,
        ["description"] = "Local drive path or path relative to the named host DWG. Relative paths are stored for portability and the selected source is loaded from its resolved local file. UNC, device and alternate data streams are excluded."
    };

    /// <summary>
    /// Built lazily with yield, so every enumeration creates new node trees and callers may mutate
    /// what they receive without affecting later calls.
    /// </summary>
    public static IEnumerable<JsonNode> Operations()
    {
        var attach = Input("attach_xref",
            ("source_path", Path()), ("name", Name()), ("position", Point(2)), ("layer", Text(255)),
            ("rotation", Number()), ("scale", Number(true)), ("overlay", new JsonObject { ["type"] = "boolean" }));
        // source_path, name, position and layer stay required; rotation, scale and overlay may be
        // omitted.
        Optional(attach, "rotation", "scale", "overlay");
        attach["description"] = "Native DWG xref definition plus one ordinary top-level insertion. Host placement is WCS XY/Z0 in millimeters; radians rotation, explicit positive native ScaleFactors (default1). Retain the source drawing's native units; choose scale for the intended physical reference size. overlay defaults false. No bind/explode/source copying or source rewrite.";
        yield return attach;

        var image = Input("insert_raster_image",
            ("source_path", Path()), ("name", Name()), ("position", Point(2)), ("layer", Text(255)),
            ("rotation", Number()), ("width", Number(true)), ("height", Number(true)));
        // Only rotation becomes optional here; width and height both stay required, because the
        // physical size must be given explicitly.
        Optional(image, "rotation");
        image["description"] = "Native RasterImageDef/linked RasterImage. position is lower-left image origin; width/height are explicit physical millimeters, independent of file DPI. Both dimensions are intentional; choose their ratio to preserve or change the source aspect ratio. Native loader validates the existing image.";
        yield return image;

        var underlay = Input("attach_underlay",
            ("format", Enum("dwf", "dgn", "pdf")), ("source_path", Path()), ("item_name", Text(255)),
            ("name", Name()), ("position", Point(2)), ("layer", Text(255)),
            ("rotation", Number()), ("scale", Number(true)));
        // item_name is tightened after construction by editing the nested property node; minLength
        // 1 rejects an empty page or model name.
        underlay["properties"]!["item_name"]!["minLength"] = 1;
        underlay["properties"]!["item_name"]!["description"] = "Exact native sheet/page/model item name from the source; no guessed default page/model. Password-protected items are outside this route.";
        Optional(underlay, "rotation", "scale");
        underlay["description"] = "Native DWF/DGN/PDF input underlay; SourceFileName/ItemName/Load then a linked native reference. Input is separate from excluded printing/PDF export. Loading support depends on the installed native format host; unavailable items fail before insertion.";
        yield return underlay;

        // Yields five set_reference_placement variants, one per const reference_kind; the raster
        // variant sizes by width and height, and the others use a single scale.
        foreach (var kind in new[] { "xref", "raster_image", "dwf", "dgn", "pdf" })
        {
            var properties = kind == "raster_image"
                ? Object(
                    ("position", Point(2)), ("rotation", Number()), ("width", Number(true)), ("height", Number(true)))
                : Object(
                    ("position", Point(2)), ("rotation", Number()), ("scale", Number(true)));
            // Every placement field becomes optional, and minProperties 1 on the next line then
            // rejects an empty properties object.
            Optional(properties, kind == "raster_image" ? new[] { "position", "rotation", "width", "height" } : new[] { "position", "rotation", "scale" });
            properties["minProperties"] = 1;
            if (kind == "raster_image")
            {
                // One calibration point pairs a native pixel XY with its drawing XY in
                // millimetres.
                var point = Object(("pixel", Point(2)), ("drawing", Point(2)));
                // Anchors takes a deep clone of point because the same point node is attached
                // again as check_point; exactly two anchors are required.
                var calibration = Object(
                    ("anchors", new JsonObject { ["type"] = "array", ["items"] = point.DeepClone(), ["minItems"] = 2, ["maxItems"] = 2 }),
                    ("check_point", point), ("max_check_error_mm", new JsonObject { ["type"] = "number", ["minimum"] = 0 }));
                Optional(calibration, "check_point", "max_check_error_mm");
                // dependentRequired lets max_check_error_mm appear only alongside check_point, so
                // a tolerance without a point to measure fails.
                calibration["dependentRequired"] = new JsonObject { ["max_check_error_mm"] = new JsonArray("check_point") };
                calibration["description"] = "Two native pixel coordinates and their corresponding drawing XY coordinates (mm) define a uniform scale and rotation. A check_point at a separately observed pixel reports its residual. A check off the line between anchors also tests alignment across the image. A specified maximum stops the change if exceeded.";
                // calibration is added after Object built the required list, so it stays optional.
                properties["properties"]!["calibration"] = calibration;
                // If calibration is present, maxProperties 1 forces it to be the only field:
                // {calibration, rotation} is rejected, while {calibration} alone passes.
                properties["if"] = new JsonObject { ["required"] = new JsonArray("calibration") };
                properties["then"] = new JsonObject { ["maxProperties"] = 1 };
            }
            var operation = Input("set_reference_placement",
                ("reference_kind", new JsonObject { ["const"] = kind }), ("handle", Handle()), ("reference_token", Token()), ("properties", properties));
            operation["description"] = "Edit one current top-level native reference with its entity token. Retain source/definition links, stored display/clipping and user data; WCS XY/Z0. Sparse properties preserve unspecified placement. No source file rewrite.";
            yield return operation;
        }

        // Brightness, contrast and fade are integers from 0 to 100 inclusive, so 101 or 50.5
        // fails.
        var displayProperties = Object(
            ("brightness", new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 100 }),
            ("contrast", new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 100 }),
            ("fade", new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 100 }),
            ("show_image", new JsonObject { ["type"] = "boolean" }),
            ("image_transparency", new JsonObject { ["type"] = "boolean" }),
            ("show_unaligned", new JsonObject { ["type"] = "boolean" }));
        // Every display field becomes optional, but the minProperties line that follows still
        // requires at least one of them.
        Optional(displayProperties, "brightness", "contrast", "fade", "show_image", "image_transparency", "show_unaligned");
        displayProperties["minProperties"] = 1;
        var displayOperation = Input("set_raster_image_display",
            ("reference_kind", new JsonObject { ["const"] = "raster_image" }), ("handle", Handle()), ("reference_token", Token()),
            ("properties", displayProperties));
        displayOperation["description"] = "Adjust one existing native raster occurrence for readable engineering tracing: native brightness/contrast/fade integers0..100, image visibility/transparency and display when unaligned with the current view. Sparse fields retain other settings. Read fresh occurrence reference_token from inspect_objects. Retain source/definition, physical placement, clipping, other occurrences and user data; no source rewrite, image processing or implicit save. This changes native display, not pixels on disk.";
        yield return displayOperation;

        // The boundary needs at least three XYZ vertices, the minimum for a polygon.
        var clip = Input("set_raster_image_clip",
            ("reference_kind", new JsonObject { ["const"] = "raster_image" }), ("handle", Handle()), ("reference_token", Token()),
            ("mode", Enum("polygon", "clear")),
            ("boundary", new JsonObject { ["type"] = "array", ["items"] = Point(3), ["minItems"] = 3 }));
        Optional(clip, "boundary");
        // mode is required and boundary is made optional above. This conditional then ties them
        // together: mode "polygon" requires boundary, and any other mode ("clear") forbids it, so
        // {mode: "clear", boundary: [...]} fails.
        clip["allOf"] = new JsonArray(
            new JsonObject
            {
                ["if"] = new JsonObject { ["properties"] = new JsonObject
                {
                    ["mode"] = new JsonObject { ["const"] = "polygon" }
                } },
                ["then"] = new JsonObject { ["required"] = new JsonArray("boundary") },
                ["else"] = new JsonObject { ["not"] = new JsonObject { ["required"] = new JsonArray("boundary") } }
            });
        clip["description"] = "Crop one current native raster occurrence with mode=polygon and ordered WCS XYZ vertices in drawing millimeters on its actual image plane, or use mode=clear to display the whole image. Read fresh entity reference_token and placement.clip_editing.boundary_world. The native pixel-to-model transform maps the boundary; source pixels/file, physical frame, definition and other occurrences stay retained. One simple polygon, no holes. Native private inversion state is retained where present; review the actual visible crop. No source rewrite or implicit save.";
        yield return clip;

        // reload_xref and detach_xref share the reference_kind, handle and token shape; only
        // reload gets an extra field.
        foreach (var operationName in new[] { "reload_xref", "detach_xref" })
        {
            var definition = Input(operationName,
                ("reference_kind", new JsonObject { ["const"] = "xref" }), ("handle", Handle()), ("reference_token", Token()));
            // source_path is added after Object built the required list, so on reload it is
            // optional.
            if (operationName == "reload_xref") definition["properties"]!["source_path"] = Path();
            definition["description"] = operationName == "detach_xref"
                ? "Definition handle/token from get_structure blocks or an insertion's geometry.definition. Native detach removes this direct xref definition and ALL disclosed top-level occurrences in Model/Paper. It does not delete the source file. Nested/custom occurrence ownership is outside this lifecycle."
                : "Reload the direct xref definition. Optional source_path reassigns this same definition to the selected DWG; all disclosed occurrences retain placement/display/user data. Does not reattach, bind or modify the source.";
            yield return definition;
        }

        var reload = Input("reload_reference",
            ("reference_kind", Enum("raster_image", "dwf", "dgn", "pdf")), ("handle", Handle()), ("reference_token", Token()));
        // Added after construction like reload_xref's source_path, so it is optional here too.
        reload["properties"]!["source_path"] = Path();
        reload["description"] = "Reload the native image/underlay definition and every disclosed linked occurrence. Optional source_path reassigns this same definition to the selected file. The item name and placements remain. No source write or implicit save.";
        yield return reload;

        // reference_kind lists all five kinds, unlike the per-kind const used by the placement
        // operations.
        var delete = Input("delete_reference",
            ("reference_kind", Enum("xref", "raster_image", "dwf", "dgn", "pdf")), ("handle", Handle()), ("reference_token", Token()));
        delete["description"] = "Erase exactly one disclosed top-level reference ENTITY using its entity token. Retain the definition, source files and other occurrences; no purge. Use detach_xref to remove an entire xref definition.";
        yield return delete;
    }

    /// <summary>
    /// reference is deep-cloned at each use because it appears both as definition_ref and as the
    /// item schema of reference_refs.
    /// </summary>
    static JsonObject Definition(JsonObject reference)
    {
        var properties = Object(
            ("definition_ref", reference.DeepClone()), ("native_type", Text()),
            ("reference_kind", Enum("xref", "raster_image", "dwf", "dgn", "pdf")),
            ("name", Text()), ("source_path", Text()), ("item_name", Nullable(Text())),
            ("overlay", new JsonObject { ["type"] = "boolean" }),
            ("reference_refs", new JsonObject { ["type"] = "array", ["items"] = reference.DeepClone() }),
            ("loaded", Nullable(new JsonObject { ["type"] = "boolean" })),
            ("image_pixel_size", Nullable(Point(2))), ("status", Nullable(Text())),
            ("reference_token", Nullable(Token())),
            ("editing_unavailable_reason", Nullable(Text())));
        // The two source-path fields are added after the required list was built, so they may be
        // absent as well as null.
        properties["properties"]!["resolved_source_path"] = Nullable(Text());
        properties["properties"]!["native_active_source_path"] = Nullable(Text());
        return properties;
    }

    /// <summary>
    /// Exposes the same shape that Read embeds under "definition", built fresh for each call.
    /// </summary>
    public static JsonObject DefinitionRead(JsonObject reference) => Definition(reference);

    public static JsonObject Read(JsonObject reference)
    {
        // Used for xref placement; it also serves as the base that the underlay shape is cloned
        // from below.
        var placement = Object(
            ("position", Point(3)), ("rotation", Number()), ("scale_factors", Point(3)), ("normal", Point(3)));
        var image = Object(
            ("position", Point(3)), ("x_axis", Point(3)), ("y_axis", Point(3)),
            ("show_image", new JsonObject { ["type"] = "boolean" }), ("is_clipped", new JsonObject { ["type"] = "boolean" }));
        var imageProps = image["properties"]!.AsObject();
        foreach (var field in new[] { "brightness", "contrast", "fade", "display_options_raw" })
            imageProps[field] = new JsonObject { ["type"] = "integer" };
        foreach (var field in new[] { "image_transparency", "show_unaligned" })
            imageProps[field] = new JsonObject { ["type"] = "boolean" };
        imageProps["clip_boundary_type"] = Text();
        imageProps["clip_boundary"] = new JsonObject { ["type"] = "array", ["items"] = Point(2), ["description"] = "Unmodified native image clip coordinates; this read does not reinterpret them as drawing millimeters." };
        imageProps["clip_editing"] = Object(
            ("enabled", new JsonObject { ["type"] = "boolean" }),
            ("boundary_world", Nullable(new JsonObject { ["type"] = "array", ["items"] = Point(3) })),
            ("unavailable_reason", Nullable(Text())));
        // The new required array replaces the one Object created and lists all current image keys,
        // including clip_editing.
        image["required"] = new JsonArray(imageProps.Select(p => (JsonNode)p.Key).ToArray());
        // A deep clone is needed because placement itself is also placed in the oneOf below; the
        // underlay fields are then added to the copy only.
        var underlay = (JsonObject)placement.DeepClone();
        var underlayProps = underlay["properties"]!.AsObject();
        underlayProps["is_on"] = new JsonObject { ["type"] = "boolean" };
        underlayProps["is_clipped"] = new JsonObject { ["type"] = "boolean" };
        underlayProps["clip_boundary"] = new JsonObject { ["type"] = "array", ["items"] = Point(2) };
        underlayProps["fade"] = new JsonObject { ["type"] = "integer" };
        underlayProps["contrast"] = new JsonObject { ["type"] = "integer" };
        underlayProps["monochrome"] = new JsonObject { ["type"] = "boolean" };
        underlayProps["adjust_color_for_background"] = new JsonObject { ["type"] = "boolean" };
        // As with image, required is rebuilt from all keys, so the added underlay display and clip
        // fields are all mandatory.
        underlay["required"] = new JsonArray(underlayProps.Select(p => (JsonNode)p.Key).ToArray());
        var operation = Object(
            ("reference_kind", Enum("xref", "raster_image", "dwf", "dgn", "pdf")), ("native_type", Text()),
            ("owner_ref", reference.DeepClone()), ("definition_ref", reference.DeepClone()),
            ("placement", new JsonObject { ["oneOf"] = new JsonArray(placement, image, underlay) }),
            ("definition", Definition(reference)), ("reference_token", Nullable(Token())),
            ("editing_unavailable_reason", Nullable(Text())));
        // Worked example: with origin_wcs [0,0,0], step_x_wcs [0.5,0,0] and step_y_wcs [0,-0.5,0],
        // pixel [10,4] maps to [5,-2,0].
        var mapping = Object(
            ("source", Text()), ("coordinate_system", Text()), ("unit", Text()),
            ("origin_wcs", Nullable(Point(3))), ("step_x_wcs", Nullable(Point(3))), ("step_y_wcs", Nullable(Point(3))),
            ("unavailable_reason", Nullable(Text())));
        mapping["description"] = "Map native image pixel [u,v] to WCS as origin_wcs + u*step_x_wcs + v*step_y_wcs. The measured steps carry the occurrence's handedness, independent axis scales and orientation, including elevation.";
        // raster_pixel_frame is added after Object built the required list, so it may be omitted
        // or null.
        operation["properties"]!["raster_pixel_frame"] = Nullable(mapping);
        return operation;
    }
}
