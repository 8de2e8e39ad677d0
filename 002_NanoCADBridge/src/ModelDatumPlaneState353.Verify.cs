/*
 * Compares Part snapshots taken before and after a datum plane is created. Each rule is a Need
 * call that carries its own error code and message. The checks run in order: identity and
 * documents, the part's history contents, the view followers, each existing history node and the
 * node count, the variables, metadata and display, and finally the Model Space inventory. The
 * cancel callback runs before each node and each variable comparison.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class ModelDatumPlaneState353
{
    /// <summary>
    /// After a plane is created the selected part must read back with the same identity,
    /// representation, documents, style and metadata. An unhosted plane leaves the history as it
    /// was; a plane hosted by the part must be this part's only new history item, placed right
    /// after the last model item, where only the root view follower's predecessor may move.
    /// Existing history items and variables must be equivalent, the only new variable allowed is
    /// the plane's own driver, and Model Space may gain only the plane's own representation.
    /// </summary>
    internal static void VerifyCreatedPart(Part before, Part after, Snapshot datum, Action cancel)
    {
        // This also ties the datum snapshot to the part: its document must be the owner document,
        // and its Body must be the part's body.
        Need(after.Body.ID == before.Body.ID && after.Representation == before.Representation &&
            after.DrawingDocument == before.DrawingDocument && after.OwnerDocument == before.OwnerDocument &&
            Key(datum.Document.ID) == before.OwnerDocument && datum.Body == before.Body.ID,
            "OBJECT_IDENTITY_MISMATCH", "The selected part identity, representation or documents changed while creating the plane.");
        // A null HostSolidID marks a plane that no solid hosts.
        var hosted = !datum.Plane.HostSolidID.IsNull;
        var plane = Key(datum.Plane.ID);
        // For a hosted plane, contents [a, b] with last model item b must become three items
        // forming the set {a, b, plane}, and the plane's native predecessor must be b.
        if (hosted)
            Need(datum.Plane.HostSolidID == before.Body.ID && datum.Read.in_selected_body_contents &&
                after.Contents.ToHashSet().SetEquals(before.Contents.Append(datum.Plane.ID)) && after.Contents.Length == before.Contents.Length + 1 &&
                datum.Read.native_order_before_id is { } previous && previous.Equals(Key(before.Views.LastModelItem), StringComparison.OrdinalIgnoreCase),
                "DATUM_HOST_MISMATCH", "The hosted plane must be the selected part's only new history item, right after its last model item.");
        else
            Need(!after.Contents.Contains(datum.Plane.ID) && after.Contents.SequenceEqual(before.Contents),
                "DATUM_HOST_MISMATCH", "Creating document construction changed the selected part's history.");
        // The follower IDs must match in both content and order.
        Need(after.Views.ViewIds.SequenceEqual(before.Views.ViewIds), "MODEL_STATE_UNAVAILABLE",
            "Creating the plane changed the selected part's view followers.");
        // This is the follower whose previous is the last model item, the one whose predecessor
        // the new plane takes over. Single throws unless exactly one follower matches, and the
        // value is null when the plane is unhosted or the part has no followers.
        string? root = !hosted || before.Views.ViewIds.Length == 0 ? null :
            before.Views.Metadata.EnumerateArray().Single(node => node.GetProperty("previous").GetString() == Key(before.Views.LastModelItem))
                .GetProperty("id").GetString();
        // For the root follower only, native_order_before_id is nulled at the top level and inside
        // parameters, so its changed predecessor does not fail equivalence; every other node is
        // returned unchanged.
        JsonElement Comparable(JsonElement node)
        {
            if (root is null || node.GetProperty("mc_id").GetString() != root) return node;
            var copy = JsonNode.Parse(node.GetRawText())!.AsObject();
            copy["native_order_before_id"] = null;
            if (copy["parameters"] is JsonObject parameters && parameters.ContainsKey("native_order_before_id"))
                parameters["native_order_before_id"] = null;
            return Wire.Element(copy);
        }
        // Nodes are keyed by mc_id without regard to case, and ToDictionary throws on a duplicate
        // ID.
        var afterNodes = after.Parameters.GetProperty("nodes").EnumerateArray()
            .ToDictionary(value => value.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        var beforeNodes = before.Parameters.GetProperty("nodes").EnumerateArray().ToArray();
        foreach (var node in beforeNodes)
        {
            cancel();
            Need(afterNodes.TryGetValue(node.GetProperty("mc_id").GetString()!, out var current) &&
                ModelParameterSnapshot.Equivalent(Comparable(node), Comparable(current)), "MODEL_STATE_UNAVAILABLE",
                "Creating the plane changed an existing history item's identity, parameters or order.");
        }
        // The node count may grow by one only when the plane is hosted and appears among the
        // nodes; for example, 5 nodes before and a listed hosted plane require exactly 6 after.
        Need(afterNodes.Count == beforeNodes.Length + (hosted && afterNodes.ContainsKey(plane) ? 1 : 0), "MODEL_STATE_UNAVAILABLE",
            "Creating the plane added an unrelated history item.");
        var afterVariables = after.Parameters.GetProperty("variables").EnumerateArray()
            .ToDictionary(value => value.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        var retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in before.Parameters.GetProperty("variables").EnumerateArray())
        {
            cancel();
            var id = variable.GetProperty("mc_id").GetString()!;
            Need(afterVariables.TryGetValue(id, out var current) && ModelParameterSnapshot.Equivalent(variable, current),
                "MODEL_DRIVER_CHANGED", "Creating the plane changed an existing variable, formula or consumer.");
            retained.Add(id);
        }
        // Every variable ID that is new must equal the plane's parameter_variable_id, so when
        // there is no driver, no new variable passes.
        Need(afterVariables.Keys.Where(id => !retained.Contains(id)).All(id => datum.Read.parameter_variable_id is { } driver &&
            id.Equals(driver, StringComparison.OrdinalIgnoreCase)), "MODEL_DRIVER_CHANGED",
            "Creating the plane added a variable other than the plane's own driver.");
        // Metadata and display use Exact rather than the Equivalent comparison applied to nodes
        // and variables.
        Need(Exact(before.Metadata, after.Metadata) && Exact(before.Display, after.Display), "DATUM_METADATA_CHANGED",
            "Creating the plane changed the selected part's display or style metadata.");
        // Every entity in the before inventory must remain, and the only entity allowed to appear
        // is the plane's own representation.
        Need(before.Inventory.IsSubsetOf(after.Inventory) &&
            after.Inventory.Where(id => !before.Inventory.Contains(id)).All(id => datum.Representation == id),
            "MODEL_STATE_UNAVAILABLE", "Model Space gained or lost an entity other than the new plane's representation.");
    }
}
