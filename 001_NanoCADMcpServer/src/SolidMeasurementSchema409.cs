/*
 * Builds the JSON Schema objects for the solid measurement tool: one input schema per mode and one
 * output schema for each measurement result shape. Input() collects ModeInput for every name in
 * SolidMeasurementValidation409.Modes. Output() joins the distance, wall, diameter, axis and fit
 * result shapes under oneOf, and each branch pins its own "mode" constant. Every schema fragment
 * comes from a small factory method instead of a shared field, because a System.Text.Json node can
 * belong to only one parent. Reusing one instance in two places would throw when it is attached
 * the second time.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class SolidMeasurementSchema409 {
    internal const string FitDescription = "cylindrical_fit measures axial overlap and signed minimum radial clearance of a finite straight external shaft and internal bore on distinct solids. Select complete circular cylindrical bands with parallel axes. Positive clearance allows a radial gap; negative clearance indicates local interference. Clearance is unavailable without axial engagement or with the shaft axis outside the bore. All stations use the reported shaft axis.";
    /// <summary>
    /// Repeats the text of the SolidDistance, FaceDistance and WallThickness constants below plus
    /// the unit and topology notes, so a wording change in one place needs the same change in the
    /// other.
    /// </summary>
    internal const string Description="solid_distance measures minimum distance between complete boundaries of two planar straight-edged Solid3d bodies. It also reports material interference and clearance. Nested interfering solids can have positive boundary distance and zero material clearance. face_distance measures minimum distance between two bounded, trimmed, planar, straight-edged faces. Other faces of the selected bodies may be curved. wall_thickness measures one local normal material chord at the WCS point between opposed parallel faces of one planar straight-edged solid. Intervening material or cavity boundaries invalidate the chord. Witnesses use WCS drawing units. Reacquire topology after edits.";
    private const string SolidDistance="solid_distance measures minimum distance between complete boundaries of two planar straight-edged Solid3d bodies. It also reports material interference and clearance. Nested interfering solids can have positive boundary distance and zero material clearance.";
    private const string FaceDistance="face_distance measures minimum distance between two bounded, trimmed, planar, straight-edged faces. Other faces of the selected bodies may be curved.";
    private const string WallThickness="wall_thickness measures one local normal material chord at the WCS point between opposed parallel faces of one planar straight-edged solid. Intervening material or cavity boundaries invalidate the chord.";
    /// <summary>
    /// This and the next two constants are chosen by the mode switch in ModeInput as the per-mode
    /// input description.
    /// </summary>
    private const string Diameter="cylinder_diameter reads the native diameter and WCS axis of one circular cylindrical face.";
    private const string AxisDistance="axis_axis_distance measures distance between the infinite axes of two circular cylindrical faces. Finite face clearance is a separate measurement.";
    private const string AxisPlaneDistance="axis_plane_distance measures the infinite axis of the first cylindrical face against the infinite supporting plane of the second face. Finite face clearance is a separate measurement.";

    /// <summary>
    /// Signed omits the minimum that Number() carries, so shaft and bore stations and the radial
    /// clearance may be negative, as interference requires. The clearance is also nullable because
    /// it is unavailable without axial engagement or when the shaft axis is outside the bore. Since
    /// Obj marks every key required, the field must still appear, holding null.
    /// </summary>
    private static JsonObject FitOutput() {static JsonObject Signed()=>new(){["type"]="number"}; static JsonObject Band(string role)=>Obj(new JsonObject{["face"]=FaceRef(),["role"]=Const(role),["diameter"]=Number(),["axis_origin"]=Triple(),["axis_direction"]=Triple(),["start_station"]=Signed(),["end_station"]=Signed()});return Obj(new JsonObject{["mode"]=Const("cylindrical_fit"),["coordinate_system"]=Const("WCS"),["solver"]=Const("native_trimmed_cylindrical_faces"),["units"]=Obj(new JsonObject{["name"]=Text(),["value"]=new JsonObject{["type"]="integer"}}),["shaft"]=Band("shaft"),["bore"]=Band("bore"),["axial_overlap"]=Number(),["axial_gap"]=Number(),["minimum_radial_clearance"]=Nullable(Signed()),["axis_offset"]=Number(),["fit_status"]=new JsonObject{["enum"]=new JsonArray("clearance","interference","contact_within_tolerance","axially_separated","end_contact_within_tolerance","shaft_axis_outside_bore")},["point_tolerance"]=Number(),["vector_tolerance"]=Number(),["result_scope"]=Text()});}
    /// <summary>
    /// Building this throws InvalidOperationException if Modes names a mode that ModeInput's switch
    /// does not know.
    /// </summary>
    internal static JsonObject Input()=>new(){["type"]="object",["description"]="Witnesses use WCS drawing units. Select current body handles and face IDs from inspect_solid_topology. Axis measurements read the native analytic surfaces and report the host tolerance for near-parallel geometry. These measurements use no workplane, projection, tessellation or bounding-box distances.",["oneOf"]=new JsonArray(SolidMeasurementValidation409.Modes.Select(mode=>(JsonNode)ModeInput(mode)).ToArray())};
    /// <summary>
    /// In Distance, solid_interference and material_clearance are typed only for solid_distance.
    /// For face_distance both must be present and null. Fields are added to each output object
    /// before it is passed to Obj, because Obj fixes the required list from the keys present at
    /// that moment. The wall_thickness output pins material_chord_verified to true and
    /// global_minimum_evaluated to false.
    /// </summary>
    internal static JsonObject Output() {static JsonObject Common(string mode,string solver)=>new(){["mode"]=Const(mode),["coordinate_system"]=Const("WCS"),["solver"]=Const(solver),["units"]=Obj(new JsonObject{["name"]=Text(),["value"]=new JsonObject{["type"]="integer"}}),["first_face"]=FaceRef(),["second_face"]=FaceRef(),["first_point"]=Triple(),["second_point"]=Triple(),["accuracy"]=Obj(new JsonObject{["point_tolerance"]=Number(),["vector_tolerance"]=Number(),["finite_edge_verification_tolerance"]=Number(),["policy"]=Text()}),["result_scope"]=Text(),["warning"]=Text()}; static JsonObject Distance(string mode){var d=Common(mode,"native_finite_edges_and_trimmed_planar_faces");d["distance"]=Number();d["witness_method"]=new JsonObject{["enum"]=new JsonArray("native_finite_edge_pair","vertex_to_trimmed_face","finite_edge_face_crossing")};d["first_edge_native_id"]=Nullable(NativeId());d["second_edge_native_id"]=Nullable(NativeId());d["solid_interference"]=new JsonObject{["type"]=mode=="solid_distance"?"boolean":"null"};d["material_clearance"]=mode=="solid_distance"?Number():new JsonObject{["type"]="null"};return Obj(d);} static JsonObject Cylinder()=>Obj(new JsonObject{["face"]=FaceRef(),["axis_origin"]=Triple(),["axis_direction"]=Triple(),["diameter"]=Number()}); var wall=Common("wall_thickness","native_planar_topology_material_chord");wall["thickness"]=Number();wall["direction"]=Triple();wall["material_chord_verified"]=new JsonObject{["const"]=true};wall["global_minimum_evaluated"]=new JsonObject{["const"]=false}; var diameter=AnalyticOutput("cylinder_diameter");diameter["cylinder"]=Cylinder(); var axisAxis=AxisOutput("axis_axis_distance");axisAxis["first_cylinder"]=Cylinder();axisAxis["second_cylinder"]=Cylinder(); var axisPlane=AxisOutput("axis_plane_distance");axisPlane["cylinder"]=Cylinder();axisPlane["plane"]=Obj(new JsonObject{["face"]=FaceRef(),["origin"]=Triple(),["normal"]=Triple()}); return new JsonObject{["oneOf"]=new JsonArray(Distance("solid_distance"),Distance("face_distance"),Obj(wall),Obj(diameter),Obj(axisAxis),Obj(axisPlane),FitOutput())};}
    /// <summary>
    /// Obj lists every property key as required and forbids extra keys, so optional-looking values
    /// must be expressed as nullable instead. Number() rejects negatives. Triple accepts exactly
    /// three numbers. Handle accepts one to sixteen hex digits, such as "2A0F".
    /// </summary>
    private static JsonObject Obj(JsonObject properties)=>new(){["type"]="object",["additionalProperties"]=false,["properties"]=properties,["required"]=new JsonArray(properties.Select(p=>(JsonNode?)JsonValue.Create(p.Key)).ToArray())};private static JsonObject Text()=>new(){["type"]="string"};private static JsonObject Number()=>new(){["type"]="number",["minimum"]=0};private static JsonObject Triple()=>new(){["type"]="array",["minItems"]=3,["maxItems"]=3,["items"]=new JsonObject{["type"]="number"}};private static JsonObject Handle()=>new(){["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"};
    /// <summary>
    /// NativeId allows one to nineteen decimal digits with no leading zero, so "42" passes while
    /// "0" and "042" fail.
    /// </summary>
    private static JsonObject NativeId()=>new(){["type"]="string",["pattern"]="^[1-9][0-9]{0,18}$"};private static JsonObject Const(string value)=>new(){["type"]="string",["const"]=value};private static JsonObject Nullable(JsonObject value)=>new(){["anyOf"]=new JsonArray(value,new JsonObject{["type"]="null"})};
    /// <summary>
    /// The body_ref "$ref" resolves against a "ref" entry under $defs at the root of whatever
    /// schema document embeds this fragment.
    /// </summary>
    private static JsonObject FaceRef()=>Obj(new JsonObject{["body_ref"]=new JsonObject{["$ref"]="#/$defs/ref"},["native_id"]=NativeId()});
    internal static JsonObject ModeInput(string mode)
    {
        // cylinder_diameter reads a single face, and every other mode selects two.
        int faces = mode == "cylinder_diameter" ? 1 : 2;
        // Handle bounds by mode: solid_distance and cylindrical_fit need exactly two distinct
        // bodies; wall_thickness allows exactly one. face_distance and the axis modes take one or
        // two, since both faces may lie on one body. cylinder_diameter takes exactly one.
        // uniqueItems stops one handle from filling both slots.
        var properties = new JsonObject{["bridge_instance_id"]=new JsonObject{["type"]="string",["format"]="uuid"},["document_id"]=new JsonObject{["type"]="string",["format"]="uuid"},["expected_revision"]=new JsonObject{["type"]="string",["pattern"]="^[0-9]{1,20}$"},["mode"]=new JsonObject{["const"]=mode},["handles"]=new JsonObject{["type"]="array",["uniqueItems"]=true,["minItems"]=mode=="solid_distance" || mode=="cylindrical_fit"?2:1,["maxItems"]=mode=="wall_thickness"?1:faces,["items"]=Handle(),["description"]="Exactly the body handles used by this measurement and its face selections."}};
        var required = new JsonArray("bridge_instance_id","document_id","expected_revision","mode","handles");
        // solid_distance measures whole bodies and so gets no faces array. For the other modes,
        // the array length equals the face count and uniqueItems rejects the same handle and ID
        // pair twice.
        if (mode != "solid_distance") { properties["faces"]=new JsonObject{["type"]="array",["minItems"]=faces,["maxItems"]=faces,["uniqueItems"]=true,["description"]=mode=="cylindrical_fit"?"Select the exterior shaft first and the interior bore second, on distinct bodies. Use current B-rep face IDs from inspect_solid_topology.":"Ordered current face selections from inspect_solid_topology, identified by body handle and B-rep native ID.",["items"]=Obj(new JsonObject{["handle"]=Handle(),["native_id"]=NativeId()})}; required.Add("faces"); }
        // The point keeps Triple's three-item bounds but replaces its item schema with one limited
        // to plus or minus 1e12.
        if (mode == "wall_thickness") { var point=Triple();point["items"]=new JsonObject{["type"]="number",["minimum"]=-1.0E12,["maximum"]=1.0E12};point["description"]="WCS XYZ point strictly inside the first selected trimmed face. The second face must be reached through one uninterrupted material chord along the first face inward normal.";properties["point"]=point;required.Add("point"); }
        // The switch throws rather than emitting a schema without a description, so each new mode
        // needs an entry here.
        var description = mode switch { "solid_distance"=>SolidDistance,"face_distance"=>FaceDistance,"wall_thickness"=>WallThickness,"cylinder_diameter"=>Diameter,"axis_axis_distance"=>AxisDistance,"axis_plane_distance"=>AxisPlaneDistance,"cylindrical_fit"=>FitDescription,_=>throw new InvalidOperationException("Missing solid measurement schema for "+mode) };
        return new JsonObject{["type"]="object",["description"]=description,["additionalProperties"]=false,["properties"]=properties,["required"]=required};
    }
    /// <summary>
    /// AnalyticOutput returns bare properties without Obj so that callers can add mode-specific
    /// fields first. AxisOutput adds distance, a non-negative angle and the parallel flag for the
    /// two axis modes.
    /// </summary>
    internal static JsonObject AnalyticOutput(string mode)=>new(){["mode"]=Const(mode),["coordinate_system"]=Const("WCS"),["solver"]=Const("native_analytic_supporting_surfaces"),["units"]=Obj(new JsonObject{["name"]=Text(),["value"]=new JsonObject{["type"]="integer"}})};internal static JsonObject AxisOutput(string mode){var b=AnalyticOutput(mode);b["distance"]=Number();b["angle_radians"]=Number();b["parallel_within_native_tolerance"]=new JsonObject{["type"]="boolean"}; b["vector_tolerance"]=Number();b["result_scope"]=Text();return b;}
}
