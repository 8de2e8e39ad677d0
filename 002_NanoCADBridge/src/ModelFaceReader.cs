/*
 * Reads the faces of a native nanoCAD 3D solid and returns them either as a full listing or as a
 * filtered, paged query result. Each face is identified by its marker and resolved to a face id,
 * and a plane or cylinder descriptor is built from its geometry when the numbers are usable. A
 * SHA-256 face_token is computed over a JSON form of the source, the body ids and every face in
 * marker order. With no query, all faces are returned under a size budget. With a query, only
 * faces that pass the surface, adjacency and Accept checks are counted, and one page of them is
 * returned.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Td = Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelFaceReader {
   /// <summary>
   /// Turns a failed precondition into a DomainException that carries the given error code.
   /// </summary>
   private static void Need(bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
   internal static object Capture(Td.ObjectId representation, DocumentState state, string instance,
      System.Threading.CancellationToken cancel, Action? checkCancel = null, ModelFaceQuery? query = null) {
      // guard runs the caller's extra check and then the token check. It is called before each
      // native step and once per face, so a long read can be stopped between markers.
      var guard = () => { checkCancel?.Invoke(); cancel.ThrowIfCancellationRequested(); }; guard();
      var budget = new ModelInventoryBudget(guard);
      var active = McDocument.ActiveDocument;
      // The active document must be a named drawing whose full path matches the bridge document
      // name, compared without regard to case. Otherwise the handle below would be resolved
      // against the wrong database.
      Need(state.Document.IsNamedDrawing && active != null && !string.IsNullOrWhiteSpace(active.Path)
         && string.Equals(Path.GetFullPath(active.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH", "Native model faces require the exact active named DWG.");
      var bodyId = McObjectId.FromHandle(representation.Handle.Value, active!.ID);
      NativeTopologyReadTrace362.Observe("face_body_id");
      var body = bodyId.GetObjectOfType<Mc3dSolid>();
      NativeTopologyReadTrace362.Observe("face_body_lookup");
      // Besides needing a solid, a null LastPartItemID is rejected here, so only bodies with
      // native model history get past this check.
      Need(body != null && body.ID == bodyId && !body.LastPartItemID.IsNull, "UNSUPPORTED_ENTITY_TYPE", "Selected Solid3d has no native model history.");
      guard(); var cut = body!.GetSolidBody(); NativeTopologyReadTrace362.Observe("face_solid_body");
      Need(cut != null, "HISTORY_UNAVAILABLE", "Native model body geometry is unavailable.");
      var markers = cut!.GetFaces(); guard(); NativeTopologyReadTrace362.Observe("face_markers");
      Need(markers != null && markers.Length > 0, "SUBENTITY_IDENTITY_UNAVAILABLE", "Native model contains no readable faces.");
      var source = new EntityRef(instance, state.Id, Validation.NormalizeHandle(representation.Handle.ToString()));
      // seen catches repeated markers. last feeds both the hash and the unpaged result.
      var last = body.LastPartItemID.ToString(); var faces = new List<Face>(); var seen = new HashSet<long>();
      var selected = new List<object>(); var matching = 0; var excluded = 0; bool full = false; var selectedBytes = 0; double? orientation = null;
      // Part contents are fetched only the first time a projected-feature lookup needs them.
      var parent = new Lazy<HashSet<McObjectId>?>(() => { var list = body.GetPartContents(false); return list == null ? null : list.ToHashSet(); });
      HashSet<McObjectId>? incident = null;
      // When AdjacentTo is set, only faces whose ids land in incident are considered. Faces
      // outside it count as neither matching nor excluded.
      if (query?.AdjacentTo != null) { incident = new HashSet<McObjectId>(); ModelFaceIncidence.Edges(bodyId, markers, query.AdjacentTo, guard, incident); }
      // The JSON is streamed through the hash into Stream.Null, so only the digest and the
      // committed byte count survive.
      using var hash = SHA256.Create();
      using CryptoStream stream = new(Stream.Null, hash, CryptoStreamMode.Write);
      using var json = new Utf8JsonWriter(stream);
      json.WriteStartObject();
      json.WritePropertyName("source"); JsonSerializer.Serialize(json, source, Wire.Json);
      json.WriteString("body_mc_id", bodyId.ToString()); json.WriteString("last_item_id", last);
      json.WriteStartArray("faces");
      // Sorting by marker makes the token independent of the order GetFaces returns.
      foreach (var marker in markers.OrderBy(static value => value)) {
         guard();
         Need(marker > 0 && seen.Add(marker), "SUBENTITY_IDENTITY_UNAVAILABLE", "Duplicate or invalid native model face marker.");
         var fevId = McObjectId.FromGsMarker(bodyId, marker);
         NativeTopologyReadTrace362.Observe("face_native_id", marker);
         // The marker must round-trip to a face owned by this body. A face whose parent or marker
         // differs aborts the whole capture.
         Need(!fevId.IsNull && fevId.IsFace && fevId.ParentId == bodyId && fevId.GsMarker == marker, "SUBENTITY_IDENTITY_UNAVAILABLE", "Marker did not resolve to a face owned by this model.");
         using var geom = Service.GetFEVGeometry(fevId, FEVGeometryQueryMode.kMode_GetRelativeToParent);
         NativeTopologyReadTrace362.Observe("face_subentity_geometry", marker);
         using var plane = geom?.Plane;
         using var cylinder = geom != null && geom.GeometryType == EntityGeomType.kGeCylinder ? geom.CylinderSurf : null;
         CylinderGeometry? cylinderGeometry = null;
         if (cylinder is { } cyl) {
            var axisOrigin = new[] { cyl.BasePnt.X, cyl.BasePnt.Y, cyl.BasePnt.Z }; var axisDirection = new[] { cyl.Axis.X, cyl.Axis.Y, cyl.Axis.Z };
            // A cylinder descriptor needs a finite origin and axis, a non-zero axis, a finite
            // radius above zero and a finite length. Otherwise it stays null.
            if (axisOrigin.All(double.IsFinite) && axisDirection.All(double.IsFinite) && axisDirection.Any(x => x != 0)
               && double.IsFinite(cyl.Radius) && cyl.Radius > 0 && double.IsFinite(cyl.Length))
               cylinderGeometry = new(axisOrigin, axisDirection, cyl.Radius, cyl.Length);
         }
         var face3 = plane;
         Plane? descriptor = null;
         if (face3 != null) {
            var origin = face3.Origin; var normal = face3.Normal;
            // A squared length above 1e-18 means the normal is longer than 1e-9. A zero or
            // near-zero normal leaves the descriptor null.
            if (new[] { origin.X, origin.Y, origin.Z, normal.X, normal.Y, normal.Z }.All(double.IsFinite)
               && normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z > 1e-18)
               descriptor = new([origin.X, origin.Y, origin.Z], [normal.X, normal.Y, normal.Z]);
         }
         // The reason is null when a plane or cylinder descriptor exists. Otherwise it is, in
         // order: no geometry at all, a cylinder with bad numbers, or anything else, which gets
         // not_a_finite_planar_support.
         var face = new Face(marker.ToString(CultureInfo.InvariantCulture), fevId.ToString(), plane?.GetType().Name ?? geom?.GeometryType.ToString(),
            descriptor, descriptor != null ? null : geom == null ? "native_surface_unavailable" : cylinderGeometry != null ? null : cylinder != null ? "native_cylindrical_support_unavailable" : "not_a_finite_planar_support", cylinderGeometry);
         // Every face is written to the hash stream, even with a query, so face_token covers
         // the whole body and not just the returned page.
         JsonSerializer.Serialize(json, face, Wire.Json);
         if (query == null) { budget.Add(face); faces.Add(face); }
         else if (incident == null || incident.Contains(fevId)) {
            var values = query.Surface == "plane" ? face.plane?.origin : face.cylinder?.axis_origin;
            var directionValues = query.Surface == "plane" ? face.plane?.normal : face.cylinder?.axis_direction;
            // Any Surface value other than "plane" is treated as a cylinder query.
            if (values == null || directionValues == null || values.Any(v => !double.IsFinite(v)) || directionValues.Any(v => !double.IsFinite(v)) || directionValues.All(v => v == 0)
               || (query.Surface == "cylinder" && (face.cylinder == null || !double.IsFinite(face.cylinder.radius) || face.cylinder.radius <= 0))) {
               var requested = query.Surface == "plane" ? EntityGeomType.kGeRPlane : EntityGeomType.kGeCylinder;
               // A face is counted as excluded only if its geometry is missing, its surface type
               // is null, or it has the requested type but no usable support. Faces of another
               // type drop out silently. excluded feeds classification_complete.
               if (geom == null || geom.GeometryType == requested || face.surface_type == null) excluded++;
            } else if (query.Accept(values, directionValues, face.cylinder?.radius, out orientation)) {
               // matching keeps counting after the page is full, so matching_faces is the total.
               // With StartIndex 10 and PageSize 5, matches 10 to 14 are kept. At match 15, Count
               // is 5, so full is set and that item is dropped.
               if (matching >= query.StartIndex && !full) {
                  ProjectedFeatureSource.Feature? projected = null;
                  try {
                     var fredId = Service.GetFeatureObjectIdForFEV(fevId);
                     // Projected features are read only when the face's feature object is in this
                     // body's part contents. The listed native exceptions leave projected null.
                     if (!fredId.IsNull && (parent.Value?.Contains(fredId) ?? false)) projected = ProjectedFeatureSource.Read(fredId, bodyId);
                  } catch (Exception ex) when (ex is NotImplementedException or NotSupportedException or Teigha.Runtime.Exception) { }
                  var item = new { face, promoted_native_creator_orientation_degrees = orientation, projected_features = projected,
                     projected_features_unavailable_reason = projected == null ? "native_creator_not_verified_in_selected_part" : null };
                  var itemBytes = JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json).Length + 1;
                  // Each item is charged its serialized length plus one byte. Once full is set, it
                  // stays set and the item that tripped it is not added.
                  full = selected.Count >= query.PageSize || selectedBytes + itemBytes > 237_568;
                  if (!full) { selected.Add(item); selectedBytes += itemBytes; }
               }
               matching++;
            }
         }
         NativeTopologyReadTrace362.Observe("face_descriptor", marker);
      }
      // The writer is flushed and the final block is pushed before hash.Hash is read. Without this
      // the digest would be incomplete.
      json.WriteEndArray(); json.WriteEndObject(); json.Flush(); stream.FlushFinalBlock();
      // BytesCommitted measures the hashed document, and the limit is applied only to unpaged
      // output.
      if (query == null && json.BytesCommitted > 8_388_608)
         throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native model face snapshot exceeds the actual8MiB serialized byte budget.");
      var digest = Convert.ToHexString(hash.Hash!); guard();
      if (query != null) {
         // A StartIndex equal to matching is allowed and yields an empty page with complete set to
         // true.
         if (query.StartIndex > matching) throw new DomainException("INVALID_ARGUMENT", "start_index exceeds the number of matching model faces.");
         var end = query.StartIndex + selected.Count;
         return new { source_ref = source, body_mc_id = bodyId.ToString(), face_token = digest, coordinate_system = "native_model_supports_in_WCS", surface = query.Surface,
            support_kind = query.Surface == "plane" ? "supporting_plane" : "infinite_axis_line", total_faces = markers.Length, excluded_faces = excluded, classification_complete = excluded == 0,
            matching_faces = matching, start_index = query.StartIndex, next_start_index = end < matching ? end : (int?)null, complete = end == matching, faces = selected };
      }
      return new { source_ref = source, body_mc_id = bodyId.ToString(), last_item_id = last, face_token = digest, identity_scope = "current_bridge_document_revision_model_snapshot", complete = true, faces };
   }

   /// <summary>
   /// The serialized form of these records feeds face_token, so changing their shape changes the
   /// token.
   /// </summary>
   private sealed record Plane(double[] origin, double[] normal);

   private sealed record Face(string marker, string model_face_id, string? surface_type, Plane? plane, string? detail_unavailable_reason, CylinderGeometry? cylinder = null);

   private sealed record CylinderGeometry(double[] axis_origin, double[] axis_direction, double radius, double length);
}
