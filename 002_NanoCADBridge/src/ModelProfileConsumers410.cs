/*
 * Builds a record of the forming features (extrusions, revolutions, sweeps, lofts) that use one
 * selected sketch profile, and checks that record against later changes. Capture walks the
 * discovered feature ids of each kind and keeps only those whose profile list contains the
 * selected profile. It sorts the kept features by id and settles on one host body that all of them
 * must share. VerifyRetained captures again and accepts only the declared changing or added
 * feature as a difference. RetainedVariable compares two JSON variable snapshots in a similar way.
 * Every broken rule throws a DomainException with a code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
namespace NanoCADBridge;
internal static class ModelProfileConsumers410
{
    /// <summary>
    /// DoesNotReturnIf(false) tells the compiler that the condition is true after the call returns,
    /// so later code can dereference sketch or feature without further null checks.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message)
    {
        if (!ok) throw new DomainException(code, message);
    }

    /// <summary>
    /// Null ids map to null rather than a string, so the ?? chain in Capture can fall through to
    /// the next candidate.
    /// </summary>
    private static string? Key(McObjectId id)=>id.IsNull?null:id.ToString();
    /// <summary>
    /// Features in NeedUpdate state are accepted only if their id string is in admittedPendingIds;
    /// when that set is null, no pending feature is accepted.
    /// </summary>
    internal static Snapshot Capture(SketchProfile selected,McDocument owner,Action cancel,
        IReadOnlySet<string>? admittedPendingIds=null)
    {
        Need(!selected.ID.IsNull&&selected.DbEntity.Document?.ID==owner.ID,"PROFILE_OWNERSHIP_MISMATCH",
            "The selected profile must retain its exact native owner document.");
        var sketch=selected.ParentSketchID.GetObjectOfType<PlanarSketch>();
        Need(sketch!=null&&sketch.ID==selected.ParentSketchID&&sketch.DbEntity.Document?.ID==owner.ID&&
            !sketch.IsInEditMode,"PROFILE_OWNERSHIP_MISMATCH",
            "The selected profile's actual parent sketch/document is unavailable or in edit mode.");
        var result=new List<Consumer>();var bytes=new ModelInventoryBudget(cancel);
        // The existence and owner check runs before the profile filter, so an unreadable feature
        // of any kind aborts the capture, even one that does not use the selected profile.
        void Add(McObjectId id,HistoryItem? feature,string kind,McObjectId[]? profiles)
        {
            cancel();
            Need(feature!=null&&feature.ID==id&&feature.DbEntity.Document?.ID==owner.ID,
                "PROFILE_DISCOVERY_UNAVAILABLE","Complete actual forming-feature/profile bindings are unavailable.");
            if(profiles==null||!profiles.Contains(selected.ID)) return;
            Need(!profiles.Any(p=>p.IsNull),"PROFILE_DISCOVERY_UNAVAILABLE",
                "An actual consumer has an incomplete ordered profile binding.");
            // A consumer counts as healthy if its status is Ok, if it is healthily suppressed, or
            // if it is NeedUpdate and admitted.
            Need(feature!.Status.ToString()=="Ok"||ProjectedHistorySources.HealthySuppressed(feature)||
                (feature.Status.ToString()=="NeedUpdate"&&admittedPendingIds?.Contains(id.ToString())==true),
                "MODEL_STATE_UNAVAILABLE",
                "An existing profile consumer is unhealthy or pending outside the selected recovery closure.");
            Need(!feature.HostSolidID.IsNull,"PROFILE_OWNERSHIP_MISMATCH",
                "A consumed profile lacks an actual native part owner.");
            var row=new Consumer(id.ToString(),kind,feature.HostSolidID.ToString(),
                profiles.Select(p=>p.ToString()).ToArray());
            bytes.Add(row);
            result.Add(row);
        }
        foreach(var id in ModelProfileDiscovery348.Ids<ExtrudeFeature>(owner,cancel))
        {
            var x=id.GetObjectOfType<ExtrudeFeature>();
            // A null feature passes an empty list only to satisfy the signature, because Add
            // throws on the null feature before it reads the list.
            Add(id,x,"extrusion",x==null?[]:[x.ProfileID]);
        }
        foreach(var id in ModelProfileDiscovery348.Ids<RevolveFeature>(owner,cancel))
        {
            var x=id.GetObjectOfType<RevolveFeature>();
            Add(id,x,"revolution",x==null?[]:[x.ProfileID]);
        }
        foreach(var id in ModelProfileDiscovery348.Ids<ExtrudeAlongPathFeature>(owner,cancel))
        {
            var x=id.GetObjectOfType<ExtrudeAlongPathFeature>();
            Add(id,x,"sweep",x==null?[]:[x.ProfileID]);
        }
        foreach(var id in ModelProfileDiscovery348.Ids<LoftFeature>(owner,cancel))
        {
            cancel();
            var x=id.GetObjectOfType<LoftFeature>();
            // Lofts are checked here because InventoryProfiles needs a non-null loft before Add
            // can run.
            Need(x!=null&&x.ID==id,
                "PROFILE_DISCOVERY_UNAVAILABLE","A native loft consumer is unavailable.");
            Add(id,x,"loft",ModelProfileLoftNative446.InventoryProfiles(x!,cancel));
        }
        // Case-insensitive ordinal sorting makes the snapshot independent of the order in which
        // features are discovered.
        var consumers=result.OrderBy(row=>row.FeatureId,StringComparer.OrdinalIgnoreCase).ToArray();
        // Precedence example: if neither the profile nor the sketch has a host and the consumers
        // are on body B1, host becomes B1. With no host and no consumers, host stays null.
        var host=Key(selected.HostSolidID)??Key(sketch.HostSolidID)??consumers.FirstOrDefault()?.BodyId;
        // All() holds for zero consumers, so an unused profile always passes.
        Need(consumers.All(c=>string.Equals(c.BodyId,host,StringComparison.OrdinalIgnoreCase)),
            "PROFILE_OWNERSHIP_MISMATCH","Profile sharing across different native parts is outside the selected single-part graph.");
        // A non-null backlink must name one of the consumers actually found.
        if(!selected.Dependent3dFeatureID.IsNull)
            Need(consumers.Any(c=>c.FeatureId.Equals(selected.Dependent3dFeatureID.ToString(),
                StringComparison.OrdinalIgnoreCase)),"PROFILE_OWNERSHIP_MISMATCH",
                "The retained profile backlink is not one of its actual forward consumers.");
        return new Snapshot(selected.ID.ToString(),sketch.ID.ToString(),owner.ID.ToString(),
            host,Key(selected.Dependent3dFeatureID),consumers);
    }
    internal static void RequireBody(Snapshot snapshot,Mc3dSolid body)=>
        Need(snapshot.HostBodyId==null||snapshot.HostBodyId.Equals(body.ID.ToString(),
            StringComparison.OrdinalIgnoreCase),"PROFILE_OWNERSHIP_MISMATCH",
            "The actual profile consumers belong to another native part.");
    internal static void VerifyRetained(Snapshot before,SketchProfile selected,McDocument owner,
        Action cancel,McObjectId changingConsumer=default,McObjectId addedConsumer=default)
    {
        // No admitted ids are passed here, so any consumer still pending update fails the
        // recapture.
        var after=Capture(selected,owner,cancel);
        // A null host before the change may become any host afterwards, for example when the first
        // consumer is added. A host that was already set must stay the same.
        Need(before.ProfileId==after.ProfileId&&before.SketchId==after.SketchId&&
            before.DocumentId==after.DocumentId&&(before.HostBodyId==null||before.HostBodyId==after.HostBodyId),
            "PROFILE_OWNERSHIP_MISMATCH","Sharing/rebinding changed the retained native profile, sketch or existing part owner.");
        var changing=Key(changingConsumer);
        var added=Key(addedConsumer);
        foreach(var consumer in before.Consumers)
        {
            cancel();
            // The declared changing feature is skipped because its own parameters are expected to
            // differ.
            if(consumer.FeatureId==changing) continue;
            var match=after.Consumers.SingleOrDefault(c=>c.FeatureId==consumer.FeatureId);
            Need(match!=null&&ModelParameterSnapshot.Equivalent(Wire.Element(consumer),Wire.Element(match)),
                "PROFILE_OWNERSHIP_MISMATCH",
                "An unselected existing profile consumer or one of its ordered profiles changed.");
        }
        var old=before.Consumers.Select(c=>c.FeatureId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // New consumers are allowed only under the declared added or changing id.
        Need(after.Consumers.Where(c=>!old.Contains(c.FeatureId)).All(c=>c.FeatureId==added||c.FeatureId==changing),
            "PROFILE_OWNERSHIP_MISMATCH","The profile acquired an undeclared forming consumer.");
        if(added!=null) Need(after.Consumers.Any(c=>c.FeatureId==added),"PROFILE_OWNERSHIP_MISMATCH",
            "The new native feature did not retain this exact selected profile.");
    }
    internal static bool RetainedVariable(JsonElement before,JsonElement after,
        IReadOnlySet<string> addedConsumers,Action cancel)
    {
        var x=JsonNode.Parse(before.GetRawText())!.AsObject();var y=JsonNode.Parse(after.GetRawText())!.AsObject();
        foreach(var field in new[]{"downstream_objects","downstream_variables"})
        {
            cancel();
            // A missing field, or one that is not an array, on either side makes the snapshots not
            // equivalent.
            if(x[field] is not JsonArray a||y[field] is not JsonArray b) return false;
            var expected=a.Select(id=>id!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var actual=b.Select(id=>id!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Example: before objects {A} and after {A,F2} pass only if F2 is in addedConsumers.
            // Any id lost, or any extra id in downstream_variables, fails.
            if(!expected.IsSubsetOf(actual)||actual.Except(expected,StringComparer.OrdinalIgnoreCase)
                .Any(id=>field!="downstream_objects"||!addedConsumers.Contains(id))) return false;
            // Both sides are overwritten with the same sorted expected set. This removes order and
            // tolerated additions, so the final comparison judges only the other fields.
            x[field]=JsonSerializer.SerializeToNode(expected.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(),Wire.Json);
            y[field]=JsonSerializer.SerializeToNode(expected.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(),Wire.Json);
        }
        return ModelParameterSnapshot.Equivalent(Wire.Element(x),Wire.Element(y));
    }
    internal sealed record Consumer(string FeatureId,string Kind,string BodyId,string[] Profiles);
    internal sealed record Snapshot(string ProfileId,string SketchId,string DocumentId,
        string? HostBodyId,string? Backlink,Consumer[] Consumers);
}
