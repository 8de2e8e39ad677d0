/*
 * Captures and checks the state around a fixed datum plane so that only its position can be
 * revised. Capture first checks that the plane is a fixed, parameter-defined, non-GCS datum with
 * no constraints. It then validates each direct consumer of the plane (sketch, profile or Mirror
 * feature) and each downstream dependent against the selected part and its view followers. It
 * gathers these into a sorted compound whose SHA-256 hex digest becomes the snapshot token. Verify
 * takes a snapshot from before and one from after the native edit, and requires that only the
 * plane's normal and offset changed, and changed to the requested values.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class ModelDatumPlaneRevisionState354
{
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable flow analysis treat the condition as true
    /// after the call, because a false condition never returns.
    /// </summary>
    internal static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message) =>
        ModelDatumPlaneState353.Need(ok, code, message);

    private static string Key(McObjectId id) => id.ToString();

    /// <summary>
    /// Normalises an ID collection into distinct keys, sorted case-insensitively, so SequenceEqual
    /// comparisons ignore enumeration order and duplicates. For example, keys B, a, A become a, B.
    /// A null collection fails with DEPENDENCY_INVENTORY_UNAVAILABLE before it is enumerated.
    /// </summary>
    private static string[] Ids(System.Collections.Generic.IEnumerable<McObjectId>? ids, System.Action cancel)
    {
        Need(ids != null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "The exact native construction consumer inventory is unavailable.");
        ModelInventoryBudget.Ids(ids!, cancel);
        return ids!.Select(id => { cancel(); return Key(id); })
            .Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(id => id, System.StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static Snapshot Capture(Mc3dSolid body, WorkPlane plane, ModifyArguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, System.Action cancel)
    {
        // The part is captured before the datum. Both reads share the same transaction and state.
        var part = ModelDatumPlaneState353.CapturePart(body, args, state, tx, cancel);
        var datum = ModelDatumPlaneState353.Capture(plane, body, state, tx, cancel);
        ModelDatumPlaneState353.MirrorAffinity(datum, body);
        // Only a plane defined by parameters, outside the global coordinate system and with no
        // driving parameter variable is in scope. Any other definition type is rejected before
        // consumers are examined.
        Need(plane.DefinitionType == WPLDefinitionType.WPLDef_ByParams && !plane.IsGCSObject && plane.ParamVarID.IsNull,
            "OUT_OF_SCOPE", "Revise an existing fixed non-GCS datum. Dependent datum definitions and global coordinate-system elements retain their own editing scope.");
        Need(datum.Design.GetProperty("constraint_ids").GetArrayLength() == 0, "OUT_OF_SCOPE", "This fixed-plane branch does not set or solve attached native 3D constraints.");
        var views = ModelViewFollowers.Resolve(body, part.Contents, cancel, true);
        ModelDatumDependents411.RequireConsumerScope(plane, body, datum.Document, cancel);

        var mirrors = new System.Collections.Generic.List<ModelDatumMirrorConsumer354>();
        var sketches = new System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>(System.StringComparer.OrdinalIgnoreCase);
        // Set of the part's content IDs. Every sketch, profile, mirror and mirror source must be
        // in it.
        var ids = part.Contents.ToHashSet();
        // Consumer IDs collected here seed the dependent capture at the end of Capture.
        var roots = new System.Collections.Generic.HashSet<McObjectId>();
        // Validates one sketch hosted on this plane and records a row for it, keyed by sketch ID.
        // A sketch reached both directly and through one of its profiles overwrites its own row,
        // so it is stored once.
        void Sketch(PlanarSketch sketch)
        {
            Need(!sketch.ID.IsNull && ids.Contains(sketch.ID) && sketch.HostSolidID == body.ID && sketch.DbEntity.Document?.ID == datum.Document.ID &&
                sketch.PlanarEntityID == plane.ID && sketch.Status.ToString() == "Ok" && !sketch.IsSuppressed && !sketch.IsBeyondEndOfPart && !sketch.IsInEditMode,
                "DATUM_CONSUMER_ADAPTER_REQUIRED", "A direct datum sketch must retain this exact WorkPlane and healthy selected-part ownership.");
            Need(Ids(sketch.GetDependsOn(false, false), cancel).Contains(Key(plane.ID), System.StringComparer.OrdinalIgnoreCase), "DATUM_DEPENDENCY_CHANGED", "A datum-supported sketch lacks its actual native plane dependency.");
            // Profiles are found by scanning the part contents for each sketch, so a sketch's row
            // lists every profile whose parent is that sketch, not only the profiles that were
            // direct consumers.
            var profiles = part.Contents.Where(id => id.GetObjectOfType<SketchProfile>() is { } profile && profile.ParentSketchID == sketch.ID).ToArray();
            foreach (var profileId in profiles)
            {
                var profile = profileId.GetObjectOfType<SketchProfile>()!;
                Need(profile.ID == profileId && profile.HostSolidID == body.ID && profile.DbEntity.Document?.ID == datum.Document.ID, "PROFILE_OWNERSHIP_MISMATCH",
                    "A datum-supported profile lacks exact selected-part ownership.");
            }
            sketches[Key(sketch.ID)] = Wire.Element(new DatumSketchRow<string, string, string[]>(Key(sketch.ID), Key(plane.ID),
                profiles.Select(Key).OrderBy(id => id, System.StringComparer.OrdinalIgnoreCase).ToArray()));
            roots.Add(sketch.ID);
        }
        // The native direct consumers are re-read and must match the list the datum capture
        // recorded. A mismatch means the model changed between the two reads.
        var directIds = plane.GetDependent();
        Need(Ids(directIds, cancel).SequenceEqual(datum.Read.direct_consumer_ids, System.StringComparer.OrdinalIgnoreCase),
            "PRECONDITION_FAILED", "Native datum direct consumers changed during capture.");
        foreach (var id in directIds)
        {
            cancel();
            Need(!id.IsNull, "DATUM_CONSUMER_ADAPTER_REQUIRED", "A native datum direct consumer has no identity.");
            // Each consumer is classified in order: sketch first, then profile, otherwise it must
            // be a Mirror feature or capture fails.
            if (id.GetObjectOfType<PlanarSketch>() is { } sketch)
            {
                Need(sketch.ID == id, "OBJECT_IDENTITY_MISMATCH", "The direct sketch resolves another identity.");
                Sketch(sketch);
            }
            else if (id.GetObjectOfType<SketchProfile>() is { } profile)
            {
                // A direct profile is accepted only through its parent sketch. The parent is
                // validated by Sketch, and both the parent and the profile become roots.
                Need(profile.ID == id && ids.Contains(id) && profile.ParentSketchID.GetObjectOfType<PlanarSketch>() != null, "PROFILE_OWNERSHIP_MISMATCH",
                    "A direct profile lacks its exact selected-part parent.");
                Sketch(profile.ParentSketchID.GetObjectOfType<PlanarSketch>()!);
                roots.Add(id);
            }
            else
            {
                var mirror = id.GetObjectOfType<MirrorFeature>();
                Need(mirror != null && mirror.ID == id && ids.Contains(id) && mirror.HostSolidID == body.ID &&
                    mirror.DbEntity.Document?.ID == datum.Document.ID && mirror.Status.ToString() == "Ok" && !mirror.IsSuppressed && !mirror.IsBeyondEndOfPart,
                    "DATUM_CONSUMER_ADAPTER_REQUIRED", "Use actual selected-part sketch/profile or Mirror consumers. Another datum definition or foreign part is not changed by this fixed-plane revision.");
                // The mirror's dependencies are kept in normalised form on the consumer record, so
                // Verify can compare them between snapshots.
                var dependencies = Ids(mirror.GetDependsOn(false, false), cancel);
                Need(dependencies.Contains(Key(plane.ID), System.StringComparer.OrdinalIgnoreCase), "DATUM_DEPENDENCY_CHANGED", "The native mirror does not retain this exact plane dependency.");
                var subIds = new System.Collections.Generic.List<string>();
                // Each mirror source must be a healthy history item in the same part and document.
                // Source keys keep the mirror's native order and are not sorted.
                for (var i = 0; i < mirror.SourceItemsCount; i++)
                {
                    cancel();
                    var sourceId = mirror.GetSourceItemFeature(i);
                    Need(!sourceId.IsNull, "DEPENDENCY_INVENTORY_UNAVAILABLE", "A retained native mirror source/subfeature ID is unavailable.");
                    var source = sourceId.GetObjectOfType<HistoryItem>();
                    Need(source != null && source.ID == sourceId && ids.Contains(sourceId) && source.HostSolidID == body.ID && source.DbEntity.Document?.ID == datum.Document.ID &&
                        source.Status.ToString() == "Ok" && !source.IsSuppressed && !source.IsBeyondEndOfPart, "DATUM_CONSUMER_ADAPTER_REQUIRED",
                        "This selected-part feature mirror requires actual healthy material source features in the retained part and owner document. External source features and whole-solid null source IDs require their own dependency adapter.");
                    subIds.Add(Key(sourceId));
                }
                // A mirror with zero source items is rejected rather than recorded with an empty
                // list.
                Need(subIds.Count > 0, "MODEL_STATE_UNAVAILABLE", "A retained mirror has no native source items.");
                mirrors.Add(new ModelDatumMirrorConsumer354(Key(id), subIds.ToArray(), mirror.HasSubFeatureItems, ModelDatumPlaneState353.Id(mirror.OrderObjBefore), dependencies));
                roots.Add(id);
            }
        }
        var downstream = datum.Read.downstream_consumer_ids;
        // Downstream dependents are the full transitive set from GetAllDependent, checked against
        // the set the datum capture recorded.
        var allDownstream = plane.GetAllDependent(false);
        Need(Ids(allDownstream, cancel).SequenceEqual(downstream, System.StringComparer.OrdinalIgnoreCase), "PRECONDITION_FAILED", "Native datum downstream consumers changed during capture.");
        foreach (var id in allDownstream)
        {
            cancel();
            // Each downstream dependent must be the body itself, an item of the part, or an item
            // owned by the resolved view followers.
            Need(!id.IsNull && (id == body.ID || ids.Contains(id) || ModelViewFollowers.OwnsDependent(views, id)), "OUT_OF_SCOPE", "A construction consumer is outside this selected part and its actual documented view/Section group.");
        }
        // Mirrors, sketches and every list in the compound are sorted, so the same model state
        // always serialises to the same bytes and therefore the same token.
        var mirrorArray = mirrors.OrderBy(item => item.feature_id, System.StringComparer.OrdinalIgnoreCase).ToArray();
        // The plane itself is a root only when it belongs to the part's contents.
        if (ids.Contains(plane.ID)) roots.Add(plane.ID);
        var dependents = ModelDatumDependents411.Capture(body, part.Representation, args, state, tx, roots, cancel);
        var sketchArray = Wire.Element(sketches.OrderBy(pair => pair.Key, System.StringComparer.OrdinalIgnoreCase).Select(pair => pair.Value).ToArray());
        var direct = Ids(directIds, cancel);
        var compound = Wire.Element(new RevisionCompound<JsonElement, JsonElement, JsonElement, JsonElement,
            ModelDatumMirrorConsumer354[], JsonElement, string[], string[], JsonElement, KeyedStoredInput<string, JsonElement>[],
            ModelSketchConstraintMetadata379.Binding[], string[]>(
            datum.Stored, part.Parameters, part.Metadata, part.Display, mirrorArray, sketchArray, direct,
            downstream, dependents.Part.Preserved,
            dependents.Inputs.OrderBy(pair => pair.Key, System.StringComparer.OrdinalIgnoreCase).Select(pair => new KeyedStoredInput<string, JsonElement>(pair.Key, pair.Value.Stored)).ToArray(),
            dependents.Storage,
            dependents.Affected.OrderBy(id => id, System.StringComparer.OrdinalIgnoreCase).ToArray()));
        new ModelInventoryBudget(cancel).Add(compound);
        // The token is the uppercase hex form of the SHA-256 digest (64 characters) of the
        // compound after Stable strips the fields excluded from hashing.
        var token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Stable(compound, cancel), Wire.Json)));
        return new Snapshot(part, datum, views, mirrorArray, downstream, token, sketchArray, direct, dependents);
    }
    /// <summary>
    /// Returns a copy of the compound without part.native.inspection_duration_ms and budget_notice,
    /// so the token does not depend on those fields. A compound without a part.native object is
    /// returned unchanged.
    /// </summary>
    private static JsonElement Stable(JsonElement value, System.Action cancel)
    {
        cancel();
        var node = JsonNode.Parse(value.GetRawText())!;
        if (node["part"]?["native"] is JsonObject part) { part.Remove("inspection_duration_ms"); part.Remove("budget_notice"); }
        return Wire.Element(node);
    }
    /// <summary>
    /// True only when each normal component and the oriented offset match the target within the
    /// tolerance of Requested. The expected offset is the dot product of the target origin with its
    /// normal. For example, origin (0,0,5) with normal (0,0,1) expects offset 5.
    /// </summary>
    internal static bool SamePhysical(ModelDatumPlaneRead353 a, SketchPlaneSpec target)
    {
        var normal = DrawingWorkplane.Normal(target);
        if (a.plane_wcs.GetProperty("normal_wcs").EnumerateArray().Zip(new[] { normal.X, normal.Y, normal.Z })
            .All(pair => ModelDatumPlaneState353.Requested(pair.First.GetDouble(), pair.Second))
            && ModelDatumPlaneState353.Requested(a.plane_wcs.GetProperty("oriented_plane_offset").GetDouble(), DrawingWorkplane.Dot(target.Origin, normal))) return true;
        return false;
    }
    private static JsonElement Node(JsonElement value, System.Action cancel)
    {
        var node = JsonNode.Parse(value.GetRawText())!.AsObject();
        if (node["dependencies"] is JsonArray deps) node["dependencies"] = JsonSerializer.SerializeToNode(deps.Select(link => link!.GetValue<string>()).OrderBy(id => id, System.StringComparer.OrdinalIgnoreCase).ToArray(), Wire.Json);
        if (node["parameters"] is JsonObject p && p["edge_ids"] is JsonArray ids) { cancel(); p["edge_count"] = ids.Count; p.Remove("edge_ids"); }
        return Wire.Element(node);
    }
    /// <summary>
    /// Replaces the representation's own handle with a fixed placeholder. It does the same for the
    /// owner handle of each owned record that is the extension record owned by that handle.
    /// Metadata from two snapshots therefore compares equal when only that handle differs. Both the
    /// array-of-common-records layout and the records-object layout are handled.
    /// </summary>
    private static JsonElement Root(JsonElement value, string handle)
    {
        var node = JsonNode.Parse(value.GetRawText())!.AsObject();
        var extension = node["extension"]?.GetValue<string>();
        node["handle"] = "$CURRENT_BODY_REPRESENTATION";
        if (node["owned"] is JsonArray common) foreach (var record in common) if (record?["common"] is JsonObject item && item["handle"]?.GetValue<string>() == extension && item["owner_handle"]?.GetValue<string>() == handle) item["owner_handle"] = "$CURRENT_BODY_REPRESENTATION";
        if (node["owned"] is JsonObject typed && typed["records"] is JsonArray records) foreach (var item in records) if (item is JsonObject fields && fields["handle"]?.GetValue<string>() == extension && fields["owner"]?.GetValue<string>() == handle) fields["owner"] = "$CURRENT_BODY_REPRESENTATION";
        return Wire.Element(node);
    }
    /// <summary>
    /// Strips the two fields a revision is meant to change, so the rest of the design must stay
    /// identical.
    /// </summary>
    private static JsonElement Definition(JsonElement value)
    {
        var node = JsonNode.Parse(value.GetRawText())!.AsObject();
        node.Remove("normal"); node.Remove("oriented_plane_offset");
        return Wire.Element(node);
    }

    internal static string[] Verify(Snapshot before, Snapshot after, ModelDatumPlaneRevisionSpec354 edit, System.Action cancel)
    {
        void Require(bool ok, string message) => Need(ok, "MODEL_STATE_UNAVAILABLE", message);
        Require(before.Part.Body.ID == after.Part.Body.ID && before.Part.DrawingDocument == after.Part.DrawingDocument &&
            before.Part.OwnerDocument == after.Part.OwnerDocument && before.Datum.Plane.ID == after.Datum.Plane.ID &&
            before.Datum.Document.ID == after.Datum.Document.ID, "Retained datum/part identity or actual document changed.");
        // The after state is checked against the requested plane, not against the before state.
        Require(SamePhysical(after.Datum.Read, edit.Plane), "The native oriented plane location/normal differs from the requested revision.");
        Require(ModelParameterSnapshot.Equivalent(Definition(before.Datum.Design), Definition(after.Datum.Design)) &&
            before.Datum.Read.host_solid_id == after.Datum.Read.host_solid_id && before.Datum.Read.in_selected_body_contents == after.Datum.Read.in_selected_body_contents &&
            before.Datum.Read.native_order_before_id == after.Datum.Read.native_order_before_id &&
            before.Datum.Read.dependency_ids.SequenceEqual(after.Datum.Read.dependency_ids, System.StringComparer.OrdinalIgnoreCase) &&
            before.Datum.Read.direct_consumer_ids.SequenceEqual(after.Datum.Read.direct_consumer_ids, System.StringComparer.OrdinalIgnoreCase) &&
            before.Downstream.SequenceEqual(after.Downstream, System.StringComparer.OrdinalIgnoreCase), "Retained fixed definition/name/driver/constraint/host/order/source/consumer links changed.");
        // Contents must match as a set. The body's last part item must equal the last history item
        // recorded by the view snapshot taken before the edit.
        Require(before.Part.Contents.ToHashSet().SetEquals(after.Part.Contents) && after.Part.Body.LastPartItemID == before.Views.LastHistoryItem &&
            ModelParameterSnapshot.Equivalent(Wire.Element(before.Mirrors), Wire.Element(after.Mirrors)) &&
            ModelParameterSnapshot.Equivalent(before.Sketches, after.Sketches), "Retained feature/source/subfeature, supported sketch/profile or history identities/order changed.");
        // Dependent effects are computed here and returned at the end, after every remaining check
        // has passed.
        var effects = ModelDatumDependents411.Verify(before.Dependents, after.Dependents, cancel);
        Require(before.Part.Display.GetRawText() == after.Part.Display.GetRawText(), "Retained body appearance changed.");
        // Both the part and datum representation IDs are excluded on each side, so only the
        // remaining drawing entities must match.
        Require(before.Part.Inventory.Where(id => id != before.Part.Representation && id != before.Datum.Representation).ToHashSet()
            .SetEquals(after.Part.Inventory.Where(id => id != after.Part.Representation && id != after.Datum.Representation)), "An unrelated drawing entity was added/lost during native plane revision.");
        // The representation check runs only when the datum had a representation before the edit.
        // The representation must then still exist, with identical properties and
        // handle-normalised metadata.
        if (before.Datum.Representation.HasValue)
        {
            Require(after.Datum.Representation.HasValue, "The retained native datum lost its existing drawing representation.");
            var representationBefore = before.Datum.Read.representation!.Value; var representationAfter = after.Datum.Read.representation!.Value;
            Require(representationBefore.GetProperty("properties").GetRawText() == representationAfter.GetProperty("properties").GetRawText() &&
                Root(representationBefore.GetProperty("metadata"), before.Datum.Representation.Value.Handle.ToString()).GetRawText() ==
                Root(representationAfter.GetProperty("metadata"), after.Datum.Representation.Value.Handle.ToString()).GetRawText(),
                "The retained datum's actual drawing appearance/readable metadata changed.");
        }
        // View and section followers are verified last, against the view snapshot from before the
        // edit.
        ModelViewFollowers.Verify(after.Part.Body, before.Views, cancel, true);
        return effects;
    }

    /// <summary>
    /// Immutable result of Capture. Verify compares two of these field by field.
    /// </summary>
    internal sealed record Snapshot(ModelDatumPlaneState353.Part Part, ModelDatumPlaneState353.Snapshot Datum, ModelViewFollowers.Snapshot Views,
        ModelDatumMirrorConsumer354[] Mirrors, string[] Downstream, string Token,
        System.Text.Json.JsonElement Sketches, string[] DirectConsumers, ModelDatumDependents411.Snapshot Dependents);
}
