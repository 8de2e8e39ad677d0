/*
 * Lets an edit that changes an extrusion's distance carry along the blind Fixed holes that sit on
 * that extrusion's end face. Before runs on the pre-edit snapshot and records a Witness for each
 * qualifying hole support, holding the travel vector and the new distance. Expected runs after the
 * edit, rebuilds the support graph and checks that every witness still has the same face, profile,
 * sketch, plane and new distance. It then moves each hole's center in the expected snapshot to the
 * traced target, and any failed check throws MODEL_STATE_UNAVAILABLE.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.Mc3D;
using Teigha.Geometry;
using NanoCADBridge;
using NanoCAD.Contracts;

namespace NanoCADBridge;
internal static partial class ModelFixedHoleMotion
{
    internal sealed record ProfileSupport(McObjectId Profile, McObjectId Sketch, SketchPlaneSpec Plane);
    internal sealed record Witness(ModelFixedHoleImpact.Support Support, ProfileSupport Profile, Vector3d Travel, double NewDistance);
    /// <summary>
    /// Maps each node's mc_id to its parameters, ignoring case; a repeated mc_id makes ToDictionary
    /// throw.
    /// </summary>
    private static Dictionary<string,JsonElement> Parameters(JsonElement snapshot) =>
        snapshot.GetProperty("nodes").EnumerateArray().ToDictionary(n=>n.GetProperty("mc_id").GetString()!,n=>n.GetProperty("parameters"),StringComparer.OrdinalIgnoreCase);
    private static Vector3d Vector(double[] point) => new(point[0],point[1],point[2]);
    private static Vector3d Vector(Point3 point) => new(point.X,point.Y,point.Z);
    /// <summary>
    /// Origins must agree within 1e-7 and axes within 1e-8 as raw vector differences, so a flipped
    /// axis counts as a different plane.
    /// </summary>
    private static bool SamePlane(SketchPlaneSpec a,SketchPlaneSpec b)=>(Vector(a.Origin)-Vector(b.Origin)).Length<=1e-7&&(Vector(a.XAxis)-Vector(b.XAxis)).Length<=1e-8&&(Vector(a.YAxis)-Vector(b.YAxis)).Length<=1e-8;
    /// <summary>
    /// A through value that is missing or not the JSON literal false fails the match.
    /// </summary>
    private static bool BlindFixed(JsonElement p) =>
        p.ValueKind==JsonValueKind.Object&&p.TryGetProperty("kind",out var k)&&k.GetString()=="hole"&&p.TryGetProperty("through",out var through)&&through.ValueKind==JsonValueKind.False
        &&p.TryGetProperty("placement",out var placement)&&placement.ValueKind==JsonValueKind.Object&&placement.TryGetProperty("placement_type",out var pt)&&pt.GetString()=="Fixed";
    internal static List<Witness> Before(ModelParameterBody body,IReadOnlyDictionary<string,double> distances,Action cancel)
    {
        var witnesses=new List<Witness>();
        if(distances.Count==0) return witnesses;
        var parameters=Parameters(body.Before);
        var blind=parameters.Where(p=>BlindFixed(p.Value)).Select(p=>p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if(blind.Count==0) return witnesses;
        var history=ModelInventoryBudget.History(body.Body,cancel).ToHashSet();
        var graph=new ModelFixedHoleImpact(body.Body.ID,history,cancel);
        foreach(var support in graph.Supports)
        {
            cancel();
            // Keeps only supports whose creator is an edited Dist extrusion, whose hole is blind
            // Fixed, and that carry a reference key plus a three-component center and normal.
            if(support.support_creator_feature_id is not {} creator||support.support_ref_key is null||
                support.center is not{Length:3}center||support.support_normal_wcs is not{Length:3}normal||
                !distances.TryGetValue(creator,out var actual)||!blind.Contains(support.hole_feature_id)||
                !parameters.TryGetValue(creator,out var extrusion)||extrusion.ValueKind!=JsonValueKind.Object||
                extrusion.GetProperty("kind").GetString()!="extrusion"||extrusion.GetProperty("extent").GetString()!="Dist")
                continue;
            var direction=extrusion.GetProperty("direction").GetString();
            if(direction!="Positive"&&direction!="Negative") continue;
            // The extrusion's recorded profile_id must name the profile that ProfilePlane
            // resolves, so the axis comes from the profile actually extruded.
            if(ProfilePlane(body.Body,creator,history) is not{} profile
                ||extrusion.GetProperty("profile_id").GetString()!=profile.Profile.ToString()) continue;
            var axis=Vector(DrawingWorkplane.Normal(profile.Plane));
            var plane=Vector(profile.Plane.Origin);
            // Negative extrusions grow against the sketch normal, so the span is flipped.
            var span=direction=="Negative"?-axis:axis;
            var oldDistance=extrusion.GetProperty("distance").GetDouble();
            if(!double.IsFinite(oldDistance)||oldDistance<=0||actual<=0) continue;
            // The normal must be unit length and parallel or antiparallel to the span, and the
            // center must lie the old distance from the profile plane along the span, that is, on
            // the end face.
            if(Math.Abs(Vector(normal).Length-1)>1e-8
                ||Math.Abs(Math.Abs(Vector(normal).DotProduct(span))-1)>1e-8
                ||Math.Abs((Vector(center)-plane).DotProduct(span)-oldDistance)>1e-7) continue;
            // Example: span (0,0,1), old 10, new 15 gives travel (0,0,5); new 8 gives (0,0,-2).
            witnesses.Add(new(support,profile,span*(actual-oldDistance),actual));
        }
        return witnesses;
    }
    internal static JsonElement Expected(Mc3dSolid body,JsonElement expected,JsonElement after,IReadOnlyList<Witness> witnesses,Action cancel)
    {
        var history=ModelInventoryBudget.History(body,cancel).ToHashSet();
        var graph=new ModelFixedHoleImpact(body.ID,history,cancel);
        // Keyed by hole feature id, so a hole with two supports makes ToDictionary throw.
        var surviving=graph.Supports.ToDictionary(h=>h.hole_feature_id,StringComparer.OrdinalIgnoreCase);
        var parameters=Parameters(after);
        var root=JsonNode.Parse(expected.GetRawText())!.AsObject();
        var nodes=root["nodes"]!.AsArray().ToDictionary(n=>n!["mc_id"]!.GetValue<string>(),n=>n,StringComparer.OrdinalIgnoreCase);
        foreach(var witness in witnesses)
        {
            cancel();
            var support=witness.Support; var key=support.hole_feature_id;
            var target=Vector(support.center)+witness.Travel;
            // Support identity, the normal, the profile, sketch and plane, the extrusion's profile
            // id and new distance, and the moved center must all hold; any mismatch throws with
            // the hole, face and feature ids.
            if(!surviving.TryGetValue(key,out var s1)||s1.support_ref_key!=support.support_ref_key||
                s1.support_face_id!=support.support_face_id||s1.support_creator_feature_id!=support.support_creator_feature_id||
                s1.center is not{Length:3}after1||s1.support_normal_wcs is not{Length:3}normal1
                ||(Vector(normal1)-Vector(support.support_normal_wcs)).Length>1e-7
                ||ProfilePlane(body,support.support_creator_feature_id!,history) is not{} after1Plane
                ||witness.Profile.Profile!=after1Plane.Profile
                ||witness.Profile.Sketch!=after1Plane.Sketch
                ||!SamePlane(witness.Profile.Plane,after1Plane.Plane)
                ||!parameters.TryGetValue(support.support_creator_feature_id!,out var after1Extrusion)
                ||after1Extrusion.ValueKind!=JsonValueKind.Object
                ||after1Extrusion.GetProperty("profile_id").GetString()!=after1Plane.Profile.ToString()
                ||!ModelParameterSnapshot.Near(after1Extrusion.GetProperty("distance").GetDouble(),witness.NewDistance)
                ||(Vector(after1)-target).Length>1e-7)
                throw new DomainException("MODEL_STATE_UNAVAILABLE","The Fixed hole lost its verified extrusion support or failed to follow its expected axial travel.",false,new{hole=key,support=support.support_face_id,feature=support.support_creator_feature_id});
            // Only the hole's expected center is rewritten, so a later comparison expects the
            // moved position.
            nodes[key]!["parameters"]!["placement"]!["center"]=JsonSerializer.SerializeToNode(new[]{target.X,target.Y,target.Z});
        }
        return Wire.Element(root);
    }
}
