/*
 * Computes closed-profile winding directions from a sketch's before and after snapshots and feeds
 * them to profile alignment, so the two states can be compared. Pair builds one winding map per
 * snapshot and returns two Comparisons with the maps swapped. Witnesses records a winding only
 * when the profile geometry has the expected boundary-order scope, sequential line or arc
 * elements, and the same boundary as the sketch's owned curves. Normalize then looks up both
 * windings for a profile and passes them to the alignment step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCADBridge;

internal static class NativeSketchClosedProfile
{
    /// <summary>
    /// Keys are the upper-cased profile ID and whether it came from selected-profile geometry;
    /// values are nonzero windings.
    /// </summary>
    internal sealed record Comparison(IReadOnlyDictionary<(string Id,bool Selected),int> Own,
        IReadOnlyDictionary<(string Id,bool Selected),int> Other);

    internal static (Comparison Before,Comparison After) Pair(
        NativeSketchConstraintState385.Snapshot before,NativeSketchConstraintState385.Snapshot after,
        Action cancel)
    {
        var beforeWitnesses=Witnesses(before,cancel);
        var afterWitnesses=Witnesses(after,cancel);
        // Before compares the before map against the after map, and After is the reverse.
        return(new(beforeWitnesses,afterWitnesses),new(afterWitnesses,beforeWitnesses));
    }

    private static Dictionary<(string Id,bool Selected),int> Witnesses(
        NativeSketchConstraintState385.Snapshot snapshot,Action cancel)
    {
        var result=new Dictionary<(string Id,bool Selected),int>();
        var inputs=snapshot.Inputs;
        // If any member is not an owned, non-reference, whole line or arc, no windings are
        // recorded, so Normalize later sees 0 for both sides.
        if(!inputs.Members.All(m=>m.Owned&&!m.ReferenceOnly&&!m.Segment.HasValue&&
            m.Curve.Kind is "line" or "arc")) return result;
        var members=inputs.Members.Select(m=>m.Curve).ToArray();
        void Read(string id,bool selected,JsonElement raw)
        {
            cancel();
            // A single region with no holes is unwrapped to its outer boundary; a region with
            // holes stays an array and is rejected below.
            if(raw.ValueKind==JsonValueKind.Array&&raw.GetArrayLength()==1&&
                raw[0].GetProperty("holes").GetArrayLength()==0) raw=raw[0].GetProperty("outer");
            // Geometry without a boundary-order scope, with fewer than three elements, or with an
            // element count different from the member count is skipped silently.
            if(raw.ValueKind!=JsonValueKind.Object||
                !raw.TryGetProperty("identity_scope",out var scope)||
                scope.GetString() is not "boundary_order_only_not_native_element_identity" and
                not "boundary_order_only_not_native_subentity_identity"||
                !raw.TryGetProperty("elements",out var elements)||elements.GetArrayLength()<3||
                elements.GetArrayLength()!=members.Length) return;
            // Every element must have exactly two properties and an ID equal to its position, "0",
            // "1", "2" and so on.
            var ordinal=0;
            foreach(var element in elements.EnumerateArray())
            {
                cancel();
                if(element.EnumerateObject().Count()!=2||
                    element.GetProperty("element_id").GetString()!=ordinal.ToString(CultureInfo.InvariantCulture)||
                    !element.TryGetProperty("geometry",out var geometry)||
                    geometry.ValueKind!=JsonValueKind.Object||
                    !geometry.TryGetProperty("kind",out var kind)||
                    kind.GetString() is not "line" and not "circular_arc") return;
                ordinal++;
            }
            var curves=NativeSketchGeometry385.Curves(raw,inputs.Plane,cancel);
            // Any converted curve other than a line or arc, or a boundary different from the
            // sketch members, is skipped.
            if(curves.Any(c=>c.Kind is not "line" and not "arc")||
                !NanoCAD.Contracts.ModelProfileElementGeometry358.SameBoundary(curves,members,cancel)) return;
            var winding=NanoCAD.Contracts.ClosedProfileTraversal.Winding(curves,cancel);
            // A zero winding is not stored, and a later profile with the same key overwrites an
            // earlier one.
            if(winding!=0) result[(id.ToUpperInvariant(),selected)]=winding;
        }
        var sketchId=snapshot.Sketch.Sketch.ID.ToString();
        // Preserved part profiles count only when their parent sketch matches this sketch, and are
        // keyed as not selected.
        foreach(var profile in snapshot.Part.Preserved.GetProperty("profiles").EnumerateArray())
            if(NativeSketchConstraintState385.Same(profile.GetProperty("parent_sketch_id").GetString(),sketchId)&&
                profile.TryGetProperty("profile_geometry",out var raw))
                Read(profile.GetProperty("profile_id").GetString()!,false,raw);
        // Every sketch profile is read from its selected geometry and keyed as selected.
        foreach(var profile in snapshot.Sketch.Profiles.EnumerateArray())
            Read(profile.GetProperty("profile_id").GetString()!,true,
                profile.GetProperty("state").GetProperty("selected_profile_geometry"));
        return result;
    }

    internal static void Normalize(JsonNode? masked,Comparison pair,string profileId,
        bool selected,Action cancel)
    {
        // Missing input leaves the node untouched, and so does a multi-region array or a
        // non-object node.
        if(pair==null||masked==null) return;
        if(masked is JsonArray array&&array.Count==1&&array[0] is JsonNode one)
            masked=one["outer"];
        if(masked is not JsonObject profile) return;
        var key=(profileId.ToUpperInvariant(),selected);
        // A profile missing from either map yields 0 for that side.
        var own=pair.Own.GetValueOrDefault(key);
        var other=pair.Other.GetValueOrDefault(key);
        NanoCAD.Contracts.ClosedProfileTraversal.AlignForComparison(profile,own,other,cancel);
    }
}
