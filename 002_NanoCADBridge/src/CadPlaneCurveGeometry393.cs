/*
 * Checks, verifies and edits exact Arc, Ellipse and Spline entities against an explicit oriented
 * workplane by working on a detached copy moved into that plane's local frame. Local makes the
 * copy, applies the inverse workplane matrix and validates it, and Check, VerifyCreated and Apply
 * all start from it. Apply edits the local copy, maps it back with the forward matrix, copies its
 * values onto the source through native setters, then rebuilds a local copy from the changed
 * source to confirm the requested geometry. The cancel action is invoked between steps.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

static internal class CadPlaneCurveGeometry393
{
    /// <summary>
    /// Compares exact runtime types, so subclasses of these curve types return false.
    /// </summary>
    internal static bool Handles(Entity entity) =>
        entity.GetType() == typeof(Arc) || entity.GetType() == typeof(Ellipse) || entity.GetType() == typeof(Spline);

    /// <summary>
    /// If any step throws, the copy is disposed before rethrowing; on success the caller owns the
    /// copy and must dispose it.
    /// </summary>
    static Entity Local(Entity source, NanoCAD.Contracts.SketchPlaneSpec frame, Action cancel)
    {
        var local = CadContourBudget344.Detached(source);
        try { cancel(); local.TransformBy(DrawingWorkplaneNative.Matrix(frame).Inverse()); CheckLocal(local, cancel); return local; }
        catch { local.Dispose(); throw; }
    }

    /// <summary>
    /// In the local frame the plane is z = 0, so planar curves must have no z component.
    /// </summary>
    internal static void CheckLocal(Entity entity, Action cancel)
    {
        if (entity is Ellipse ellipse)
        {
            var g = CadEllipseReader.Read(ellipse, cancel);
            // Center and both axes need z within 1e-7 and the normal must be (0,0,1); an off-plane
            // ellipse is rejected, never projected.
            if (!NearZero(g.center[2]) || !NearZero(g.major_axis[2]) || !NearZero(g.minor_axis[2]) || !NearZero(g.normal[0]) || !NearZero(g.normal[1]) || !NearZero(g.normal[2] - 1)) throw new NanoCAD.Contracts.DomainException("OUT_OF_SCOPE", "The existing Ellipse is not in the declared oriented plane; no projection is performed.");
        }
        else if (entity is Spline spline)
        {
            var g = CadSplineReader.Read(spline, cancel);
            // A closed spline must repeat its first control point exactly as its last one.
            if (!g.planar || g.control_points.Any(p => !NearZero(p[2])) || (g.closed && !g.control_points[0].SequenceEqual(g.control_points[^1]))) throw new NanoCAD.Contracts.DomainException("OUT_OF_SCOPE", "The existing complete clamped Spline is not in the declared plane; no projection is performed.");
        }
        else CadModifier.CheckGeometry(entity, cancel, false);
    }

    internal static void Check(Entity entity, NanoCAD.Contracts.SketchPlaneSpec frame, Action cancel)
    {
        if (!Handles(entity)) throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE", "Explicit-plane replacement supports exact Line/Circle/Arc/Ellipse/Spline.");
        // The copy is built only so Local runs its checks, and is disposed at once.
        using var _ = Local(entity, frame, cancel);
    }

    internal static void VerifyCreated(Entity entity, NanoCAD.Contracts.EntitySpec spec, Action cancel)
    {
        Entity? local = null;
        try
        {
            // With no workplane the created entity is checked as is, with zero spline tolerance;
            // with one, a local copy is checked with tolerance 1e-7.
            var target = spec.Workplane is null ? entity : local = Local(entity, spec.Workplane, cancel);
            if (target is Ellipse e && spec is NanoCAD.Contracts.EllipseSpec eSpec) CadEllipseCreator.Verify(e, eSpec, cancel);
            else if (target is Spline s && spec is NanoCAD.Contracts.SplineSpec sSpec) NanoCAD.Contracts.SplineCreation.RequireMatch(sSpec, CadSplineReader.Read(s, cancel), spec.Workplane is null ? 0 : 1e-7);
            else throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE", "Expected the created exact Ellipse/Spline geometry.");
        }
        finally { local?.Dispose(); }
    }

    internal static void Apply(Entity source, NanoCAD.Contracts.CurveGeometrySpec edit, Action cancel)
    {
        var frame = edit.Workplane ?? throw new NanoCAD.Contracts.DomainException("INVALID_ARGUMENT", "Use the intended explicit oriented workplane.");
        var objectId = source.ObjectId;
        var ownerId = source.OwnerId;
        using var local = Local(source, frame, cancel);
        // The edit goes in without its workplane because the copy is already in local coordinates.
        CadCurveGeometryEditor.Apply(local, edit with { Workplane = null }, cancel);
        cancel();

        // The copy returns to world coordinates before its values are copied onto the source.
        local.TransformBy(DrawingWorkplaneNative.Matrix(frame));
        if (source is Arc arc && local is Arc la) {
            // The source keeps its own normal, so the prepared copy must agree within 1e-10.
            if ((arc.Normal - la.Normal).Length > 1e-10) throw new NanoCAD.Contracts.DomainException("NATIVE_GEOMETRY_MISMATCH", "Prepared Arc differs from the retained source normal.");
            arc.Center = la.Center; arc.Radius = la.Radius; arc.StartAngle = la.StartAngle; arc.EndAngle = la.EndAngle;
        } else if (source is Ellipse ellipse && local is Ellipse le) {
            if ((ellipse.Normal - le.Normal).Length > 1e-10) throw new NanoCAD.Contracts.DomainException("NATIVE_GEOMETRY_MISMATCH", "Prepared Ellipse differs from the retained source normal.");
            // The ellipse is first set as a full 0 to 2π curve, then its start and end parameters
            // are set separately.
            ellipse.Set(le.Center, ellipse.Normal, le.MajorAxis, le.RadiusRatio, 0, Math.PI * 2);
            CadEllipseCreator.SetParameter(ellipse, "set_StartParam", le.StartParam);
            CadEllipseCreator.SetParameter(ellipse, "set_EndParam", le.EndParam);
        } else if (source is Spline spline && local is Spline ls) {
            var data = ls.NurbsData; using var points = data.GetControlPoints(); cancel(); spline.NurbsData = data;
        } else throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE", "Expected the same exact native curve type; no conversion.");

        cancel();
        // Setters must leave the entity's ObjectId and OwnerId unchanged.
        if (source.ObjectId != objectId || source.OwnerId != ownerId) throw new NanoCAD.Contracts.DomainException("NATIVE_GEOMETRY_MISMATCH", "Native geometry setters changed the retained curve identity/owner.");
        // Re-deriving local geometry from the changed source confirms what the native setters
        // actually stored.
        using var verification = Local(source, frame, cancel);
        CadCurveGeometryEditor.Require(verification, edit.Geometry, "NATIVE_GEOMETRY_MISMATCH", cancel);
    }

    /// <summary>
    /// NaN and infinities never count as zero; 5e-8 passes, 2e-7 does not.
    /// </summary>
    static internal bool NearZero(double value) => double.IsFinite(value) && Math.Abs(value) <= 1e-7;
}
