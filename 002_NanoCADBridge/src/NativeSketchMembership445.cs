/*
 * Collects the spline items in a planar sketch's geometry map that are not sketch objects and have
 * no resolvable database object, and tests whether a given item is one of them or a real sketch
 * member. AbstractSplines builds the sketch frame, reads the map, checks each candidate against
 * its separately fetched item geometry, and keys the resulting JSON spline values by ID. Member
 * checks ordinary sketch membership first and falls back to that scan, so each fallback call
 * rescans the whole sketch.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Text.Json;

namespace NanoCADBridge
{
    internal static class NativeSketchMembership445
    {
        /// <summary>
        /// Returns an empty dictionary when nothing qualifies; any failed check throws through Need
        /// instead of skipping the item.
        /// </summary>
        internal static Dictionary<McObjectId, JsonElement> AbstractSplines(
            PlanarSketch sketch, Action cancel,
            IReadOnlySet<McObjectId>? excluded = null)
        {
            cancel();
            var owner = sketch.DbEntity.Document;
            NativeSketchMembers385.Need(
                sketch.ID.IsNull == false && owner is not null && owner.ID.IsNull == false,
                "SKETCH_BINDING_UNAVAILABLE",
                "Abstract Spline observation requires the actual selected sketch and owner.");

            // The frame is derived by mapping the sketch origin and unit points to world space, so
            // the axes are the differences from the mapped origin.
            var origin = sketch.TransformPointSketchToWorld(Point3d.Origin);
            var xAxis = sketch.TransformPointSketchToWorld(new Point3d(1, 0, 0)) - origin;
            var yAxis = sketch.TransformPointSketchToWorld(new Point3d(0, 1, 0)) - origin;
            var plane = new SketchPlaneSpec(
                new Point3(origin.X, origin.Y, origin.Z),
                new Point3(xAxis.X, xAxis.Y, xAxis.Z),
                new Point3(yAxis.X, yAxis.Y, yAxis.Z));
            // A frame with unit-length, perpendicular axes passes; a sketch scaled by 2 gives an X
            // dot product of 4 and is rejected.
            NativeSketchMembers385.Need(
                new double[] { origin.X, origin.Y, origin.Z, xAxis.X, xAxis.Y, xAxis.Z,
                    yAxis.X, yAxis.Y, yAxis.Z }.All(double.IsFinite)
                && Math.Abs(DrawingWorkplane.Dot(plane.XAxis, plane.XAxis) - 1.0) < 1e-9
                && Math.Abs(DrawingWorkplane.Dot(plane.YAxis, plane.YAxis) - 1.0) < 1e-9
                && Math.Abs(DrawingWorkplane.Dot(plane.XAxis, plane.YAxis)) < 1e-9,
                "SKETCH_FRAME_UNAVAILABLE", "Abstract Spline observation requires the actual finite orthonormal sketch frame.");

            var all = sketch.GetAllItemsGeometry(false) as IReadOnlyDictionary<McObjectId, EntityGeometry>;
            NativeSketchMembers385.Need(
                all is not null,
                "SKETCH_GEOMETRY_UNAVAILABLE", "The selected sketch's actual WCS geometry-ID inventory is unavailable.");
            var output = new Dictionary<McObjectId, JsonElement>();
            try
            {
                // Checks the inventory size before any per-item work.
                ModelInventoryBudget.Ids(all.Keys, cancel);
                foreach (var (id, geometry) in all)
                {
                    cancel();
                    // Only NURBS items survive, and only if they are not excluded, not sketch
                    // objects, and their ID resolves to no object.
                    if (geometry is null || geometry.GeometryType !=
                            McGeometryType.BasicNurbsCurve3d
                        || excluded?.Contains(id) == true || sketch.ContainsObject(id)
                        || id.GetObject() is not null)
                        continue;
                    NativeSketchMembers385.Need(!id.IsNull,
                        "SKETCH_BINDING_UNAVAILABLE",
                        "An abstract native Spline has no actual geometry identity.");
                    using var nurb = geometry.Nurb;
                    var value = NativeSketchCurveGeometry445.Spline(nurb, cancel);
                    NativeSketchCurveGeometry445.Curve(id.ToString(), value, plane, cancel);
                    // The item is read a second time through the single-item call, and the
                    // no-object condition is checked again.
                    using var itemGeometry = sketch.GetItemGeometry(id, false);
                    NativeSketchMembers385.Need(
                        itemGeometry is not null
                        && itemGeometry.GeometryType == McGeometryType.BasicNurbsCurve3d
                        && id.GetObject() is null,
                        "SKETCH_BINDING_UNAVAILABLE",
                        "The abstract Spline lacks its exact independent WCS item geometry or acquired resident object storage.");
                    using var itemNurb = itemGeometry.Nurb;
                    // The value from the map must match the value from the single-item read, or
                    // the whole call fails.
                    NativeSketchMembers385.Need(
                        ModelParameterSnapshot.Equivalent(value,
                            NativeSketchCurveGeometry445.Spline(itemNurb, cancel)),
                        "SKETCH_GEOMETRY_UNAVAILABLE",
                        "The abstract Spline's complete WCS item geometry differs from its geometry-ID map.");
                    output.Add(id, value);
                }
            }
            finally
            {
                // Geometry values may be shared between IDs, so each distinct instance is disposed
                // exactly once, even after a throw.
                foreach (var disposable in all.Values.Distinct(ReferenceEqualityComparer.Instance)
                    .OfType<IDisposable>()) disposable.Dispose();
            }
            // Compared with the ID captured at the start, so an owner document that changed during
            // the loop is rejected.
            NativeSketchMembers385.Need(
                sketch.DbEntity.Document?.ID == owner.ID,
                "SKETCH_BINDING_UNAVAILABLE",
                "The abstract Spline's selected-sketch owner changed during observation.");
            return output;
        }

        /// <summary>
        /// Returns false on a null ID or item, and true at once for IDs the sketch contains.
        /// </summary>
        internal static bool Member(PlanarSketch sketch, McObjectId id,
            EntityGeometry item, Action cancel)
        {
            cancel();
            if (id.IsNull || item is null) return false;
            if (sketch.ContainsObject(id)) return true;
            if (item.GeometryType != McGeometryType.BasicNurbsCurve3d
                || id.GetObject() is not null) return false;
            // The full scan also validates every other abstract spline, so an unrelated bad item
            // throws here instead of returning false.
            if (!AbstractSplines(sketch, cancel).TryGetValue(id, out var expected))
                return false;
            using var nurb = item.Nurb;
            return ModelParameterSnapshot.Equivalent(expected,
                NativeSketchCurveGeometry445.Spline(nurb, cancel));
        }
    }
}
