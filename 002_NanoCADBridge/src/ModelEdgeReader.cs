/*
 * Reads the edges of one top-level Solid3d through the MultiCAD 3D API and turns them into edge
 * records. It also computes a SHA-256 token over the whole edge inventory. Read checks a hex
 * handle and hands off to Capture. ResolveFeatureEdges rescans for the requested ids and rejects
 * the call if the body, its last history item or the token changed since the caller read them.
 * BoundaryPage rescans only the edges of one face, filters them by curve kind and pages them by
 * count and byte budget. All three rely on Scan, which hashes every edge whatever the filter, so
 * the token stays comparable across the three paths.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
namespace NanoCADBridge;
using DomainException = NanoCAD.Contracts.DomainException;

internal static class ModelEdgeReader
{
    /// <summary>
    /// Per-page byte limit for BoundaryPage, where each edge counts as its serialized JSON length
    /// plus one.
    /// </summary>
    private const int ResponseBudgetBytes=237568;
    /// <summary>
    /// Limit on the hashed JSON size of a snapshot, enforced only when Scan runs with neither a
    /// page nor a wanted filter.
    /// </summary>
    private const long SnapshotBudgetBytes=8388608L;
    private static void Need(bool valid, string code, string message)
    {
        if (!valid) throw new DomainException(code, message);
    }
    public static object Read(Arguments args, DocumentState state, Transaction tx, Teigha.DatabaseServices.ObjectId model, string instance, CancellationToken cancel)
    {
        var database = state.Document.Database;
        // Only the first handle is used, and it is parsed as hexadecimal with the invariant
        // culture; text that is not hex makes ulong.Parse throw rather than produce a
        // DomainException.
        var raw=ulong.Parse(args.Handles[0],NumberStyles.HexNumber,CultureInfo.InvariantCulture);
        Need(database.TryGetObjectId(new Teigha.DatabaseServices.Handle((long)raw),out var representation)&&!representation.IsNull&&representation.IsValid&&!representation.IsErased&&!representation.IsEffectivelyErased,"OBJECT_NOT_FOUND","Model body handle is unavailable.");
        // The exact type comparison rejects Solid3d subclasses, and requiring OwnerId to equal the
        // given model id limits the call to bodies owned directly by that container.
        Need(tx.GetObject(representation,OpenMode.ForRead) is Teigha.DatabaseServices.Solid3d s && s.GetType()==typeof(Teigha.DatabaseServices.Solid3d) && s.OwnerId==model,"OUT_OF_SCOPE","Require one top-level native model representation.");
        return Capture(representation,state,instance,cancel,null);
    }
    internal static Snapshot Capture(Teigha.DatabaseServices.ObjectId representation,DocumentState state,string instance,CancellationToken cancel,Action? checkCancel=null)=>
        Scan(representation,state,instance,cancel,checkCancel,null);
    internal static Multicad.McObjectId[] ResolveFeatureEdges(Teigha.DatabaseServices.ObjectId representation,Multicad.McObjectId body,DocumentState state,string instance,string expectedLast,string token,string[] ids,Action? check)
    {
        // Matching is case-insensitive, so ids differing only in letter case select the same edge;
        // the result array still gets one slot per entry of ids.
        var wanted=ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var snapshot=Scan(representation,state,instance,CancellationToken.None,check,null,wanted);
        // All three anchors must match what the caller read earlier, otherwise the edge ids may
        // refer to different topology.
        Need(snapshot.body_mc_id==body.ToString()&&snapshot.last_item_id.Equals(expectedLast,StringComparison.OrdinalIgnoreCase)&&snapshot.edge_token.Equals(token,StringComparison.OrdinalIgnoreCase),"STALE_TOPOLOGY","Read the current edge token and history anchor on this body.");
        var edges=snapshot.edges.ToDictionary(r=>r.model_edge_id,StringComparer.OrdinalIgnoreCase);
        var result=new Multicad.McObjectId[ids.Length];
        for(int i=0;i<ids.Length;i++)
        {
            check?.Invoke();
            if(!edges.TryGetValue(ids[i],out var row)) throw new DomainException("SUBENTITY_NOT_FOUND","The selected native model edge does not belong to this body.");
            // The stored marker text was written with the invariant culture, so it is parsed back
            // the same way to rebuild the subentity id on the caller's body.
            var id=Multicad.McObjectId.FromGsMarker(body,long.Parse(row.marker,CultureInfo.InvariantCulture));
            // Inexact ids are refused, and the rebuilt id must print exactly as requested, so an
            // edge that moved to another marker is caught here.
            Need(!id.IsNull&&id.IsEdge&&!id.IsInexactFEV&&id.ParentId==body&&id.ToString().Equals(ids[i],StringComparison.OrdinalIgnoreCase),"SUBENTITY_IDENTITY_UNAVAILABLE","The selected edge changed before feature creation.");
            result[i]=id;
        }
        return result;
    }
    internal static object BoundaryPage(Teigha.DatabaseServices.ObjectId representation,DocumentState state,string instance,CancellationToken cancel,ModelEdgeQuery query)
    {
        var page=new Page(query);
        var snapshot=Scan(representation,state,instance,cancel,null,page);
        // A start equal to the match count is allowed and returns an empty page; for example, with
        // 10 matches and start_index 10, next is 10, next_start_index is null and complete is
        // true.
        Need(query.StartIndex<=page.Matches,"INVALID_ARGUMENT","start_index exceeds the number of matching model edges.");
        var next=query.StartIndex+snapshot.edges.Length;
        // With 25 matches, start 0 and 10 returned rows, next is 10, so next_start_index is 10 and
        // complete is false.
        return new{source_ref=snapshot.source_ref,body_mc_id=snapshot.body_mc_id,last_item_id=snapshot.last_item_id,revision=state.Revision,edge_token=snapshot.edge_token,boundary_of_face_id=query.BoundaryOfFaceId,curve=query.Curve,boundary_edge_count=page.BoundaryCount,unclassified_count=page.Unclassified,classification_complete=page.Unclassified==0,match_count=page.Matches,start_index=query.StartIndex,next_start_index=next>=page.Matches?(int?)null:next,complete=next==page.Matches,edges=snapshot.edges};
    }
    private static Snapshot Scan(Teigha.DatabaseServices.ObjectId representation,DocumentState state,string instance,CancellationToken cancel,Action? checkCancel,Page? page,HashSet<string>? wanted=null)
    {
        // Runs the caller's callback before the token check so both cancellation sources are
        // honoured at every step.
        void Checkpoint()
        {
            checkCancel?.Invoke();
            cancel.ThrowIfCancellationRequested();
        }
        Checkpoint();
        var budget=new ModelInventoryBudget(Checkpoint);
        var document=McDocument.ActiveDocument;
        // The MultiCAD active document must be the same file as the requested drawing, compared by
        // full path and ignoring case, because the Teigha handle is resolved inside it next.
        Need(state.Document.IsNamedDrawing&&document!=null&&!string.IsNullOrWhiteSpace(document.Path)&&string.Equals(Path.GetFullPath(document.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase),"DOCUMENT_CONTEXT_MISMATCH","The active MultiCAD document differs from the requested named drawing.");
        var owner=McObjectId.FromHandle(representation.Handle.Value,document!.ID);
        NativeTopologyReadTrace362.Observe("edge_body_id");
        var sourceBody=owner.GetObjectOfType<Mc3dSolid>();
        NativeTopologyReadTrace362.Observe("edge_body_lookup");
        // A null LastPartItemID means there is no model history, and that id later serves as the
        // last_item_id anchor.
        Need(sourceBody!=null&&sourceBody.ID==owner&&!sourceBody.LastPartItemID.IsNull,"UNSUPPORTED_ENTITY_TYPE","Selected Solid3d has no available native model history.");
        Checkpoint();
        var body=sourceBody.GetSolidBody();
        NativeTopologyReadTrace362.Observe("edge_solid_body");
        Need(body!=null,"HISTORY_UNAVAILABLE","Native body geometry is unavailable.");
        var markers=body!.GetEdges();
        Checkpoint();
        NativeTopologyReadTrace362.Observe("edge_markers");
        Need(markers!=null&&markers.Length>0,"SUBENTITY_GEOMETRY_UNAVAILABLE","Native model has no readable edges.");
        HashSet<McObjectId>? boundaryEdges=null;
        if(page!=null)
        {
            // Face identities are read only when a page is requested, because only boundary
            // filtering needs them.
            var faces=body.GetFaces()??throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE","Current body face identities are unavailable.");
            boundaryEdges=ModelFaceIncidence.Edges(owner,faces,page.Query.BoundaryOfFaceId,Checkpoint);
            // The count is taken before edges are removed from the set during the scan.
            page.BoundaryCount=boundaryEdges.Count;
        }
        var rows=new List<Edge>();
        var seen=new HashSet<long>();
        var source=new EntityRef(instance,state.Id,Validation.NormalizeHandle(representation.Handle.ToString()));
        string last=sourceBody.LastPartItemID.ToString();
        // JSON goes through a CryptoStream into Stream.Null, so only the SHA-256 digest of the
        // serialized inventory is kept.
        using var digest=SHA256.Create();
        using var stream=new CryptoStream(Stream.Null,digest,CryptoStreamMode.Write);
        using var writer=new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WritePropertyName("source");JsonSerializer.Serialize(writer,source,Wire.Json);
        writer.WriteString("body_mc_id",owner.ToString());
        writer.WriteString("last_item_id",last);
        writer.WriteStartArray("edges");
        // Sorting by marker makes the token independent of the order the native API returns edges
        // in.
        foreach(long marker in markers.OrderBy(x=>x))
        {
            Checkpoint();
            // Markers must be positive and unique; one duplicate fails the whole scan instead of
            // returning a partial inventory.
            Need(marker>0&&seen.Add(marker),"SUBENTITY_IDENTITY_UNAVAILABLE","Duplicate or invalid native model edge marker.");
            var id=McObjectId.FromGsMarker(owner,marker);
            NativeTopologyReadTrace362.Observe("edge_native_id",marker);
            Need(!id.IsNull&&id.IsEdge&&id.ParentId==owner&&id.GsMarker==marker,"SUBENTITY_IDENTITY_UNAVAILABLE","Marker did not resolve to an edge owned by this model.");
            using var geometry=Service.GetFEVGeometry(id,FEVGeometryQueryMode.Exactly);
            NativeTopologyReadTrace362.Observe("edge_subentity_geometry",marker);
            var curveEntity=geometry?.AsCurve();
            Need(curveEntity!=null,"SUBENTITY_GEOMETRY_UNAVAILABLE","Native edge curve is unavailable; no partial inventory returned.");
            var start=curveEntity!.StartPoint; var end=curveEntity.EndPoint; var length=curveEntity.LengthOfCurve;
            // Every coordinate and the length must be finite, and lengths of 1e-9 or less are
            // rejected.
            Need(new[]{start.X,start.Y,start.Z,end.X,end.Y,end.Z,length}.All(double.IsFinite)&&length>1e-9,"SUBENTITY_GEOMETRY_UNAVAILABLE","Native edge has invalid endpoints or length.");
            CircleGeometry? circle=null;
            bool circularArc=geometry!.GeometryType==EntityGeometry.Type.CircArc;
            bool validRadius=false;
            if(circularArc)
            {
                using var arc=geometry.CircArc;
                validRadius=arc!=null&&double.IsFinite(arc.Radius)&&arc.Radius>0;
                // An arc counts as a full circle when length divided by radius is within a small
                // tolerance of 2π; radius 2 with length 4π gives 2π and becomes a circle, while a
                // half arc gives π and stays an arc.
                if(arc!=null&&validRadius&&Math.Abs(length/arc.Radius-Math.PI*2)<=Math.PI*2e-7)
                    circle=new([arc.Center.X,arc.Center.Y,arc.Center.Z],[arc.Normal.X,arc.Normal.Y,arc.Normal.Z],arc.Radius);
            }
            var edge=new Edge(marker.ToString(CultureInfo.InvariantCulture),id.ToString(),curveEntity.GetType().Name,
                [start.X,start.Y,start.Z],[end.X,end.Y,end.Z],length,circle);
            // Every edge is hashed before any filtering, so the token covers the full body rather
            // than only the returned rows.
            JsonSerializer.Serialize(writer,edge,Wire.Json);
            if(page==null)
            {
                // Only an unfiltered capture feeds the inventory budget; a wanted filter keeps
                // just the requested ids.
                if(wanted==null||wanted.Contains(edge.model_edge_id))
                {
                    if(wanted==null)budget.Add(edge);
                    rows.Add(edge);
                }
            }
            else if(boundaryEdges!.Remove(id))
            {
                // Edges are handled here only if Remove found them in the boundary set; a null or
                // unrecognised curve filter matches every boundary edge.
                bool matchesCurve=page.Query.Curve switch
                {
                    "line"=>geometry.GeometryType==EntityGeometry.Type.Line,
                    "circle"=>circle!=null,
                    "circular_arc"=>circularArc&&validRadius&&circle==null,
                    _=>true
                };
                // Arcs with an unusable radius cannot be judged as circle or arc, so under those
                // two filters they are counted as unclassified.
                if(circularArc&&!validRadius&&page.Query.Curve is "circle" or "circular_arc")page.Unclassified++;
                // The post-increment counts every matching edge even after the page is full, so
                // match_count stays a total; with StartIndex 2, the third match (pre-increment
                // value 2) is the first one considered.
                if(matchesCurve&&page.Matches++>=page.Query.StartIndex&&!page.Full)
                {
                    int bytes=JsonSerializer.SerializeToUtf8Bytes(edge,Wire.Json).Length+1;
                    if(bytes>ResponseBudgetBytes)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","An individual boundary edge exceeds the response budget.");
                    // The edge that would exceed the row count or byte budget sets Full and is not
                    // added, so the next page starts at that edge.
                    page.Full=rows.Count>=page.Query.PageSize||page.Bytes+bytes>ResponseBudgetBytes;
                    if(!page.Full){rows.Add(edge);page.Bytes+=bytes;}
                }
            }
            Checkpoint();
            NativeTopologyReadTrace362.Observe("edge_descriptor",marker);
        }
        // Any boundary edge left in the set was linked to the face but never seen among the native
        // markers.
        if(boundaryEdges?.Count>0)
            throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE","A linked boundary edge was absent from the current native edge inventory.");
        writer.WriteEndArray();
        writer.WriteEndObject();
        // FlushFinalBlock completes the hash; reading the digest earlier would give an unfinished
        // value.
        writer.Flush(); stream.FlushFinalBlock();
        if(page==null&&wanted==null&&writer.BytesCommitted>SnapshotBudgetBytes)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Native model edge snapshot exceeds the actual8MiB serialized byte budget.");
        // The token is uppercase hex, which is why callers compare it ignoring case.
        var token=Convert.ToHexString(digest.Hash!);
        Checkpoint();
        return new(source,owner.ToString(),last,token,[.. rows]);
    }
    internal sealed record CircleGeometry(double[] center,double[] normal,double radius);
    internal sealed record Edge(string marker,string model_edge_id,string curve_type,double[] start,double[] end,double length,CircleGeometry? circle=null);
    internal sealed record Snapshot(EntityRef source_ref,string body_mc_id,string last_item_id,string edge_token,Edge[] edges);
    /// <summary>
    /// Mutable counters that Scan fills in and BoundaryPage reads back after the scan.
    /// </summary>
    private sealed class Page(ModelEdgeQuery query){public int Matches,BoundaryCount,Unclassified,Bytes;public bool Full;public ModelEdgeQuery Query=>query;}
}
