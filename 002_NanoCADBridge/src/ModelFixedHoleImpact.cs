/*
 * Lists the hole features of one body whose placement is defined around a face, and records for
 * each one its support face, the face's reference key and the feature that created that face. The
 * constructor walks the member set. It passes each AroundFace hole to Read, and it logs members it
 * cannot verify as unclassified. Each support and each unclassified entry is also added to a
 * ModelInventoryBudget built from the cancel callback. Describe later turns the result into an
 * anonymous object that holds a coverage status and a parameter path for each hole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad;
using Multicad.Mc3D;

namespace NanoCADBridge;

internal sealed class ModelFixedHoleImpact
{
    private readonly bool inventoryAvailable;
    internal List<Support> Supports { get; } = new();
    private readonly List<Unclassified> unclassified = new();

    internal ModelFixedHoleImpact(McObjectId body, HashSet<McObjectId>? members, Action cancel)
    {
        // Only a conservative exact credential proves that every live
        // same-body member is covered.  Otherwise the positions are still
        // returned, with the absence reported explicitly.
        inventoryAvailable = members != null && !members.Contains(McObjectId.Null);
        // With no member set nothing is read, so Supports stays empty and Describe reports
        // inventory_unavailable.
        if (members == null) return;
        var budget = new ModelInventoryBudget(cancel);
        foreach (var memberId in members)
        {
            // The cancel callback runs once per member, before any native read for it.
            cancel();
            if (memberId.IsNull) continue;
            try
            {
                var hole = memberId.GetObjectOfType<HoleFeature>();
                // Members that are not hole features are skipped without an unclassified entry.
                if (hole is null) continue;
                // Both the resolved ID and the host solid must match, so a hole that belongs to
                // another body is logged rather than read.
                if (hole.ID != memberId || hole.HostSolidID != body)
                {
                    Syn(memberId, "hole_ownership_unverified", ref budget);
                    continue;
                }
                using var placement = hole.GetPlacement();
                // A missing placement is logged as unclassified. A placement of any type other
                // than AroundFace is dropped without a record.
                if (placement is null)
                    Syn(memberId, "placement_unavailable", ref budget);
                else if (placement.DefType is IppDefinitionType.AroundFace)
                {
                    var support = Read(memberId, placement, body, members);
                    budget.Add(support);
                    Supports.Add(support);
                }
            }
            catch (Exception exception) when (ModelVariableImpact.MissingNativeRead(exception))
            {
                // Only exceptions accepted by MissingNativeRead are caught here; any other
                // exception propagates out of the constructor.
                Syn(memberId, "hole_or_placement_unavailable", ref budget);
            }
        }
    }

    private static Support Read(
        McObjectId hole,
        IppDefinition placement,
        McObjectId body,
        HashSet<McObjectId> members)
    {
        // The frame is read before the try, so its center, normal and unavailable reason reach the
        // result even when the face lookup fails.
        var frame = ModelManufacturingHistory.FixedPlacement(placement);
        string? face = null;
        string? reference = null;
        string? creator = null;
        // The reason is narrowed at each stage that succeeds. For example, an exact same-body face
        // whose creator is not among the members ends as same_part_face_creator_unavailable.
        var reason = "target_face_unavailable";
        try
        {
            var support = placement.TargetPlaneId;
            if (!support.IsNull)
            {
                face = support.ToString();
                reason = "target_is_not_an_exact_same_part_face";
                // An exact native face is immutable topology once resolved.
                // An inexact FEV may silently denote another recomputed face,
                // so it never receives a body-face reference or creator.
                if (support.IsFace && !support.IsInexactFEV && support.ParentId == body)
                {
                    reason = "same_part_face_creator_unavailable";
                    var creatorId = Service.GetFeatureObjectIdForFEV(support);
                    // The creator must differ from the hole itself and must be in the member set
                    // passed to the constructor.
                    if (creatorId != hole && !creatorId.IsNull && members.Contains(creatorId))
                    {
                        var item = creatorId.GetObjectOfType<HistoryItem>();
                        if (item != null && item.ID == creatorId && item.HostSolidID == body)
                        {
                            creator = creatorId.ToString();
                            // A null reason marks a fully resolved creator.
                            reason = null!;
                        }
                    }
                    // The reference key is kept only if it resolves back to the same face on this
                    // body, and this check does not depend on finding the creator.
                    using var key = support.RefKey;
                    if (key != null && !key.IsNull &&
                        McObjectId.FromRefKey(body, key) == support)
                        reference = key.ToString();
                }
            }
        }
        catch (Exception exception) when (ModelVariableImpact.MissingNativeRead(exception))
        {
            // Keep what was read so far; the reason says what is missing.
        }
        return new(
            hole.ToString(),
            face,
            reference,
            creator,
            reason!,
            frame.Center,
            frame.Normal,
            frame.Unavailable);
    }

    internal object Describe(
        IReadOnlySet<string> direct,
        IEnumerable<string>? descendants,
        bool graphComplete)
    {
        // With no descendants given, no hole can be classed as downstream.
        var reached = descendants is null
            ? null
            : descendants.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // inventory_unavailable takes precedence. Otherwise a single unclassified member or a
        // single support without a creator makes coverage partial.
        var status = !inventoryAvailable
            ? "inventory_unavailable"
            : unclassified.Count > 0 || Supports.Any(s => s.support_creator_feature_id is null)
                ? "partial"
                : "complete";
        return new
        {
            coverage = status,
            holes = Supports.Select(s => new
            {
                s.hole_feature_id,
                s.support_face_id,
                s.support_ref_key,
                s.support_creator_feature_id,
                s.creator_unavailable_reason,
                s.center,
                s.support_normal_wcs,
                s.position_unavailable_reason,
                parameter_path = direct.Contains(s.hole_feature_id)
                    ? "direct_consumer"
                    : reached?.Contains(s.hole_feature_id) == true
                        ? "downstream"
                        : graphComplete && s.support_creator_feature_id is not null
                            ? "no_observed_path"
                            : "unknown"
            }),
            unclassified_features = unclassified
        };
    }
    /// <summary>
    /// Adds the entry to the unclassified list and to the same budget that counts supports.
    /// </summary>
    private void Syn(McObjectId id, string reason, ref ModelInventoryBudget budget)
    {
        var value = new Unclassified(id.ToString(), reason);
        budget.Add(value);
        unclassified.Add(value);
    }

    /// <summary>
    /// Describe copies these fields by name into each entry of the holes list.
    /// </summary>
    internal sealed record Support(
        string hole_feature_id,
        string? support_face_id,
        string? support_ref_key,
        string? support_creator_feature_id,
        string creator_unavailable_reason,
        double[]? center,
        double[]? support_normal_wcs,
        string position_unavailable_reason);

    private sealed record Unclassified(string feature_id, string reason);
}
