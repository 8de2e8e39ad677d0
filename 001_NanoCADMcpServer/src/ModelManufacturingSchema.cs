/*
 * Builds the JSON Schema objects for the native feature-editing operations: sketch support
 * binding, sketch frame, extrusion extent, and add/set forms of loft, sweep, hole, thread,
 * circular pattern and mirror. Small private builders produce the leaf schemas. Object turns a
 * property map into a closed object whose required list is fixed from the keys present at that
 * moment, so any property attached afterwards stays optional. Operations yields each finished
 * schema lazily. Several variants are made by deep-cloning an earlier schema and then replacing
 * its definition, required list or description.
 */
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer
{
    internal static class ModelManufacturingSchema
    {
        /// <summary>
        /// Accepts only a braced GUID string: 8-4-4-4-12 hexadecimal digits wrapped in curly
        /// braces, in either letter case.
        /// </summary>
        private static JsonObject Id() => new(){["type"]="string",["pattern"]="^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"};
        /// <summary>
        /// Numeric leaf with inclusive bounds. Without arguments it allows 0 through 1,000,000, so
        /// a signed field needs an explicit min, such as the offsets' -1,000,000.
        /// </summary>
        private static JsonObject Number(double min=0,double max=1_000_000) => new(){["type"]="number",["minimum"]=min,["maximum"]=max};
        private static JsonObject Flag() => new(){["type"]="boolean"};
        /// <summary>
        /// Exactly 64 hexadecimal characters in either case; every *_token field below uses it.
        /// </summary>
        private static JsonObject Token() => new(){["type"]="string",["pattern"]="^[0-9A-Fa-f]{64}$"};
        /// <summary>
        /// Closes the object with additionalProperties false and requires every key that p holds at
        /// this call. Keys added to p, or to the returned properties, later on are allowed but not
        /// required; that is how the optional fields below are made. p becomes a child of the new
        /// object, so it must not already have a JSON parent.
        /// </summary>
        private static JsonObject Object(JsonObject p) => new(){["type"]="object",["additionalProperties"]=false,["properties"]=p,["required"]=new JsonArray(p.Select(x=>JsonValue.Create(x.Key)).ToArray())};
        /// <summary>
        /// JSON Schema if/then: when the instance's seat equals the given value, the listed fields
        /// become required, and other seat values leave them optional. For example,
        /// seat="countersink" without seat_angle_degrees fails the countersink rule.
        /// </summary>
        private static JsonObject RequireHoleSeatFields(string seat, params string[] fields) => new()
        {
            ["if"]=new JsonObject{["properties"]=new JsonObject{["seat"]=new JsonObject{["const"]=seat}}},
            ["then"]=new JsonObject{["required"]=new JsonArray(fields.Select(field=>JsonValue.Create(field)).ToArray())}
        };
        /// <summary>
        /// Lazy iterator: schemas are built only as the caller enumerates, and each enumeration
        /// builds fresh objects. It yields eighteen schemas in all, because the edge-offset add
        /// form of hole is never yielded.
        /// </summary>
        internal static IEnumerable<JsonObject> Operations()
        {
            var supportProperties=new JsonObject(){["operation"]=new JsonObject{["type"]="string",["const"]="set_model_sketch_support"},["handles"]=BasicModelingSchema.List(BasicModelingSchema.Handle()),["expected_last_item_id"]=Id(),["feature_id"]=Id()};
            // The definition is closed and requires reference_plane and offset. Offset is signed
            // and ranges over ±1,000,000.
            supportProperties["definition"]=Object(new JsonObject{["reference_plane"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("XY","YZ","ZX")},["offset"]=Number(-1_000_000,1_000_000)});
            var support=Object(supportProperties);
            // Both edits happen after Object. Handles is therefore capped at one item, and
            // update_support_id is permitted inside definition without becoming required.
            support["properties"]["handles"]["maxItems"]=1;support["properties"]["definition"]["properties"]["update_support_id"]=Id();
            support["description"]="Native sketch support binding. feature_id is the existing PlanarSketch ID from current body history. Creates an offset WorkPlane associated with a document XY/YZ/ZX plane and binds the sketch to it; dependent features rebuild natively. Rebinding uses the datum coordinate frame, so the sketch may move in-plane as well as along its normal. Optional update_support_id explicitly selects the current offset support from history and edits its offset in place, preserving its identity and consumers; reference_plane is then retained, not replaced. This replaces its numeric offset and can affect other consumers of that same plane; inspect dependencies first. Without update_support_id, existing planes are not modified or erased. This changes support placement, not internal sketch constraints. Read resulting support_id and review dependent shape. ROLLBACK_NOT_GUARANTEED.";
            yield return support;
            // The deep clone keeps the operation constant set_model_sketch_support, the handles
            // cap and the top-level required list. This variant and the plain support schema
            // therefore share one operation name and differ only in the definition shape. Here
            // kind must be the constant workplane, and plane_id and expected_datum_token are
            // required.
            var retained=(JsonObject)support.DeepClone();retained["properties"]["definition"]=Object(new JsonObject{["kind"]=new JsonObject{["const"]="workplane"},["plane_id"]=Id(),["expected_datum_token"]=Token()});
            // Added after Object, so recover_lost_support may be omitted, but when present it must
            // be false. That keeps a recovery request from matching this variant.
            retained["properties"]["definition"]["properties"]["recover_lost_support"]=new JsonObject{["const"]=false};
            retained["description"]="Bind an existing native PlanarSketch (feature_id) to a retained WorkPlane in the selected part's actual owner document. Read current datum_plane_ids token and last_item_id; definition.kind=workplane retains that exact plane rather than creating an offset copy. The datum may remain document construction or have selected-part affinity; foreign owners/part consumers and cyclic references are not transferred. The actual sketch local frame, projected references, profiles and dependent features are evaluated and rebuilt natively. Intentional support placement changes can move/rotate the sketch and dependent shape. Refresh body_ref, sketch/native_support, datum and history after the connected change, then review the intended geometry. Native Undo/rollback not guaranteed.";
            yield return retained;
            // Cloned from the retained variant. recover_lost_support is then flipped to the
            // constant true and expected_support_id is added, while kind, plane_id and
            // expected_datum_token are kept.
            var recovery=(JsonObject)retained.DeepClone();recovery["properties"]["definition"]["properties"]["recover_lost_support"]=new JsonObject{["const"]=true};recovery["properties"]["definition"]["properties"]["expected_support_id"]=Id();
            recovery["properties"]["definition"]["properties"]["frame_reference_policy"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("preserve","use_target_datum"),["default"]="preserve",["description"]="preserve retains the observed native point/axis/second-axis frame references. use_target_datum explicitly retires only those sketch-frame references and uses the chosen WorkPlane's actual native frame; it does not remove internal sketch controls or authorize dropping other dependencies."};
            // Replaces the required list so that recover_lost_support and expected_support_id must
            // both appear. frame_reference_policy is left out and stays optional with its declared
            // default.
            recovery["properties"]["definition"]["required"]=new JsonArray("kind","plane_id","expected_datum_token","recover_lost_support","expected_support_id");
            recovery["description"]="Explicit native recovery of an existing sketch whose retained planar support cannot be evaluated. Select the actual sketch, its observed failed expected_support_id, and an exact healthy upstream WorkPlane/token. Optional frame_reference_policy defaults to preserve, retaining observed native frame references. use_target_datum explicitly replaces that placement condition with the chosen datum's actual native frame and retires only the observed old point/axis/second-axis frame references. Neither policy removes internal sketch controls or waives other dependencies. recover_lost_support=true does not ignore unrelated model errors or authorize coordinate reconstruction. Recovery preserves readable native local sketch elements, controls, profile selections and dependent feature identities through native reassignment/rebuild. An unreadable old world frame is unknown; unchanged former WCS placement is not claimed. Read recovery_preparation.frame_references when present, inspect returned observations and the rebuilt part through MCP before accepting the result. Available only where native local geometry and relations can be read; no automatic face guessing, general healing or guaranteed Undo.";
            yield return recovery;
            var frameProperties=new JsonObject{["operation"]=new JsonObject{["type"]="string",["const"]="set_model_sketch_frame"},["handles"]=BasicModelingSchema.List(BasicModelingSchema.Handle()),["expected_last_item_id"]=Id(),["feature_id"]=Id()};
            // Every definition field here is required, since nothing is attached after Object.
            // origin_point picks which point of the origin edge is used.
            frameProperties["definition"]=Object(new JsonObject{["edge_token"]=Token(),["origin_edge_id"]=Id(),["axis_edge_id"]=Id(),["origin_point"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("start","end","midpoint")},["axis_is_x"]=Flag(),["reverse_axis"]=Flag()});
            var frame=Object(frameProperties);
            // Set after Object, so the single-target cap applies without touching the required
            // list.
            frame["properties"]["handles"]["maxItems"]=1;
            frame["description"]="Native associative sketch frame. feature_id selects a PlanarSketch. Choose current straight native model edges from this same part: origin_point on origin_edge_id defines an associative WorkPoint, axis_edge_id defines a WorkAxis. Native preflight rejects downstream/cyclic references or an axis normal to the sketch plane. Sketch consumes the point and axis; its support plane remains unchanged. Can move/rotate the sketch and dependent features: choose engineering datums before applying, then inspect the group. Not a geometric constraint between sketch elements. ROLLBACK_NOT_GUARANTEED.";
            yield return frame;
            var extentProperties=new JsonObject{["operation"]=new JsonObject{["type"]="string",["const"]="set_model_extrusion_extent"},["handles"]=BasicModelingSchema.List(BasicModelingSchema.Handle()),["expected_last_item_id"]=Id(),["feature_id"]=Id()};
            // distance has a floor of 0.001, so even the through_all and to_face modes must send a
            // positive value. taper_angle shares its bounds with the sweep taper below.
            var extentDefinition=new JsonObject{["extent"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("distance","through_all","to_face")},["direction"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("positive","negative")},["distance"]=Number(0.001,1_000_000),["taper_angle"]=Number(-1.5707953267948966,1.5707953267948966),["target_body_handle"]=BasicModelingSchema.Handle(),["face_token"]=Token(),["face_id"]=Id()};
            extentProperties["definition"]=Object(extentDefinition);
            var extent=Object(extentProperties);
            extent["properties"]["handles"]["maxItems"]=1;
            // Overrides the all-keys list from Object. Only extent, direction, distance and
            // taper_angle are mandatory, which leaves target_body_handle, face_token and face_id
            // optional at the schema level.
            extent["properties"]["definition"]["required"]=new JsonArray("extent","direction","distance","taper_angle");
            // Optional flag attached after the required list; when absent, the declared default is
            // false.
            extent["properties"]["definition"]["properties"]["replace_driver_formulas"]=new JsonObject{["type"]="boolean",["default"]=false};
            extent["description"]="Edit an existing native extrusion's termination and taper, retaining its profile/history. One body, sole operation. direction is relative to its sketch normal. distance applies to distance mode; otherwise supply the retained positive distance. taper_angle radians. through_all requires a cut feature. to_face requires target_body_handle and current native model face_token/face_id from inspect_solid_topology(include_native_model_faces=true) for that target; the native face reference is retained. Choose a stable design datum and avoid downstream/cyclic references. This editor selects a one-sided positive/negative mode; it does not preserve a prior two-sided extrusion. Unchanged distance/taper values retain their expressions, including an inactive distance driver. A changed value with a formula requires explicit replace_driver_formulas=true to replace it with the supplied literal; read variables first. ROLLBACK_NOT_GUARANTEED.";
            yield return extent;
            // Each kind is built twice. add=true gives the add_model_ form, and add=false gives
            // the set_model_ form, which also gets feature_id.
            foreach(string kind in new[]{"loft","sweep","hole","thread","circular_pattern","mirror"})
            {
                foreach(bool add in new[] { true,false })
                {
                    JsonObject definitionProperties=new();
                    if(kind=="loft")
                    {
                        definitionProperties["profile_ids"]=BasicModelingSchema.List(Id(),2);
                        definitionProperties["part_operation"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("join","cut")};
                    }
                    else if(kind=="sweep")
                    {
                        definitionProperties["profile_id"]=Id();definitionProperties["path_handles"]=BasicModelingSchema.List(BasicModelingSchema.Handle());
                        definitionProperties["orientation"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("normal_to_path","parallel_to_profile")};
                        definitionProperties["taper_angle"]=Number(-1.5707953267948966,1.5707953267948966);
                        definitionProperties["part_operation"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("join","cut")};
                    }
                    else if(kind=="hole")
                    {
                        // These hole fields serve both forms. bottom_angle_degrees accepts either
                        // a number from 0.001 to 180 or null, and sector is an integer from 0 to
                        // 3.
                        definitionProperties["diameter"]=Number(0.001,1_000_000);definitionProperties["through"]=Flag();definitionProperties["depth"]=Number(0,1_000_000);definitionProperties["seat"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("none","counterbore","countersink")};definitionProperties["seat_diameter"]=Number(0,1_000_000);definitionProperties["seat_depth"]=Number(0,1_000_000);definitionProperties["seat_angle_degrees"]=Number(0.001,179.999);definitionProperties["flat_bottom"]=Flag();definitionProperties["bottom_angle_degrees"]=new JsonObject{["anyOf"]=new JsonArray((JsonNode)Number(0.001,180),(JsonNode)new JsonObject{["type"]="null"}),["description"]="Only a blind conical hole uses the bottom angle. Inactive readback may be null or a legacy numeric angle."};definitionProperties["offset1"]=Number(-1_000_000,1_000_000);definitionProperties["offset2"]=Number(-1_000_000,1_000_000);definitionProperties["sector"]=new JsonObject{["type"]="integer",["minimum"]=0,["maximum"]=3};
                        // Only creation gets face and edge selections. The set form never declares
                        // them, and additionalProperties false rejects them there.
                        if(add)
                        {
                            definitionProperties["face_token"]=Token();definitionProperties["face_id"]=Id();
                            definitionProperties["edge_token"]=Token();definitionProperties["first_edge_id"]=Id();definitionProperties["second_edge_id"]=Id();
                        }
                    }
                    else if(kind=="thread")
                    {
                        definitionProperties["pitch"]=Number(0.001,1_000_000);definitionProperties["right_handed"]=Flag();definitionProperties["internal"]=Flag();definitionProperties["full_length"]=Flag();definitionProperties["length"]=Number(0,1_000_000);
                        if(add)
                        {
                            definitionProperties["face_token"]=Token();definitionProperties["face_id"]=Id();
                            definitionProperties["edge_token"]=Token();definitionProperties["front_edge_id"]=Id();
                        }
                    }
                    else if(kind=="circular_pattern")
                    {
                        // count spans 1 to int.MaxValue, and angle_degrees is any number with no
                        // range.
                        definitionProperties["count"]=new JsonObject{["type"]="integer",["minimum"]=1,["maximum"]=int.MaxValue};definitionProperties["angle_degrees"]=new JsonObject{["type"]="number"};definitionProperties["axis"]=ModelPatternDirectionSchema439.Selector();
                        if(add)
                        {
                            // Edge-based axis selection for creation; the oneOf further down keeps
                            // it exclusive with axis.
                            definitionProperties["edge_token"]=Token();definitionProperties["axis_edge_id"]=Id();
                        }
                        else
                        {
                            // These expected_* fields start as optional preconditions; the allOf
                            // further down decides which become mandatory.
                            definitionProperties["expected_count"]=new JsonObject{["type"]="integer",["minimum"]=1,["maximum"]=int.MaxValue};
                            definitionProperties["expected_angle_degrees"]=new JsonObject{["type"]="number"};
                            definitionProperties["expected_axis_id"]=Id();
                            definitionProperties["source_feature_ids"]=new JsonObject{["type"]="array",["minItems"]=1,["uniqueItems"]=true,["items"]=Id()};
                            definitionProperties["expected_source_feature_ids"]=new JsonObject{["type"]="array",["minItems"]=1,["uniqueItems"]=true,["items"]=Id()};
                            definitionProperties["replace_driver_formulas"]=Flag();
                        }
                    }
                    else
                    {
                        // Reached only for mirror, the last kind: the plane is given either by ID
                        // or by a named reference plane.
                        definitionProperties["plane_id"]=Id();definitionProperties["reference_plane"]=new JsonObject{["type"]="string",["enum"]=new JsonArray("XY","YZ","ZX")};
                    }
                    if(add)
                    {
                        // The set form of circular_pattern already declared source_feature_ids at
                        // its own branch. Mirror's set form never gets this field, so a mirror
                        // update cannot carry sources.
                        if(kind=="circular_pattern" || kind=="mirror") definitionProperties["source_feature_ids"]=new JsonObject{["type"]="array",["minItems"]=1,["uniqueItems"]=true,["items"]=Id()};
                    }
                    // At this point every key is required. The blocks below replace the required
                    // list for hole, thread, circular_pattern and mirror, so only loft and sweep
                    // keep the all-keys rule.
                    var definition=Object(definitionProperties);
                    if(kind=="hole")
                    {
                        // Filters by the prefix "seat_", so seat itself stays required.
                        // seat_diameter, seat_depth, seat_angle_degrees and bottom_angle_degrees
                        // drop out here and return conditionally through allOf.
                        definition["required"]=new JsonArray(definitionProperties.Where(pair=>!pair.Key.StartsWith("seat_", StringComparison.Ordinal) && pair.Key!="bottom_angle_degrees").Select(pair=>JsonValue.Create(pair.Key)).ToArray());
                        // Third rule: when flat_bottom and through are both false,
                        // bottom_angle_degrees becomes required and is narrowed to 0.001–179.999,
                        // so null or 180 is then rejected. With flat_bottom or through true, the
                        // looser base range still applies.
                        definition["allOf"]=new JsonArray(RequireHoleSeatFields("counterbore","seat_diameter","seat_depth"),RequireHoleSeatFields("countersink","seat_diameter","seat_angle_degrees"),new JsonObject{["if"]=new JsonObject{["properties"]=new JsonObject{["flat_bottom"]=new JsonObject{["const"]=false},["through"]=new JsonObject{["const"]=false}}},["then"]=new JsonObject{["required"]=new JsonArray("bottom_angle_degrees"),["properties"]=new JsonObject{["bottom_angle_degrees"]=Number(0.001,179.999)}}});
                    }
                    if(kind=="thread")
                    {
                        // Only length is optional here. The allOf makes it required with a 0.001
                        // minimum when full_length is false. So full_length=false with length 0
                        // fails, while full_length=true accepts length 0 or no length at all.
                        definition["required"]=new JsonArray(definitionProperties.Where(pair=>pair.Key!="length").Select(pair=>JsonValue.Create(pair.Key)).ToArray());
                        definition["allOf"]=new JsonArray(new JsonObject{["if"]=new JsonObject{["properties"]=new JsonObject{["full_length"]=new JsonObject{["const"]=false}}},["then"]=new JsonObject{["required"]=new JsonArray("length"),["properties"]=new JsonObject{["length"]=Number(0.001,1_000_000)}}});
                    }
                    if(kind=="circular_pattern")
                    {
                        // Creation requires count, angle_degrees and source_feature_ids; an update
                        // requires only count and angle_degrees.
                        definition["required"]=new JsonArray((JsonNode[])(add ? new JsonNode[]{JsonValue.Create("count"),JsonValue.Create("angle_degrees"),JsonValue.Create("source_feature_ids")} : new JsonNode[]{JsonValue.Create("count"),JsonValue.Create("angle_degrees")}));
                        if(add)
                        {
                            // Exactly one axis style is allowed: axis with neither axis_edge_id
                            // nor edge_token, or both axis_edge_id and edge_token without axis.
                            // Sending edge_token alone, or axis together with either edge field,
                            // matches neither branch and fails.
                            definition["oneOf"]=new JsonArray(new JsonObject{["required"]=new JsonArray("axis"),["not"]=new JsonObject{["anyOf"]=new JsonArray(new JsonObject{["required"]=new JsonArray("axis_edge_id")},new JsonObject{["required"]=new JsonArray("edge_token")})}},new JsonObject{["required"]=new JsonArray("axis_edge_id","edge_token"),["not"]=new JsonObject{["required"]=new JsonArray("axis")}});
                        }
                        else
                        {
                            // Changing the axis and naming the expected axis go together in both
                            // directions. source_feature_ids requires expected_source_feature_ids,
                            // but expected_source_feature_ids alone is allowed.
                            definition["allOf"]=new JsonArray(new JsonObject{["if"]=new JsonObject{["required"]=new JsonArray("axis")},["then"]=new JsonObject{["required"]=new JsonArray("expected_axis_id")}},new JsonObject{["if"]=new JsonObject{["required"]=new JsonArray("expected_axis_id")},["then"]=new JsonObject{["required"]=new JsonArray("axis")}},new JsonObject{["if"]=new JsonObject{["required"]=new JsonArray("source_feature_ids")},["then"]=new JsonObject{["required"]=new JsonArray("expected_source_feature_ids")}});
                        }
                    }
                    if(kind=="mirror")
                    {
                        // Only creation requires sources; an update has no required definition
                        // field beyond the oneOf below.
                        definition["required"]=new JsonArray(add ? new JsonNode[]{JsonValue.Create("source_feature_ids")} : Array.Empty<JsonNode>());
                        // Exactly one of plane_id or reference_plane must be present; both or
                        // neither fails.
                        definition["oneOf"]=new JsonArray(new JsonObject{["required"]=new JsonArray("plane_id")},new JsonObject{["required"]=new JsonArray("reference_plane")});
                    }
                    // handles is written out inline here: exactly one string of 1 to 16 hex
                    // digits. The operation constant joins the prefix and the kind; for example,
                    // add=false with kind circular_pattern gives set_model_circular_pattern.
                    var operationProperties=new JsonObject{["operation"]=new JsonObject{["type"]="string",["const"]=(add?"add_model_":"set_model_")+kind},["handles"]=new JsonObject{["type"]="array",["minItems"]=1,["maxItems"]=1,["items"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}},["expected_last_item_id"]=Id(),["definition"]=definition};
                    // Added before Object, so feature_id is required on every set_model_ form.
                    if(!add)operationProperties["feature_id"]=Id();
                    var schema=Object(operationProperties);
                    // definition's properties node is definitionProperties itself. This flag is
                    // therefore attached after the required list was fixed, and it stays optional
                    // on both add and set forms.
                    if(kind=="sweep") definition["properties"]["replace_driver_formulas"]=new JsonObject{["type"]="boolean",["default"]=false};
                    // The same late attachment for hole, so the flag also reaches the fixed-centre
                    // variants cloned below.
                    if(kind=="hole") definition["properties"]["replace_driver_formulas"]=new JsonObject{["type"]="boolean",["default"]=false,["description"]="For an existing supported native hole placement, explicitly replace a changed offset driver formula with the supplied literal. Unchanged offset formulas remain retained. Omit for ordinary edits; this does not create a missing named diameter/depth binding."};
                    // Picks the kind-specific tail of the description; the final branch covers
                    // mirror.
                    string action=kind=="loft"?"Create/update regular native loft join/cut using ordered profile_ids owned by this body. Retains profile references. Updates replace regular loft sections; this editor does not discard guide bindings from guided lofts. For a new loft body including guides use model_loft creation.":kind=="sweep"?"General native swept join/cut or update. Select profile_id from this body history and ordered connected path_handles from the current drawing. Taper angle is radians; orientation is normal_to_path or parallel_to_profile. Maintains native profile/path references. An unchanged taper retains its driver expression. Changing a formula-driven taper requires explicit replace_driver_formulas=true to replace it with the supplied literal; read variables first. A changed body representation may have a new handle; use returned body_ref.":kind=="hole"?
                        "Edit an existing native TwoEdges hole using its actual retained support/datum-edge bindings, signed offsets and sector. This edit does not create a new placement or silently convert a fixed-center hole. TwoEdges creation is unavailable on this host; choose fixed placement only when it expresses the task, otherwise retain the needed positional dependencies through a supported sketch cut. Blind depth must be positive. Counterbore requires diameter and depth; countersink requires diameter and angle. Seat diameter exceeds bore, and counterbore depth is below blind depth.":
                    kind=="thread"?"Stores a native ThreadFeature on a cylindrical face with a circular start boundary edge. Read topology tokens and IDs; select internal/external from the actual surface and task. This feature alone does not establish physical helical B-rep geometry. Do not promise a modeled helix or silently substitute this representation when real helical geometry is required. Partial length must be positive.":kind=="circular_pattern"?"Retained native circular feature pattern of one part, using a healthy original source_feature_ids group. Choose definition.axis: global_axis X/Y/Z, an existing same-owner work_axis, explicit fixed_axis WCS origin/nonzero direction, native line, or current same-part linear/circular edge. The legacy edge_token/axis_edge_id creation pair remains supported. Native global/fixed WorkAxis construction is resolved/created only inside the write. Count is a positive native Int32 and includes the original. angle_degrees is a finite signed angular step, not total sweep; for a full ring use 360/N. Small/zero/full-turn steps are not silently clamped: native update decides validity and a stored pattern alone does not certify distinct material instances. Updates preserve axes/sources unless explicitly changed: axis requires expected_axis_id from current history.parameters.axis.native_id; source_feature_ids requires expected_source_feature_ids containing the original same-part feature IDs, never generated source_item_ids. Optional expected_count/expected_angle_degrees strengthen value preconditions. Retained native step mode, reversal, original identities/links and suppression of retained positions are checked. Range/fill interpretation is not edited here. Unchanged count/angle values preserve their exact owning expressions; a changed formula requires replace_driver_formulas=true or use set_model_parameter with current expected_expression. Read resulting native axis, driver IDs and mode from history/manufacturing_changes parameters, then inspect the intended repeated geometry.":"Creation mirrors selected healthy features of the same body across a native WorkPlane. Choose reference_plane XY/YZ/ZX, or plane_id from existing body history; supply exactly one. Native reference datums are resolved during the write, never created by inspection. Update changes its plane while retaining sources.";
                    // Shared prefix plus the kind text. The kind name is inserted raw, giving for
                    // example "Native parametric circular_pattern."
                    schema["description"]="Native parametric "+kind+". Read current body/history and native model topology before choosing real engineering datums. Sole operation; parameters in millimeters; angles in degrees except explicitly named taper_angle in radians. Use returned body_ref after rebuild. ROLLBACK_NOT_GUARANTEED. "+action;
                    // Every schema is yielded except the edge-offset add_model_hole, which serves
                    // only as the clone source for the fixed-centre add form.
                    if(kind!="hole" || !add)yield return schema;
                    if(kind=="hole")
                    {
                        // Fixed-centre hole: the clone loses offset1, offset2, sector and the edge
                        // selections, and gains center. Its required list keeps only the names
                        // still declared, plus center. For the add form, face_token and face_id
                        // stay required, and the cloned allOf seat and bottom-angle rules carry
                        // over.
                        var center=(JsonObject)schema.DeepClone();var centerDefinition=(JsonObject)center["properties"]["definition"];var cprops=(JsonObject)centerDefinition["properties"];foreach(string id in new[]{"offset1","offset2","sector","edge_token","first_edge_id","second_edge_id"})cprops.Remove(id);cprops["center"]=BasicModelingSchema.Point();centerDefinition["required"]=new JsonArray(centerDefinition["required"].AsArray().Where(field=>cprops.ContainsKey(field.GetValue<string>())).Select(field=>field.DeepClone()).Append(JsonValue.Create("center")).ToArray());
                        center["description"]="Native parametric hole with an explicit fixed WCS center on a selected planar support face. Keeps HoleFeature dimensions and face support but adds NO edge-offset constraints; use only when explicit placement matches the task, never present it as TwoEdges placement. Updates require an existing fixed-placement hole. Sole operation. Get expected_last_item_id from inspect_model_history. For creation get face_token and the planar native model face ID from inspect_solid_topology with include_native_model_faces=true. Omit seat_* for seat=none. Read body_ref after rebuild; ROLLBACK_NOT_GUARANTEED. Assess the hole geometry and required dimensions.";
                        // Creation only. It drops center from required (the entry appended just
                        // above) and re-adds edge_token together with concentric_edge_id as
                        // optional fields. The oneOf then demands center alone or the complete
                        // edge_token/concentric_edge_id pair, never both and never a partial pair.
                        if(add){var req=centerDefinition["required"].AsArray();req.RemoveAt(req.Count-1);cprops["edge_token"]=Token();cprops["concentric_edge_id"]=Id();cprops["concentric_edge_id"]["description"]="After a fillet or chamfer consumes this rim, inspect_model_history can report its stored reference keys separately from the measured current bore center and current_bore_face_id. Check reference_geometry_scope and any unavailable reason.";centerDefinition["oneOf"]=JsonNode.Parse("[{\"required\":[\"center\"],\"not\":{\"anyOf\":[{\"required\":[\"edge_token\"]},{\"required\":[\"concentric_edge_id\"]}]}},{\"required\":[\"edge_token\",\"concentric_edge_id\"],\"not\":{\"required\":[\"center\"]}}]");center["description"]="Add one native HoleFeature on a current planar face. Supply a fixed WCS center or select a full circular boundary of that same face with edge_token and concentric_edge_id. Concentric placement requires a verified native reference and placement frame. Read current face and edge identities with inspect_solid_topology. Use the returned body_ref after regeneration.";}
                        // Yielded for both forms, so hole contributes the edge-offset set schema
                        // plus one fixed-centre schema per form.
                        yield return center;
                    }
                }
            }
        }
    }
}
