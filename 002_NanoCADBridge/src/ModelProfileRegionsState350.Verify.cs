/*
 * Checks a circle-region edit on an extrusion's profile by comparing snapshots taken before and
 * after the toggles, given the desired regions and the native IDs the edit created. Identity and
 * stored naming fields come first, then the selected regions against the desired design.
 * Construction membership follows, where only the fresh projections and their drawing sources may
 * enter. Loops, constraints, history nodes, variables, other profiles, sources, order, metadata,
 * display and Model Space are checked last. Each check throws through Need on mismatch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class ModelProfileRegionsState350 {
    /// <summary>
    /// After the region toggles and rebuild, the same extrusion must consume the same profile on the
    /// same sketch, whose selected regions are exactly the desired ones (keyed by drawing source).
    /// The only new objects allowed are the fresh source projections, which the sketch must hold;
    /// history items (normalized by Node), variables, peer profiles, sources, constraints, order,
    /// downstream, owners, body metadata, display and Model Space stay as they were, apart from the
    /// body representation and the fresh projections' own entities.
    /// </summary>
    internal static void Verify(Snapshot before, Snapshot after, ModelCircleRegion350[] desired, McObjectId[] additions, Action cancel) {
        // Also requires the feature to still point at the selected profile, and the consumer
        // owners to be the same in the same order.
        Need(after.Body.ID == before.Body.ID && after.Feature.ID == before.Feature.ID &&
            after.DrawingDocument == before.DrawingDocument && after.OwnerDocument == before.OwnerDocument &&
            after.Selected.Profile.ID == before.Selected.Profile.ID && after.Selected.Sketch.ID == before.Selected.Sketch.ID &&
            after.Feature.ProfileID == before.Selected.Profile.ID &&
            after.Owners.SequenceEqual(before.Owners, StringComparer.OrdinalIgnoreCase),
            "PROFILE_OWNERSHIP_MISMATCH", "The region edit changed the part, extrusion, profile, sketch or consumer identity.");
        // These stored fields are compared as raw JSON text; GetProperty throws if either snapshot
        // lacks one.
        foreach (var field in new[] { "document_id", "profile_name", "sketch_name", "plane_id", "body_id", "sketch_body_id", "feature_id" })
            Need(before.Selected.Stored.GetProperty(field).GetRawText() == after.Selected.Stored.GetProperty(field).GetRawText(),
                "PROFILE_OWNERSHIP_MISMATCH", "The region edit changed the profile or sketch name, support, host or consumer.");
        Need(SupportId(before.Selected.SketchGeometry) == SupportId(after.Selected.SketchGeometry), "SKETCH_SUPPORT_CHANGED",
            "The region edit changed the sketch support.");
        // The desired regions are sorted by outer element id, ignoring case, so the design side is
        // in a fixed order before serialization.
        Need(Equal(Wire.Element(desired.OrderBy(region => region.outer_element_id, StringComparer.OrdinalIgnoreCase).ToArray()),
                Wire.Element(ModelProfileRegionsReader350.SourceKeys(after.Selected.Regions, after.Selected.Loops)), cancel),
            "PROFILE_GEOMETRY_MISMATCH", "Actual selected native regions differ from the requested region design.");
        // The fresh projections must be the only new objects, held by the sketch; each brings its
        // drawing source into the part's contents, where ProjectedHistorySources reads it.
        var fresh = additions.ToHashSet();
        // Each addition counts, and so does the drawing source of each addition that is a
        // projection; an addition of another type contributes only itself.
        var entered = fresh.Concat(additions.Select(id => id.GetObjectOfType<Multicad.Mc3D.ProjectionSketchEnt>()).Where(p => p is not null).Select(p => p!.SrcObjectID)).ToHashSet();
        // Projections must equal the old set plus the fresh ones, and new history or construction
        // may come only from these sets.
        Need(fresh.All(after.Selected.Projections.Ids.Contains) &&
            after.Selected.Projections.Ids.ToHashSet().SetEquals(before.Selected.Projections.Ids.Concat(fresh)) &&
            before.Contents.All(after.Contents.Contains) && after.Contents.Where(id => !before.Contents.Contains(id)).All(entered.Contains) &&
            before.Construction.All(after.Construction.Contains) && after.Construction.Where(id => !before.Construction.Contains(id)).All(fresh.Contains),
            "PROFILE_OWNERSHIP_MISMATCH", "The region edit added or removed native construction other than the fresh source projections.");
        // Every earlier loop key must still be present, while new loops from the projections are
        // allowed.
        var loops = ModelProfileRegionsReader350.SourceKeys(after.Selected.Loops);
        Need(ModelProfileRegionsReader350.SourceKeys(before.Selected.Loops).All(loop => loops.Contains(loop)), "PROFILE_GEOMETRY_MISMATCH",
            "The region edit changed an existing sketch Circle loop.");
        Need(ModelSketchConstraintObservation353.Equivalent(before.Selected.Constraints, after.Selected.Constraints, cancel),
            "SKETCH_CONSTRAINT_CHANGED", "The region edit changed the sketch's observed constraints.");
        string sketch = Key(before.Selected.Sketch.ID), profile = Key(before.Selected.Profile.ID);
        // These keys let Node normalize references to the added objects and mark the only IDs
        // allowed as new history items.
        var added = entered.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var afterNodes = after.Parameters.GetProperty("nodes").EnumerateArray()
            .ToDictionary(node => node.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        // Materialized because the rows are enumerated twice, once here and once in the new-item
        // check.
        var beforeNodes = before.Parameters.GetProperty("nodes").EnumerateArray().ToArray();
        foreach (var node in beforeNodes) {
            cancel();
            Need(afterNodes.TryGetValue(node.GetProperty("mc_id").GetString()!, out var current) &&
                Equal(Node(node, sketch, profile, added, cancel), Node(current, sketch, profile, added, cancel), cancel),
                "MODEL_STATE_UNAVAILABLE", "The region edit changed an existing history item's identity, parameters, dependencies or order.");
        }
        // Any history item id absent before must be one of the entered objects.
        Need(afterNodes.Keys.Except(beforeNodes.Select(node => node.GetProperty("mc_id").GetString()!), StringComparer.OrdinalIgnoreCase).All(added.Contains),
            "MODEL_STATE_UNAVAILABLE", "The region edit added an unrelated history item.");
        var afterVariables = after.Parameters.GetProperty("variables").EnumerateArray()
            .ToDictionary(value => value.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        foreach (var variable in before.Parameters.GetProperty("variables").EnumerateArray()) {
            cancel();
            // The added objects are the only consumers a variable may gain.
            Need(afterVariables.TryGetValue(variable.GetProperty("mc_id").GetString()!, out var current) &&
                ModelProfileConsumers410.RetainedVariable(variable, current, added, cancel),
                "MODEL_STATE_UNAVAILABLE", "The region edit changed an existing variable, formula, owner or consumer.");
        }
        Need(Equal(before.OtherProfiles, after.OtherProfiles, cancel), "PROFILE_GEOMETRY_MISMATCH",
            "The region edit changed another retained profile.");
        // Newly projected sources may gain their projection reactors; their geometry and
        // properties stay exact. Every other source is compared whole.
        var projected = additions.Select(id => id.GetObjectOfType<Multicad.Mc3D.ProjectionSketchEnt>()?.SrcObjectID)
            .Where(id => id is not null).Select(id => Key(id!.Value)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // For a source that was just projected, the cad_metadata member is dropped before
        // comparing, so an added projection reactor is tolerated; any other row is compared whole.
        JsonElement Source(JsonElement row) {
            if (!projected.Contains(row.GetProperty("mc_id").GetString()!)) return row;
            var copy = JsonNode.Parse(row.GetRawText())!.AsObject(); copy.Remove("cad_metadata"); return Wire.Element(copy);
        }
        Need(Equal(Wire.Element(before.Sources.EnumerateArray().Select(Source).ToArray()), Wire.Element(after.Sources.EnumerateArray().Select(Source).ToArray()), cancel),
            "PROFILE_SOURCE_CHANGED", "The region edit changed a retained drawing source.");
        // The feature order, the direct downstream and the full downstream must match in sequence,
        // ignoring case.
        Need(after.FeatureOrder.SequenceEqual(before.FeatureOrder, StringComparer.OrdinalIgnoreCase) &&
            after.DirectDownstream.SequenceEqual(before.DirectDownstream, StringComparer.OrdinalIgnoreCase) &&
            after.Downstream.SequenceEqual(before.Downstream, StringComparer.OrdinalIgnoreCase), "MODEL_ORDER_MISMATCH",
            "The region edit changed the feature order or the extrusion's downstream.");
        Need(Equal(before.BodyMetadata, after.BodyMetadata, cancel) && Equal(before.Display, after.Display, cancel), "MODEL_STATE_UNAVAILABLE",
            "The region edit changed the body's owned metadata or display.");
        // Besides the new body representation, a new Model Space entry may only have the handle of
        // a fresh projection.
        Need(after.Inventory.Except(before.Inventory).All(id => id == after.Representation || fresh.Any(projection => projection.Handle == id.Handle.Value)) &&
            before.Inventory.Except(after.Inventory).All(id => id == before.Representation), "MODEL_STATE_UNAVAILABLE",
            "The region edit added or removed an unrelated Model Space object.");
    }
}
