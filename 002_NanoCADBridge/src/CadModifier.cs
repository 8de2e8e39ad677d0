/*
 * Entity edits for the CAD bridge: type filters decide which entities an edit may touch,
 * CheckLayer guards the source layer, and Matrix turns 2D edit specs into 3D transforms on the Z=0
 * plane. Transform sends each entity to the first handler that claims it (wipeout, construction
 * curve, point, plane-curve frame, annotation mirror, annotation transform), and only then falls
 * back to a solid edit or a plain TransformBy with Matrix. ApplyProperties writes only the
 * property values that are present.
 */
using System;
using System.Collections.Generic;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class CadModifier
{
    /// <summary>
    /// Matches exact runtime types, so subclasses of these entities are not accepted.
    /// </summary>
    static bool Supported(Type type) => type==typeof(Line)||type==typeof(Circle)||type==typeof(Arc)||
        type==typeof(Ellipse)||type==typeof(Spline)||type==typeof(Polyline)||type==typeof(DBText)||type==typeof(MText);
    /// <summary>
    /// Operations that leave the source in place and produce new entities; a mirror counts only
    /// when its Copy flag is set.
    /// </summary>
    static bool IsCopy(EditSpec edit) => edit is CopySpec || edit is Mirror2dSpec{Copy:true} || edit is CopyTransform2d407 || edit is PolarRepeat2d407;
    static bool BasicTarget(Type type) => Supported(type) || type==typeof(Ray) || type==typeof(Xline) || type==typeof(DBPoint) || type==typeof(Wipeout) ||
        type==typeof(BlockReference) || type==typeof(MInsertBlock) || type==typeof(Hatch) || type==typeof(Table) || type==typeof(MLeader) ||
        type==typeof(Region) || type==typeof(Helix) ||
        type==typeof(AlignedDimension) || type==typeof(RotatedDimension) || type==typeof(RadialDimension) ||
        type==typeof(DiametricDimension) || type==typeof(Point3AngularDimension) || type==typeof(LineAngularDimension2) ||
        type==typeof(OrdinateDimension) || CadExtendedDimensions356.Supported(type) || type==typeof(FeatureControlFrame);
    /// <summary>
    /// Locked or dependent layers are always rejected; frozen or off layers pass only when
    /// allowHidden is true.
    /// </summary>
    static void CheckLayer(LayerTableRecord layer, bool allowHidden = false)
    {
        if (layer.IsLocked || layer.IsDependent || (!allowHidden && (layer.IsFrozen || layer.IsOff)))
            throw new DomainException("LAYER_UNAVAILABLE", "Layer must be unlocked and independent; geometry edits also require a visible/thawed source.");
    }
    static Point3d Point(Point2 p) => new(p.X,p.Y,0);
    /// <summary>
    /// A plane-curve frame, when present, overrides the switch below. For CopyTransform2d407 the
    /// factors apply right to left: scale about the center, then rotate, then translate. For
    /// example, scale 2 about (1,0), rotation 90° and translation (5,0) take (2,0) to (3,0), then
    /// (1,2), then (6,2).
    /// </summary>
    internal static Matrix3d Matrix(EditSpec operation) =>
        CadPlaneCurveTransforms394.Frame(operation) is not null ? CadPlaneCurveTransforms394.Matrix(operation) :
        operation switch
    {
        Mirror2dSpec s => MirrorMatrix(s),
        MoveSpec s => Matrix3d.Displacement(new(s.Displacement.X,s.Displacement.Y,0)),
        CopySpec s => Matrix3d.Displacement(new(s.Displacement.X,s.Displacement.Y,0)),
        CopyTransform2d407 s => Matrix3d.Displacement(new(s.Translation.X,s.Translation.Y,0)) * Matrix3d.Rotation(s.Rotation,Vector3d.ZAxis,Point(s.Center)) * Matrix3d.Scaling(s.Scale,Point(s.Center)),
        RotateSpec s => Matrix3d.Rotation(s.Angle,Vector3d.ZAxis,Point(s.Center)),
        ScaleSpec s => Matrix3d.Scaling(s.Factor,Point(s.Center)),
        TransformSolidSpec s => CadSolidEditor.Matrix(s.Transform),
        _ => throw new InvalidOperationException("No transform for this operation.")
    };
    /// <summary>
    /// The line direction (dx,dy) becomes the normal (-dy,dx). The plane then holds the mirror line
    /// and the Z axis, so mirroring through it reflects in XY. A line from (0,0) to (1,0) gives
    /// normal (0,1), which negates Y.
    /// </summary>
    static Matrix3d MirrorMatrix(Mirror2dSpec s)
    {
        using Plane plane=new(Point(s.Start),new Vector3d(-(s.End.Y-s.Start.Y),s.End.X-s.Start.X,0).GetNormal());
        return Matrix3d.Mirroring(plane);
    }
    static void Transform(Entity entity,EditSpec operation,Transaction tr,Action cancel,List<string> warnings=null,string diagnosticSourceHandle=null)
    {
        // The binding is disposed when the method ends, so entity stays usable only inside this
        // call.
        using var native = CadNativeDimensionBinding357.Bind(entity);
        entity=native.Value;
        if (entity.GetType()==typeof(Wipeout)) { CadWipeout431.Transform((Wipeout)entity, operation, tr, cancel); return; }
        if (CadConstructionCurve443.Is(entity)) { CadConstructionCurve443.Transform(entity, operation, tr, cancel); return; }
        if (entity.GetType()==typeof(DBPoint)) { CadPointEditor408.Transform((DBPoint)entity,operation,tr,cancel); return; }
        // This check comes before the annotation handlers, so a plane-curve frame takes precedence
        // over them.
        if (CadPlaneCurveTransforms394.Frame(operation) is not null) { CadPlaneCurveTransforms394.Transform(entity,operation,tr,cancel); return; }
        var mirrorAnnotation = operation as Mirror2dSpec;
        if (mirrorAnnotation is not null && CadAnnotationMirrorEditor340.Supported(entity.GetType()))
        {
            var mirrorWarnings = CadAnnotationMirrorEditor340.Apply(entity, mirrorAnnotation, tr, cancel, diagnosticSourceHandle);
            // Warnings are dropped when the caller passes no list.
            warnings?.AddRange(mirrorWarnings);
            return;
        }
        if (CadAnnotationTransformEditor.Supported(entity.GetType()))
        {
            CadAnnotationTransformEditor.Apply(entity,operation,cancel);
            return;
        }
        if (entity is Solid3d solid)
        {
            // The solid editor gets a separate scale factor; edits that are neither scale nor
            // solid transforms pass 1.
            var factor=operation switch {ScaleSpec s=>s.Factor,TransformSolidSpec s=>s.Transform.Factor,_=>1};
            CadSolidEditor.Transform(solid,Matrix(operation),factor,cancel);
        }
        else entity.TransformBy(Matrix(operation));
    }
    /// <summary>
    /// Null ids and null nullable values leave the existing property unchanged. Appearance is
    /// applied last, on every call.
    /// </summary>
    internal static void ApplyProperties(Entity entity,PropertiesSpec edit,PropertyIds ids)
    {
        if(!ids.Layer.IsNull) entity.LayerId=ids.Layer;
        if(edit.Properties.ColorAci is {} aci) entity.ColorIndex=(short)aci;
        if(!ids.Linetype.IsNull) entity.LinetypeId=ids.Linetype;
        if(edit.Properties.LineweightHundredthMm is {} weight) entity.LineWeight=(LineWeight)weight;
        if(edit.Properties.LinetypeScale is {} scale) entity.LinetypeScale=scale;
        if(edit.Properties.Visible is {} visible) entity.Visible=visible;
        CadAppearanceProperties.Apply(entity,edit.Properties.ColorRgb,edit.Properties.Transparency);
    }
    static void CheckTextSource(Entity entity) => CadTextEditor407.CheckSource(entity);
}
