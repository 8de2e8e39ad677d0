/*
 * Validates and describes a suppression recovery on one solid's feature history. Create runs only
 * when some content item is NeedUpdate; it collects the selected root plus its downstream members
 * inside the part into Affected, and every NeedUpdate item into Pending. NativeSources walks
 * sketches, projected edges, sweeps and lofts, checks each bound curve or plane, and groups the
 * bindings into per-source details. RequireClosureOwnership and RequireHistory re-check the same
 * rules against a fresh inventory, and ObservedNodes attaches those details to serialized nodes.
 * Every check fails through Need with a coded DomainException, and the cancel callback is invoked
 * between items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Multicad.Runtime;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelFeatureSuppressionRecovery420
{
    /// <summary>
    /// The DoesNotReturnIf attribute lets nullable flow analysis treat the checked condition as
    /// true after the call, which is why later lines can dereference with the null-forgiving
    /// operator.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message)
    {
        if (!ok) throw new NanoCAD.Contracts.DomainException(code, message);
    }
    private static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// Returns false whenever no context exists, so before Create succeeds every NeedUpdate item is
    /// rejected.
    /// </summary>
    internal static bool Admitted(HistoryItem item, Context? context) =>
        item.Status.ToString()=="NeedUpdate" && context is not null && context.Affected.Contains(Key(item.ID));
    /// <summary>
    /// The &amp;&amp; binds tighter than ||: either Ok and not suppressed, or whatever
    /// HealthySuppressed accepts on its own.
    /// </summary>
    internal static bool Healthy(HistoryItem item)
        => item.Status.ToString()=="Ok" && !item.IsSuppressed ||
           ProjectedHistorySources.HealthySuppressed(item);
    private static void Owned(HistoryItem item, McObjectId id, Mc3dSolid body)
    {
        // A sketch or profile with no host solid may stand in for a body-hosted item; every other
        // history item must name this body as its host.
        var sketchSupported=item.HostSolidID.IsNull &&
            (id.GetObjectOfType<PlanarSketch>()!=null || id.GetObjectOfType<SketchProfile>()!=null);
        Need(item.ID==id && (item.HostSolidID==body.ID || sketchSupported) &&
             item.DbEntity.Document?.ID==body.DbEntity.Document.ID,
            "DEPENDENCY_OWNERSHIP_MISMATCH",
            "A suppression recovery node lacks exact actual part/document ownership.");
        Need(!item.IsBeyondEndOfPart,"OUT_OF_SCOPE",
            "Suppression recovery does not cross End-of-Part.");
        if (id.GetObjectOfType<PlanarSketch>() is {} sketch)
            Need(!sketch.IsInEditMode,"HOST_BUSY",
                "Finish editing the actual sketch before changing feature suppression.");
    }
    internal static Context? Create(
        Mc3dSolid body, McObjectId selected, McObjectId[] contents,
        ModelViewFollowers.Snapshot views, Action cancel)
    {
        // The exact legacy guard owns the unconditional first inventory
        // observation. Do not observe before it for any non-recovery toggle.
        if (!contents.Any(id => { cancel(); return id.GetObjectOfType<HistoryItem>()?.Status.ToString()=="NeedUpdate"; }))
            return null;
        // The root must be this body's own history item, not merely one that resolves from the
        // selected id.
        var root=selected.GetObjectOfType<HistoryItem>();
        Need(root is not null && root.ID==selected && root.HostSolidID==body.ID,
            "DEPENDENCY_OWNERSHIP_MISMATCH","The selected suppression root is unavailable.");
        var downstream=root!.GetAllDependent(false);
        Need(downstream is not null,"DEPENDENCY_INVENTORY_UNAVAILABLE",
            "The actual native downstream inventory is unavailable.");
        ModelInventoryBudget.Ids(downstream,cancel);
        // Affected is keyed by the string form of the ids and compared case-insensitively, so
        // later lookups by key and by JSON string agree.
        var known=contents.ToHashSet();var affected=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        affected.Add(Key(selected));
        // The body itself shows up among the dependents and is skipped. Dependents outside
        // contents are not added to Affected; they are only allowed when the retained drawing
        // views own them.
        foreach(var id in downstream){cancel();if(id==body.ID)continue;
            if(!known.Contains(id))Need(ModelViewFollowers.OwnsDependent(views,id),"DEPENDENCY_OWNERSHIP_MISMATCH",
                "A selected native dependent is outside this part and its retained drawing views.");
            else affected.Add(Key(id));
        }
        // Context holds a reference to this set, so keys added in the loop below appear in the
        // returned context even though it is built first.
        var pending=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var context=new Context(affected,pending);
        foreach(var item in contents){cancel();var h=item.GetObjectOfType<HistoryItem>();if(h is null)continue;
            Owned(h,item,body);
            // Only an item in Affected can pass while NeedUpdate. For example, an unrelated
            // NeedUpdate feature elsewhere in the part fails Admitted and aborts the whole
            // recovery.
            Need(Healthy(h)||Admitted(h,context),"MODEL_STATE_UNAVAILABLE",
                "Only the selected feature and its actual downstream closure may enter suppression recovery with NeedUpdate; critical or unrelated pending nodes remain protected.");
            if(h.Status.ToString()=="NeedUpdate")pending.Add(Key(item));
        }
        var nativeInspection=NativeSources(body,contents,context,cancel);
        // A retained helper inside this same part must still be a current
        // native sketch binding of an actual sketch of this part.
        foreach(var downstreamItem in downstream.Where(id=>id!=body.ID && known.Contains(id)))
        {
            cancel();if(downstreamItem.GetObjectOfType<HistoryItem>()is not null)continue;
            Need(nativeInspection.Details.TryGetValue(Key(downstreamItem),out var detail),
                "DEPENDENCY_OWNERSHIP_MISMATCH",
                "A native downstream helper lacks a current sketch binding.");
            var json=Wire.Element(detail);
            // These three kinds differ from the two that NativeSources builds itself, so such
            // details can only come from the Complete step on its result.
            Need(json.TryGetProperty("kind",out var kind) &&
                kind.GetString() is "native_sketch_input_source" or
                    "native_sketch_relation_source" or "native_sketch_construction_point" &&
                    json.TryGetProperty("sketch_id",out _),
                "DEPENDENCY_OWNERSHIP_MISMATCH",
                "A downstream helper is not a witnessed native sketch member, relation or point.");
            var host=json.GetProperty("sketch_id").GetString();
            // SingleOrDefault throws when two content ids match the same sketch key; when none
            // matches, the default id is used and the PlanarSketch check below rejects it.
            var hostId=contents.SingleOrDefault(candidate=>
                Key(candidate).Equals(host,StringComparison.OrdinalIgnoreCase));
            var sketch=hostId.GetObjectOfType<PlanarSketch>();
            Need(sketch is not null,"DEPENDENCY_OWNERSHIP_MISMATCH",
                "A downstream helper's actual sketch is unavailable.");
            Owned(sketch!,hostId,body);
        }
        return context;
    }
    internal static void RequireClosureOwnership(
        Mc3dSolid body, McObjectId selected, McObjectId[] contents,
        ModelViewFollowers.Snapshot views, Action cancel)
    {
        var root=selected.GetObjectOfType<HistoryItem>();
        // The root is looked up again because the model may have changed since Create; a missing
        // root and a missing inventory share one error code.
        var downstream=root?.GetAllDependent(false);
        Need(root is not null && downstream is not null,"DEPENDENCY_INVENTORY_UNAVAILABLE",
            "The selected native downstream inventory became unavailable.");
        ModelInventoryBudget.Ids(downstream!,cancel);
        var known=contents.ToHashSet();
        // Unlike Create, this only checks ownership and builds no Affected set.
        foreach(var id in downstream!){cancel();if(id==body.ID)continue;
            Need(known.Contains(id) || ModelViewFollowers.OwnsDependent(views,id),
                "DEPENDENCY_OWNERSHIP_MISMATCH",
                "Suppression recovery acquired a foreign downstream consumer.");
        }
    }
    internal static NativePathSources.Inspection RequireHistory(
        Mc3dSolid body, McObjectId[] contents, ProjectedHistorySources.Source[] external,
        Context? context, Action cancel,bool allowPending=true)
    {
        var inspection=NativeSources(body,contents,context,cancel);
        var sources=new HashSet<string>(inspection.Sources,StringComparer.OrdinalIgnoreCase);
        // Ids of external projected sources count as verified alongside the native ones.
        sources.UnionWith(external.Select(source=>source.id));
        foreach(var item in contents){cancel();var h=item.GetObjectOfType<HistoryItem>();
            if(h is null)Need(sources.Contains(Key(item)),"HISTORY_UNAVAILABLE",
                "A retained native source is missing or unverified.");
            else{Owned(h,item,body);Need(Healthy(h)||allowPending && Admitted(h,context),"MODEL_STATE_UNAVAILABLE",
                "Suppression recovery left a critical, unrelated pending or unresolved active history node.");}
        }
        return inspection;
    }
    internal static NativePathSources.Inspection NativeSources(
        Mc3dSolid body, McObjectId[] contents, Context? context, Action cancel)
    {
        var sources=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var bindings=new Dictionary<string,List<(string consumer,string role,string target)>>(StringComparer.OrdinalIgnoreCase);
        // A null sketch gives a null support id, so non-sketch items skip the support binding.
        foreach(var id in contents){cancel();var sketch=id.GetObjectOfType<PlanarSketch>();var parameter=sketch?.PlanarEntityID??McObjectId.Null;
            if(!parameter.IsNull)Source(new McGeomParam(){ID=sketch!.PlanarEntityID},id,"sketch_support",plane:true);
            var projection=id.GetObjectOfType<ProjectionSketchEnt>();
            // Only projections of edges are treated as path sources; other projection sources are
            // ignored.
            if(projection is not null && projection.SrcObjectID.IsEdge)
            {
                var host=projection.HostSketchID.GetObjectOfType<PlanarSketch>();
                // The projection and its host sketch must both be in contents, in the same
                // document, hosted by this body, with the source edge belonging to this body.
                Need(host is not null && host.ID==projection.HostSketchID &&
                     contents.Contains(host.ID) && projection.ID==id &&
                     projection.DbEntity.Document?.ID==host.DbEntity.Document?.ID &&
                     projection.HostSolidID==body.ID && host.HostSolidID==body.ID &&
                     projection.SrcObjectID.ParentId==body.ID,
                    "SKETCH_OWNERSHIP_MISMATCH","The projected edge lost its exact same-part native sketch binding.");
                Owned(host!,host!.ID,body);
                ModelSketchNativeReferences410.Geometry(projection.SrcObjectID,body.ID,cancel);
                Source(new McGeomParam(){ID=projection.SrcObjectID},id,"sketch_reference",plane:false);
            }
            if(id.GetObjectOfType<ExtrudeAlongPathFeature>() is {} sweep)
            {
                var paths=sweep.GetPath();Need(paths is not null && paths.Count>0,"NATIVE_PATH_STATE_UNAVAILABLE",
                    "A native sweep has unavailable paths.");
                foreach(var path in paths!)Source(path,id,"sweep_path",false);
            }
            if(id.GetObjectOfType<LoftFeature>() is {} loft)
            {
                if(loft.LoftType==LoftType.PathAndSections)Source(loft.Path,id,"loft_centerline",false);
                // A negative count is rejected; zero rails just skips the loop, while each rail
                // index that exists must yield at least one parameter.
                Need(loft.GuideRailsCount>=0,"NATIVE_PATH_STATE_UNAVAILABLE",
                    "A native loft has an invalid rail inventory.");
                for(var index=0;index<loft.GuideRailsCount;index++)
                {
                    cancel();var rails=loft.GetGuideRailsParams(index);
                    Need(rails is not null && rails.Count>0,
                        "NATIVE_PATH_STATE_UNAVAILABLE","A native loft rail inventory is unavailable.");
                    foreach(var rail in rails!)Source(rail,id,"loft_rail",false);
                }
            }
        }
        // Local helper that records one binding. It shares sources, bindings, body, context and
        // cancel with the enclosing method.
        void Source(McGeomParam? reference,McObjectId consumer,string role,bool plane=false)
        {
            cancel();Need(reference is not null && !reference.ID.IsNull,
                "NATIVE_PATH_STATE_UNAVAILABLE","A retained source binding is unavailable.");
            var sourceId=reference!.ID;
            // A source that is itself a history item is held to the same health-or-admitted rule
            // as the contents, so a pending construction outside the closure blocks recovery.
            if(sourceId.GetObjectOfType<HistoryItem>() is {} item)
                Need(item.ID==sourceId && item.DbEntity.Document?.ID==body.DbEntity.Document.ID &&
                     (Healthy(item) || Admitted(item,context)),
                    "MODEL_STATE_UNAVAILABLE",
                    "A referenced native construction is foreign, critical or pending outside the selected recovery closure.");
            string geometry;
            // Only planar bindings can match here; a plane binding that is not a work plane falls
            // through to the generic check, which requires RC_PLANE.
            if(plane && sourceId.GetObjectOfType<WorkPlane>() is {} workplane)
            {
                using var position=workplane.Position;
                // The normal's squared length must exceed 1e-20, which rejects a zero or near-zero
                // normal; for example (0,0,1e-11) gives 1e-22 and fails.
                Need(position is not null && new[]
                     { position.Normal.X,position.Normal.Y,position.Normal.Z,
                       position.PointOnPlane.X,position.PointOnPlane.Y,position.PointOnPlane.Z }
                     .All(double.IsFinite) && position.Normal.X*position.Normal.X+
                     position.Normal.Y*position.Normal.Y+position.Normal.Z*position.Normal.Z>1e-20,
                    "NATIVE_PATH_STATE_UNAVAILABLE","The actual bound work plane geometry is unavailable.");
                geometry="work_plane";
            }
            else
            {
                using var entity=reference.GetGeometry();
                Need(entity is not null && (plane
                        ? entity.GeometryType==EntityGeomType.RC_PLANE
                        : (entity.GeometryType&EntityGeomType.RC_CURVE)!=0),
                    "NATIVE_PATH_STATE_UNAVAILABLE",
                    "The exact bound native target has no current curve/plane geometry.");
                geometry=entity.GeometryType.ToString();
            }
            sources.Add(Key(sourceId));
            // One source may be bound many times. Each binding adds a (consumer, role, target)
            // entry under the source's key.
            if(!bindings.TryGetValue(Key(sourceId),out var refs))
                bindings[Key(sourceId)]=refs=new List<(string consumer,string role,string target)>();
            refs.Add((Key(consumer),role,geometry));
        }
        var details=bindings.ToDictionary(
            pair=>pair.Key,
            pair=>(object)new
            {
                // For example, a work plane used as sketch support by sketch A and as sweep_path
                // by sweep B gets native_path_source, with role sorted as sketch_support,
                // sweep_path; support-only sources get native_support_source.
                kind=pair.Value.All(value=>value.role=="sketch_support")
                    ?"native_support_source":"native_path_source",
                mc_id=pair.Key,
                consumer_id=pair.Value.Select(value=>value.consumer).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value=>value,StringComparer.Ordinal).ToArray(),
                role=pair.Value.Select(value=>value.role).Distinct(StringComparer.Ordinal).OrderBy(value=>value,StringComparer.Ordinal).ToArray(),
                target=pair.Value.Select(value=>value.target).Distinct(StringComparer.Ordinal).OrderBy(value=>value,StringComparer.Ordinal).ToArray(),
                proof="current_bound_native_geometry_with_selected_pending_recovery"
            },StringComparer.OrdinalIgnoreCase);
        // The third argument starts as an empty case-insensitive map; Complete receives the
        // inventory and the partial inspection.
        return NativeSketchHistory385.Complete(contents,new NativePathSources.Inspection(
            sources,details,new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)),cancel);
    }
    internal static JsonElement ObservedNodes(JsonElement nodes,McObjectId[] contents,
        NativePathSources.Inspection sources,ProjectedHistorySources.Source[] external,Action cancel)
    {
        // The immutable element is re-parsed as a mutable JsonNode array so parameters can be
        // written into each row.
        var array=JsonNode.Parse(nodes.GetRawText())!.AsArray();
        // ToDictionary throws if two content ids share a key case-insensitively, and the indexer
        // below throws for a node whose mc_id is not in contents.
        var byKey=contents.ToDictionary(Key,StringComparer.OrdinalIgnoreCase);
        foreach(var node in array){cancel();var key=node!["mc_id"]!.GetValue<string>();
            // Only non-history nodes get parameters. Native details win over an external source
            // with the same id.
            if(byKey[key].GetObjectOfType<HistoryItem>() is null)
            {
                object? parameters=null;
                if(sources.Details.TryGetValue(key,out var detail))parameters=detail;
                else if(external.SingleOrDefault(candidate=>candidate.id.Equals(key,StringComparison.OrdinalIgnoreCase)) is {} ext)
                    parameters=new{kind="projected_source",mc_id=ext.id,handle=ext.handle,
                        projection_ids=ext.projection_ids,revolution_axis_ids=ext.revolution_axis_ids,
                        rotation_anchor_ids=ext.rotation_anchor_ids,
                        proof="current_native_identity_and_projection_owner"};
                Need(parameters is not null,"HISTORY_UNAVAILABLE","A retained native source lacks its independently verified binding detail.");
                node["parameters"]=JsonSerializer.SerializeToNode(parameters,Wire.Json);
            }
            // Every node, history or not, has its detail_unavailable_reason set to JSON null.
            node["detail_unavailable_reason"]=null;
        }
        // Rows are returned sorted by mc_id, compared case-insensitively.
        return Wire.Element(array.OrderBy(row=>row!["mc_id"]!.GetValue<string>(),StringComparer.OrdinalIgnoreCase).ToArray());
    }
    /// <summary>
    /// Affected and Pending hold keys from Key and compare case-insensitively as built in Create.
    /// </summary>
    internal sealed record Context(HashSet<string> Affected,HashSet<string> Pending);
}
