/*
 * Takes a read-only JSON snapshot of a planar sketch's native 2D constraints and compares such
 * snapshots. Read opens the sketch's constraint manager, checks its scope, walks the inventory in
 * a fixed order and wraps each constraint's metadata, with up to three operand objects, into one
 * contract observation. Equivalent, Scope and WithoutUnavailableDetails then compare or trim those
 * observations, reducing an incomplete inventory to its scope alone.
 */
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCADBridge;

/// <summary>Read-only readable-or-explicit constraint observation; no solver/write request.</summary>
internal static class ModelSketchConstraintObservation353
{
    /// <summary>
    /// Set on an observation, and returned by Warnings, only when the inventory is incomplete.
    /// </summary>
    internal const string Warning = "SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: Native sketch constraints could not be enumerated. This is not an empty-network or complete constraint-preservation claim; actual sketch geometry, source/feature identities and owning drivers remain checked. This readonly observation does not itself request a setter or solver.";
    /// <summary>
    /// The attribute tells the compiler that value was true after the call, so a reference tested
    /// through Need counts as non-null afterwards.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string code, string message) { if (!value) throw new DomainException(code, message, false, null); }
    internal static JsonElement Read(Mc3dSolid body, PlanarSketch sketch, Action cancel)
    {
        cancel();
        var document = body.DbEntity.Document;
        // The plane and the manager are disposed when Read returns, also when Need or cancel
        // throws.
        using var plane = sketch.Plane;
        using var manager = document.Get2dConstraintsManager(default(Constraint2dNetType), sketch.ID, plane);
        // The manager must belong to this document and this sketch and carry a non-null scope, or
        // Read fails before any constraint is read.
        Need(manager is not null && manager.DocumentId == document.ID && manager.PlanarSketchId == sketch.ID && !manager.ScopeId.IsNull, "CONSTRAINT_SCOPE_MISMATCH", "The readonly sketch constraint manager lacks exact actual owner/document/sketch scope; no solver/bootstrap is used.");
        var inventory = NativeSketchInventory.Read(manager, sketch, cancel);
        var ids = inventory.Ids;
        ModelInventoryBudget.Ids(ids, cancel);
        var constraints = new List<JsonElement>();
        var values = new ModelInventoryBudget(cancel);
        // Ordering by the id's text, case-insensitively, makes identical inventories produce
        // identical constraint arrays.
        foreach (var id in ids.OrderBy(static id => id.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            using var info = manager.GetConstraintInfo(id);
            // An id without metadata is dropped only when the inventory is already incomplete; in
            // a complete inventory the Need below throws.
            if (info is null && !inventory.Complete) continue;
            Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "A listed retained constraint has unavailable native metadata.");
            // A non-finite parameter such as NaN or infinity is written as null.
            var parameter = info.Param;
            var observation = Wire.Element(new
            {
                constraint_id = id.ToString(),
                constraint_type = info.Type.ToString(),
                is_geometrical = info.IsGeometrical,
                is_dimensional = info.IsDimensional,
                first = ConstraintObject(info.FirstObject),
                second = ConstraintObject(info.SecondObject),
                third = ConstraintObject(info.ThirdObject),
                param = double.IsFinite(parameter) ? parameter : (double?)null,
                variable_id = ModelProfileDiscovery348.Id(info.VarId),
                variable_name = info.VarName,
                variable_expression = info.VarExpression,
                dimension_id = ModelProfileDiscovery348.Id(info.DimId),
            });
            values.Add(observation);
            constraints.Add(observation);
        }
        // An incomplete inventory with nothing read reports constraints as null rather than an
        // empty array, so it is not mistaken for a known empty set.
        return Wire.Element(new NanoCAD.Contracts.ModelSketchConstraintObservation353(
            document.ID.ToString(), sketch.ID.ToString(), manager.ScopeId.ToString(),
            manager.ConstraintsNetworkType.ToString(), "not_evaluated",
            inventory.Complete, constraints.Count > 0 || inventory.Complete ? constraints.ToArray() : null,
            inventory.Reason,
            inventory.Complete ? null : Warning));
    }

    /// <summary>
    /// GetProperty throws if the property is absent, so this expects an observation shaped like
    /// Read's output.
    /// </summary>
    internal static bool Complete(JsonElement observation) => observation.GetProperty("constraints_complete").GetBoolean();
    /// <summary>
    /// Yields at most one warning, however many observations are incomplete.
    /// </summary>
    internal static string[] Warnings(IEnumerable<JsonElement> observations) =>
        observations.Any(value => !Complete(value)) ? new[] { Warning } : System.Array.Empty<string>();
    /// <summary>Accept unchanged search scope while an explicitly unavailable inventory remains unavailable.</summary>
    internal static bool Equivalent(JsonElement before, JsonElement after, Action cancel) =>
        Complete(before) && Complete(after)
            ? ModelProfileRebindState349.Equivalent(before, after, cancel)
            : Scope(before).GetRawText() == Scope(after).GetRawText();
    /// <summary>
    /// Removes the four inventory-dependent properties, leaving document, sketch, scope and network
    /// data; the text comparison in Equivalent also relies on the remaining properties keeping
    /// their order.
    /// </summary>
    private static JsonElement Scope(JsonElement observation)
    {
        var node = JsonNode.Parse(observation.GetRawText())!.AsObject();
        foreach (var property in new[] { "constraints_complete", "constraints", "unavailable_reason", "warning" }) node.Remove(property);
        return Wire.Element(node);
    }
    /// <summary>
    /// Replaces the observation held in the sketch's constraints property with its scope-only form.
    /// </summary>
    internal static JsonElement WithoutUnavailableDetails(JsonElement sketch)
    {
        var node = JsonNode.Parse(sketch.GetRawText())!.AsObject();
        node["constraints"] = JsonNode.Parse(Scope(sketch.GetProperty("constraints")).GetRawText());
        return Wire.Element(node);
    }
    internal static object? ConstraintObject(IConstraintObjectInfo? info)
    {
        // A missing or null object id yields null, so unused first, second or third slots
        // serialize as null. The operand names (first/second/third, object_id, subentity_id,
        // point) are the ones every reader of the observation and the sketch constraint schemas use.
        if (info is null || info.ObjectId.IsNull) return null;
        // Example: a point (1, NaN, 0) gives point null and status unspecified_or_nonfinite, while
        // (1, 2, 0) keeps [1, 2, 0] with reported_native_reference.
        var point = info.PointRefOnObject;
        var values = new[] { point.X, point.Y, point.Z };
        return new
        {
            object_id = info.ObjectId.ToString(), subentity_id = ModelProfileDiscovery348.Id(info.SubentId),
            polyline_segment_index = info.PolylineSegmentIndex,
            point = values.All(double.IsFinite) ? values : null,
            point_ref_on_object_status = values.All(double.IsFinite) ? "reported_native_reference" : "unspecified_or_nonfinite",
        };
    }

    internal sealed record HistoryOutcome(object Data, string[] Warnings);
}
