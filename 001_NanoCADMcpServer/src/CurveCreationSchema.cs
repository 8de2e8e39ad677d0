/*
 * Builds JSON Schema objects that describe curve-creation request bodies. Creates yields three
 * schemas in order: an open 3D fit-point Spline, a closed planar fit-point Spline and a 3D
 * polyline. Each is assembled from small helpers for bounded numbers, fixed-length coordinate
 * arrays and closed objects. Every helper returns a new node on each call, so no fragment is
 * attached under two parents, which System.Text.Json nodes reject. Entity separately describes
 * deriving a Spline from an existing curve referenced by a hex handle.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;

internal static class CurveCreationSchema441 {
 /// <summary>
 /// Bounds each value to ±1e9. Passing 0 as the minimum, as fit_tolerance does, forbids negative
 /// values while keeping the same maximum.
 /// </summary>
 static JsonObject Number(double minimum=-1000000000)=>new(){["type"]="number",["minimum"]=minimum,["maximum"]=1000000000};
 /// <summary>
 /// minItems and maxItems are equal, so Point(3) accepts exactly [x,y,z] and Point(2) exactly
 /// [x,y].
 /// </summary>
 static JsonObject Point(int dimensions)=>new(){["type"]="array",["minItems"]=dimensions,["maxItems"]=dimensions,["items"]=Number()};
 /// <summary>
 /// Sets only a lower count. With no maxItems, the length of a point list is limited only by the
 /// request size.
 /// </summary>
 static JsonObject Points(int dimensions,int minimum)=>new(){["type"]="array",["minItems"]=minimum,["items"]=Point(dimensions)};
 /// <summary>
 /// Seeds a property map with the constant type value and a layer name of 1 to 255 characters that
 /// defaults to "0". Callers add further properties to the returned map.
 /// </summary>
 static JsonObject Base(string type)=>new(){["type"]=new JsonObject{["const"]=type},["layer"]=new JsonObject{["type"]="string",["minLength"]=1,["maxLength"]=255,["default"]="0"}};
 /// <summary>
 /// additionalProperties false makes unknown keys fail validation, so every accepted field must be
 /// listed in properties.
 /// </summary>
 static JsonObject Object(JsonObject properties,params string[] required)=>new(){["type"]="object",["additionalProperties"]=false,["properties"]=properties,["required"]=new JsonArray(required.Select(value=>JsonValue.Create(value)).ToArray())};
 /// <summary>
 /// As an iterator, this rebuilds all three schemas on each enumeration, so results from separate
 /// enumerations share no nodes.
 /// </summary>
 internal static IEnumerable<JsonObject> Creates(){
  var open=Base("Spline");
  open["construction"]=new JsonObject{["const"]="fit_points_3d"};
  open["fit_points"]=Points(3,2);
  // fit_points was assigned on the line above, so the indexer returns that array and the
  // description is added to it.
  open["fit_points"]!["description"]="Ordered WCS XYZ points on the requested open cubic curve, in millimeters. No projection or workplane transform. No fixed point-count cap; request bytes govern capacity.";
  open["fit_tolerance"]=Number(0);
  open["start_tangent"]=Point(3);
  open["end_tangent"]=Point(3);
  foreach(var name in new[]{"start_tangent","end_tangent"})open[name]!["description"]="Optional nonzero WCS XYZ forward tangent vector. Supply both endpoint tangents or omit both for native automatic tangents.";
  var openSpline=Object(open,"type","construction","fit_points","fit_tolerance");
  // Each tangent requires the other, so a request with only start_tangent fails, while both or
  // neither pass.
  openSpline["dependentRequired"]=new JsonObject{["start_tangent"]=new JsonArray("end_tangent"),["end_tangent"]=new JsonArray("start_tangent")};
  openSpline["description"]="Create an open native cubic Spline through spatial fit points using the SDK's fitting operation. Points may be noncoplanar. Model Space, WCS XYZ, no workplane. Use its returned handle as an existing Sweep path or Loft guide when geometrically applicable. This is a smooth native curve, not straight-segment approximation.";
  yield return openSpline;
  var closed=Base("Spline");
  closed["construction"]=new JsonObject{["const"]="closed_fit_points"};
  // Takes XY pairs with a minimum of three. No tangent property is declared here, so
  // additionalProperties rejects tangents on the closed form.
  closed["fit_points"]=Points(2,3);
  closed["fit_points"]!["description"]="At least three distinct ordered local XY fit points in millimeters. Omit a repeated first point at the seam; native smooth closure closes the fitted curve. This is not a NURBS control-point list.";
  closed["fit_tolerance"]=Number(0);
  closed["workplane"]=WorkplaneSchema.Input();
  var closedSpline=Object(closed,"type","construction","fit_points","fit_tolerance");
  closedSpline["description"]="Create a native closed smooth fitted Spline using vendor fitting and smooth-closure operations. The initial fit is cubic; native closure may change the resulting degree. Local XY uses the optional workplane, otherwise WCS XY/Z0. Endpoint tangents are not separate inputs on the seam. This does not promise globally periodic storage: inspect actual native closure at native_inspection.entity_definition.closed, while degree/periodic/closed/planar fields retain their reported values. Creation verifies the actual closed entity, fit deviation, control-plane geometry and forward seam tangent. Use for a genuinely free-form closed profile; retain analytic circles/arcs where those express the requested shape. The result can supply an existing native Sweep/Loft section. A solid section must be geometrically valid, planar and non-self-intersecting.";
  yield return closedSpline;
  var polyline=Base("Polyline3d");
  polyline["vertices"]=Points(3,2);
  polyline["closed"]=new JsonObject{["type"]="boolean",["default"]=false};
  // Only type and vertices are required. closed falls back to false and layer to "0" through the
  // schema defaults.
  var polyline3d=Object(polyline,"type","vertices");
  polyline3d["description"]="Create a native SimplePoly Polyline3d from ordered WCS XYZ vertices in Model Space. Consecutive vertices differ; closed requires at least three vertices and omits the repeated first vertex. Segments are straight by intent; use fit_points_3d Spline for a smooth spatial path. No workplane or fixed vertex-count cap.";
  yield return polyline3d;}}

internal static class CurveSplineSchema408 {
 /// <summary>
 /// source_handle accepts 1 to 16 hex digits, for example "2A". Workplane, fit points and control
 /// points are not declared, so additionalProperties rejects them.
 /// </summary>
 internal static JsonObject Entity()=>new(){["type"]="object",["additionalProperties"]=false,["properties"]=new JsonObject{["type"]=new JsonObject{["type"]="string",["const"]="Spline"},["construction"]=new JsonObject{["type"]="string",["const"]="native_curve"},["source_handle"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"},["layer"]=new JsonObject{["type"]="string",["minLength"]=1,["maxLength"]=255,["default"]="0"}},["required"]=new JsonArray("type","construction","source_handle"),["description"]="Derive a new native Spline representation of an existing exact Arc or Ellipse base curve in the requested drawing space. Uses the native curve representation getter, with no sampled refitting or invented controls. Source is retained unchanged; new geometry is independent and carries no source Fields, constraints, history or associations. Layer follows this request; source appearance/application data and extrusion surface thickness are not transferred. Geometry remains in source WCS placement: do not provide workplane, fit points or control points. The request's current expected_revision protects source context. Existing linked source curves may be read without editing their links. Nested/foreign definitions require their own route."};}
