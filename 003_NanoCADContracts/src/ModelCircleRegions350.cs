/*
 * Works out how non-touching circles nest and which regions a set of picked points selects.
 * Parents checks every pair of loops and maps each loop id to its smallest enclosing loop, or null
 * at top level. Select builds on that map: each point goes to the smallest circle strictly
 * containing it, and each selected circle is returned with the ids of the loops directly inside
 * it. The cancel callback runs before each step, so a caller can abort long scans by throwing from
 * it.
 */
namespace NanoCAD.Contracts;

using System;
using System.Collections.Generic;
using System.Linq;

public static class ModelCircleRegions350
{
    /// <summary>
    /// Absolute tolerance used for every separation, containment and boundary test below.
    /// </summary>
    const double Epsilon = 1e-7;
    static void Need(bool valid, string message) { if (!valid) throw new DomainException("PROFILE_REGION_AMBIGUOUS", message); }
    static double Distance(Point2 a, Point2 b) => Math.Sqrt((a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y));

    public static Dictionary<string,string?> Parents(ModelCircleLoop350[] loops, Action cancel)
    {
        Need(loops.Length>0 && loops.Select(loop=>loop.element_id).Distinct(StringComparer.OrdinalIgnoreCase).Count()==loops.Length,"Circle loop identities must be complete and unique.");
        var result = new Dictionary<string,string?>(StringComparer.OrdinalIgnoreCase);
        foreach(var loop in loops)
        {
            cancel(); Need(double.IsFinite(loop.radius)&&loop.radius>=.001&&double.IsFinite(loop.center.X)&&double.IsFinite(loop.center.Y),"Circle loop geometry must be finite and noncollapsed.");
            ModelCircleLoop350? parent=null;
            foreach(var other in loops)
            {
                cancel(); if(loop.element_id==other.element_id) continue;
                double distance = Distance(loop.center,other.center);
                // A pair passes only if it is fully apart or strictly nested. For example, radii 5
                // and 2 with centers 1 apart give 1+2+ε<5, so they are nested; equal circles on
                // one center fail both tests.
                Need(distance>loop.radius+other.radius+Epsilon || distance+Math.Min(loop.radius,other.radius)+Epsilon<Math.Max(loop.radius,other.radius),"Intersecting, coincident or tangent circles need another region-topology adapter.");
                // Circles may not cross, so all circles containing this one nest inside each
                // other, and the smallest of them is the direct parent.
                if(distance+loop.radius+Epsilon<other.radius && (parent is null || other.radius<parent.radius)) parent=other;
            }
            result.Add(loop.element_id,parent?.element_id);
        }
        return result;
    }

    public static ModelCircleRegion350[] Select(ModelCircleLoop350[] loops, Point2[] points, Action cancel)
    {
        var parents=Parents(loops,cancel); var selected=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var point in points)
        {
            cancel(); Need(double.IsFinite(point.X)&&double.IsFinite(point.Y),"Region point must be finite.");
            ModelCircleLoop350? owner=null;
            // Points closer than Epsilon to any circle's edge are rejected, and the smallest
            // containing circle owns the point.
            foreach(var loop in loops){cancel(); double distance=Distance(point,loop.center); Need(Math.Abs(distance-loop.radius)>Epsilon,"A region point is on a boundary; choose an unambiguous interior point."); if(distance<loop.radius&&(owner is null||loop.radius<owner.radius))owner=loop;}
            // A point outside every circle has no bounded region, and two points in the same cell
            // are refused.
            Need(owner is not null,"Each point must lie in a bounded native region."); Need(selected.Add(owner!.element_id),"Two points select the same region; no native toggle is repeated.");
        }
        Need(selected.Count>0,"Select at least one bounded region.");
        foreach(var id in selected)
        {
            // A selected circle may not have its direct parent selected too, because the two cells
            // share that boundary.
            cancel(); Need(parents[id]==null || !selected.Contains(parents[id]!),"Adjacent nested selected cells may merge; their boundary-union adapter is outside this operation.");
        }
        // Results are sorted by id; each region lists, sorted, the loops whose parent is that
        // region.
        return [.. selected.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).Select(id=>new ModelCircleRegion350(id,[.. parents.Where(pair=>pair.Value==id).Select(pair=>pair.Key).OrderBy(key=>key,StringComparer.OrdinalIgnoreCase)]))];
    }
}
/// <summary>
/// ModelRebuildSpec419 passes Targets to EditSpec under the fixed kind "rebuild_model".
/// </summary>
public sealed record ModelRebuildSpec419(string[] Targets,string ExpectedLastItemId):EditSpec("rebuild_model",Targets);
public sealed record ModelRebuildNode419(string mc_id,string type,string status,bool suppressed,bool beyond_end_of_part,string?source_verification_error=null);
public sealed record ModelRebuildChange419(EntityRef source,EntityRef body_ref,string body_mc_id,string last_item_id,bool native_rebuild_accepted,bool model_healthy,bool source_representation_replaced,ModelRebuildNode419[] unresolved_nodes,int unresolved_count,bool unresolved_nodes_complete,string[] suppressed_feature_ids,int suppressed_feature_count,bool suppressed_feature_ids_complete);
