/*
 * Extends a prior inspection by claiming still-unclassified ids in the content set for planar
 * sketches. Each id can match as a construction point, as contained input geometry, or as a
 * relation, dimension or parameter bound to a constraint. Each match stores a detail record under
 * the id string and drops the id from the remaining set, so the first sketch to claim an id keeps
 * it. The cancel callback and a shared byte budget are checked throughout. Cancellation
 * propagates, while other failures in spline or constraint reading are swallowed per sketch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NanoCADBridge;
internal static class NativeSketchHistory385 {
  internal static NativePathSources.Inspection Complete(Multicad.McObjectId[] contents, NativePathSources.Inspection prior, Action? cancel) {
    // An id is still open only if it is not a history item and its string appears in neither the
    // prior sources nor the prior failures.
    var remaining = contents.Where(id => id.GetObjectOfType<Multicad.Mc3D.HistoryItem>() is null && !prior.Sources.Contains(id.ToString()) && !prior.Failures.ContainsKey(id.ToString())).ToHashSet();
    // When nothing is open, prior is returned unchanged and no sketch is read.
    if (remaining.Count == 0) return prior;
    // A null cancel becomes a no-op, and the budget shares the same check.
    var check = cancel ?? (() => { }); var bytes = new ModelInventoryBudget(check);
    var sources = new HashSet<string>(prior.Sources, StringComparer.OrdinalIgnoreCase); var details = new Dictionary<string, object>(prior.Details, StringComparer.OrdinalIgnoreCase);
    // Charges the value to the budget and overwrites any detail under the same key. Removing the
    // id from remaining makes every later loop skip it.
    void Add(Multicad.McObjectId id, object value) { check(); bytes.Add(value); var key = id.ToString(); sources.Add(key); details[key] = value; remaining.Remove(id); }
    foreach (var sid in contents) {
      check();
      var sketch = sid.GetObjectOfType<Multicad.Mc3D.PlanarSketch>();
      // Skips ids that resolve to a different sketch id, sketches in edit mode and sketches
      // without a document.
      if (sketch is null || sketch.ID != sid || sketch.IsInEditMode || sketch.DbEntity.Document is null) continue;

      var containing = sketch.GetContainingObjects(true, false, false);
      if (containing is null) continue;
      ModelInventoryBudget.Ids(containing, check);
      Dictionary<Multicad.McObjectId, System.Text.Json.JsonElement>? abstractCurves = null;
      // The abstract spline map is optional. Any failure other than cancellation leaves it null,
      // and the sketch is scanned without it.
      try { abstractCurves = NativeSketchMembership445.AbstractSplines(sketch, check); } catch (OperationCanceledException) { throw; } catch { }
      var containingMembers = containing.Concat(abstractCurves?.Keys.AsEnumerable() ?? Enumerable.Empty<Multicad.McObjectId>()).Distinct().ToArray();
      var allMembers = sketch.GetContainingObjects(true, true, true);
      if (allMembers is null) continue;
      ModelInventoryBudget.Ids(allMembers, check);

      var constructionPoints = new HashSet<Multicad.McObjectId>();
      // Ids listed only by the wider membership query are construction candidates. Only point
      // geometry with finite coordinates counts. Such a point enters constructionPoints even if it
      // was already claimed, so later relation checks accept it.
      foreach (var id in allMembers.Except(containingMembers)) {
        check(); using var geometry = sketch.GetItemGeometry(id, false);
        if (geometry is null || !NativeSketchMembers385.IsPoint(geometry)) continue;
        var p = geometry.Point;
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) continue;
        constructionPoints.Add(id);
        if (remaining.Contains(id)) Add(id, new {
          kind = "native_sketch_construction_point", item_id = id.ToString(), sketch_id = sid.ToString(),
          point_wcs = new[]{p.X,p.Y,p.Z}, source = "actual_native_construction_membership_and_GetItemGeometry; no_BasePointID_alias_or_edit_readiness"
        });
      }
      foreach (var id in containingMembers.Where(remaining.Contains)) {
        check(); var source = id.GetObjectOfType<Multicad.DatabaseServices.StandardObjects.DbGeometry>();
        // An input is abstract when its id resolves neither to DbGeometry nor to any object.
        var abstractInput = source is null && id.GetObject() is null;
        bool accepted = abstractCurves is not null && abstractCurves.ContainsKey(id);
        // Ids in the spline map must be non-resident, and all other ids must be contained by the
        // sketch. Resident sources must resolve to the same id and have a document.
        if (id.IsNull || accepted && !abstractInput || !accepted && !sketch.ContainsObject(id) ||
            (!abstractInput && (source?.ID != id || source.DbEntity.Document is null))) continue;
        using var geometry = sketch.GetItemGeometry(id, false);
        if (geometry is null || ((int)geometry.GeometryType & 0xFF00) == 0) continue;
        if (accepted) {
          if (geometry.GeometryType != Multicad.EntityGeometryType.GT_NURB_CURVE) continue;
          using var nurb = geometry.Nurb;
          // A mapped spline is accepted only if its current geometry is a NURBS curve equivalent
          // to the spline recorded in the map.
          if (!ModelParameterSnapshot.Equivalent(abstractCurves![id], NativeSketchCurveGeometry445.Spline(nurb, check))) continue;
        }
        Add(id, new {
          kind = "native_sketch_input_source", item_id = id.ToString(), sketch_id = sid.ToString(),
          document_wcs_id = (source?.DbEntity.Document ?? sketch.DbEntity.Document)!.ID.ToString(),
          sketch_document_wcs_id = sketch.DbEntity.Document!.ID.ToString(),
          source_class = source?.GetType().FullName,
          source_presence = abstractInput ? "abstract_native_sketch_item" : "resident_native_geometry",
          geometry_type = geometry.GeometryType.ToString(),
          source = accepted ? "actual_WCS_geometry_map_ID_and_independent_GetItemGeometry; resident_object_absent; not_edit_readiness"
                            : "actual_containing_item_ID_and_current_WCS_curve; real_or_abstract_as_documented; not_edit_readiness"
        });
      }
      // Once every id is claimed, later sketches are not scanned and this sketch's constraints are
      // not read.
      if (remaining.Count == 0) break;

      // A failure while reading constraints drops the remaining relations of this sketch but keeps
      // its matches already added.
      try {
        using var manager = NativeSketchMembers385.Manager(sketch, false);
        var governing = NativeSketchInventory.Read(manager, sketch, check).Ids; ModelInventoryBudget.Ids(governing, check);
        foreach (var relation in governing) {
          check(); using var info = manager.GetConstraintInfo(relation); if (info is null) continue;
          var references = new[] { info.FirstObject, info.SecondObject, info.ThirdObject }
            .Where(r => r is not null && !r.ObjectId.IsNull).ToArray();
          // Point-on-curve references not yet known as members may be construction points. Adding
          // them here lets the same relation pass the reference test below.
          if (info.Type == Multicad.DatabaseServices.Constraints.ConstraintType.MC_STRUCT_POINT_ON_CURVE) {
            foreach (var reference in references.Where(r => !containingMembers.Contains(r.ObjectId) && !constructionPoints.Contains(r.ObjectId))) {
              check(); using var geometry = sketch.GetItemGeometry(reference.ObjectId, false);
              if (geometry is null || !NativeSketchMembers385.IsPoint(geometry)) continue;
              var p = geometry.Point;
              if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) continue;
              constructionPoints.Add(reference.ObjectId);
              if (remaining.Contains(reference.ObjectId)) Add(reference.ObjectId, new {
                kind = "native_sketch_construction_point", item_id = reference.ObjectId.ToString(), sketch_id = sid.ToString(),
                point_wcs = new[]{p.X,p.Y,p.Z},
                source = "actual_native_GeomFix_reference_and_selected_sketch_GetItemGeometry; no_coordinate_ID_alias"
              });
            }
          }
          // A relation qualifies only if it has at least one reference and every reference is
          // accepted. A reference is accepted if it is a containing member, a construction point,
          // or a segment of a contained polyline. For the segment case, a non-negative index below
          // the segment count must rebuild exactly the reference id.
          if (references.Length == 0 || !references.All(r => {
            if (containingMembers.Contains(r.ObjectId) || constructionPoints.Contains(r.ObjectId)) return true;
            if (r.PolylineSegmentIndex < 0) return false;
            foreach (var member in containingMembers) {
              check(); if (!sketch.ContainsObject(member)) continue;
              using var geometry = sketch.GetItemGeometry(member, false);
              if (geometry is null || geometry.GeometryType != Multicad.EntityGeometryType.GT_POLYLINE) continue;
              using var polyline = geometry.Polyline; using var segments = polyline.Segments;
              if (r.PolylineSegmentIndex < segments.Count &&
                  r.ObjectId == Multicad.DatabaseServices.Constraints.ConstraintInfo.MakePolylineSegmentId(member, r.PolylineSegmentIndex)) return true;
            }
            return false;
          })) continue;
          // A parameter id is claimed only when it equals the manager's parameter id for this
          // relation.
          foreach (var (id, element) in new[] { (relation, "relation"), (info.DimId, "dimension"), (info.VarId, "parameter") }) {
            if (!id.IsNull && remaining.Contains(id) &&
                !(element == "parameter" && manager.GetConstraintParamId(relation) != id))
              Add(id, new {
                kind = "native_sketch_relation_source", item_id = id.ToString(), element, sketch_id = sid.ToString(),
                relation_id = relation.ToString(), constraint_type = info.Type.ToString(),
                document_wcs_id = manager.DocumentId.ToString(), scope_id = manager.ScopeId.ToString(),
                manager_network_type = manager.ConstraintsNetworkType.ToString(),
                reference_ids = references.Select(r => r.ObjectId.ToString()).ToArray(),
                source = "actual_current_constraint_info_binding; not_HistoryItem_or_edit_readiness"
              });
          }
        }
      } catch (OperationCanceledException) { throw; } catch { }
    }
    // Prior failures pass through unchanged.
    return new(sources, details, prior.Failures);
  }
}
