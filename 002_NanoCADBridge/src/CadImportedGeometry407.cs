/*
 * Converts point, ray, construction-line and legacy 2D polyline entities read through Teigha into
 * anonymous objects made of plain coordinate arrays and scalars. Every reported coordinate and
 * scalar passes through Finite, so a NaN or infinite value aborts the read with
 * OBJECT_READ_FAILED. Polyline reading relies on the database's current top transaction to open
 * vertex children. It calls the supplied cancel action once per vertex and checks serialized size
 * against a 232 KiB limit both per vertex and for the finished result.
 */
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
namespace NanoCADBridge
{
    internal static class CadImportedGeometry407
    {
        /// <summary>
        /// Rejects NaN and both infinities. Finite values, including zero and negatives, are
        /// returned unchanged.
        /// </summary>
        static double Finite(double value) { if (!double.IsFinite(value)) throw new DomainException("OBJECT_READ_FAILED","Imported geometry contains a nonfinite reported value."); return value; }
        static double[] Point(Point3d point) => new[]{Finite(point.X),Finite(point.Y),Finite(point.Z)};
        static double[] Vector(Vector3d vector) => new[]{Finite(vector.X),Finite(vector.Y),Finite(vector.Z)};
        internal static object PointGeometry(DBPoint point)
            => new {point = Point(point.Position), normal = Vector(point.Normal), thickness = Finite(point.Thickness)};
        internal static object RayGeometry(Ray ray)
            => new {base_point = Point(ray.BasePoint), unit_direction = Vector(ray.UnitDir), extent = "half_infinite"};
        internal static object XlineGeometry(Xline line)
            => new {base_point = Point(line.BasePoint), unit_direction = Vector(line.UnitDir), extent = "infinite_both_directions"};
        internal static object PolylineGeometry(Polyline2d polyline, Action cancel, bool includeEditing = true)
        {
            // Vertices are opened through the caller's active transaction. If there is none, the
            // read fails instead of starting its own.
            Teigha.DatabaseServices.Transaction transaction = polyline.Database.TransactionManager.TopTransaction ?? throw new DomainException("OBJECT_READ_FAILED","Legacy polyline read requires the current transaction.");
            // The limit is 232 * 1024 = 237,568, and it is shared by every vertex added below.
            var serializedBudget = new SerializedCapacity357(232L*1024L,cancel);
            var vertices = new List<object>();
            foreach (ObjectId id in polyline)
            {
                cancel();
                // Null or invalid identities abort the whole read, while erased vertices are
                // skipped, so vertexCount counts only live vertices.
                if (id.IsNull || !id.IsValid)
                    throw new DomainException("OBJECT_READ_FAILED","Legacy polyline contains an invalid vertex identity.");
                if (id.IsErased || id.IsEffectivelyErased) continue;
                if (transaction.GetObject(id,OpenMode.ForRead) is not Vertex2d vertex)
                    throw new DomainException("OBJECT_READ_FAILED","Legacy polyline child is not a Vertex2d.");
                var value = new
                {
                    handle=Validation.NormalizeHandle(vertex.Handle.ToString()),
                    storedPoint=Point(polyline.VertexPosition(vertex)),
                    ownPoint=Point(vertex.Position),
                    type=vertex.VertexType.ToString(),
                    bulge=Finite(vertex.Bulge),
                    startWidth=Finite(vertex.StartWidth),
                    endWidth=Finite(vertex.EndWidth)
                };
                serializedBudget.Add(value);
                vertices.Add(value);
            }
            var value0 = new
            {
                kind="legacy_native_polyline2d",
                polyType=polyline.PolyType.ToString(), closed=polyline.Closed, elevation=Finite(polyline.Elevation),
                normal=Vector(polyline.Normal), thickness=Finite(polyline.Thickness),
                constantWidth=Finite(polyline.ConstantWidth), defaultStartWidth=Finite(polyline.DefaultStartWidth), defaultEndWidth=Finite(polyline.DefaultEndWidth),
                vertexCount=vertices.Count, vertices,
                boundarySemantics="Reported native stored vertices and types; curve-fit/spline-control vertices are not an evaluated or sampled boundary.",
                editSupport="ordinary_SimplePoly_retained_native_edit; fitted_forms_are_observed_without_conversion",
                editing=includeEditing ? CadLegacyPolyline408.Editing(polyline,transaction,cancel) : null
            };
            // Rechecks the complete result against the same limit, which also covers the header
            // fields and editing data that the per-vertex budget never saw.
            SerializedCapacity357.Check(value0,232L*1024L,cancel);
            return value0;
        }
    }
}
