/*
 * Builds JSON Schema fragments as System.Text.Json nodes for two model operations and for the data
 * read back about native sketch profiles. Small private helpers each return a fresh node on every
 * call, and Object wraps a property map into a closed object schema with its required list.
 * Operations assembles the create_model_profile and add_model_extrusion_from_profile request
 * schemas from a shared Base property map. The other public methods give the matching history
 * input, the ownership output, the profile inventory page, the per-profile read and the change
 * output. A JsonNode can belong to only one parent, so shared shapes are rebuilt or deep-cloned
 * rather than reused.
 */
using System.Linq;

namespace NanoCAD.McpServer;

/// <summary>
/// JSON schema fragments for creating reusable native sketch profiles, extruding
/// bodies from them, and reading profile identities and change results.
/// </summary>
public static class ModelProfileLifecycleSchema340
{
    /// <summary>
    /// Non-empty string of at most 64 characters, used for the optional name property.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Text() => new() { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 64 };

    /// <summary>
    /// Braced GUID text: 8-4-4-4-12 hex groups inside curly braces, hex digits in either case,
    /// anchored at both ends so no surrounding text is accepted.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Id() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$",
    };

    /// <summary>
    /// Exactly 64 hex characters, with no braces or separators.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Token() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" };

    /// <summary>
    /// One to 16 hex digits, so "2A" passes while an empty string or 17 digits fail.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };

    /// <summary>
    /// Sets additionalProperties to false, so any key not listed in properties is rejected. Each
    /// required name becomes a JsonValue node, and the cast to JsonNode? matches the JsonArray
    /// params constructor. With no names given, required is an empty array.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Object(System.Text.Json.Nodes.JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new System.Text.Json.Nodes.JsonArray(required.Select(static s => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(s)).ToArray()),
    };

    /// <summary>
    /// Returns a bare property map rather than a finished schema, so callers can add their own keys
    /// before wrapping it with Object. The handles array must hold exactly one handle because
    /// minItems and maxItems are both 1. The name key is defined here but appears in neither
    /// operation's required list, so it stays optional.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Base(string operation) => new()
    {
        ["operation"] = new System.Text.Json.Nodes.JsonObject { ["const"] = operation },
        ["handles"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1, ["items"] = Handle() },
        ["expected_last_item_id"] = Id(), ["name"] = Text(),
    };

    /// <summary>
    /// Both operation schemas start from a fresh Base map, so adding keys to one never changes the
    /// other.
    /// </summary>
    public static System.Text.Json.Nodes.JsonArray Operations()
    {
        var createProperties = Base("create_model_profile");
        // Needs at least one handle, and uniqueItems rejects a handle repeated in the list. There
        // is no upper bound.
        createProperties["source_handles"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "array", ["minItems"] = 1, ["uniqueItems"] = true, ["items"] = Handle() };
        // The plane shape comes from the shared workplane input schema.
        createProperties["plane"] = WorkplaneSchema.Input();
        var create = Object(
            createProperties,
            "operation", "handles", "expected_last_item_id", "source_handles", "plane");
        // The description is the only guidance a client reads about preconditions and side
        // effects, so it states the required prior read of last_item_id and the lack of guaranteed
        // rollback.
        create["description"] = "Create a reusable native PlanarSketch/SketchProfile in the SAME DOCUMENT as one explicit EXISTING healthy named Millimeters Model Space part. Select committed coplanar native Circle or a complete closed Line/Arc contour and its explicit plane. Preserve drawing sources as real projections; do not recreate or consume them. Unused construction can be document-owned: result profile_ownership reports actual native hosts, and body_ref identifies the selected context without asserting construction membership. This creates no forming feature, new empty body, internal driving constraints, hole loop or source deletion. Read current last_item_id first. Result gives actual sketch/profile IDs and fresh profile token. Read exact profile_ids via inspect_model_history; optional include_document_profiles discovers identity pages. Native rollback/Undo is not guaranteed; started failures may leave partial document construction.";

        var extrudeProperties = Base("add_model_extrusion_from_profile");
        extrudeProperties["profile_id"] = Id();
        extrudeProperties["expected_sketch_id"] = Id();
        extrudeProperties["expected_profile_token"] = Token();
        // Only the two literal values are accepted, and the enum has no type constraint.
        extrudeProperties["part_operation"] = new System.Text.Json.Nodes.JsonObject { ["enum"] = new System.Text.Json.Nodes.JsonArray("join", "cut") };
        // exclusiveMinimum rejects 0 but accepts 0.001. The inclusive maximum accepts 1e6 and
        // rejects 1000001.
        extrudeProperties["distance"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0, ["maximum"] = 1e6 };
        extrudeProperties["direction"] = new System.Text.Json.Nodes.JsonObject { ["enum"] = new System.Text.Json.Nodes.JsonArray("positive", "negative") };
        var extrude = Object(
            extrudeProperties,
            "operation", "handles", "expected_last_item_id", "profile_id", "expected_sketch_id", "expected_profile_token",
            "part_operation", "distance", "direction");
        // All nine keys are required here, including the profile token and the sketch ID. This
        // lets the request be checked against the profile's parent sketch and its current token.
        extrude["description"] = "Append a native distance ExtrudeFeature join/cut to one explicit EXISTING body using an exact SAME-DOCUMENT SketchProfile and its retained parent/source dependencies. Read document_profiles through inspect_model_history profile_ids: reusable=true, profile_editing.profile_token, parent_sketch_id, oriented plane and actual ownership. Use current body last_item_id; expected_sketch_id must match the profile parent. Native host affinity must be absent or match the selected body; another body's construction is refused. The exact profile is passed to AddExtrudeFeature; existing same-part forward consumers remain retained and foreign-body construction is not transferred. Result verifies actual selected-body composition, native hosts and forming owner. No sketch, profile or projection is recreated. One actual native bounded selected area with Line/Arc/Circle outer and inner loops, including retained holes; not disconnected or multiple selected areas. Select the hole profile through create_model_profile_on_sketch; the complete native outer/inner selection is consumed, never just its outer circle. No taper or other end condition. Distance is drawing millimeters; direction is relative to the reported plane normal. Existing formulas, source identities and supported terminal drawing-view followers remain. Inspect the useful native result group. Sole operation, named Model Space part, native rollback/Undo not guaranteed.";

        // The target-typed JsonArray constructor keeps the order create, then extrude.
        return new(create, extrude);
    }

    /// <summary>
    /// A WCS vector of exactly three numbers, used for each plane axis and the origin.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Vector() => new()
    {
        ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
        ["items"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "number" },
    };

    /// <summary>
    /// With anyOf, a key that is required must still be present, but its value may be null instead
    /// of a braced GUID.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject NullableId() => new()
    {
        ["anyOf"] = new System.Text.Json.Nodes.JsonArray(Id(), new System.Text.Json.Nodes.JsonObject { ["type"] = "null" }),
    };

    /// <summary>
    /// Starts from a fresh Id node, so the description attached here does not appear on any other
    /// Id use.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject OwnerDocumentId()
    {
        var id = Id();
        id["description"] = "The selected body's actual native owner document, admitted through its current drawing representation. It can differ from the drawing-container mc_document_id in ordinary body history.";
        return id;
    }

    /// <summary>
    /// All four keys are required. The two host IDs may be null, and scope must be one of the two
    /// listed strings.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject OwnershipOutput() =>
        Object(new System.Text.Json.Nodes.JsonObject
        {
            ["mc_document_id"] = OwnerDocumentId(),
            ["profile_host_solid_id"] = NullableId(),
            ["sketch_host_solid_id"] = NullableId(),
            ["scope"] = new System.Text.Json.Nodes.JsonObject
            {
                ["enum"] = new System.Text.Json.Nodes.JsonArray("document_construction", "native_host_affinity"),
            },
        }, "mc_document_id", "profile_host_solid_id", "sketch_host_solid_id", "scope");

    /// <summary>
    /// This is a raw property map with no required list and no additionalProperties rule. The
    /// cursor pattern is deep-cloned from a new Id node because a node that already has a parent
    /// cannot be attached again.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject HistoryInputProperties() => new()
    {
        ["include_document_profiles"] = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "boolean", ["default"] = false,
            ["description"] = "Opt in to read-only native profile identity discovery in the selected bodies' one unambiguous actual native owner document, including unused construction. Its ID can differ from ordinary history's drawing container. Multiple bodies sharing that native scope are allowed; differing owner scopes require choosing the intended scope. Identity pages use actual128KiB serialized item bytes; targeted full geometry is requested separately with profile_ids. Omit for ordinary body history.",
        },
        ["document_profile_cursor"] = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "string",
            ["pattern"] = Id()["pattern"]!.DeepClone(),
            ["description"] = "The preceding document_profile_inventory.next_cursor at this same document revision. Requires include_document_profiles=true.",
        },
        ["profile_ids"] = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "array", ["minItems"] = 1, ["uniqueItems"] = true, ["items"] = Id(),
            ["description"] = "Exact current same-document SketchProfile IDs from a creation result or document profile identity page. Returns full document_profiles metadata, actual parent/host/source/plane/selected contour and fresh profile token and actual forward-consumer inventory. Native IDs are not DWG handles. Ordinary history omits this read.",
        },
    };

    /// <summary>
    /// One page of profile identities. Each item must carry all four keys, and three of them may be
    /// null. next_cursor is a nullable Id, which fits the document_profile_cursor input pattern.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject InventoryOutput() => Object(new System.Text.Json.Nodes.JsonObject
    {
        ["mc_document_id"] = OwnerDocumentId(),
        ["scope"] = new System.Text.Json.Nodes.JsonObject { ["const"] = "same_document_native_profile_identities_not_body_composition" },
        ["items"] = new System.Text.Json.Nodes.JsonObject {
            ["type"] = "array",
            ["items"] = Object(new System.Text.Json.Nodes.JsonObject { ["profile_id"] = Id(), ["parent_sketch_id"] = NullableId(), ["profile_host_solid_id"] = NullableId(), ["dependent_feature_id"] = NullableId() }, "profile_id", "parent_sketch_id", "profile_host_solid_id", "dependent_feature_id"),
        },
        ["complete"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" }, ["next_cursor"] = NullableId(),
    }, "mc_document_id", "scope", "items", "complete", "next_cursor");

    /// <summary>
    /// Only kind, parent_sketch_id and profile_editing are required; every other key is optional.
    /// profile_editing requires only reusable, so profile_token and unavailable_reason may be
    /// absent. The plane object requires all four of its vectors.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject ReadProperties() => Object(new System.Text.Json.Nodes.JsonObject
    {
        ["kind"] = new System.Text.Json.Nodes.JsonObject { ["const"] = "profile" },
        ["parent_sketch_id"] = NullableId(), ["profile_id"] = Id(), ["ownership"] = OwnershipOutput(),
        ["support_id"] = Id(),
        ["profile_editing"] = Object(new System.Text.Json.Nodes.JsonObject
        {
            ["reusable"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" }, ["profile_token"] = Token(),
            ["unavailable_reason"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
        }, "reusable"),
        ["plane"] = Object(new System.Text.Json.Nodes.JsonObject
        {
            ["origin_wcs"] = Vector(), ["x_axis_wcs"] = Vector(), ["y_axis_wcs"] = Vector(), ["normal_wcs"] = Vector(),
        }, "origin_wcs", "x_axis_wcs", "y_axis_wcs", "normal_wcs"),
        ["source_object_ids"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "array", ["items"] = Id() },
        ["projection_ids"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "array", ["items"] = Id() },
        ["forward_consumers"] = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "array",
            ["items"] = Object(new System.Text.Json.Nodes.JsonObject
            {
                ["feature_id"] = Id(),
                ["kind"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                ["body_mc_id"] = Id(),
                ["profile_ids"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "array", ["items"] = Id() },
            }, "feature_id", "kind", "body_mc_id", "profile_ids"),
            ["description"] = "Observed actual forward native feature consumers in this owner, including shared use of the selected profile. dependent_feature_id is a raw singular SDK backlink, not a complete consumer inventory.",
        },
        ["dependent_feature_id"] = Id(),
        ["contour_geometry"] = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["description"] = "Actual selected SketchProfile.GetContours(false) WCS boundary. Simple contour returns elements; a selected area with holes returns areas containing actual outer/holes. The specialized separated/nested whole-Circle parent adapter also reports current sketch outer_element_id/hole_element_ids. A mixed parent sketch, including unrelated open references, uses selected native contours and boundary order only; those member-ID fields are not supplied. Ordered segment element_id labels are geometry indices, never native member aliases. Read inspect_model_history with sketch_ids for document_sketches[].native_inputs or current constraint references to obtain relation member IDs. This exact single selected area can feed retained-profile extrusion, sweep or revolution, or one ordered section of a retained-profile loft, preserving its complete actual outer/inner native contours and scoped consumers.",
        },
    }, "kind", "parent_sketch_id", "profile_editing");

    /// <summary>
    /// The caller's entityRef is deep-cloned for each of its three uses, so it never gets a parent
    /// here and can be passed in again. feature_id, distance_variable_id and profile_ownership are
    /// optional because both operations share this one output shape, and the operation enum lists
    /// the same two names as Operations.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject ChangeOutput(System.Text.Json.Nodes.JsonObject entityRef) => Object(new System.Text.Json.Nodes.JsonObject
    {
        ["operation_index"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["minimum"] = 0 },
        ["operation"] = new System.Text.Json.Nodes.JsonObject
        {
            ["enum"] = new System.Text.Json.Nodes.JsonArray("create_model_profile", "add_model_extrusion_from_profile"),
        },
        ["source"] = entityRef.DeepClone(), ["body_ref"] = entityRef.DeepClone(), ["body_mc_id"] = Id(), ["sketch_id"] = Id(),
        ["profile_id"] = Id(), ["profile_token"] = Token(), ["last_item_id"] = Id(),
        ["source_refs"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "array", ["items"] = entityRef.DeepClone() },
        ["source_representation_replaced"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" },
        ["feature_id"] = Id(), ["distance_variable_id"] = Id(),
        ["profile_ownership"] = OwnershipOutput(),
    }, "operation_index", "operation", "source", "body_ref", "body_mc_id", "sketch_id", "profile_id", "profile_token", "last_item_id", "source_refs", "source_representation_replaced");
}
