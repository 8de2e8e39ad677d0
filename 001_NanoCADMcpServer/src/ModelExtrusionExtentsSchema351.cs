/*
 * Builds JSON Schema documents as System.Text.Json JsonObject trees for a tool that reads and
 * revises the extent of a native extrusion. HistoryInput describes an optional list of features to
 * inspect. Operation describes the set_model_extrusion_extent request. ReadOutput describes the
 * extent report. ChangeOutput describes the result of a change, nesting a ReadOutput under
 * "extents" and the private OwnedChange fragment under "owned_metadata_change". The small private
 * helpers build the repeated property shapes that the public builders compose. The class has no
 * fields, so the builders can be called in any order.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer
{
    /// <summary>
    /// Schema builders for extrusion extents; each method builds its JsonObject literal at call
    /// time rather than reading a cached field.
    /// </summary>
    internal static class ModelExtrusionExtentsSchema351
    {
        /// <summary>
        /// Base of the ID helpers: a string schema carrying only a human-readable description. Id
        /// and NullableId add to the object it returns.
        /// </summary>
        private static JsonObject Text(string description)
        {
            return new JsonObject
            {
                ["type"]        = "string",
                ["description"] = description
            };
        }

        /// <summary>
        /// Restricts a described string to a braced GUID of 8-4-4-4-12 hex digits in either case.
        /// For example, "{0123ABCD-4567-89ab-CDEF-0123456789AB}" matches. The same value without
        /// braces, or with a digit group one character short, fails because the pattern is anchored
        /// with ^ and $.
        /// </summary>
        private static JsonObject Id(string description)
        {
            var schema = Text(description);
            // The C# escape "\\{" yields \{ in the regex, so the braces are matched literally
            // rather than read as a quantifier.
            schema["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$";

            return schema;
        }

        /// <summary>
        /// Same GUID rule, but JSON null is also accepted. In JSON Schema the "pattern" keyword
        /// applies only to strings, so null passes untouched while any string value must still be a
        /// braced GUID.
        /// </summary>
        private static JsonObject NullableId(string description)
        {
            var schema = Id(description);
            // Overwrites the plain "string" type that Text set. The pattern and description added
            // by Id are kept.
            schema["type"] = new JsonArray("string", "null");

            return schema;
        }

        /// <summary>
        /// Numeric range with inclusive bounds, since JSON Schema "minimum" and "maximum" are
        /// inclusive. For example, Number(0.001, 1000000.0) accepts 0.001 and 1000000 but rejects 0
        /// and negative values. The doubles become JSON numbers through JsonNode's implicit
        /// conversion.
        /// </summary>
        private static JsonObject Number(double min, double max)
        {
            return new JsonObject
            {
                ["type"]    = "number",
                ["minimum"] = min,
                ["maximum"] = max
            };
        }

        /// <summary>
        /// Array of the given item schema with a lower bound on length. The default minimum of 0
        /// lets an empty list validate. No maxItems or uniqueItems is added, so repeated items are
        /// allowed.
        /// </summary>
        private static JsonObject Array(JsonNode item, int minimum = 0)
        {
            return new JsonObject
            {
                ["type"]     = "array",
                ["items"]    = item,
                ["minItems"] = minimum
            };
        }

        /// <summary>
        /// Input for the targeted history read: a non-empty list of distinct braced-GUID feature
        /// IDs. With minItems 1, an empty list is rejected rather than meaning "all features". With
        /// uniqueItems, listing the same ID string twice fails validation.
        /// </summary>
        internal static JsonObject HistoryInput()
        {
            return new JsonObject
            {
                ["type"]        = "array",
                ["minItems"]    = 1,
                ["uniqueItems"] = true,
                ["items"]       = Id(
                    "Existing native ExtrudeFeature ID in one selected current part."),
                ["description"] = "Optional targeted retained extrusion extent/" +
                                  "driver/dependency read with fresh extent_token " +
                                  "and actual body WCS bounds. No edit mode, factory " +
                                  "or MCS solve. Omitted by default; ordinary " +
                                  "multi-body history does not perform this " +
                                  "inventory."
            };
        }

        /// <summary>
        /// Returns the full request schema for set_model_extrusion_extent. The nested "definition"
        /// object is assembled first and then placed under the outer object's "definition"
        /// property. The outer object fixes the operation name and the identity and token checks
        /// that accompany the definition.
        /// </summary>
        internal static JsonObject Operation()
        {
            // The definition rejects unknown keys and needs extent, direction, native_distance and
            // taper_angle; extent may only be "distance". The outer oneOf keys on direction, and
            // its two branches use different constants, so at most one can match. For "different",
            // taper_angle2 is required, and the inner oneOf needs exactly one of two cases. The
            // first is extent2 absent or "distance", with native_distance2 present. The second is
            // extent2 "through_all", with native_distance2 absent. For example,
            // {direction:"different", taper_angle2:0, native_distance2:5} passes, but adding
            // extent2:"through_all" fails both cases. For "symmetric", none of extent2,
            // native_distance2 or taper_angle2 may appear. Both distance and taper ranges apply
            // alike to each side.
            var definition = new JsonObject
            {
                ["type"]                 = "object",
                ["additionalProperties"] = false,
                ["required"]             = new JsonArray(
                    "extent", "direction", "native_distance", "taper_angle"),
                ["properties"]           = new JsonObject
                {
                    ["extent"]                   = new JsonObject
                    {
                        ["const"] = "distance"
                    },
                    ["direction"]                = new JsonObject
                    {
                        ["enum"] = new JsonArray("different", "symmetric")
                    },
                    ["native_distance"]          = Number(0.001, 1000000.0),
                    ["taper_angle"]              = Number(
                        -1.5707953267948966, 1.5707953267948966),
                    ["native_distance2"]         = Number(0.001, 1000000.0),
                    ["taper_angle2"]             = Number(
                        -1.5707953267948966, 1.5707953267948966),
                    ["extent2"]                  = new JsonObject
                    {
                        ["enum"]    = new JsonArray("distance", "through_all"),
                        ["default"] = "distance"
                    },
                    ["replace_driver_formulas"]  = new JsonObject
                    {
                        ["type"]    = "boolean",
                        ["default"] = false
                    }
                },
                ["oneOf"]                    = new JsonArray(
                    new JsonObject
                    {
                        ["properties"] = new JsonObject
                        {
                            ["direction"] = new JsonObject
                            {
                                ["const"] = "different"
                            }
                        },
                        ["required"] = new JsonArray("taper_angle2"),
                        ["oneOf"] = new JsonArray(
                            new JsonObject
                            {
                                ["anyOf"] = new JsonArray(
                                    new JsonObject
                                    {
                                        ["not"] = new JsonObject
                                        {
                                            ["required"] = new JsonArray("extent2")
                                        }
                                    },
                                    new JsonObject
                                    {
                                        ["properties"] = new JsonObject
                                        {
                                            ["extent2"] = new JsonObject
                                            {
                                                ["const"] = "distance"
                                            }
                                        },
                                        ["required"] = new JsonArray("extent2")
                                    }),
                                ["required"] = new JsonArray(
                                    "native_distance2")
                            },
                            new JsonObject
                            {
                                ["properties"] = new JsonObject
                                {
                                    ["extent2"] = new JsonObject
                                    {
                                        ["const"] = "through_all"
                                    }
                                },
                                ["required"] = new JsonArray("extent2"),
                                ["not"] = new JsonObject
                                {
                                    ["required"] = new JsonArray(
                                        "native_distance2")
                                }
                            })
                    },
                    new JsonObject
                    {
                        ["properties"] = new JsonObject
                        {
                            ["direction"] = new JsonObject
                            {
                                ["const"] = "symmetric"
                            }
                        },
                        ["not"] = new JsonObject
                        {
                            ["anyOf"] = new JsonArray(
                                new JsonObject
                                {
                                    ["required"] = new JsonArray("extent2")
                                },
                                new JsonObject
                                {
                                    ["required"] = new JsonArray(
                                        "native_distance2")
                                },
                                new JsonObject
                                {
                                    ["required"] = new JsonArray(
                                        "taper_angle2")
                                })
                        }
                    })
            };

            // Outer request: all eight keys are required and extra keys are rejected. "handles"
            // must hold exactly one item, shaped by BasicModelingSchema.Handle. The four ID fields
            // use the braced-GUID rule. expected_extent_token must be exactly 64 hex digits, in
            // either case. ReadOutput declares extent_token as a plain string without this
            // pattern, so a token that does not fit fails here rather than at read time. The long
            // description is the tool-facing explanation of the extent semantics and the retention
            // rules.
            return new JsonObject
            {
                ["type"]                 = "object",
                ["additionalProperties"] = false,
                ["required"]             = new JsonArray(
                    "operation", "handles", "feature_id", "expected_profile_id",
                    "expected_sketch_id", "expected_extent_token",
                    "expected_last_item_id", "definition"),
                ["description"]          = "Revise an existing native extrusion in " +
                                           "two directions while retaining its " +
                                           "feature/profile/sketch and native " +
                                           "dependencies. Different retains first " +
                                           "Dist length/taper in the positive " +
                                           "sketch-normal direction. Negative-side " +
                                           "extent2 defaults to distance with " +
                                           "native_distance2; through_all is " +
                                           "available only for an existing " +
                                           "subtractive Cut, has no finite " +
                                           "length input and retains observed " +
                                           "inactive distance-driver formulas. " +
                                           "taper_angle2 remains radians. Existing " +
                                           "terminal-face links are never " +
                                           "discarded or replaced by this branch. " +
                                           "Symmetric uses one native " +
                                           "Distance/Angle driver; native_distance " +
                                           "is the SDK property, not a promised " +
                                           "total/half physical thickness. Read " +
                                           "actual result body bounds and assess " +
                                           "the engineering shape. Existing " +
                                           "expressions survive unchanged values; " +
                                           "replacing a changed formula requires " +
                                           "replace_driver_formulas=true. " +
                                           "Secondary native variables may be " +
                                           "absent until activation; actual IDs/" +
                                           "property-only state are reported. All " +
                                           "prior readable owned records, " +
                                           "identities, owners and typed values " +
                                           "are retained. Verified allocation of " +
                                           "this feature's secondary drivers may " +
                                           "add resident AssocManager anchors under " +
                                           "an existing owned dictionary and " +
                                           "exactly those driver dependency edges; " +
                                           "source data and all other edges remain " +
                                           "checked. Actual added managers are " +
                                           "observable in the returned " +
                                           "owned_metadata_observations. Private " +
                                           "manager-to-driver mapping and manager " +
                                           "internals are explicitly unobserved. " +
                                           "Recovery/Undo are not guaranteed.",
                ["properties"]           = new JsonObject
                {
                    ["operation"] = new JsonObject
                    {
                        ["const"] = "set_model_extrusion_extent"
                    },
                    ["handles"] = new JsonObject
                    {
                        ["type"]     = "array",
                        ["minItems"] = 1,
                        ["maxItems"] = 1,
                        ["items"]    = BasicModelingSchema.Handle()
                    },
                    ["feature_id"]         = Id("Current extrusion."),
                    ["expected_profile_id"] = Id("Its retained actual profile."),
                    ["expected_sketch_id"]  = Id("Its actual parent sketch."),
                    ["expected_extent_token"] = new JsonObject
                    {
                        ["type"]    = "string",
                        ["pattern"] = "^[0-9A-Fa-f]{64}$"
                    },
                    ["expected_last_item_id"] = Id("Current native End-of-Part anchor."),
                    ["definition"]         = definition
                }
            };
        }

        /// <summary>
        /// Report of one extrusion's extent. Nineteen fields are required. The object does not set
        /// additionalProperties, so extra fields still validate. The secondary values
        /// native_distance2 and taper_angle2, the terminal entity IDs and the four variable IDs are
        /// optional, and each may also be null. This lets a report omit or null out secondary
        /// drivers that the description says may not yet exist.
        /// </summary>
        internal static JsonObject ReadOutput()
        {
            // Unlike the request, the reported numbers carry no minimum or maximum, so any numeric
            // distance or angle validates. driver_state, plane and body_bounds_wcs are only
            // checked as objects, or an array of objects, with no inner properties. Both
            // observation lists come from Array with a minimum of 0, so empty lists are valid, and
            // their items are shaped by the external Read builders.
            return new JsonObject
            {
                ["type"]        = "object",
                ["required"]    = new JsonArray(
                    "feature_id", "profile_id", "parent_sketch_id",
                    "mc_document_id", "extent_token", "direction", "extent",
                    "extent2", "native_distance", "taper_angle",
                    "driver_state", "plane", "body_bounds_wcs",
                    "length_semantics", "secondary_driver_scope",
                    "constraint_observations", "owned_metadata_observations",
                    "expression_edit_scope", "owned_metadata_revision_scope"),
                ["properties"]  = new JsonObject
                {
                    ["feature_id"]            = Id("Actual existing extrusion."),
                    ["profile_id"]            = Id("Same native profile."),
                    ["parent_sketch_id"]      = Id("Actual parent sketch."),
                    ["mc_document_id"]        = Id("Actual body native owner; may differ from active DWG lookup container."),
                    ["extent_token"]          = Text("Current complete native preservation token."),
                    ["direction"]             = Text("Actual SDK direction."),
                    ["extent"]                = Text("First actual SDK termination mode."),
                    ["extent2"]               = Text("Second actual SDK termination mode, active only in Different."),
                    ["native_distance"]       = new JsonObject { ["type"] = "number" },
                    ["taper_angle"]           = new JsonObject { ["type"] = "number" },
                    ["native_distance2"]      = new JsonObject
                    {
                        ["type"] = new JsonArray("number", "null")
                    },
                    ["taper_angle2"]          = new JsonObject
                    {
                        ["type"] = new JsonArray("number", "null")
                    },
                    ["terminal_entity_id"]    = NullableId(
                        "Actual EntityTo1_id target from the completed native snapshot; no complex path/foreign-owner proof is inferred."),
                    ["terminal_entity2_id"]   = NullableId(
                        "Actual EntityTo2_id target; active only with its native secondary termination mode."),
                    ["distance_variable_id"]  = NullableId("Observed owning first length variable if present."),
                    ["taper_angle_variable_id"] = NullableId("Observed first taper variable if present."),
                    ["distance2_variable_id"] = NullableId("Observed secondary length variable if present."),
                    ["taper_angle2_variable_id"] = NullableId(
                        "Observed secondary taper variable if present."),
                    ["driver_state"]          = new JsonObject
                    {
                        ["type"]  = "array",
                        ["items"] = new JsonObject { ["type"] = "object" }
                    },
                    ["plane"]                 = new JsonObject { ["type"] = "object" },
                    ["body_bounds_wcs"]       = new JsonObject { ["type"] = "object" },
                    ["length_semantics"]      = Text(
                        "Different sides are explicit. Symmetric native Distance total/half interpretation remains an engineering observation, not an assumed conversion."),
                    ["secondary_driver_scope"] = Text(
                        "Actual native secondary IDs or property-only state, no fabricated MCS variables."),
                    ["constraint_observations"] = Array(
                        ModelSketchConstraintObservationSchema353.Read()),
                    ["owned_metadata_observations"] = Array(
                        NativeAssocManagerObservationSchema356.Read()),
                    ["expression_edit_scope"] = Text(
                        "The expression planner can bind actual first/second Dist length controls when their owning native IDs, active modes, units and all affected/referenced consumers are supported and scoped. Missing secondary IDs/property-only state are not invented controls. Extrusion taper expressions and unverified angular bindings need their owning adapter; a retained formula alone is not proof of subsequent driving behavior."),
                    ["owned_metadata_revision_scope"] = Text(
                        "All prior readable owned records/owners/typed values remain exact; new resident manager anchors under existing owned dictionaries are admitted only with verified actual secondary driver allocation. No private manager-to-driver ownership mapping is claimed.")
                }
            };
        }

        /// <summary>
        /// Summary of metadata added by a change; used only by ChangeOutput under
        /// "owned_metadata_change". added_manager_count is a non-negative integer, so 0 is valid
        /// when nothing was added. private_manager_to_driver_affinity_verified is fixed by const to
        /// false, so an output reporting true fails validation.
        /// </summary>
        private static JsonObject OwnedChange()
        {
            // All four properties are required. added_manager_handles_sha256 is only typed as a
            // described string, with no length or hex pattern, unlike the request's extent token.
            return new JsonObject
            {
                ["type"]       = "object",
                ["required"]   = new JsonArray(
                    "added_manager_count", "added_manager_handles_sha256",
                    "private_manager_to_driver_affinity_verified", "scope"),
                ["properties"] = new JsonObject
                {
                    ["added_manager_count"] = new JsonObject
                    {
                        ["type"]    = "integer",
                        ["minimum"] = 0
                    },
                    ["added_manager_handles_sha256"] = Text(
                        "SHA256 of sorted newly observed native manager handle array; current handles/owners are in extents.owned_metadata_observations."),
                    ["private_manager_to_driver_affinity_verified"] = new JsonObject
                    {
                        ["const"] = false
                    },
                    ["scope"]              = Text(
                        "Preservation and explicit private mapping observation boundary.")
                }
            };
        }

        /// <summary>
        /// Result schema for one applied change. The caller's reference schema is used for both
        /// "source" and "body_ref". Each use takes a DeepClone because a System.Text.Json node can
        /// have only one parent: inserting the same instance twice would throw
        /// InvalidOperationException. Cloning also leaves the caller's node unparented, so it can
        /// be passed in again.
        /// </summary>
        internal static JsonObject ChangeOutput(JsonNode reference)
        {
            // Seventeen fields are required. operation_index is an integer with no bounds.
            // "extents" embeds a fresh ReadOutput tree, so the full report rules apply inside the
            // change result. The five ID lists come from Array with a minimum of 0, so empty lists
            // are valid. Each list entry must be a braced GUID, and duplicates are not rejected.
            return new JsonObject
            {
                ["type"]     = "object",
                ["required"] = new JsonArray(
                    "operation_index", "source", "body_ref", "body_mc_id",
                    "feature_id", "profile_id", "parent_sketch_id",
                    "mc_document_id", "last_item_id",
                    "source_representation_replaced", "extents",
                    "changed_variable_ids", "downstream_variable_ids",
                    "created_variable_ids", "retained_downstream_ids",
                    "unobserved_geometry_ids", "owned_metadata_change"),
                ["properties"] = new JsonObject
                {
                    ["operation_index"] = new JsonObject
                    {
                        ["type"] = "integer"
                    },
                    ["source"]          = reference.DeepClone(),
                    ["body_ref"]        = reference.DeepClone(),
                    ["body_mc_id"]      = Id("Retained native body."),
                    ["feature_id"]      = Id("Retained feature."),
                    ["profile_id"]      = Id("Retained profile."),
                    ["parent_sketch_id"] = Id("Retained sketch."),
                    ["mc_document_id"]  = Id("Actual owner."),
                    ["last_item_id"]    = Id("Retained terminal."),
                    ["source_representation_replaced"] = new JsonObject
                    {
                        ["type"] = "boolean"
                    },
                    ["extents"]               = ReadOutput(),
                    ["changed_variable_ids"]  = Array(
                        Id("Explicitly changed existing owning driver.")),
                    ["downstream_variable_ids"] = Array(
                        Id("Existing direct/transitive native variable consumer, retaining expression.")),
                    ["created_variable_ids"]  = Array(
                        Id("Actual new secondary native driver, if the SDK allocated one.")),
                    ["retained_downstream_ids"] = Array(
                        Id("Actual native retained downstream body/history item.")),
                    ["unobserved_geometry_ids"] = Array(
                        Id("Identity observed but unsupported derived geometry is explicitly unverified.")),
                    ["owned_metadata_change"] = OwnedChange()
                }
            };
        }
    }
}
