/*
 * Compares a before and an after snapshot through a fixed sequence of Need checks, each with its
 * own error code, so the first mismatch decides the reported failure. The removed and fresh ids
 * form the changing set, which is exempt from history-node comparison. Drawing sources those ids
 * touch are compared without their reactors entry. The entered set widens the fresh ids with their
 * projections' source objects, because adding a projection also brings its source into the part
 * contents.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class ModelProfileElementsState358
{
    /// <summary>
    /// After removals, fresh projections, region reselection and rebuild: the same part, consumer,
    /// profile and sketch remain; the sketch lost exactly the removed elements and gained exactly the
    /// fresh projections; the selected boundaries match the surviving design (VerifySelected); and
    /// history items (CanonicalNode), variables, other profiles (UnchangedProfile), untouched sources,
    /// order, downstream, owners, body metadata, display and Model Space stay as they were, apart
    /// from the body representation and the fresh projections' own entities.
    /// </summary>
    internal static void Verify(Snapshot before, Snapshot after, McObjectId[] removed, McObjectId[] projections,
        SketchConstraintCurve[] desired, ModelCircleRegion350[]? regions, Action cancel)
    {
        // Feature may be null on both sides; the ?. comparison then passes. Owners must match in
        // order, ignoring case.
        Need(after.Body.ID == before.Body.ID && after.Feature?.ID == before.Feature?.ID &&
            after.DrawingDocument == before.DrawingDocument && after.OwnerDocument == before.OwnerDocument &&
            after.Selected.Profile.ID == before.Selected.Profile.ID && after.Selected.Sketch.ID == before.Selected.Sketch.ID &&
            after.Owners.SequenceEqual(before.Owners, StringComparer.OrdinalIgnoreCase),
            "PROFILE_OWNERSHIP_MISMATCH", "The element edit changed the part, consumer, profile or sketch identity.");
        var gone = removed.ToHashSet(); var fresh = projections.ToHashSet();
        // Each fresh projection brings its drawing source into the part's contents, where
        // ProjectedHistorySources reads it.
        var entered = fresh.Concat(projections.Select(id => id.GetObjectOfType<ProjectionSketchEnt>()).Where(item => item is not null).Select(item => item!.SrcObjectID)).ToHashSet();
        // Example: with before elements {A,B,C}, removed {B} and fresh {P}, the after elements
        // must be exactly {A,C,P}. Every fresh id must also be among the after projections, and no
        // removed id may remain in Containing.
        Need(fresh.All(after.Selected.Projections.Ids.Contains) &&
            after.Selected.ElementIds.ToHashSet().SetEquals(before.Selected.ElementIds.Where(id => !gone.Contains(id)).Concat(fresh)) &&
            !after.Selected.Containing.Any(gone.Contains),
            "SKETCH_OWNERSHIP_MISMATCH", "The sketch did not lose exactly the removed elements and gain exactly the fresh projections.");
        // Surviving contents and construction must persist. New contents may only be fresh ids or
        // their sources, and new construction may only be fresh ids.
        Need(before.Contents.Where(id => !gone.Contains(id)).All(after.Contents.Contains) &&
            after.Contents.Where(id => !before.Contents.Contains(id)).All(entered.Contains) &&
            before.Construction.Where(id => !gone.Contains(id)).All(after.Construction.Contains) &&
            after.Construction.Where(id => !before.Construction.Contains(id)).All(fresh.Contains),
            "PROFILE_OWNERSHIP_MISMATCH", "The element edit added or removed native construction other than the requested elements.");
        // The boundary check runs before the JSON comparisons, so a wrong region selection is
        // reported ahead of any history drift.
        VerifySelected(after.Selected, desired, regions, cancel);
        string sketch = Key(before.Selected.Sketch.ID), profile = Key(before.Selected.Profile.ID);
        // The set holds Key forms and ignores case, matching the mc_id strings in the parameter
        // JSON.
        var changing = removed.Concat(projections).Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two nodes share an mc_id.
        var afterNodes = after.Parameters.GetProperty("nodes").EnumerateArray()
            .ToDictionary(node => node.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        var beforeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every unchanged node from before must still exist and canonicalize equal. Changing nodes
        // are skipped, which lets removed elements disappear.
        foreach (JsonElement node in before.Parameters.GetProperty("nodes").EnumerateArray())
        {
            cancel(); string id = node.GetProperty("mc_id").GetString()!; beforeIds.Add(id);
            if (changing.Contains(id)) continue;
            Need(afterNodes.TryGetValue(id, out JsonElement current) &&
                Equal(CanonicalNode(node, sketch, profile, changing, cancel), CanonicalNode(current, sketch, profile, changing, cancel), cancel),
                "MODEL_STATE_UNAVAILABLE", "The element edit changed an existing history item's identity, parameters, dependencies or order.");
        }
        // A node that appears only after the edit must be a changing id or one of the entered ids.
        Need(afterNodes.Keys.Where(id => !beforeIds.Contains(id)).All(id => changing.Contains(id) || entered.Any(item => Key(item).Equals(id, StringComparison.OrdinalIgnoreCase))), "MODEL_STATE_UNAVAILABLE",
            "The element edit added an unrelated history item.");
        var afterVariables = after.Parameters.GetProperty("variables").EnumerateArray()
            .ToDictionary(value => value.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement variable in before.Parameters.GetProperty("variables").EnumerateArray())
        {
            cancel();
            // Only variables that existed before are checked; RetainedVariable gets the changing
            // set.
            Need(afterVariables.TryGetValue(variable.GetProperty("mc_id").GetString()!, out JsonElement current) &&
                ModelProfileConsumers410.RetainedVariable(variable, current, changing, cancel),
                "MODEL_STATE_UNAVAILABLE", "The element edit changed an existing variable, formula, owner or consumer.");
        }
        // Other profiles are compared as whole ordered arrays of their UnchangedProfile
        // projections.
        Need(Equal(Wire.Element(before.OtherProfiles.EnumerateArray().Select(UnchangedProfile).ToArray()),
                Wire.Element(after.OtherProfiles.EnumerateArray().Select(UnchangedProfile).ToArray()), cancel),
            "PROFILE_GEOMETRY_MISMATCH", "The element edit changed another retained profile.");
        // Sources of removed or fresh projections may change their reactor observation only.
        var touched = before.Selected.Projections.Sources.Where(source => source.projection_ids.Any(changing.Contains)).Select(source => source.id)
            .Concat(projections.Select(id => id.GetObjectOfType<ProjectionSketchEnt>()).Where(item => item is not null).Select(item => Key(item!.SrcObjectID)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        JsonElement Source(JsonElement row)
        {
            // Untouched rows are returned as they are. Touched rows are copied without "reactors",
            // so only that field may differ.
            if (!touched.Contains(row.GetProperty("drawing_mc_id").GetString()!)) return row;
            JsonObject copy = JsonNode.Parse(row.GetRawText())!.AsObject(); copy.Remove("reactors"); return Wire.Element(copy);
        }
        Need(Equal(Wire.Element(before.Sources.EnumerateArray().Select(Source).ToArray()), Wire.Element(after.Sources.EnumerateArray().Select(Source).ToArray()), cancel),
            "PROFILE_SOURCE_CHANGED", "The element edit changed a retained drawing source.");
        // Feature order and both downstream lists must match exactly, in order.
        Need(after.FeatureOrder.SequenceEqual(before.FeatureOrder, StringComparer.OrdinalIgnoreCase) &&
            after.DirectDownstream.SequenceEqual(before.DirectDownstream, StringComparer.OrdinalIgnoreCase) &&
            after.Downstream.SequenceEqual(before.Downstream, StringComparer.OrdinalIgnoreCase), "MODEL_ORDER_MISMATCH",
            "The element edit changed the feature order or the consumer's downstream.");
        Need(Equal(before.BodyMetadata, after.BodyMetadata, cancel) && Equal(before.Display, after.Display, cancel), "MODEL_STATE_UNAVAILABLE",
            "The element edit changed the body's owned metadata or display.");
        // Model Space may gain only the new representation or an object whose handle equals a
        // fresh projection's handle. It may lose only the old representation.
        Need(after.Inventory.Except(before.Inventory).All(id => id == after.Representation || fresh.Any(projection => projection.Handle == id.Handle.Value)) &&
            before.Inventory.Except(after.Inventory).All(id => id == before.Representation), "MODEL_STATE_UNAVAILABLE",
            "The element edit added or removed an unrelated Model Space object.");
    }
}
