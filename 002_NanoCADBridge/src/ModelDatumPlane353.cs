/*
 * Guards the insertion of a native mirror feature built on a datum plane, and lists or reads datum
 * planes for selected part bodies. Resolve binds the client's plane token to fresh datum and part
 * snapshots. PreWrite re-captures both in its own transaction just before the write and rejects
 * any drift. Verify runs after insertion and checks that only the new mirror and its own
 * dependents changed. Node and Root normalize history nodes and body metadata so that before and
 * after JSON can be compared. The reader resolves body handles, requires one shared owner
 * document, then pages WorkPlane identities and captures the requested planes.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelDatumPlaneMirror353
{
    /// <summary>
    /// Resolves the plane in the body's owner document, not the drawing, and captures its snapshot.
    /// It fails with PRECONDITION_FAILED unless the snapshot token matches the client's token,
    /// ignoring case. The returned Binding is the baseline that PreWrite and Verify compare
    /// against. When a followers snapshot is supplied, it replaces the captured Views, so Verify
    /// checks the caller's view followers.
    /// </summary>
    internal static Binding Resolve(
        string id,
        string token,
        Mc3dSolid body,
        ModifyArguments args,
        DocumentState state,
        Transaction tx,
        Action cancel,
        ModelViewFollowers.Snapshot? followers = null)
    {
        var owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        var datumResolved = ModelDatumPlaneState353.Resolve(id, owner, cancel);
        var datumBefore = ModelDatumPlaneState353.Capture(
            datumResolved,
            body,
            state,
            tx,
            cancel);
        // MirrorAffinity runs before the token check, so its failure takes precedence over a stale
        // token.
        ModelDatumPlaneState353.MirrorAffinity(datumBefore, body);
        ModelDatumPlaneState353.Need(
            datumBefore.Token.Equals(token, StringComparison.OrdinalIgnoreCase),
            "PRECONDITION_FAILED",
            "The native datum geometry/definition/actual host/source/consumer state changed; refresh datum_plane_ids.");
        var normal = ModelDatumPlaneState353.CapturePart(
            body,
            args,
            state,
            tx,
            cancel);
        return new(normal with { Views = followers ?? normal.Views }, datumBefore);
    }

    /// <summary>
    /// Repeats both captures in a separate transaction and checks them against the baseline. The
    /// token must compare exactly, case-sensitively unlike in Resolve. The inventory must hold the
    /// same members in any order, parameters must be equivalent, and metadata and display must be
    /// identical JSON text. Any difference throws PRECONDITION_FAILED, so a caller runs this
    /// immediately before inserting the mirror.
    /// </summary>
    internal static void PreWrite(
        Binding before,
        ModifyArguments args,
        DocumentState state,
        Action cancel)
    {
        // The transaction is disposed on return without a Commit call, so this check only reads.
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        var datum = ModelDatumPlaneState353.Capture(
            before.Datum.Plane,
            before.Part.Body,
            state,
            tx,
            cancel);
        var normal = ModelDatumPlaneState353.CapturePart(
            before.Part.Body,
            args,
            state,
            tx,
            cancel);
        ModelDatumPlaneState353.Need(
            before.Datum.Token == datum.Token &&
            before.Part.Inventory.SetEquals(normal.Inventory) &&
            ModelParameterSnapshot.Equivalent(before.Part.Parameters, normal.Parameters) &&
            before.Part.Metadata.GetRawText() == normal.Metadata.GetRawText() &&
            before.Part.Display.GetRawText() == normal.Display.GetRawText(),
            "PRECONDITION_FAILED",
            "Native datum/part state changed immediately before the planned mirror insertion.");
    }

    /// <summary>
    /// Normalizes one history node for before/after comparison. For a node among the view followers
    /// (drawing true), it drops native_order_before_id and any dependency naming that id, so a
    /// changed predecessor of a follower does not count as a difference. Dependencies are then
    /// sorted ignoring case, and edge_ids is reduced to edge_count. Example: dependencies
    /// ["F2","a1","P"] with native_order_before_id "p" become ["a1","F2"], and three edge_ids
    /// become edge_count 3.
    /// </summary>
    private static JsonElement Node(
        JsonElement value,
        bool drawing,
        Action cancel)
    {
        var node = JsonNode.Parse(value.GetRawText())!.AsObject();
        if (drawing)
        {
            var before = node["native_order_before_id"]?.GetValue<string>();
            node.Remove("native_order_before_id");
            if (node["dependencies"] is JsonArray oldDependencies)
                for (var i = oldDependencies.Count - 1; i >= 0; i--)
                {
                    cancel();
                    if (oldDependencies[i]!.GetValue<string>().Equals(
                        before,
                        StringComparison.OrdinalIgnoreCase))
                        oldDependencies.RemoveAt(i);
                }
        }
        if (node["dependencies"] is JsonArray dependencies)
            node["dependencies"] = JsonSerializer.SerializeToNode(
                dependencies
                    .Select(link => link!.GetValue<string>())
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                Wire.Json);
        // Only the number of edges is compared, not their identifiers.
        if (node["parameters"] is JsonObject parameters &&
            parameters["edge_ids"] is JsonArray edges)
        {
            parameters["edge_count"] = edges.Count;
            parameters.Remove("edge_ids");
        }
        return Wire.Element(node);
    }

    /// <summary>
    /// Rewrites body metadata so it compares equal across a change of representation handle. The
    /// top-level handle becomes the $CURRENT_BODY_REPRESENTATION placeholder. An owned record whose
    /// handle equals the metadata's extension value and whose owner is the given representation
    /// handle gets the same placeholder as its owner. Both owned shapes are handled: an array of
    /// items carrying a common object, and an object holding a records array.
    /// </summary>
    private static JsonElement Root(JsonElement metadata, string handle)
    {
        var node = JsonNode.Parse(metadata.GetRawText())!.AsObject();
        var old = node["extension"]?.GetValue<string>();
        node["handle"] = "$CURRENT_BODY_REPRESENTATION";
        if (node["owned"] is JsonArray owned)
            foreach (var item in owned)
            {
                if (item?["common"] is not JsonObject common) continue;
                if (common["handle"]?.GetValue<string>() == old &&
                    common["owner_handle"]?.GetValue<string>() == handle)
                    common["owner_handle"] = "$CURRENT_BODY_REPRESENTATION";
            }
        if (node["owned"] is JsonObject genericOwned &&
            genericOwned["records"] is JsonArray records)
            foreach (var item in records)
            {
                if (item is not JsonObject record) continue;
                if (record["handle"]?.GetValue<string>() == old &&
                    record["owner"]?.GetValue<string>() == handle)
                    record["owner"] = "$CURRENT_BODY_REPRESENTATION";
            }
        return Wire.Element(node);
    }

    /// <summary>
    /// Runs inside the caller's transaction after the mirror is inserted and returns the
    /// re-captured datum's read view. Each Ensure throws MODEL_STATE_UNAVAILABLE when retained
    /// state differs in a way not attributable to the new feature, its dependents or its source
    /// items.
    /// </summary>
    internal static ModelDatumPlaneRead353 Verify(
        Binding before,
        Mc3dSolid body,
        McObjectId feature,
        ModifyArguments args,
        DocumentState state,
        Transaction tx,
        Action cancel)
    {
        var after = ModelDatumPlaneState353.CapturePart(
            body,
            args,
            state,
            tx,
            cancel);
        var datum = ModelDatumPlaneState353.Capture(
            before.Datum.Plane,
            body,
            state,
            tx,
            cancel);
        ModelDatumPlaneState353.VerifyMirror(
            before.Datum,
            datum,
            feature,
            cancel);
        Ensure(before.Part.DrawingDocument == after.DrawingDocument &&
            before.Part.OwnerDocument == after.OwnerDocument,
            "The retained mirror part's native document changed.");
        // With no view followers, the mirror itself must be the part's last history item.
        // Otherwise the views' previously last history item must still be last.
        var expectedOrder = before.Part.Views.ViewIds.Length == 0 ?
            feature :
            before.Part.Views.LastHistoryItem;
        var mirror = feature.GetObjectOfType<HistoryItem>();
        // The mirror must sit directly after the previously last model item, and its Status is
        // compared by its name "Ok".
        Ensure(body.LastPartItemID == expectedOrder &&
            mirror is not null &&
            mirror.HostSolidID == body.ID &&
            mirror.Status.ToString() == "Ok" &&
            !mirror.IsSuppressed &&
            mirror.OrderObjBefore == before.Part.Views.LastModelItem,
            "The inserted mirror feature's actual health/host/predecessor/terminal changed.");
        var beforeNodes = before.Part.Parameters.GetProperty(
            "nodes").EnumerateArray().ToArray();
        // Keyed by mc_id ignoring case; ToDictionary throws if two after-nodes share an id.
        var afterNodes = after.Parameters.GetProperty("nodes")
            .EnumerateArray()
            .ToDictionary(
                node => node.GetProperty("mc_id").GetString()!,
                StringComparer.OrdinalIgnoreCase);
        var viewed = before.Part.Views.ViewIds.Select(id => id.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every node present before must still exist and be equivalent after Node normalization.
        // Nodes found only after insertion, such as the mirror, are not checked here.
        foreach (var node in beforeNodes)
        {
            cancel();
            var id = node.GetProperty("mc_id").GetString()!;
            Ensure(afterNodes.TryGetValue(id, out var other),
                "An existing native history identity was lost during datum-based mirror insertion.");
            Ensure(ModelParameterSnapshot.Equivalent(
                    Node(node, viewed.Contains(id), cancel),
                    Node(other, viewed.Contains(id), cancel)),
                "Native mirror insertion changed another retained feature's parameters/order/explicit design links.");
        }
        Ensure(ModelParameterSnapshot.Equivalent(
                before.Part.Parameters.GetProperty("external_sources"),
                after.Parameters.GetProperty("external_sources")) &&
            ModelParameterSnapshot.Equivalent(
                before.Part.Parameters.GetProperty("native_source_ids"),
                after.Parameters.GetProperty("native_source_ids")),
            "Native mirror insertion changed retained source references/geometry.");
        var mirrorFeature = feature.GetObjectOfType<MirrorFeature>();
        Ensure(mirrorFeature is not null &&
            mirrorFeature.HostSolidID == body.ID,
            "The native mirror feature identity/host is unavailable.");
        // This is not a global document permission. It protects
        // retained variable inventory and downstream contracts unrelated
        // to the inserted mirror host while allowing its newly created
        // ordinary dependents.
        var excluded = mirrorFeature!.GetAllDependent(false)?
            .Select(id => id.ToString())
            .Append(feature.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? throw new DomainException(
                "DEPENDENCY_INVENTORY_UNAVAILABLE",
                "Actual mirror consumers are unavailable.");
        // A pattern's mirrored subfeature may not itself be a
        // direct dependent of the source plane. These IDs are the
        // newly created mirror operation, never retained siblings.
        for (var i = 0; i < mirrorFeature.SourceItemsCount; i++)
        {
            cancel();
            var part = mirrorFeature.GetSourceItemFeature(i);
            Ensure(!part.IsNull,
                "Native mirror source/subfeature inventory is unavailable.");
            excluded.Add(part.ToString());
        }
        // Variables are keyed by mc_id ignoring case, as the nodes are.
        var afterVariables = after.Parameters.GetProperty("variables")
            .EnumerateArray()
            .ToDictionary(
                value => value.GetProperty("mc_id").GetString()!,
                StringComparer.OrdinalIgnoreCase);
        foreach (var variable in before.Part.Parameters
            .GetProperty("variables").EnumerateArray())
        {
            cancel();
            var id = variable.GetProperty("mc_id").GetString()!;
            Ensure(afterVariables.TryGetValue(id, out var other),
                "Native mirror insertion lost an existing owning variable.");
            var left = JsonNode.Parse(variable.GetRawText())!.AsObject();
            var right = JsonNode.Parse(other.GetRawText())!.AsObject();
            var beforeLinks = left["downstream_objects"]!.AsArray()
                .Select(item => item!.GetValue<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var afterLinks = right["downstream_objects"]!.AsArray()
                .Select(item => item!.GetValue<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A variable may gain consumers only among excluded ids: the mirror, its dependents
            // and its source items. Example: before {A} and after {A, M} passes if M is excluded,
            // while after {M} fails because A was lost.
            Ensure(beforeLinks.IsSubsetOf(afterLinks) &&
                afterLinks.Except(beforeLinks, StringComparer.OrdinalIgnoreCase)
                    .All(excluded.Contains),
                "Native mirror insertion lost or acquired an unrelated existing variable consumer.");
            // With downstream links removed, the rest of each variable must serialize to identical
            // text.
            left.Remove("downstream_objects");
            right.Remove("downstream_objects");
            Ensure(Wire.Element(left).GetRawText() == Wire
                .Element(right).GetRawText(),
                "Native mirror insertion changed an existing variable expression/value/name/owner/dependency.");
        }
        // Each side's metadata passes through Root with its own representation handle, so a new
        // representation handle alone is not a difference.
        Ensure(before.Part.Display.GetRawText() ==
            after.Display.GetRawText() &&
            Root(before.Part.Metadata, before.Part.Representation.Handle.ToString())
                .GetRawText() ==
            Root(after.Metadata, after.Representation.Handle.ToString())
                .GetRawText(),
            "Native mirror insertion changed retained body display/readable owned metadata.");
        ModelViewFollowers.VerifyAfterInsertion(
            body,
            before.Part.Views,
            feature,
            cancel,
            true);
        return datum.Read;
    }

    /// <summary>
    /// Gives every failure raised through Ensure the MODEL_STATE_UNAVAILABLE code.
    /// </summary>
    internal static void Ensure(bool value, string message) =>
        ModelDatumPlaneState353.Need(value, "MODEL_STATE_UNAVAILABLE", message);

    /// <summary>
    /// Pairs the part snapshot and the datum snapshot taken by Resolve; PreWrite and Verify compare
    /// fresh captures against both.
    /// </summary>
    internal sealed record Binding(
        ModelDatumPlaneState353.Part Part,
        ModelDatumPlaneState353.Snapshot Datum);
}

internal static class ModelDatumPlaneReader353
{
    /// <summary>
    /// Returns an empty result with no inventory when neither inventory nor plane ids are asked
    /// for, before any body handle is checked. Otherwise each body handle must name an exact
    /// Solid3d owned by the model block. That handle must map to a native body in the drawing
    /// document whose current representation is that same object.
    /// </summary>
    internal static ModelDatumPlaneDiscovery353 Read(
        DocumentState state,
        Transaction tx,
        Action cancel,
        bool includeInventory,
        string? cursor,
        string[]? planeIds,
        string[] bodyHandles)
    {
        if (!includeInventory &&
            (planeIds is null || planeIds.Length == 0))
            return new(null, Array.Empty<ModelDatumPlaneRead353>());
        var drawing = ModelProfileDiscovery348.DrawingDocument(state);
        // Resolve every current selected body first.
        var owners = new Dictionary<McObjectId, McDocument>();
        var bodies = new List<Mc3dSolid>();
        foreach (var handle in bodyHandles)
        {
            cancel();
            var dbId = CadStructureWriter.Find(state.Document.Database, handle);
            var dbObject = tx.GetObject(dbId, OpenMode.ForRead);
            // The exact type test also rejects subclasses of Solid3d.
            ModelDatumPlaneState353.Need(
                dbObject.GetType() == typeof(Solid3d) &&
                dbObject.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx),
                "OUT_OF_SCOPE",
                "Native datum scope requires actual top-level part representations.");
            var mcId = McObjectId.FromHandle(
                dbId.Handle.Value,
                drawing.ID);
            var body = mcId.IsNull ? null : mcId.GetObjectOfType<Mc3dSolid>();
            ModelDatumPlaneState353.Need(
                body is not null &&
                body.ID == mcId &&
                ModelHistoryEditGuard.CurrentRepresentation(
                    body,
                    state,
                    tx,
                    cancel) == dbId,
                "OBJECT_IDENTITY_MISMATCH",
                "The selected current native part identity is unavailable.");
            var bodyOwner = ModelProfileDiscovery348.OwnerDocument(body, state);
            owners[bodyOwner.ID] = bodyOwner;
            bodies.Add(body);
        }
        // Bodies are grouped by owner document id and exactly one group must remain, so an empty
        // bodyHandles also fails here.
        ModelDatumPlaneState353.Need(owners.Count == 1,
            "DATUM_DOCUMENT_SCOPE_AMBIGUOUS",
            "Choose current bodies sharing the intended plane's actual native owner document. Ordinary multiple-body history remains available without optional datum discovery.");
        var owner = owners.Values.Single();
        ModelDatumPlaneInventory353? inventory = null;
        if (includeInventory)
        {
            // WorkPlane identities are discovered under the body's
            // actual native owner document rather than the client's selected
            // drawing view, continuing strictly after the opaque cursor
            // until the payload limit is reached.
            var items = new List<ModelDatumPlaneIdentity353>();
            // Starts at 2 for the enclosing array brackets; each identity adds its UTF-8 JSON
            // length plus 1 for a separator. Example: identities of 199 and 299 bytes bring used
            // to 2+200+300 = 502.
            var used = 2;
            var complete = true;
            foreach (var id in ModelProfileDiscovery348.Ids<WorkPlane>(
                owner,
                cancel))
            {
                cancel();
                // Ids that compare at or before the cursor, ignoring case, are skipped.
                if (cursor is not null &&
                    StringComparer.OrdinalIgnoreCase.Compare(
                        id.ToString(), cursor) <= 0)
                    continue;
                var item = ModelDatumPlaneState353.Resolve(
                    id.ToString(),
                    owner,
                    cancel);
                var identity = new ModelDatumPlaneIdentity353(
                    id.ToString(),
                    item.Name,
                    item.DefinitionType.ToString(),
                    ModelDatumPlaneState353.Id(item.HostSolidID));
                var bytes = JsonSerializer.SerializeToUtf8Bytes(
                    identity,
                    Wire.Json).Length + 1;
                // The 131072-byte cap ends the page, but the first candidate is always admitted,
                // even when it alone exceeds the cap. When the page is cut short, the next cursor
                // is the last added plane id.
                if (used + bytes > 131072 &&
                    items.Count > 0)
                {
                    complete = false;
                    break;
                }
                used += bytes;
                items.Add(identity);
            }
            inventory = new(
                owner.ID.ToString(),
                "same_actual_native_owner_document; identities_are_not_body_composition",
                items.ToArray(),
                complete,
                complete ? null : items[^1].plane_id);
        }
        var reads = new List<ModelDatumPlaneRead353>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var requested in planeIds ?? Array.Empty<string>())
        {
            cancel();
            var plane = ModelDatumPlaneState353.Resolve(
                requested,
                owner,
                cancel);
            // A plane identifier is resolved in the body's actual
            // native owner document.
            var body = bodies.FirstOrDefault(value =>
                value.ID == plane.HostSolidID) ?? bodies[0];
            var read = ModelDatumPlaneState353.Capture(
                plane,
                body,
                state,
                tx,
                cancel).Read;
            // Each read is counted against the ModelInventoryBudget before it is kept.
            budget.Add(read);
            reads.Add(read);
        }
        return new(inventory, reads.ToArray());
    }
}
