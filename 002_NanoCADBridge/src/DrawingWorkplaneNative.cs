/*
 * Converts sketch workplane frames (an origin plus X and Y axes) between the contract types and
 * the Multicad and Teigha geometry types, and checks frames against the native sketch or solver.
 * Plane, Point and Matrix build native geometry from a frame. Match and Orientation test an
 * existing planar sketch against a frame, and Orientation calls Match first. FromSketch reads a
 * frame back out of a sketch. RequireArcSolverFrame only validates, throwing before any arc
 * constraint is written.
 */
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using Teigha.Geometry;
using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static class DrawingWorkplaneNative {
  internal static void RequireArcSolverFrame(McDocument sheet, SketchPlaneSpec frame, DocumentState state, Transaction tx) {
    var normal = DrawingWorkplane.Normal(frame); var expected = new Vector3d(normal.X, normal.Y, normal.Z);
    // PlaneToWorld gives the X and Y axes that the arbitrary-axis rule picks for this normal. The
    // frame axes, and any existing solver plane axes, must equal them within 1e-9 or the arc edit
    // is refused.
    var canonical = Matrix3d.PlaneToWorld(expected).CoordinateSystem3d;
    bool Same(Vector3d x, Vector3d y) => (x - canonical.Xaxis).Length < 1e-9 && (y - canonical.Yaxis).Length < 1e-9;
    bool canonicalAxis = Same(new Vector3d(frame.XAxis.X, frame.XAxis.Y, frame.XAxis.Z), new Vector3d(frame.YAxis.X, frame.YAxis.Y, frame.YAxis.Z));
    using var plane = Plane(frame);
    using var constraints = sheet.Get2dConstraintsManager(Constraint2dNetType.Absolute, sheet.ID, plane);
    // When a constraint scope already exists for this plane, its handle is resolved in the Teigha
    // database. A handle that does not resolve to a live Assoc2dConstraintGroup throws
    // CONSTRAINT_SCOPE_MISMATCH instead of skipping the check.
    if (constraints is not null && !constraints.ScopeId.IsNull) {
      ObjectId scopeId;
      if (!state.Document.Database.TryGetObjectId(new Handle(constraints.ScopeId.Handle), out scopeId) || scopeId.IsNull || scopeId.IsErased || tx.GetObject(scopeId, OpenMode.ForRead) is not Assoc2dConstraintGroup solverGroup) throw new DomainException("CONSTRAINT_SCOPE_MISMATCH", "Existing arc solver plane cannot be verified.");
      // The solver group's own work plane must also be canonical, and &= keeps any failure already
      // found in the frame check.
      using var solverPlane = solverGroup.WorkPlane; var useCs = solverPlane.GetCoordinateSystem(); canonicalAxis &= Same(useCs.Xaxis, useCs.Yaxis);
    }
    if (!canonicalAxis) throw new DomainException("OUT_OF_SCOPE", "Arc constraint edits require the canonical entity OCS axes for the workplane normal. A rotated in-plane solver basis changed arc endpoints in native verification; this edit was refused before writing. Geometry creation and source projection are separate operations.");
  }
  internal static Multicad.Geometry.Plane3d Plane(SketchPlaneSpec f) => new(new Multicad.Geometry.Point3d(f.Origin.X, f.Origin.Y, f.Origin.Z), new Multicad.Geometry.Vector3d(f.XAxis.X, f.XAxis.Y, f.XAxis.Z), new Multicad.Geometry.Vector3d(f.YAxis.X, f.YAxis.Y, f.YAxis.Z));
  internal static Multicad.Geometry.Point3d Point(SketchPlaneSpec f, Point2 p) {
    var q = DrawingWorkplane.World(f, p);
    return new Multicad.Geometry.Point3d(q.X, q.Y, q.Z);
  }
  internal static Matrix3d Matrix(SketchPlaneSpec f) {
    var n = DrawingWorkplane.Normal(f);
    return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, new Point3d(f.Origin.X, f.Origin.Y, f.Origin.Z), new Vector3d(f.XAxis.X, f.XAxis.Y, f.XAxis.Z), new Vector3d(f.YAxis.X, f.YAxis.Y, f.YAxis.Z), new Vector3d(n.X, n.Y, n.Z));
  }
  internal static void Match(PlanarSketch sketch, SketchPlaneSpec frame) {
    using var factual = sketch.Plane;
    var src = new[] { Point(frame, new Point2(0, 0)), Point(frame, new Point2(1, 0)), Point(frame, new Point2(0, 1)) };
    // Only the plane through the three mapped points (the origin, one unit along X and one unit
    // along Y) is compared, with a 1e-7 tolerance. A sketch on the same plane but with different
    // in-plane axes or an opposite normal still passes.
    if (src.Any(p => Math.Abs(factual.SignedDistanceTo(p)) > .0000001)) throw new DomainException("OUT_OF_SCOPE","Consumer sketch no longer belongs to the source workplane.");
  }
  internal static double Orientation(PlanarSketch sketch, SketchPlaneSpec frame) {
    Match(sketch, frame);
    var n = DrawingWorkplane.Normal(frame);
    using var factual = sketch.Plane;
    // The point one normal length off the frame origin lies on the sketch plane's positive side
    // when the two normals agree, which gives 1. Otherwise the result is -1, and a zero distance
    // also gives -1.
    var normalSide = factual.SignedDistanceTo(new Multicad.Geometry.Point3d(frame.Origin.X + n.X, frame.Origin.Y + n.Y, frame.Origin.Z + n.Z));
    return normalSide > 0 ? 1 : -1;
  }
  internal static SketchPlaneSpec FromSketch(PlanarSketch sketch, Entity? circularSource = null) {
    var origin = sketch.TransformPointSketchToWorld(Multicad.Geometry.Point3d.Origin);
    // Axes are differences of transformed points, so they carry whatever scale the sketch-to-world
    // transform has.
    var xAxis = sketch.TransformPointSketchToWorld(new Multicad.Geometry.Point3d(1, 0, 0)) - origin;
    var yAxis = sketch.TransformPointSketchToWorld(new Multicad.Geometry.Point3d(0, 1, 0)) - origin;
    var plane = new SketchPlaneSpec(new Point3(origin.X, origin.Y, origin.Z), new Point3(xAxis.X, xAxis.Y, xAxis.Z), new Point3(yAxis.X, yAxis.Y, yAxis.Z));
    var sourceNormal = circularSource is Arc a ? a.Normal : circularSource is Circle c ? c.Normal : (Vector3d?)null;
    // For an arc or circle source, a negative dot product between the frame normal and the entity
    // normal negates Y, which reverses the handedness of the X/Y pair. Any other entity, or null,
    // leaves the frame as it was read.
    if (sourceNormal is Vector3d source && DrawingWorkplane.Dot(DrawingWorkplane.Normal(plane), new Point3(source.X, source.Y, source.Z)) < 0)
      plane = plane with { YAxis = new Point3(-plane.YAxis.X, -plane.YAxis.Y, -plane.YAxis.Z) };
    return plane;
  }
}
