/*
 * Decides from the shape of a write request whether a failure may leave partial changes, and
 * limits what paper-space requests may contain. WriteRecovery.NotGuaranteed matches argument and
 * operation types against fixed sets, and UnknownFailure combines that answer with execution
 * progress flags. WriteSpace.Parse reads target_space from JSON with model as default, and the
 * Check overloads reject paper requests with unsupported types or non-zero Z, throwing
 * DomainException with OUT_OF_SCOPE.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class WriteRecovery
{
    /// <summary>
    /// Message that goes with NotGuaranteed: it advises inspecting document state and reusing the
    /// original operation_id when an outcome is unclear.
    /// </summary>
    public const string Warning = "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";
    /// <summary>
    /// Returns true when any entity or operation in the request belongs to a family listed below;
    /// other argument types, including null, fall through every pattern and give false. An empty
    /// list gives false because Any is false, except for ModelParameterArguments, which depend only
    /// on UsesExpressionPlan.
    /// </summary>
    public static bool NotGuaranteed(IOperationArguments args)
    {
        if (args is ModifyArguments modify && modify.Operations.Any(e => e is ModelBodyNameEdit))
            return true;
        if (args is StructureWriteArguments native && native.Operations.Any(e => e is CreateBlockFromObjects407))
            return true;
        // All branches are joined by OR, so a single matching element anywhere in the list is
        // enough.
        return args is ModifyArguments family && family.Operations.Any(e => e is ModelRebuildSpec419 or SetDrawOrder407 or CopyTransform2d407 or PolarRepeat2d407 or MLeaderGeometryEdit388 or NativeStretchEdit345 or NativeWindowStretchEdit387 or ModelFeatureReorderSpec345 or ModelProfileRebindSpec349 or ModelProfileRegionsSpec350 or ModelProfileElementsSpec358 or ModelExtrusionExtentsSpec351 or ModelDatumPlaneCreate353 or ModelFaceDatumPlaneCreate356 or ModelDatumPlaneRevisionSpec354 or SetHatchBoundarySpec349 or SetHatchAssociation358)
            || args is StructureWriteArguments family2 && family2.Operations.Any(e => e is SetDrawingViewSources345 or RenameDrawingView345 or AddDrawingViewChild345 or CreateSectionViewEdit or CreateDrawingViewsEdit or SetSectionViewCut351)
                || args is CreateArguments create && create.Entities.Any(e => e is ConstructionCurve443 or AssociativeHatchSpec or MLeaderBlockSpec442 or ModelLoftSpec or ModelSweepSpec or ModelExtrusionSpec)
                || args is StructureWriteArguments structure && structure.Operations.Any(e => (e is DefineBlockEdit define && define.Entities.Any(m => m is HatchSpec or BlockReferenceSpec391))
                    || e is InsertBlockEdit or ExternalReferenceEdit385 or InsertBlockArray384 or SetBlockArray384 or RenameBlockDefinition349 or SetBlockDefinitionGeometry388 or SetBlockDefinitionText391 or SetBlockDefinitionMembers392 or NativeStyleLifecycle352
                    or TableStyleEdit337 or MLeaderStyleEdit337 or CreateViewportEdit or SetViewportViewEdit or SetViewportClipping358 or ViewportLifecycleEdit or SetDrawingViewPropertiesEdit or RefreshDrawingViewsEdit or DeleteDrawingViewsEdit
                    || e is StructureLifecycleEdit { Operation: "delete_layout" or "set_current_dimension_style" })
                || args is ModifyArguments change && change.Operations.Any(e => e is CreateAssociativeRectangularArray431 or SetAssociativeRectangularArray431 or MLeaderTopologyEdit431 or WipeoutBoundaryEdit431 or NativeExplode386 or SolidImprintEditSpec393 or SolidBooleanEditSpec or SolidFaceEditSpec or ModelManufacturingEdit or SliceSolidSpec or SeparateSolidSpec or SolidFinishingEditSpec or SolidOffsetEdit353 or SolidDrillEditSpec or ModelFeatureExtrusionSpec or ModelFeatureRevolutionSpec or ModelPatternSpec or ModelPatternElementSpec or ModelShellSpec or ModelShellThicknessSpec or ModelFeatureSuppressionSpec or ModelEdgeFeatureSpec or ModelSketchEdit or ModelPlacementEdit or ModelRevolutionEdit or SketchConstraintsEdit or ModelParameterNameEdit or ModelUserVariableEdit)
                || args is ModifyArguments text && text.Operations.Any(e => e is ReplaceTableTextSpec or ResizeTableSpec or TableEditingSpec or TableContentsEditing364 or TableValueEditingSpec or TableCellLayoutEdit340 or TableGridLayoutEdit341 or DimensionDisplayEdit341 or DimensionDefinitionEdit341 or NativeOffsetCurveSpec341 or SetMTextFormatSpec or SetTextFormat442 or SetMLeaderInstance442 or ReplaceMLeaderTextSpec or SetHatchPropertiesSpec or RegionBooleanEditSpec or Mirror2dSpec or ModelProfileCreate340 or ModelProfileExtrude340 or ModelSketchCreate362 or ModelSketchProfileCreate362 or ModelProfileSweep362 or ModelProfileRevolution411 or ModelProfileLoft446)
                || args is ModifyArguments formulas && formulas.Operations.Any(e => e is NativeContourFinishingSpec342 or NativeCornerCurveSpec343 or TableFormulaEditingSpec343 or TableFormulaRangeSpec350)
                || args is StructureWriteArguments bound && bound.Operations.Any(e => e is DrawingGroupEdit431 || e is SetAttributeEdit { OwnerDefinitionHandle: not null })
                || args is ModelParameterArguments parameters && parameters.UsesExpressionPlan;
    }
    /// <summary>
    /// True when a commit was attempted, cleanup failed, or work started on a request NotGuaranteed
    /// flags. Example: started true with the other three false gives false; rollbackNotGuaranteed
    /// true with started false also gives false, since the last term needs both flags.
    /// </summary>
    public static bool UnknownFailure(bool started, bool commitAttempted, bool cleanupFailed, bool rollbackNotGuaranteed)
        => commitAttempted || cleanupFailed || (started && rollbackNotGuaranteed);
}

public static class WriteSpace
{
    /// <summary>
    /// A missing target_space gives model and a string model or paper is returned unchanged; any
    /// other value, such as JSON null, a number or Paper with a capital letter, throws
    /// INVALID_ARGUMENT. TryGetProperty throws if value is not a JSON object.
    /// </summary>
    public static string Parse(JsonElement value) => !value.TryGetProperty("target_space", out var item)
        ? "model" : item.ValueKind == JsonValueKind.String && item.GetString() is "model" or "paper" ? item.GetString()!
        : throw new DomainException("INVALID_ARGUMENT", "target_space must be model or paper.", false);
    /// <summary>
    /// Checks run in order and the first failure throws.
    /// </summary>
    public static void Check(CreateArguments args)
    {
        // Runs for every non-paper target, so projected circular, angular and corner dimensions
        // are rejected in model space before the early return below.
        if (args.TargetSpace != "paper" && args.Entities.Any(item => item is ProjectedCircleCentersSpec or ProjectedDiametricDimensionSpec or ProjectedRadialDimensionSpec or ProjectedArcLengthDimensionSpec or ProjectedAngularDimensionSpec or ProjectedCornerDimensionSpec))
            throw new DomainException("OUT_OF_SCOPE", "Projected circular and angular dimensions require target_space paper.", false);
        if (args.TargetSpace != "paper") return;
        // Each entity must have no Workplane and be one of the listed types; IDimensionCreation
        // admits any dimension type implementing it. A single miss, such as a ModelExtrusionSpec
        // or a LineSpec with a Workplane, rejects the whole request.
        if (args.Entities.Any(e => e.Workplane is not null || e is not LineSpec and not LineFromNativeSnapSpec and not ResolvedNativeSnapLineSpec and not CircleSpec and not CircleFromNativeSnapSpec and not ArcSpec and not ArcFromNativeSnapSpec and not PolylineSpec and not PolylineFromNativeSnapsSpec and not SmoothPolylineSpec409 and not EllipseSpec and not SplineSpec and not FitSplineSpec408 and not PeriodicFitSplineSpec441 and not CurveSplineSpec408 and not WipeoutSpec431 and not PointSpec408 and not PointFromNativeSnapSpec and not ConstructionCurve443 and not TextSpec and not MTextSpec and not IDimensionCreation and not ProjectedAlignedDimensionSpec and not ProjectedCircleCentersSpec and not ProjectedDiametricDimensionSpec and not ProjectedRadialDimensionSpec and not ProjectedArcLengthDimensionSpec and not ProjectedAngularDimensionSpec and not ProjectedCornerDimensionSpec and not ToleranceSpec356 and not MLeaderSpec and not MLeaderBlockSpec442 and not TableSpec and not HatchSpec and not AssociativeHatchSpec))
            throw new DomainException("OUT_OF_SCOPE", "Paper writes support sheet-plane 2D geometry and annotations, including native associative Hatch from source curves in the same active sheet; model features and solids require Model Space.", false);
        // Type checks come first, so a ConstructionCurve443 with a BasePoint Z of 0.5 passes the
        // filter above and is rejected here; Z must equal exactly 0, with no tolerance.
        if (args.Entities.OfType<ConstructionCurve443>().Any(curve => curve.BasePoint.Z != 0 || curve.UnitDirection.Z != 0))
            throw new DomainException("OUT_OF_SCOPE", "Paper Ray/Xline creation uses sheet-plane Z0 bases and directions.", false);
        if (args.Entities.OfType<PointSpec408>().Any(point => point.Position.Z != 0))
            throw new DomainException("OUT_OF_SCOPE", "Paper Point creation uses sheet-plane Z0 positions.", false);
        if (args.Entities.OfType<ResolvedNativeSnapLineSpec>().Any(line => line.Start.Z != 0 || line.End.Z != 0))
            throw new DomainException("OUT_OF_SCOPE", "Paper Line snaps use sheet-plane WCS Z0 endpoints.", false);
    }
    /// <summary>
    /// Model or any other non-paper target returns at once without checks.
    /// </summary>
    public static void Check(ModifyArguments args)
    {
        if (args.TargetSpace != "paper") return;
        // Point position edits are checked before the general filter, so one carrying a Workplane
        // or a non-zero Z in Position or ExpectedPosition fails even if its name or type would
        // otherwise be allowed.
        if (args.Operations.OfType<PointPositionEdit408>().Any(point => point.Workplane is not null || point.Position.Z != 0 || point.ExpectedPosition.Z != 0))
            throw new DomainException("OUT_OF_SCOPE", "Paper Point coordinate edits use unframed sheet-plane WCS Z0 positions.", false);
        // Operation names accepted in paper space; matching compares exact, case-sensitive
        // strings.
        string[] allowed = ["set_dynamic_block_property", "set_text_format", "set_mleader_instance", "set_point_position", "set_legacy_polyline", "explode_native", "mirror", "move", "rotate", "scale", "copy", "erase", "set_properties", "set_polyline_vertices", "set_polyline_geometry", "set_polyline_corners", "reverse_polyline", "set_curve_geometry", "trim_curve", "extend_curve", "offset_curve", "replace_text", "replace_mtext", "replace_mleader_text", "set_mleader_vertices", "edit_mleader_topology", "set_wipeout_boundary", "replace_table_text", "resize_table", "replace_dimension_text", "set_dimension_line", "set_dimension_text_position", "set_dimension_format", "set_hatch_pattern", "set_hatch_properties", "boolean_region"];
        // An operation passes if its name is listed, TableEditingValidation.Handles accepts it, or
        // its type is one of those named; one operation failing all three rejects the whole
        // request.
        if (args.Operations.Any(o => !allowed.Contains(o.Operation) && !TableEditingValidation.Handles(o) && o is not SetDrawOrder407 and not CopyTransform2d407 and not PolarRepeat2d407 and not TableContentsEditing364 and not TableValueEditingSpec and not TableFormulaEditingSpec343 and not TableFormulaRangeSpec350 and not TableCellLayoutEdit340 and not TableGridLayoutEdit341 and not DimensionDisplayEdit341 and not DimensionDefinitionEdit341 and not NativeContourFinishingSpec342 and not NativeCornerCurveSpec343 and not NativeStretchEdit345 and not NativeWindowStretchEdit387 and not SetMTextFormatSpec and not SetHatchBoundarySpec349 and not SetHatchAssociation358 and not ToleranceEdit356))
            throw new DomainException("OUT_OF_SCOPE", "This edit family requires Model Space; paper edits support ordinary placement, transformed copies/repetition, drawing order, properties and annotation changes.", false);
    }
}
