/*
 * Takes a read-only snapshot of a planar sketch's presentation: the sketch's own visibility, the
 * relation inventory of its constraint manager, and the visibility of each dimensional relation's
 * annotation. Capture walks the relations in case-insensitive ID order and records each one into a
 * design object. It resolves annotations with a reason for each item instead of failing, then
 * hashes the design and the visibilities into a SHA-256 hex string. Observe wraps Capture so that
 * failures become an unavailable presentation, while cancellation still propagates. A
 * ModelInventoryBudget receives every recorded relation and the final presentation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Dimensions;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class SketchVisibilityState436
{
    /// <summary>
    /// The ToString form of an ID serves both as the sort key and as the serialized identity.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// A null ObjectId becomes a JSON null rather than its string form, so absent references stay
    /// distinguishable.
    /// </summary>
    private static string? Id(McObjectId id) => id.IsNull ? null : Key(id);

    /// <summary>
    /// The DoesNotReturnIf attribute lets the compiler treat the checked condition as true after
    /// the call returns.
    /// </summary>
    internal static void Need(
        [System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,
        string code,
        string message)
    {
        if (!ok) throw new DomainException(code, message, false, null);
    }

    /// <summary>
    /// Only a positive value counts as visible: 1.0 gives true, 0.0 or -1.0 gives false, and null
    /// stays null.
    /// </summary>
    private static bool? Visible(double? value)
    {
        return value is { } item ? item > 0 : null;
    }

    /// <summary>
    /// Non-finite coordinates become null, so the serializer never receives NaN or infinity.
    /// </summary>
    private static object? Reference(IConstraintObjectInfo? value)
    {
        double? Finite(double v) => double.IsFinite(v) ? v : null;
        if (value is null) return null;
        Point3d point = value.PointRefOnObject;
        return new
        {
            entity = Id(value.ObjectId),
            subentity = Id(value.SubentId),
            segment = value.PolylineSegmentIndex,
            point = new double?[] { Finite(point.X), Finite(point.Y), Finite(point.Z) }
        };
    }

    /// <summary>
    /// Captures exact native annotation ownership and visibility outside model history. Actual native
    /// ObjectId identity alone decides ownership; every slot or reason is explicit.
    /// </summary>
    internal static Snapshot Capture(Mc3dSolid body, PlanarSketch sketch, Action cancel)
    {
        // The cancel action is called here and again for each relation; every catch below rethrows
        // OperationCanceledException, so cancellation is never turned into a reason.
        cancel();
        // Edit mode is read before the inventory and checked again afterwards, so a snapshot
        // cannot mix observations from two modes.
        bool inEditMode = sketch.IsInEditMode;
        double dbVisibility = sketch.DbEntity.Visibility;
        Need(double.IsFinite(dbVisibility), "PRESENTATION_UNAVAILABLE", "The native sketch visibility is nonfinite.");
        McDocument owner = sketch.DbEntity.Document;
        Need(owner is not null && !owner.ID.IsNull, "DOCUMENT_CONTEXT_MISMATCH", "The actual sketch owner is unavailable.");
        var dimensions = new List<Dimension>();
        var recordedRelations = new List<object?>();
        object? constraintDocument = null;
        string? reason = null;
        var budget = new ModelInventoryBudget(cancel);
        try
        {
            using Constraints2D manager = NativeSketchMembers385.Manager(sketch, false);
            constraintDocument = new
            {
                document = Id(manager.DocumentId),
                scope = Id(manager.ScopeId),
                sketch = Id(manager.PlanarSketchId),
                network = manager.ConstraintsNetworkType.ToString()
            };
            // A null inventory raises CONSTRAINTS_UNAVAILABLE, which the outer catch turns into a
            // reason rather than an exception.
            List<McObjectId>? ids = NativeSketchInventory.CompleteIds(manager, cancel, sketch);
            Need(ids is not null, "CONSTRAINTS_UNAVAILABLE", "The native relation inventory is unavailable.");
            // Ordering by key makes the recorded list, and therefore the hash, independent of the
            // order in which the manager returns IDs.
            foreach (McObjectId id in ids!.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
            {
                cancel();
                using ConstraintInfo relation = manager.GetConstraintInfo(id);
                Need(relation is not null, "CONSTRAINTS_UNAVAILABLE", "A native relation is unavailable.");
                var recorded = new
                {
                    constraint = Key(id),
                    type = relation.Type.ToString(),
                    dimensional = relation.IsDimensional,
                    variable = Id(relation.VarId),
                    name = relation.VarName,
                    expression = relation.VarExpression,
                    parameter = double.IsFinite(relation.Param) ? relation.Param : (double?)null,
                    annotation = Id(relation.DimId),
                    first = Reference(relation.FirstObject),
                    second = Reference(relation.SecondObject),
                    third = Reference(relation.ThirdObject)
                };
                budget.Add(recorded);
                recordedRelations.Add(recorded);
                // Non-dimensional relations are recorded in the design but get no Dimension entry.
                if (!relation.IsDimensional) continue;
                McDimension? dimension = null; double? visibility = null; string? itemReason = null;
                if (relation.DimId.IsNull) itemReason = "The native relation exposes no current annotation ID in this sketch mode; the driving constraint remains present.";
                else
                {
                    try
                    {
                        dimension = relation.DimId.GetObjectOfType<McDimension>();
                        // An annotation is kept only if it resolves to the same ID inside the
                        // manager's document; otherwise it is dropped and the reason explains why.
                        if (dimension is null || dimension.ID != relation.DimId ||
                            dimension.DbEntity.Document?.ID != manager.DocumentId) { dimension = null; itemReason = "The reported dimension does not resolve to its exact current annotation and manager document."; }
                        else
                        {
                            double value = dimension.DbEntity.Visibility;
                            if (double.IsFinite(value)) visibility = value;
                            else { dimension = null; itemReason = "The native annotation visibility is nonfinite."; }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { dimension = null; itemReason = "Native annotation observation failed: " + (ex is DomainException d ? d.Error.code : ex.GetType().Name); }
                }
                dimensions.Add(new Dimension(id, relation.DimId, dimension, visibility, itemReason));
            }
            // An annotation ID reported by two or more relations is ambiguous. For example, if
            // relations A and B both report annotation X, both entries lose their object and
            // visibility.
            HashSet<McObjectId> shared = dimensions.Where(d => !d.Id.IsNull).GroupBy(d => d.Id)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
            for (int i = 0; i < dimensions.Count; i++)
                if (shared.Contains(dimensions[i].Id))
                    dimensions[i] = dimensions[i] with { Object = null, Visibility = null, Reason = "The native annotation is shared by multiple dimensional relations." };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Limit errors propagate unchanged. Any other failure clears the partial lists, so the
            // design never holds a half-built inventory, and sets the reason.
            if (ex is DomainException limit && limit.Error.code is "RESPONSE_LIMIT_EXCEEDED" or "ENTITY_TOO_LARGE" or "ANALYSIS_LIMIT_EXCEEDED") throw;
            dimensions.Clear(); recordedRelations.Clear(); constraintDocument = null;
            reason = "Current sketch annotation inventory unavailable: " + (ex is DomainException d ? d.Error.code : ex.GetType().Name);
        }
        Need(sketch.IsInEditMode == inEditMode, "DOCUMENT_CONTEXT_MISMATCH", "The sketch editor mode changed during presentation observation.");
        JsonElement design = NanoCAD.Contracts.Wire.Element(new
        {
            body = Key(body.ID), sketch = Key(sketch.ID), document = Key(owner!.ID), editing = inEditMode,
            partItem = Id(body.LastPartItemID), history = ModelInventoryBudget.History(body, cancel).Select(Key).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
            constraintDocument, relations = recordedRelations, reason
        });
        ModelSketchDimensionPresentation436[] recordedDimensions = dimensions.Select(d => new ModelSketchDimensionPresentation436(Key(d.Constraint), Id(d.Id), d.Visibility, Visible(d.Visibility), d.Reason)).ToArray();
        // Complete requires no inventory failure and every dimension resolved with a finite
        // visibility; with zero dimensions and no reason it is true.
        bool complete = reason is null && dimensions.All(d => d.Object is not null && d.Visibility is not null);
        // The flags [true, true] give true and [true, false] give null; an empty or incomplete set
        // also gives null.
        bool? uniform = complete && recordedDimensions.Length > 0 && recordedDimensions.Select(d => d.visible).Distinct().Count() == 1 ? recordedDimensions[0].visible : null;
        // The hash covers the design, the sketch visibility and the dimension records, so a change
        // in a relation, the history or any visibility changes it.
        string designHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            design, dbVisibility, dimensions = recordedDimensions
        }, NanoCAD.Contracts.Wire.Json)));
        var presentation = new ModelSketchPresentation436(Key(sketch.ID), designHash,
            inEditMode,
            dbVisibility, Visible(dbVisibility), uniform, complete, reason is null ? recordedDimensions : null, reason);
        budget.Add(presentation);
        return new Snapshot(sketch, presentation, dimensions.ToArray(), design);
    }

    internal static ModelSketchPresentation436 Observe(Mc3dSolid body, PlanarSketch sketch, Action cancel)
    {
        try { return Capture(body, sketch, cancel).Presentation; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The fallback carries only the sketch key and the reason, with complete set to false.
            return new ModelSketchPresentation436(Key(sketch.ID), null, null, null, null, null, false, null,
                "Presentation observation unavailable: " + (ex is DomainException d ? d.Error.code : ex.GetType().Name));
        }
    }

    /// <summary>
    /// Id is the annotation ID as reported and may be null; Object and Visibility stay null
    /// whenever Reason explains why.
    /// </summary>
    internal sealed record Dimension(McObjectId Constraint, McObjectId Id, McDimension? Object, double? Visibility, string? Reason);
    internal sealed record Snapshot(PlanarSketch Sketch, ModelSketchPresentation436 Presentation, Dimension[] Dimensions, JsonElement Design);
}
