/*
 * Reads the stored construction parameters of one model object and turns them into anonymous
 * objects for serialization. Parameters tests the id against a fixed sequence of object types:
 * construction point, construction axis, sketch, extrusion, loft, sweep, hole, thread, circular
 * pattern and mirror. It returns the shape for the first type that matches, or null if none does.
 * A hole's placement goes through Placement, which branches on the placement definition type; it
 * uses FixedPlacement for a center and normal taken from the placement matrix, and
 * TwoEdgeReferences for the two associated reference slots. Within one call, a
 * ModelInventoryBudget records the collected values, and the optional cancel callback runs before
 * each item in the longer loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Multicad;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge
{
    internal static class ModelManufacturingHistory
    {
        /// <summary>
        /// Holds one of two states. Either Center and Normal are set and Unavailable is null, or
        /// both arrays are null and Unavailable gives the reason: an exception type name, the
        /// hresult text, or a fixed code.
        /// </summary>
        internal sealed record FixedFrame(double[]? Center, double[]? Normal, string? Unavailable);

        /// <summary>
        /// Reports a failure through FixedFrame instead of throwing it. OperationCanceledException
        /// is not caught, so cancellation still propagates to the caller.
        /// </summary>
        internal static FixedFrame FixedPlacement(IppDefinition placement)
        {
            Matrix3d transform = new();
            hresult result;
            try
            {
                result = placement.GetPosition(ref transform);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return new FixedFrame(null, null, exception.GetType().Name);
            }

            if (!result.IsSuccess()) return new FixedFrame(null, null, result.ToString());
            // The center is the world origin mapped through the placement matrix. The normal is
            // the mapped point (0,0,1) minus that center, so it carries any scale and is not
            // normalized. For example, a pure translation by (5,0,0) gives center (5,0,0) and
            // normal (0,0,1).
            Point3d origin = Point3d.Origin.TransformBy(transform);
            Vector3d axis = new Point3d(0, 0, 1).TransformBy(transform) - origin;
            double[] center = new[] { origin.X, origin.Y, origin.Z };
            double[] normal = new[] { axis.X, axis.Y, axis.Z };
            // Rejects any NaN or infinite component, and a normal whose components are all zero,
            // because such a frame cannot define a placement.
            return center.All(double.IsFinite) && normal.All(double.IsFinite) && normal.Any(v => v != 0)
                ? new FixedFrame(center, normal, null)
                : new FixedFrame(null, null, "nonfinite_or_degenerate_placement");
        }

        /// <summary>
        /// Requires exactly two associated parameters, both non-null, and otherwise throws
        /// HISTORY_UNAVAILABLE. Each reference is observed with its position (0 or 1) as the slot,
        /// and a null ID is passed as a null string.
        /// </summary>
        private static ModelHolePlacementSlots.Reference[] TwoEdgeReferences(IppDefinition placement)
        {
            var refs = placement.GetAssocParams();
            if (refs is null || refs.Count != 2 || refs.Any(reference => reference is null))
                throw new DomainException("HISTORY_UNAVAILABLE", "The two managed placement reference slots are unavailable.");
            return refs.Select((reference, slot) => ModelHolePlacementSlots.Observe(
                slot, reference.IsNull, reference.ID.IsNull ? null : reference.ID.ToString(),
                reference.GSMarker, reference.Param, reference.Data)).ToArray();
        }

        /// <summary>
        /// Returns null when the hole has no placement. Every other result carries the definition
        /// type and target plane as strings. Concentric placements are passed on with the hole's
        /// host solid, and cancel is null-forgiven, so a null callback is passed through as is.
        /// </summary>
        private static object? Placement(IppDefinition? p, HoleFeature hole, Action? cancel,
            bool readTwoEdgePlacement = false)
        {
            if (p is null) return null;
            string kind = p.DefType.ToString();
            string target = p.TargetPlaneId.ToString();
            if (p.DefType == IppDefinitionType.ConcentricHole)
                return ModelConcentricHole.Read(p, hole.HostSolidID, hole, cancel!);
            if (p.DefType == IppDefinitionType.FixedAxis)
            {
                var frame = FixedPlacement(p);
                return new
                {
                    kind, target,
                    center = frame.Center,
                    normal = frame.Normal,
                    unavailable = frame.Unavailable,
                };
            }
            if (p.DefType == IppDefinitionType.TwoEdges)
            {
                // When the two-edge read is not requested, only the raw arguments are returned. No
                // matrix or reference reads happen in that case.
                if (!readTwoEdgePlacement)
                    return new
                    {
                        kind, target,
                        argument1 = p.Param1,
                        argument2 = p.Param2,
                        boolean = p.Sector,
                    };
                // Checks cancel once before the matrix and reference reads for this branch.
                cancel?.Invoke();
                var frame = FixedPlacement(p);
                ModelHolePlacementSlots.Reference[]? references = null;
                string? referenceUnavailable = null;
                // A reference failure is recorded in referencesUnavailable without discarding the
                // frame. A DomainException becomes "code: message", the three listed exception
                // kinds become their type name, and any other exception propagates.
                try { references = TwoEdgeReferences(p); }
                catch (DomainException exception) { referenceUnavailable = exception.Error.code + ": " + exception.Error.message; }
                catch (Exception exception) when (exception is InvalidOperationException
                    or COMException or Teigha.Runtime.Exception) { referenceUnavailable = exception.GetType().Name; }
                // observed is always false in this branch.
                return new
                {
                    kind, target,
                    argument1 = p.Param1,
                    argument2 = p.Param2,
                    boolean = p.Sector,
                    references,
                    referencesUnavailable = referenceUnavailable,
                    observed = false,
                    center = frame.Center,
                    normal = frame.Normal,
                    unavailable = frame.Unavailable,
                };
            }
            // Any other definition type yields only its kind and target.
            return new { kind, target };
        }

        /// <summary>
        /// The type checks run in a fixed order and the first match wins, so reordering them can
        /// change which shape a given object produces. The method returns null for unsupported
        /// objects.
        /// </summary>
        internal static object? Parameters(McObjectId id, Action? cancel = null, bool readTwoEdgePlacement = false)
        {
            // One budget per call, shared by the McId and Guide helpers and the loops below.
            var budget = new ModelInventoryBudget(cancel);
            // A null id becomes null but is still recorded in the budget.
            string? McId(McObjectId reference)
            {
                string? result = reference.IsNull ? null : reference.ToString();
                budget.Add(result);
                return result;
            }
            // A missing geometric parameter is recorded as a null entry, so the budget count still
            // includes that slot.
            string? Guide(Multicad.DatabaseServices.McGeomParam? p)
            {
                cancel?.Invoke();
                if (p is null) { budget.Add<object?>(null); return null; }
                return McId(p.ID);
            }
            // Null definition parameters are dropped from source_ids. This branch does not use the
            // budget or the cancel callback.
            if (id.GetObjectOfType<WorkPoint>() is { } point)
            {
                var p = point.Position;
                return new { kind = "construction_point", mode = point.DefinitionType.ToString(),
                    point = new[] { p.X, p.Y, p.Z },
                    source_ids = ((CoordSysObject)point).GetDefinitionParams().Where(x => !x.IsNull).Select(x => x.ID.ToString()).ToArray() };
            }
            if (id.GetObjectOfType<WorkAxis>() is { } axis)
            {
                // The line segment is disposed when the branch returns. direction is end minus
                // start, so it keeps the segment's length.
                using var line = axis.PositionAsLineSeg;
                return new { kind = "construction_axis", mode = axis.DefinitionType.ToString(),
                    point = new[] { line.StartPoint.X, line.StartPoint.Y, line.StartPoint.Z },
                    direction = new[] { line.EndPoint.X - line.StartPoint.X, line.EndPoint.Y - line.StartPoint.Y, line.EndPoint.Z - line.StartPoint.Z },
                    source_ids = ((CoordSysObject)axis).GetDefinitionParams().Where(x => !x.IsNull).Select(x => x.ID.ToString()).ToArray() };
            }
            if (id.GetObjectOfType<PlanarSketch>() is { } sketch)
                return ModelSketchSupport.Read(sketch);
            if (id.GetObjectOfType<ExtrudeFeature>() is { } extrude)
                return ModelExtrusionExtentEditor.Read(extrude);
            if (id.GetObjectOfType<LoftFeature>() is { } loft)
            {
                // A missing section yields an entry whose ids are all null. Each entry is recorded
                // once itself, and its three ids are also recorded through McId.
                var sections = Enumerable.Range(0, loft.SectionsCount).Select(index =>
                {
                    cancel?.Invoke();
                    var section = loft.GetSection(index);
                    var value = new
                    {
                        index,
                        profile_id = section is null ? null : McId(section.ID),
                        sketch_id = section is null ? null : McId(section.ParentSketchID),
                        source_feature_id = section is null ? null : McId(section.HostSolidID),
                        document_id = section?.DbEntity.Document?.ID.ToString()
                    };
                    budget.Add(value);
                    return value;
                }).ToArray();
                var sectionIds = sections.Select(section => section.profile_id).ToArray();
                // A null rail stays as a null entry, which makes complete false.
                var guideRails = Enumerable.Range(0, loft.GuideRailsCount)
                    .Select(index =>
                    {
                        cancel?.Invoke();
                        var rail = loft.GetGuideRailsParams(index);
                        if (rail is null) return null;
                        return rail.Select(p => Guide(p)).ToArray();
                    }).ToArray();
                // source_identity needs at least two sections, each with profile, sketch and
                // document ids. primary_identity also needs the first section id to equal the
                // loft's ProfileID. complete fails for a Guide loft with zero rails, but is true
                // for a Path loft with zero rails, because All over an empty set is true.
                return new
                {
                    cut = "loft", profile_id = loft.ProfileID.ToString(), section_ids = sectionIds,
                    sections, source_identity = sections.Length >= 2
                        && sections.All(s => s.profile_id is not null && s.sketch_id is not null && s.document_id is not null),
                    primary_identity = sectionIds.Length >= 2 && sectionIds[0] == loft.ProfileID.ToString()
                        && sectionIds.All(s => s is not null),
                    loft_type = loft.LoftType.ToString(), closed = loft.Closed,
                    path_id = loft.LoftType == LoftType.Path && loft.Path is { } loftPath ? loftPath.ID.ToString() : null,
                    guide_rail_ids = guideRails,
                    complete = (loft.LoftType != LoftType.Guide || guideRails.Length > 0)
                        && guideRails.All(g => g is not null && g.Length > 0 && g.All(s => s is not null)),
                    first_section_condition = loft.FirstSectionCondition.ToString(),
                    last_section_condition = loft.LastSectionCondition.ToString(),
                    part_operation = loft.PartOperation.ToString()
                };
            }
            if (id.GetObjectOfType<ExtrudeAlongPathFeature>() is { } sweep)
            {
                // A null path gives null path_ids and complete false. complete also needs at least
                // one parameter, and every parameter must have a non-null ID.
                var parameters = sweep.GetPath();
                return new { cut = "sweep", profile_id = sweep.ProfileID.ToString(),
                    orientation = sweep.ProfileOrientation.ToString(), angle = sweep.Angle,
                    part_operation = sweep.PartOperation.ToString(), taper_angle_id = sweep.TaperAngleParamVarID.ToString(),
                    path_ids = parameters?.Select(p => Guide(p)).ToArray(),
                    complete = parameters is { Count: > 0 } && parameters.All(p => p is not null && !p.ID.IsNull) };
            }
            if (id.GetObjectOfType<HoleFeature>() is { } hole)
            {
                // The placement is disposed only after the returned object, including Placement's
                // result, has been built.
                using var placement = hole.GetPlacement();
                // A countersink means the hole is neither full depth nor flat bottomed. Angles are
                // converted from radians, so a SeatAngle of π/2 is reported as 90. bottom_angle is
                // null unless the hole is a countersink.
                bool countersink = !hole.IsFullDepth && !hole.FlatBottom;
                return new { kind = "hole", diameter = hole.Diameter, threaded = hole.GetThread() is not null, depth = hole.Depth,
                    seat_type = hole.SeatType.ToString(), seat_diameter = hole.SeatDiameter, seat_depth = hole.SeatDepth, seat_angle = hole.SeatAngle * 180 / Math.PI,
                    flat_bottom = hole.FlatBottom, countersink, bottom_angle = countersink ? (double?)(hole.BottomAngle * 180 / Math.PI) : null,
                    face_id = hole.FaceId.ToString(), terminal_face_id = hole.TerminalFaceId.ToString(),
                    placement = Placement(placement, hole, cancel, readTwoEdgePlacement),
                    thread_id = hole.GetThread()?.ID.ToString() };
            }
            // hole_depth_length is always the negation of full_length. Both are kept as separate
            // fields in the output.
            if (id.GetObjectOfType<ThreadFeature>() is { } thread)
                return new { kind = "thread", pitch = thread.Pitch, right = thread.IsRight,
                    internal_thread = thread.IsInternal, full_length = thread.IsFullLength,
                    hole_depth_length = !thread.IsFullLength, length = thread.Length,
                    min_diameter = thread.MinDiameter, max_diameter = thread.MaxDiameter,
                    designation = thread.Designation, face_id = thread.ThreadFaceId.ToString(),
                    front_edge_id = thread.FrontEdgeId.ToString(), pitch_id = thread.PitchVarID.ToString(),
                    length_input_id = thread.LengthVarID.ToString(),
                    semantics = "native_thread_feature_helical_brep_unverified" };
            if (id.GetObjectOfType<CircularPatternFeature>() is { } c)
            {
                // pd may be null, and pattern_direction_observed records whether it was obtained.
                var pd = NativePatternObservation439.TryRead(c, 0);
                // A null suppressed list becomes an empty array with skipped_indices_known set to
                // false. This keeps "unknown" distinct from "none skipped".
                var skippedRaw = ((ArrayFeature)c).GetSuppressedElementsIndices();
                return new { cut = "circular_pattern", count = c.Size, step_angle = c.Angle * 180 / Math.PI,
                    count_id = c.CountParamVarID.ToString(), angle_id = c.AngleParamVarID.ToString(),
                    pattern_direction = pd,
                    pattern_direction_observed = pd != null,
                    source_ids = Enumerable.Range(0, ((ArrayFeature)c).SourceItemsCount).Select(index =>
                    {
                        cancel?.Invoke();
                        string value = ((ArrayFeature)c).GetSourceItemFeature(index).ToString();
                        budget.Add(value);
                        return value;
                    }).ToArray(),
                    use_sub_features = ((ArrayFeature)c).HasSubFeatureItems,
                    skipped_indices = (skippedRaw ?? new List<ArrayElementIndex>()).Select(index => { cancel?.Invoke(); return new int[] { index.Index1, index.Index2 }; }).ToArray(),
                    skipped_indices_known = skippedRaw != null };
            }
            // The dependencies come from GetDependsOn(false), and a null result becomes an empty
            // array. Every source and dependency id is recorded in the budget, with cancel checked
            // before each one.
            if (id.GetObjectOfType<MirrorFeature>() is { } m)
                return new { cut = "mirror", source_ids = Enumerable.Range(0, ((ArrayFeature)m).SourceItemsCount).Select(index =>
                    {
                        cancel?.Invoke();
                        string value = ((ArrayFeature)m).GetSourceItemFeature(index).ToString();
                        budget.Add(value);
                        return value;
                    }).ToArray(), use_sub_features = ((ArrayFeature)m).HasSubFeatureItems,
                    dependencies = (((Multicad.DatabaseServices.McEntity)m).GetDependsOn(false) ?? new List<McObjectId>()).Select(x => { cancel?.Invoke(); string value = x.ToString(); budget.Add(value); return value; }).ToArray() };
            // Reached for any object type not matched above.
            return null;
        }
    }
}
