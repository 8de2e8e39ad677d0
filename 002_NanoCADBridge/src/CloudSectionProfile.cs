/*
 * Measures how a point cloud deviates from a native solid's planar section by sorting projected
 * cloud points into fixed-length arclength segments along the section's boundary curves. Open
 * resolves the solid from a hex handle, builds the section plane and passes it to the constructor.
 * The constructor numbers segments consecutively across all boundary curves and allocates bins for
 * a window of at most 53 segments starting at StartSegment. Observe is called once per cloud point
 * and updates the bin of the nearest segment, along with cumulative rejection counts. Save and
 * Restore carry those counts and bins through a Base64 cursor so a scan can resume, and Report
 * turns them into per-segment output.
 */
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using NanoCAD.Contracts;
using Point3 = NanoCAD.Contracts.Point3;
namespace NanoCADBridge;

// Native profile edges with monotonic arclength stations.
sealed class CloudSectionProfile:IDisposable
{
    private const int CursorGroupBytes=3000;
    private readonly CadPlanarSection _section;
    private readonly Edge[] _edges;
    /// <summary>
    /// _total is the number of segments over all edges, which is also the next unused segment
    /// number once numbering finishes.
    /// </summary>
    private readonly long _total;readonly CloudProfileComparison _spec;
    private readonly PointCloudRegion _region;readonly PointCloudSection _slab;
    /// <summary>
    /// One accumulator per segment in the current window; index 0 corresponds to segment
    /// StartSegment.
    /// </summary>
    private readonly Observations[] _bins;
    private readonly Action _check;
    /// <summary>
    /// Points rejected as too far from every edge or as ambiguous; these counts are cumulative, not
    /// per bin, and are carried through the cursor.
    /// </summary>
    private ulong _outsideReach,_ambiguous;
    internal string GeometryKey{get;}
    /// <summary>
    /// Count includes every point assigned to the bin, while Signed counts only those with a known
    /// side, so Min, Max and Mean hold data only when Signed is nonzero.
    /// </summary>
    sealed class Observations{internal ulong Count,Signed,FirstPoint,WorstPoint;internal double Min,Max,Mean;}
    internal static CloudSectionProfile Open(PointCloudAnalysisArguments args,DocumentState state,Transaction tx,ObjectId model,System.Threading.CancellationToken cancellation)
    {
        static Point3 P(double[] l)=>new(l[0],l[1],l[2]);var c=args.Comparison;
        // The handle text is parsed as hexadecimal, so a malformed string makes ulong.Parse throw
        // before any lookup.
        var handle=ulong.Parse(c.SolidHandle,NumberStyles.HexNumber,CultureInfo.InvariantCulture);
        if(!state.Document.Database.TryGetObjectId(new Handle((long)handle),out var id)||id.IsNull||!id.IsValid||id.IsErased||id.IsEffectivelyErased)
            throw new DomainException("OBJECT_NOT_FOUND","The requested profile solid is unavailable in this drawing.");
        // The exact-type test rejects subclasses of Solid3d, and the owner test keeps only
        // entities that belong directly to the given model block.
        if(tx.GetObject(id,OpenMode.ForRead) is not Solid3d solid||solid.OwnerId!=model||solid.GetType()!=typeof(Solid3d))
            throw new DomainException("OUT_OF_SCOPE","Select a native top-level Model Solid3d for the profile.");
        // The section's y axis is normal × x, so normal (0,0,1) with x (1,0,0) gives y (0,1,0).
        var p=args.Section;var n=new Vector3d(p.Normal[0],p.Normal[1],p.Normal[2]);var x=new Vector3d(p.XAxis[0],p.XAxis[1],p.XAxis[2]);var y=n.CrossProduct(x);
        var section=CadPlanarSection.Open(solid,new(P(p.Origin),P(p.XAxis),new(y.X,y.Y,y.Z)),cancellation.ThrowIfCancellationRequested,null);
        // If the constructor throws, the section opened above is disposed here, because no
        // instance exists yet to own it.
        try{return new(section,c,args.Region,p,cancellation.ThrowIfCancellationRequested);}catch{section.Dispose();throw;}
    }
    sealed record Edge(Curve Curve,double NativeStart,double Length,long First,long Count){internal Point3d At(double localDistance)=>Curve.GetPointAtDist(NativeStart+localDistance);}
    private CloudSectionProfile(CadPlanarSection section,CloudProfileComparison spec,PointCloudRegion region,PointCloudSection slab,Action check)
    {_section=section;_spec=spec;_region=region;_slab=slab;_check=check;var edges=new List<Edge>();long first=0;
    // Each boundary curve gets ceil(length / SegmentLength) segments, with at least one; a length
    // of 10 with SegmentLength 3 gives 4.
    foreach(var c in section.BoundaryCurves()){check();var start=c.GetDistanceAtParameter(c.StartParam);var length=c.GetDistanceAtParameter(c.EndParam)-start;var count=Math.Max(1.0,Math.Ceiling(length/spec.SegmentLength));
        if(!double.IsFinite(start)||!double.IsFinite(length)||length<=0||count>=long.MaxValue||first>long.MaxValue-(long)count)
            throw new DomainException("ANALYSIS_NUMERIC_RANGE","Native boundary length or requested segment numbering is outside representable range.");
        // Numbering continues across curves in BoundaryCurves order, so a curve that follows a
        // 4-segment curve starts at segment 4.
        edges.Add(new(c,start,length,first,(long)count));first+=(long)count;}
    // A StartSegment of zero is accepted even when there are no segments, which leaves the window
    // empty.
    if(spec.StartSegment>0&&spec.StartSegment>=first)throw new DomainException("INVALID_ARGUMENT","start_segment exceeds the section's arclength segments.");
    // The bin window below covers the remaining segments, capped at 53, so 120 segments with
    // StartSegment 100 give 20 bins.
    _edges=edges.ToArray();_total=first;
    // At most 53 bins are collected per segment group.
    _bins=Enumerable.Range(0,(int)Math.Min(first-spec.StartSegment,53)).Select(_=>new Observations()).ToArray();
    // The key combines each edge's curve type, length, segment count and section-plane coordinates
    // at five fractions of its length, which fingerprints the segment layout.
    GeometryKey=PointCloudReader.Digest(_edges.Select(e=>new{Curve=e.Curve.GetType().Name,e.Length,e.Count,Local=new[]{0.0,.25,.5,.75,1.0}.Select(t=>_section.Local(e.At(e.Length*t))).ToArray()}).ToArray());}
    /// <summary>
    /// Maps a point's section-plane coordinates to the world, finds the nearest boundary curve, and
    /// adds the point to that curve's segment bin when the segment lies in the window.
    /// </summary>
    internal void Observe(string indexText,double[] uv)
    {
        // With no boundary curves, nothing is counted, not even as outside reach.
        if(_edges.Length==0)return;
        var point=_section.World(new(uv[0],uv[1]));
        // distance and second hold the smallest and second-smallest edge distance, which are used
        // to detect ties.
        double distance=double.PositiveInfinity,second=double.PositiveInfinity;Edge? edge=null;Point3d nearest=default;
        bool circular=false;
        foreach(var candidate in _edges){_check();
            // At the centre of a circle or arc every station is equally near:
            // the distance is the radius and no closest point is taken.
            double? radius=candidate.Curve is Circle circle&&point.DistanceTo(circle.Center)<=Tolerance.Global.EqualPoint?circle.Radius:
                candidate.Curve is Arc arc&&point.DistanceTo(arc.Center)<=Tolerance.Global.EqualPoint?arc.Radius:null;
            var candidateNearest=radius.HasValue?default:candidate.Curve.GetClosestPointTo(point,false);
            var radial=radius??candidateNearest.DistanceTo(point);
            if(!double.IsFinite(radial))throw new DomainException("SECTION_PROJECTION_UNAVAILABLE","Native closest-point calculation returned a non-finite distance.");
            // A new best pushes the previous best into second, so second always holds the
            // runner-up.
            if(radial<distance){second=distance;distance=radial;edge=candidate;nearest=candidateNearest;circular=radius.HasValue;}
            else second=Math.Min(second,radial);}
        // Points farther than CaptureDistance from every edge are only counted.
        if(distance>_spec.CaptureDistance){_outsideReach++;return;}
        // Ties between edges and stations at a circular centre have no unique bin.
        if(circular||second-distance<=Tolerance.Global.EqualPoint){_ambiguous++;return;}
        // The station is measured from the curve's own start distance, so it runs from 0 to
        // Length.
        var e=edge!;var local=e.Curve.GetDistanceAtParameter(e.Curve.GetParameterAtPoint(nearest))-e.NativeStart;
        if(!double.IsFinite(local))throw new DomainException("SECTION_PROJECTION_UNAVAILABLE","Native projection did not yield a finite curve station.");
        // The station maps to a segment by proportion: local 7.5 on a 4-segment curve of length 10
        // gives floor(3.0)=3, and local 10 gives 4, which is clamped to 3.
        var step=Math.Clamp((long)Math.Floor(local/e.Length*e.Count),0L,e.Count-1);
        // Points whose segment falls outside the window are dropped without being counted
        // anywhere.
        var absolute=e.First+step-_spec.StartSegment;if(absolute<0||absolute>=_bins.Length)return;
        // FirstPoint records the first point assigned to the bin in call order, and the index text
        // must be a decimal unsigned integer.
        var bin=_bins[absolute];var idValue=ulong.Parse(indexText,CultureInfo.InvariantCulture);if(bin.Count++==0)bin.FirstPoint=idValue;
        // Either caught kind of classification failure makes the side undetermined instead of
        // aborting the scan.
        string side;try{side=_section.Classify(point);}
        catch(DomainException x) when(x.Error.code=="NATIVE_CONTAINMENT_MISMATCH"){side="undetermined";}
        catch(Teigha.Runtime.Exception)
        {side="undetermined";}
        // Points the native reports on the boundary have residual zero.
        double? signed=side=="material"?-distance:side=="void"?distance:side=="boundary"?0:null;
        if(signed is not {} residual)return;// side unknown: keep the observation, report no residual
        // The first signed point seeds Min, Max, Mean and WorstPoint.
        unchecked{if(bin.Signed++==0){bin.Min=bin.Max=bin.Mean=residual;bin.WorstPoint=idValue;}
        else
        {if(Math.Abs(residual)>Math.Max(Math.Abs(bin.Min),Math.Abs(bin.Max)))bin.WorstPoint=idValue;
        // The mean is updated incrementally: after a first residual of 2, a second residual of 4
        // with Signed=2 gives 2*0.5+4*0.5=3.
        bin.Min=Math.Min(residual,bin.Min);bin.Max=Math.Max(residual,bin.Max);double o=1.0/bin.Signed;bin.Mean=bin.Mean*(1-o)+residual*o;}}
    }
    // Cursor layout: the outside-reach and ambiguous counts, then seven
    // values `(count,signed,first,worst,min,max,mean)` for each bin.
    internal void Restore(string? encoded)
    {
        // A null cursor keeps the zeroed state from construction.
        if(encoded is null)return;
        using var buffer=new MemoryStream(Convert.FromBase64String(encoded));
        using var r=new BinaryReader(buffer);
        // The byte length must equal two counters plus seven 8-byte values per bin; with 53 bins
        // that is (2+371)*8=2984 bytes.
        if(buffer.Length!=(2L+(long)_bins.Length*7)*8)
            throw new DomainException("INVALID_CURSOR","Section summary no longer matches the native curve traversal.");
        _outsideReach=r.ReadUInt64();_ambiguous=r.ReadUInt64();
        foreach(var h in _bins){h.Count=r.ReadUInt64();h.Signed=r.ReadUInt64();h.FirstPoint=r.ReadUInt64();h.WorstPoint=r.ReadUInt64();
            h.Min=r.ReadDouble();h.Max=r.ReadDouble();h.Mean=r.ReadDouble();}
    }
    /// <summary>
    /// Writes the same fields in the same order that Restore reads them, so a cursor restores only
    /// into a profile with the same bin count.
    /// </summary>
    internal string Save()
    {
        using var buffer=new MemoryStream();using var w=new BinaryWriter(buffer);
        w.Write(_outsideReach);w.Write(_ambiguous);
        foreach(var h in _bins){w.Write(h.Count);w.Write(h.Signed);w.Write(h.FirstPoint);w.Write(h.WorstPoint);
            w.Write(h.Min);w.Write(h.Max);w.Write(h.Mean);}
        return Convert.ToBase64String(buffer.ToArray());
    }
    /// <summary>
    /// complete says whether the scan of the cloud subset has finished; it decides how empty bins
    /// are labelled and whether a next window is offered.
    /// </summary>
    internal object Report(bool complete,EntityRef solid)
    {
        var segments=new List<object>();
        foreach(var edge in _edges)
            for(var segment=Math.Max(_spec.StartSegment,edge.First);segment<Math.Min(_spec.StartSegment+_bins.Length,edge.First+edge.Count);segment++)
            {_check();var step=segment-edge.First;
            // Stations are even fractions of the curve length, so step 1 of 4 on a curve of length
            // 10 spans 2.5 to 5.
            var begin=edge.Length*(step/(double)edge.Count);var end=edge.Length*((step+1)/(double)edge.Count);var bin=_bins[segment-_spec.StartSegment];
            segments.Add(new{segment,curve_type=edge.Curve.GetType().Name,edge_first_segment=edge.First,station_from=begin,station_to=end,
            from_uv=_section.Local(edge.At(begin)),to_uv=_section.Local(edge.At(end)),
            midpoint_uv=_section.Local(edge.At(begin/2+end/2)),
            coverage=bin.Count>0?"observed":complete?"unobserved_in_subset":"scan_incomplete",
            observed_points=bin.Count.ToString(CultureInfo.InvariantCulture),signed_points=bin.Signed.ToString(CultureInfo.InvariantCulture),
            first_point_index=bin.Count>0?bin.FirstPoint.ToString(CultureInfo.InvariantCulture):null,
            largest_absolute_residual_point_index=bin.Signed>0?bin.WorstPoint.ToString(CultureInfo.InvariantCulture):null,
            signed_residual=bin.Signed>0?new{min=bin.Min,max=bin.Max,mean=bin.Mean}:null});}
        // next_start_segment is set only when the scan is complete and segments remain beyond this
        // window; otherwise it is null.
        return new
        {
            solid_ref=solid,coordinate_space=_section.Status,
            section=new{origin=_slab.Origin,normal=_slab.Normal,x_axis=_slab.XAxis,thickness=_slab.Thickness},
            observation_region_wcs=new{min=_region.Min,max=_region.Max},segment_length=_spec.SegmentLength,
            capture_distance=_spec.CaptureDistance,start_segment=_spec.StartSegment,total_segments=_total,
            next_start_segment=complete&&_spec.StartSegment+_bins.Length is {} next and<long.MaxValue && next<_total?next:(long?)null,
            outside_capture_distance=_outsideReach.ToString(CultureInfo.InvariantCulture),
            ambiguous_points=_ambiguous.ToString(CultureInfo.InvariantCulture),
            method="Project actual native cloud vertices onto the section plane and assign each to the nearest finite native boundary curve. Ties between edges and nonunique stations at circular centres are unassigned within native tolerance. Negative residuals are in material, positive residuals in void and zero is on the native boundary. Points without a reliable native side count as observed but contribute no signed value. One witness indicates observation somewhere in its arclength bin; empty bins carry no residual. The WCS region filters the cloud, while the full model boundary is reported. Each segment group scans the same cloud subset; scan and rejection counts are cumulative within that group.",
            segments};
    }
    /// <summary>
    /// Releases the section that was opened in Open and is owned by this instance.
    /// </summary>
    public void Dispose()=>_section.Dispose();
}
