/*
 * Snapshots the native association between dimensions and a Hatch's boundary sources before the
 * edit, then checks after the edit that each association is unchanged. Observe is called for each
 * reactor found on a boundary source. The first time a reactor is seen, it checks the dimension,
 * captures its association and connections, charges the budget and caches the result by reactor
 * id. Verify runs afterwards and recaptures every cached dimension, comparing it with the stored
 * snapshot. Both methods report unsupported or changed associations by throwing DomainException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using NanoCAD.Contracts;

namespace NanoCADBridge;

// The command snapshots each dimension's native association to a Hatch
// boundary source before the Hatch is edited. Afterwards it verifies that the
// dimension still has the same native association, snaps and notification
// links.

internal sealed class CadHatchSourceDimensions
{
    /// <summary>
    /// Keyed by reactor ObjectId, so an association shared by several boundary sources is captured
    /// and budgeted only once. Entries are never removed, so Verify checks every association
    /// Observe accepted.
    /// </summary>
    private readonly Dictionary<ObjectId, Retained> associations = new();

    /// <summary>
    /// Returns false only when the reactor does not bind as a native dimension association. Returns
    /// true when the dimension snaps to this source and the boundary is kept. Every other case
    /// throws.
    /// </summary>
    internal bool Observe(
        DBObject reactor,
        Entity source,
        Transaction tr,
        ModelInventoryBudget budget,
        Action cancel,
        bool removesBoundary)
    {
        using var binding = CadNativeDimAssocBinding434.TryBind(reactor);
        if (binding is null) return false;
        if (!associations.TryGetValue(reactor.ObjectId, out var retained))
        {
            var id = binding.Value.DimObjId;
            // The dimension must be live, open as a Dimension, and share both owner block and
            // database with the source.
            if (id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased ||
                tr.GetObject(id, OpenMode.ForRead) is not Dimension dimension ||
                dimension.OwnerId != source.OwnerId ||
                dimension.Database != source.Database)
                throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION",
                    "The boundary's dimension must be local to the same drawing space.");
            var before = CadDimensionAssociation385.Capture(
                dimension,
                source.Database,
                tr,
                cancel);
            // If the reactor is not the dimension's active association, the snapshot would
            // describe some other association than the one the edit affects.
            if (!before.Active || before.Association != reactor.ObjectId)
                throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION",
                    "The boundary's reactor is not the dimension's active native association.");
            var connections = CadDimensionAssociation385.Connections(
                dimension, before.Association, before.Points, tr, cancel);
            CadDimensionAssociation385.VerifyConnections(
                connections, "before_hatch_association");
            // Charged only on first sight, together with the captured data that will be kept.
            budget.Add(new
            {
                before.Dimension,
                before.AssociationData,
                before.Metadata,
                connections
            });
            // Connections are stored in wire form so Verify can compare them property by property
            // with the converted current connections.
            retained = new(id, before, Wire.Element(connections));
            associations.Add(reactor.ObjectId, retained);
        }
        // Checked on every call, cached or not, because each source asks about its own snaps. For
        // example, a dimension that snaps only to two other curves yields an empty array here.
        var roles = retained.Before.Points
            .Where(point => point.Source == source.ObjectId)
            .Select(point => point.Role)
            .ToArray();
        if (roles.Length == 0)
            throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION",
                "The dimension has no reciprocal snap to this boundary source.");
        // Replacing the boundary would leave the dimension attached to a curve
        // outside the new Hatch boundary. Require the caller to select the
        // intended datum instead.
        if (removesBoundary)
            throw new DomainException(
                "DIMENSION_SOURCE_LEAVES_HATCH",
                "Rebinding would leave a dimension attached to a curve outside the new Hatch boundary. Select its intended datum before replacing the boundary.",
                details: new
                {
                    boundary = source.Handle.ToString(),
                    dimension = retained.Dimension.Handle.ToString(),
                    snapRoles = roles
                });
        return true;
    }

    internal void Verify(Transaction tr, Action cancel)
    {
        // Cancellation is polled once per dimension, and the Capture and Connections calls can
        // poll it again.
        foreach (var (_, previous) in associations)
        {
            cancel();
            var dimension = (Dimension)tr.GetObject(previous.Dimension, OpenMode.ForRead);
            var current = CadDimensionAssociation385.Capture(
                dimension,
                dimension.Database,
                tr,
                cancel);
            var connections = CadDimensionAssociation385.Connections(
                dimension, current.Association, current.Points, tr, cancel);
            // Any difference in association id, association data or connections fails the whole
            // edit, not just this dimension.
            if (current.Association != previous.Before.Association ||
                !BlockMoveGeometry.SameProperties(
                    previous.Before.AssociationData, current.AssociationData) ||
                !BlockMoveGeometry.SameProperties(
                    previous.Connections, Wire.Element(connections)))
                throw new DomainException(
                    "NATIVE_DIMENSION_ASSOCIATION_MISMATCH",
                    "The Hatch edit changed a dimension's native association, snaps or notification links.");
            CadDimensionAssociation385.VerifyDefinition(
                previous.Before, current, false);
            CadDimensionAssociation385.Retained(
                previous.Before.Metadata,
                current.Metadata,
                current.Association,
                tr,
                dimension.Database,
                cancel,
                previous.Before.Containers);
        }
    }

    /// <summary>
    /// Dimension id, captured snapshot and wire-form connections from the first Observe of a
    /// reactor.
    /// </summary>
    private sealed record Retained(
        ObjectId Dimension,
        CadDimensionAssociation385.Snapshot Before,
        JsonElement Connections);
}
