/*
 * Turns a sketch's serialized geometry into a mobility snapshot and passes it, with the constraint
 * inventory, to NativeSketchMobility.Plan. Elements read by SketchGeometryReader become curve
 * members, and polylines are split into one member per segment. Point elements, and points that
 * only coordinate-point constraints name, become constructions. A single completeness flag starts
 * from the inventory and is cleared by unreadable points, contained objects that are not valid
 * projections, or contained objects never documented. Cancel is called before each element and
 * each constraint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;
namespace NanoCADBridge;
/// <summary>Reconciles native geometry with drafting inventory for one concrete sketch compose.</summary>
internal static class NativeSketchMobilityReader
{
    internal static NanoCAD.Contracts.SketchMobilityReport Read(
        PlanarSketch sketch, Constraints2D manager, NativeConstraintInventory.Result inventory,
        NanoCAD.Contracts.SketchConstraintSpec[] proposed, NanoCAD.Contracts.SketchMobilityMotion[]? preserve, Action cancel)
    {
        var frame = DrawingWorkplaneNative.FromSketch(sketch);
        var containing = sketch.GetContainingObjects(false, true, false);
        // Completeness also requires that the containing-object list could be read; a null list is
        // treated as an empty set so later checks still run.
        var complete = inventory.Complete && containing != null;
        var contained = containing == null ? new HashSet<McObjectId>() : containing.ToHashSet();
        var budget = new ModelInventoryBudget(cancel);
        // Each item the geometry reader reports is passed to the budget as it is produced.
        var geometry = NanoCAD.Contracts.Wire.Element(SketchGeometryReader.Read(sketch, cancel, item => budget.Add(item))); var elements = geometry.GetProperty("elements");
        var members = new List<NativeSketchMembers385.Member>();
        var constructions = new List<NativeSketchMembers385.Construction>();
        var documented = new HashSet<McObjectId>();
        foreach (var element in elements.EnumerateArray())
        {
            cancel();
            var member = new McObjectId(Guid.Parse(element.GetProperty("element_id").GetString()!));
            documented.Add(member);
            var nativeType = element.GetProperty("geometry_type").GetString() ?? "unknown";
            var isReference = false;
            // Only elements listed as containing objects are checked as projection references; one
            // that fails any test (same id, same host sketch, same document, non-null source, not
            // suppressed, status "Ok") clears completeness but is still recorded.
            if (contained.Contains(member))
            {
                var entity = member.GetObjectOfType<ProjectionSketchEnt>();
                isReference = entity is { } proj && proj.ID == member && proj.HostSketchID == sketch.ID &&
                              proj.DbEntity.Document?.ID == sketch.DbEntity.Document.ID &&
                              proj.SrcObjectID is { IsNull: false } && !proj.IsSuppressed && proj.Status.ToString() == "Ok";
                if (!isReference) complete = false;
            }
            var geometryElement = element.GetProperty("geometry");
            // Points are recorded as constructions, never as members; a point-typed element whose
            // native geometry is not a point clears completeness and is skipped.
            if (nativeType == "kPoint" || nativeType == "kVertex")
            {
                using var value = sketch.GetItemGeometry(member);
                if (value is not null && NativeSketchMembers385.IsPoint(value))
                {
                    var point = value.Point;
                    constructions.Add(new NativeSketchMembers385.Construction(member,
                        NanoCAD.Contracts.Wire.Element(new { kind = "point", point = new[] { point.X, point.Y, point.Z } })));
                    continue;
                }
                complete = false;
                continue;
            }
            // A polyline yields one member per segment, keyed by MakePolylineSegmentId; for
            // example segment 2 gets its own id and segment index 2, while the polyline id stays
            // as the member's second field.
            if (nativeType == "kPolyline" && geometryElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var segment in geometryElement.GetProperty("segments").EnumerateArray())
                {
                    var index = segment.GetProperty("index").GetInt32();
                    AddMember(ConstraintInfo.MakePolylineSegmentId(member, index), index, segment.GetProperty("geometry"));
                }
                continue;
            }
            AddMember(member, null, geometryElement);
            // Uses member, nativeType and isReference from the current element; non-object
            // geometry gets an "unsupported" curve with zeroed numeric fields.
            void AddMember(McObjectId owner, int? segment, JsonElement detail)
            {
                var curve = detail.ValueKind == JsonValueKind.Object
                    ? NativeSketchMembers385.LocalCurve(owner.ToString(), detail, frame, cancel)
                    : new NanoCAD.Contracts.SketchConstraintCurve(owner.ToString(), "unsupported", null, null, null, 0, 0, null, null, null, null, null);
                members.Add(new NativeSketchMembers385.Member(owner, member, segment, nativeType, detail, curve, false, "geometry_only", isReference));
            }
        }
        // Points referenced only by coordinate-point constraints, and not already seen, are added
        // as constructions and marked documented so the subset check below counts them.
        foreach (var id in inventory.Ids)
        {
            cancel(); using var info = manager.GetConstraintInfo(id);
            if (info?.Type != ConstraintType.CoordinatePoint) continue;
            var owner = info.FirstObject; if (owner == null || owner.ObjectId.IsNull || documented.Contains(owner.ObjectId)) continue;
            using var value = sketch.GetItemGeometry(owner.ObjectId);
            if (value == null || !NativeSketchMembers385.IsPoint(value)) continue;
            var point = value.Point;
            documented.Add(owner.ObjectId);
            constructions.Add(new NativeSketchMembers385.Construction(owner.ObjectId,
                NanoCAD.Contracts.Wire.Element(new { kind = "point", point = new[] { point.X, point.Y, point.Z } })));
        }
        // Any contained object found in neither pass clears completeness.
        complete &= contained.IsSubsetOf(documented);
        return NativeSketchMobility.Plan(new NativeSketchMembers385.Snapshot(sketch, frame, members.ToArray(), default, "",
            constructions.ToArray(), Array.Empty<McObjectId>()), manager, inventory.Ids, complete, proposed, cancel, preserve: preserve);
    }
}
