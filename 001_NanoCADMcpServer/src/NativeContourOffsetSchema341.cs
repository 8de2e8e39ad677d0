/*
 * Rewrites an offset-request JSON Schema in place so that it accepts a native signed-distance form
 * alongside the side/distance form. Extend adds mode, signed_distance and workplane, widens side
 * and loosens distance, then overwrites allOf, required, oneOf and description at the root. The
 * schema passed in must already hold properties with side and distance objects.
 */
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;

internal static class NativeContourOffsetSchema341
{
    internal static void Extend(JsonObject offset)
    {
        // The null-forgiving operator and AsObject make a missing or non-object properties entry
        // throw rather than be skipped.
        JsonObject properties=offset["properties"]!.AsObject();
        properties["mode"]=new JsonObject{["enum"]=new JsonArray("native","legacy")};
        // The not/const 0 clause rejects exactly zero, so 0 fails while -2.5 or 2.5 pass; the sign
        // carries direction and the bounds cap magnitude either way.
        properties["signed_distance"]=new JsonObject{["type"]="number",["minimum"]=-1e6,["maximum"]=1e6,["not"]=new JsonObject{["const"]=0},["description"]="Signed native kernel distance in drawing millimeters. Supply this field or side and distance."};
        properties["workplane"]=WorkplaneSchema.Input();
        properties["workplane"]!["description"]="Physical source/offset plane for native_positive/native_negative only, required for a Line with no unique native plane. Existing source geometry must already lie in it. The declared oriented normal is passed to native GetOffsetCurvesGivenPlaneNormal; no point is transformed or projected. Circular/curved sources may omit this field to use their original native offset behavior.";
        // The enum is replaced, not appended to, and AsObject throws unless side already exists as
        // an object.
        properties["side"]!.AsObject()["enum"]=new JsonArray("left","right","inward","outward","native_positive","native_negative");
        properties["side"]!.AsObject()["description"]="Legacy left/right uses a directed Line; inward/outward uses accepted circular/closed convex straight geometry. Explicit native_positive/native_negative passes the corresponding signed magnitude to native Curve.GetOffsetCurves, or GetOffsetCurvesGivenPlaneNormal when workplane is supplied, for Line/Arc/Circle/planar Polyline (open/concave/bulged)/Ellipse/Spline. A Line requires workplane to select its physical offset plane. Native sign is family/orientation dependent; no universal left/inward meaning is promised.";
        // Only an exclusive lower bound of 0 is kept here, so 0.0005 is valid for native_positive
        // or native_negative, while allOf restores a 0.001 floor for legacy sides.
        JsonObject distance=properties["distance"]!.AsObject();distance.Remove("minimum");distance["exclusiveMinimum"]=0;
        JsonObject root=offset;
        // For a legacy side, then requires distance of at least 0.001 and forbids workplane: side
        // left with distance 0.0005 fails, as does side outward with a workplane. Requiring side
        // inside if keeps requests without side out of this rule.
        root["allOf"]=new JsonArray(new JsonObject{["if"]=new JsonObject{["properties"]=new JsonObject{["side"]=new JsonObject{["enum"]=new JsonArray("left","right","inward","outward")}},["required"]=new JsonArray("side")},["then"]=new JsonObject{["properties"]=new JsonObject{["distance"]=new JsonObject{["minimum"]=0.001}},["not"]=new JsonObject{["required"]=new JsonArray("workplane")}}});
        // Any earlier required list is replaced. The oneOf below settles signed_distance versus
        // side plus distance: its first branch forbids side and distance while the second requires
        // side, so exactly one branch can match. mode is never required, so its const rules bind
        // only when sent, and side native_negative with mode legacy is rejected.
        root["required"]=new JsonArray("operation","handles");
        // The request is only valid when it contains either the signed-distance
        // native form or a complete side/distance form.
        offset["oneOf"]=new JsonArray(
            new JsonObject{["required"]=new JsonArray("signed_distance"),["properties"]=new JsonObject{["mode"]=new JsonObject{["const"]="native"}},["not"]=new JsonObject{["anyOf"]=new JsonArray(
                new JsonObject{["required"]=new JsonArray("side")},
                new JsonObject{["required"]=new JsonArray("distance")})}},
            new JsonObject{["required"]=new JsonArray("side","distance"),["not"]=new JsonObject{["required"]=new JsonArray("signed_distance")},
                ["if"]=new JsonObject{["properties"]=new JsonObject{["side"]=new JsonObject{["enum"]=new JsonArray("native_positive","native_negative")}}},
                ["then"]=new JsonObject{["properties"]=new JsonObject{["mode"]=new JsonObject{["const"]="native"}}},
                ["else"]=new JsonObject{["properties"]=new JsonObject{["mode"]=new JsonObject{["const"]="legacy"}}}});
        // Overwrites any earlier description on the offset schema.
        offset["description"]="Create independent offsets while retaining the exact source. Existing legacy sides retain their accepted scope. Explicit native_positive/native_negative supports exact native zero-thickness Line/Arc/Circle, zero-width/zero-thickness planar Polyline with open, concave or bulged segments, Ellipse and Spline in Model or active ordinary Paper, including shifted/tilted planes. Optional workplane chooses an oriented physical plane and is required for a Line; source geometry must already lie in it. No projection or coordinate conversion is performed. Without workplane the existing native offset method and source plane remain. The resident kernel runs once and all valid returned native curve roots are included in created[] and contour_results; result count/type is not predicted. Native outputs can be Line/Arc/Circle/Polyline/Ellipse/Spline and are independent display copies without inherited fields/reactors/XData/owned metadata. Source observed geometry/display/identity/metadata remain checked; unclassified read-only owned data, referenced field internals and original spline fit constraints may have explicit deep-verification limitations. Generated roots can be queried, visually framed and erased. Public inspection reports complete finite native Spline NURBS/fit observations within actual native getter and serialized response limits. Legacy create/transform/replacement/analysis admission remains separate; a read limitation does not invalidate a native factory result. No manual tessellation, source replacement, analytic area/bbox oracle or arbitrary vertex/result count ceiling is used for this native route. One native-offset operation per request; distance is a positive drawing length and sign is selected explicitly. Empty or infeasible native results report a scoped failure, not family-wide unavailability. Actual visual review is required; native rollback/Undo is not guaranteed.";
    }
}
