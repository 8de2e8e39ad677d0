/*
 * Checks that an entity's stored geometry is within the scope edits accept, and declares the
 * records that carry a resolved selection. CheckOperationGeometry first sends some entity types,
 * and operations that yield a polyline or plane-curve frame, to their own checkers. Anything else
 * falls back to CheckGeometry, which requires the WCS XY plane at Z=0 with zero thickness unless a
 * workplane is given. Every failure throws DomainException with a code, and the polyline loop
 * calls cancel once per vertex.
 */
using Teigha.Geometry;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class CadModifier {
    #region Edit checks
    /// <summary>
    /// The first matching branch wins, so a polyline frame takes precedence over a plane-curve
    /// frame. Exact type comparison means subclasses of Wipeout or DBPoint are not routed here.
    /// </summary>
    static void CheckOperationGeometry(Entity entity, EditSpec operation, Action cancel) {
        if (entity.GetType() == typeof(Wipeout)) {
            CadWipeout431.Geometry((Wipeout)entity, cancel);
        } else if (CadConstructionCurve443.Is(entity)) {
            CadConstructionCurve443.CheckGeometry(entity, cancel);
        } else if (entity.GetType() == typeof(DBPoint)) {
            CadPointEditor408.CheckGeometry(entity, cancel);
        } else if (PolylineEditFrames431.Frame(operation) is { } frame) {
            CadPolylineWorkplane431.Check(entity, frame, cancel);
        } else if (CadPlaneCurveTransforms394.Frame(operation) is { } workplane) {
            CadPlaneCurveTransforms394.Check(entity, workplane, cancel);
        } else if (entity.GetType() == typeof(Spline) && NativeSplinePlacement407.Placement(operation)) {
            NativeSplinePlacement407.CheckGeometry(entity, cancel);
        } else CheckGeometry(entity, cancel, operation is Mirror2dSpec, operation is CurveGeometrySpec curve ? curve.Workplane : null);
    }
    internal static void CheckGeometry(Entity entity, Action cancel, bool mirroredCurve = false, SketchPlaneSpec? workplane = null) {
        // Tolerance is 1e-9, and NaN or infinity also fail; it is reused for Z coordinates,
        // thickness, elevation and normal components.
        void Plane(double z) { if (!double.IsFinite(z) || Math.Abs(z) > 1e-9) throw new DomainException("OUT_OF_SCOPE", "Initial edits support WCS XY at Z=0 with zero thickness."); }
        void Position(Point3d p) { CheckFinite(p.X); CheckFinite(p.Y); Plane(p.Z); }
        void Normal(Vector3d q) {
            Plane(q.X); Plane(q.Y);
            // A mirrored curve may have its normal flipped: q.Z = -1 gives expectedZ = 1, so
            // Plane(0) passes, while unmirrored curves must have exactly (0,0,1).
            double expectedZ = mirroredCurve ? Math.Abs(q.Z) : q.Z;
            Plane(expectedZ - 1);
        }
        // Length counts UTF-16 chars, so 16384 is inclusive.
        void TextLength(string text) { if (text.Length > 16_384) throw new DomainException("ENTITY_TOO_LARGE", "Editing supports text fields up to 16384 characters."); }
        if (entity.GetType() == typeof(Wipeout)) {
            CadWipeout431.Geometry((Wipeout)entity, cancel);
            return;
        }
        if (CadConstructionCurve443.Is(entity)) {
            CadConstructionCurve443.CheckGeometry(entity, cancel);
            return;
        }
        if (entity.GetType() == typeof(DBPoint)) { CadPointEditor408.CheckGeometry(entity, cancel); return; }
        // An explicit workplane replaces the XY-plane rules below entirely.
        if (workplane is not null) {
            CadExplicitCurveGeometry388.Check(entity, workplane, cancel);
            return;
        }
        using CadNativeDimensionBinding357 binding = CadNativeDimensionBinding357.Bind(entity); entity = binding.Value;
	        if (CadAnnotationTransformEditor.Supported(entity.GetType())) { CadAnnotationTransformEditor.CheckGeometry(entity, cancel); return; }
            if (entity is Solid3d solid) { CadSolidEditor.CheckGeometry(solid, cancel); return; }
        switch (entity) {
            // Passing positive=true on the length rejects zero-length lines.
            case Line line: Position(line.StartPoint); Position(line.EndPoint); Normal(line.Normal); Plane(line.Thickness); CheckFinite(line.StartPoint.DistanceTo(line.EndPoint), true); break;
            case Circle circle: Position(circle.Center); CheckFinite(circle.Radius, true); Normal(circle.Normal); Plane(circle.Thickness); break;
            case Ellipse ellipse:
                // Mirrored ellipses get full verification plus plane checks, while others only
                // need to pass the curved-edit scope; both paths then bound the extents.
                if (mirroredCurve) {
                    EllipseVerification.Verify(CadEllipseReader.Read(ellipse, cancel));
                    Position(ellipse.Center); Normal(ellipse.Normal); Plane(ellipse.MajorAxis.Z);
                } else CurvedEditScope.Require(CadEllipseReader.Read(ellipse, cancel));
                var e = ellipse.GeometricExtents; Position(e.MinPoint); Position(e.MaxPoint);
                break;
            case Spline spline:
	                // Closed splines are rejected if they carry fields or non-organizational
	                // reactors.
	                if (spline.Closed && (spline.HasFields || CadDrawingGroups431.HasNonOrganizationalReactors(spline, null, cancel)))
	                    throw new DomainException("UNSUPPORTED_SPLINE", "Closed spline edits require no fields or geometric persistent dependencies; selection Groups are retained.");
                CurvedEditScope.Require(CadSplineReader.Read(spline, cancel));
                break;
	            case Arc arc: Position(arc.Center); Position(arc.StartPoint); Position(arc.EndPoint); CheckFinite(arc.Radius, true); Normal(arc.Normal); Plane(arc.Thickness); break;
	            case Polyline poly:
                if (poly.NumberOfVertices < 2) throw new DomainException("INVALID_GEOMETRY", "Editing requires at least two polyline vertices.");
                Normal(poly.Normal); Plane(poly.Elevation); Plane(poly.Thickness); CheckFinite(poly.ConstantWidth);
                // cancel runs before each vertex so long polylines can be interrupted mid-check.
                for (int i = 0; i < poly.NumberOfVertices; i++) { cancel(); Position(poly.GetPoint3dAt(i)); CheckFinite(poly.GetBulgeAt(i)); CheckFinite(poly.GetStartWidthAt(i)); CheckFinite(poly.GetEndWidthAt(i)); }
                CadContourBudget344.Geometry(poly, cancel); break;
            case DBText text: Position(text.Position); Position(text.AlignmentPoint); Normal(text.Normal); Plane(text.Thickness); CheckFinite(text.Height, true); CheckFinite(text.WidthFactor, true); CheckFinite(text.Rotation); TextLength(text.TextString); break;
            // Direction.Z must be zero so text runs within the plane; Width is checked without
            // positive, so zero passes.
            case MText text: Position(text.Location); Normal(text.Normal); Plane(text.Direction.Z); CheckFinite(text.TextHeight, true); CheckFinite(text.Width); TextLength(text.Contents); break;
            default: throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Unsupported edit type.");
        }
    }
    /// <summary>
    /// Magnitudes above 1e9 fail; with positive, values under 1e-9 fail too, so a radius of 0 or -5
    /// throws while -5 without positive passes.
    /// </summary>
    internal static void CheckFinite(double value, bool positive = false) { if (!double.IsFinite(value) || Math.Abs(value) > 1e9 || positive && value < 1e-9) throw new DomainException("INVALID_GEOMETRY", "Stored geometry exceeds the finite 2D coordinate/size bounds."); }
    #endregion

	    #region Resolved selection
	    /// <summary>
	    /// Pairs the layer and linetype object ids recorded for one property key.
	    /// </summary>
	    internal sealed record PropertyIds(ObjectId Layer, ObjectId Linetype);
        /// <summary>
        /// Holds everything resolved for a selection, with the two optional plans set through init
        /// when they apply.
        /// </summary>
        internal sealed record Resolved(ObjectId Model, Dictionary<string, ObjectId> Sources, Dictionary<int, PropertyIds> Properties, Dictionary<string, CadBlockMover.Resolved> Blocks, HashSet<string> DocumentedSolids, HashSet<string> PointClouds, Dictionary<string, ObjectId> AssociatedDiameterLabels, CadSolidGroupMembership SolidGroups, CadCurveHatchFollowers CurveHatches) {
            internal CadLegacyPolyline408.Plan LegacyPolyline { get; init; }
            internal CadSolidReplacement409.Plan? SolidReplacement { get; init; }
        }
	    #endregion
	}
