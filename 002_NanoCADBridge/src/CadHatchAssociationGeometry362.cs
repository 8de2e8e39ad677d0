/*
 * Checks that a Teigha hatch rebuilt with associative boundaries still holds exactly the requested
 * loops. For each loop, the associated object handles must form one requested source group, the
 * loop flags must match its outer-or-hole role, and the stored geometry must match the source
 * primitives. Verify drives this per loop: native curves go through Capture and polyline vertices
 * through PolylineEdges into Edge records, then a comparer is chosen by the boundary's Kind and
 * shape. Comparers accept any starting offset and either direction within Tolerance.Global, and
 * line/arc chains are coalesced first. A mismatch throws a DomainException with a size-capped JSON
 * witness of expected and actual edges.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
namespace NanoCADBridge;

internal static class CadHatchAssociationGeometry362
{
    /// <summary>
    /// Returns a finite value unchanged and otherwise fails with INVALID_GEOMETRY through Need, so
    /// coordinates can be validated inline.
    /// </summary>
    private static double Number(double value)
    { CadHatchBoundaryState349.Need(double.IsFinite(value), "INVALID_GEOMETRY","Native boundary primitive contains a nonfinite value."); return value; }
    /// <summary>
    /// False whenever either operand is NaN or infinite, so a nonfinite value is never near
    /// anything, not even itself.
    /// </summary>
    private static bool Near(double a,double b,double tolerance)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=tolerance;
    private static bool Same(Teigha.Geometry.Point2d a,Teigha.Geometry.Point2d b)=>a.GetDistanceTo(b)<=Teigha.Geometry.Tolerance.Global.EqualPoint;
    /// <summary>
    /// Compares unit directions by their cross product, so parallel and antiparallel axes both
    /// match, while a zero-length vector never does; for example (2,0) and (-1,0) give cross 0 and
    /// match.
    /// </summary>
    private static bool SameAxis(Teigha.Geometry.Vector2d a,Teigha.Geometry.Vector2d b)=>a.Length>0&&b.Length>0&&Math.Abs(a.GetNormal().X*b.GetNormal().Y-a.GetNormal().Y*b.GetNormal().X)<=Teigha.Geometry.Tolerance.Global.EqualVector;
    /// <summary>
    /// Turns one native boundary curve into an Edge after checking a bounded interval and finite
    /// endpoints; type tests use exact GetType equality, so a subclass of a supported curve reaches
    /// the throw.
    /// </summary>
    internal static Edge Capture(Teigha.Geometry.Curve2d curve)
    {
        using var interval=curve.GetInterval();
        CadHatchBoundaryState349.Need(interval.IsBounded,"UNSUPPORTED_HATCH_BOUNDARY","Stored boundary curve needs a finite native interval.");
        var start=curve.StartPoint;var end=curve.EndPoint;
        Number(start.X);Number(start.Y);Number(end.X);Number(end.Y);
        // Lines carry no center, radius or sweep, and their Clockwise is always false, matching
        // what Reverse and PolylineEdges produce.
        if(curve.GetType()==typeof(Teigha.Geometry.LineSegment2d))return new("line",start,end,default,0,0,default,default,0,false);
        // The parameter span is used as the angular sweep; it must be positive and at most one
        // turn plus EqualVector.
        var sweep=Number(interval.UpperBound-interval.LowerBound);
        CadHatchBoundaryState349.Need(sweep>0&&sweep<=Math.PI*2+Teigha.Geometry.Tolerance.Global.EqualVector,"INVALID_GEOMETRY","Boundary arc has no finite single-turn native span.");
        if(curve.GetType()==typeof(Teigha.Geometry.CircularArc2d))
        { var arc=(Teigha.Geometry.CircularArc2d)curve; return new("circle",start,end,arc.Center,Number(arc.Radius),0,default,default,sweep,arc.IsClockWise); }
        // For ellipses Radius holds the major radius, and both axis vectors are kept for the axis
        // check in FullConic.
        if(curve.GetType()==typeof(Teigha.Geometry.EllipticalArc2d))
        { var ellipse=(Teigha.Geometry.EllipticalArc2d)curve; return new("ellipse",start,end,ellipse.Center,Number(ellipse.MajorRadius),Number(ellipse.MinorRadius),ellipse.MajorAxis,ellipse.MinorAxis,sweep,ellipse.IsClockWise); }
        throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_HATCH_BOUNDARY","Native association loop readback requires its exact curve adapter; no sampling or ownership waiver was used.",false,new{raw_type=curve.GetType().FullName});
    }
    // A closed Polyline may have its first vertex either explicit or implicit,
    // under either direction. Preserve every bulge and require the complete
    // circular sequence to match.
    private static bool Polyline(Vertex[] expected,Vertex[] actual,Action cancel)
    { if(actual.Length is var n&&n==expected.Length+1&&Same(actual[0].Point,actual[n-1].Point)&&actual[n-1].Bulge==0)actual=actual[..^1]; int count=expected.Length;
      // After the explicit closing vertex is dropped above, the vertex counts must agree exactly.
      if(count!=actual.Length)return false;
      // Tries every start offset in both directions; for count 4, offset 1 and direction -1, j
      // runs 1,0,3,2, and +count keeps the negative remainder in range. Walking backwards, the
      // segment leaving actual[j] is the one stored on vertex j-1, so that bulge is used with its
      // sign flipped.
      for(int offset=0;offset<count;offset++)foreach(int direction in new[]{1,-1}){bool published=true;for(int i=0;i<count;i++){cancel();int j=(offset+direction*i%count+count)%count; double stored=direction==1?actual[j].Bulge:-actual[(j-1+count)%count].Bulge; if(!Same(expected[i].Point,actual[j].Point)||!Near(expected[i].Bulge,stored,Teigha.Geometry.Tolerance.Global.EqualVector)){published=false;break;}}if(published)return true;}
      return false;
    }
    // Straight chords: exact endpoints, primitive type/count/order, both
    // supported circle-adapter directions, plus radius/center/clock sense.
    private static bool SameEdge(Edge expected,Edge actual,bool reversed)
    { var start=reversed?actual.End:actual.Start; var end=reversed?actual.Start:actual.End; if(expected.Kind!=actual.Kind||!Same(expected.Start,start)||!Same(expected.End,end))return false;
      // Lines need only matching endpoints, already checked above.
      if(expected.Kind=="line")return true;
      // Radius is the major radius for ellipses; when reversed, the clock sense is flipped the
      // same way Reverse flips it.
      return Same(expected.Center,actual.Center)&&Near(expected.Radius,actual.Radius,Teigha.Geometry.Tolerance.Global.EqualPoint)&&Near(expected.Sweep,actual.Sweep,Teigha.Geometry.Tolerance.Global.EqualVector)&&expected.Clockwise==(reversed?!actual.Clockwise:actual.Clockwise);
    }
    /// <summary>
    /// Same cyclic offset and direction search as Polyline, but over edges; with direction -1 each
    /// actual edge is compared reversed, so a loop traced backwards still matches.
    /// </summary>
    private static bool Segments(Edge[] expected,Edge[] actual,Action cancel)
    { int count=expected.Length; if(count!=actual.Length)return false;
      for(int offset=0;offset<count;offset++)foreach(int direction in new[]{1,-1}){bool published=true;for(int i=0;i<count;i++){cancel();int j=(offset+direction*i%count+count)%count; if(!SameEdge(expected[i],actual[j],direction<0)){published=false;break;}}if(published)return true;}
      return false;
    }
    /// <summary>
    /// Accepts a closed ring of pieces of one conic: same kind, center and radius, and for ellipses
    /// the same minor radius and parallel axes. Empty input returns false; for example, two
    /// semicircles of π each sum to 2π and pass.
    /// </summary>
    private static bool FullConic(Edge expected,Edge[] actual,Action cancel) // exactly one revolution
    { double sweep=0; bool? clockwise=null; if(actual.Length==0)return false;
      for(var i=0;i<actual.Length;i++){cancel();var part=actual[i];if(part.Kind!=expected.Kind||!Same(expected.Center,part.Center)||!Near(expected.Radius,part.Radius,Teigha.Geometry.Tolerance.Global.EqualPoint))return false;
       if(expected.Kind=="ellipse"&&(!Near(expected.MinorRadius,part.MinorRadius,Teigha.Geometry.Tolerance.Global.EqualPoint)||!SameAxis(expected.MajorAxis,part.MajorAxis)||!SameAxis(expected.MinorAxis,part.MinorAxis)))return false;
       // The first piece fixes the clock sense, and the wrapped index also checks that the last
       // piece ends where the first begins.
       if(clockwise!=null&&clockwise!=part.Clockwise||!Same(part.End,actual[(i+1)%actual.Length].Start))return false;clockwise??=part.Clockwise;sweep+=part.Sweep;}
      return Near(sweep,Math.PI*2,Teigha.Geometry.Tolerance.Global.EqualVector);
    }
    /// <summary>
    /// A polyline circle must reduce to two vertices with equal bulge near ±1, two semicircles; for
    /// (0,0) and (2,0), the center is the midpoint (1,0) and the radius is half the chord, 1.
    /// </summary>
    private static bool CirclePolyline(Edge expected,Vertex[] vertices)
    { if(vertices.Length is 3 && Same(vertices[0].Point,vertices[2].Point)&&vertices[2].Bulge==0)vertices=vertices[..2];
      if(vertices.Length!=2||!Near(Math.Abs(vertices[0].Bulge),1,Teigha.Geometry.Tolerance.Global.EqualVector)||!Near(vertices[0].Bulge,vertices[1].Bulge,Teigha.Geometry.Tolerance.Global.EqualVector))return false;
      var a=vertices[0].Point;var b=vertices[1].Point;
      return Same(expected.Center,new(.5*(a.X+b.X),.5*(a.Y+b.Y)))&&Near(expected.Radius,.5*a.GetDistanceTo(b),Teigha.Geometry.Tolerance.Global.EqualPoint);
    }
    /// <summary>
    /// Arcs flip clock sense when reversed; lines keep false so they still compare equal to
    /// captured lines.
    /// </summary>
    internal static Edge Reverse(Edge edge)=>edge with{Start=edge.End,End=edge.Start,Clockwise=edge.Kind!="line"&&!edge.Clockwise};
    /// <summary>
    /// Joins b onto a when b starts where a ends and both belong to one straight line or one
    /// circle; on false, merged is left as a.
    /// </summary>
    private static bool Merge(Edge a,Edge b,out Edge merged)
    {
        merged=a;if(a.Kind!=b.Kind||!Same(a.End,b.Start))return false;
        if(a.Kind=="line")
        {
            var first=a.End-a.Start;var second=b.End-b.Start;
            if(first.Length<=Teigha.Geometry.Tolerance.Global.EqualPoint||second.Length<=Teigha.Geometry.Tolerance.Global.EqualPoint)return false;
            var firstUnit=first.GetNormal();var secondUnit=second.GetNormal();
            // A near-zero cross product means collinear and a positive dot product means the same
            // heading, so a line that doubles back is not merged.
            if(Math.Abs(firstUnit.X*secondUnit.Y-firstUnit.Y*secondUnit.X)>Teigha.Geometry.Tolerance.Global.EqualVector||firstUnit.X*secondUnit.X+firstUnit.Y*secondUnit.Y<=0)return false;
            merged=a with{End=b.End};return true;
        }
        // Only circular arcs merge, with equal center, radius and sense and a combined sweep of at
        // most one turn; ellipses never merge.
        if(a.Kind!="circle"||!Same(a.Center,b.Center)||!Near(a.Radius,b.Radius,Teigha.Geometry.Tolerance.Global.EqualPoint)||a.Clockwise!=b.Clockwise||a.Sweep+b.Sweep>Math.PI*2+Teigha.Geometry.Tolerance.Global.EqualVector)return false;
        merged=a with{End=b.End,Sweep=a.Sweep+b.Sweep};return true;
    }
    /// <summary>
    /// Folds neighbouring pieces left to right, then joins the last piece into the first while
    /// possible, because the loop's start may fall mid-side. For example, a square whose top is
    /// split into two pieces gives four lines, and two semicircles give one 2π arc.
    /// </summary>
    private static Edge[] Coalesced(Edge[] edges,Action cancel)
    {
        var merged=new List<Edge>();
        foreach(var edge in edges){cancel();if(merged.Count>0&&Merge(merged[^1],edge,out var next))merged[^1]=next;else merged.Add(edge);}
        while(merged.Count>1&&Merge(merged[^1],merged[0],out var close)){cancel();merged[0]=close;merged.RemoveAt(merged.Count-1);}
        return merged.ToArray();
    }
    // Native Fit/arc adapters preserve every individual relation, but a true
    // single circular arc boundary may publish two or more valid native
    // parameter pieces. The same adapter can coalesce the setup loop to one edge
    // while the rebound hatch retains its pieces, so compare the coalesced
    // sequence before falling back to the fail-closed individual-piece relation.
    private static bool SameAssociatedPieces(Edge[] expected,Edge[] actual,Action cancel)
        => HatchBoundaryGeometry.SameAssociatedPieces(expected.Select(e=>new HatchBoundaryGeometry.Piece(e.Kind,(e.Start.X,e.Start.Y),(e.End.X,e.End.Y),(e.Center.X,e.Center.Y),e.Radius,e.Sweep,e.Clockwise)).ToArray(),actual.Select(e=>new HatchBoundaryGeometry.Piece(e.Kind,(e.Start.X,e.Start.Y),(e.End.X,e.End.Y),(e.Center.X,e.Center.Y),e.Radius,e.Sweep,e.Clockwise)).ToArray(),Teigha.Geometry.Tolerance.Global.EqualPoint,Teigha.Geometry.Tolerance.Global.EqualVector,cancel);
    /// <summary>
    /// Both sides are coalesced so that split pieces and whole pieces compare equal in the ordered
    /// comparison.
    /// </summary>
    private static bool Chain(Edge[] expected,Edge[] actual,Action cancel,bool individuallyStored=false)
    {
        var coalescedExpected=Coalesced(expected,cancel);var coalescedActual=Coalesced(actual,cancel);
        // A full circle has no fixed start point, so it is compared as a ring with FullConic
        // instead of by ordered segments.
        if(coalescedExpected.Length==1&&coalescedExpected[0].Kind=="circle"&&Near(coalescedExpected[0].Sweep,Math.PI*2,Teigha.Geometry.Tolerance.Global.EqualVector))
            return FullConic(coalescedExpected[0],coalescedActual,cancel);
        // The piece-wise fallback runs on the uncoalesced arrays and only when the caller passed
        // individuallyStored, which the curve-loop path does.
        return Segments(coalescedExpected,coalescedActual,cancel)||individuallyStored&&SameAssociatedPieces(expected,actual,cancel);
    }

    /// <summary>
    /// Turns bulge vertices into line and circle edges, with each vertex's bulge describing the
    /// segment to the next vertex cyclically.
    /// </summary>
    private static Edge[] PolylineEdges(Vertex[] vertices,Action cancel)
    {
        // A repeated closing vertex is dropped only when more than two vertices remain, so a
        // two-vertex loop is kept whole.
        if(vertices.Length>2&&Same(vertices[0].Point,vertices[^1].Point)&&vertices[^1].Bulge==0)vertices=vertices[..^1];
        var edges=new List<Edge>();
        for(int j=0;j<vertices.Length;j++)
        {
            cancel();var start=vertices[j];var end=vertices[(j+1)%vertices.Length];
            // Rejects a nonfinite bulge or a zero-length segment, which would make the arc math
            // below divide by zero or produce no direction.
            CadHatchBoundaryState349.Need(double.IsFinite(start.Bulge)&&start.Point.GetDistanceTo(end.Point)>Teigha.Geometry.Tolerance.Global.EqualPoint,"NATIVE_HATCH_ASSOCIATION_MISMATCH","Native grouped Hatch polyline has an invalid/empty segment.");
            if(start.Bulge==0)edges.Add(new("line",start.Point,end.Point,default,0,0,default,default,0,false));
            else
            {
                var chord=start.Point.GetDistanceTo(end.Point);
                // With bulge b = tan(sweep/4), the center is the chord midpoint offset along the
                // left normal by chord×(1/b−b)/4. For (0,0) to (2,0) with b≈0.4142, the factor is
                // 0.5, giving center (1,1), radius ≈1.4142 and sweep π/2.
                var sagitta=(1/start.Bulge-start.Bulge)/4;
                var center=new Teigha.Geometry.Point2d((start.Point.X+end.Point.X)/2-(end.Point.Y-start.Point.Y)*sagitta,(start.Point.Y+end.Point.Y)/2+(end.Point.X-start.Point.X)*sagitta);
                var radius=chord*(Math.Abs(start.Bulge)+1/Math.Abs(start.Bulge))/4;
                var sweep=4*Math.Atan(Math.Abs(start.Bulge));
                CadHatchBoundaryState349.Need(double.IsFinite(center.X)&&double.IsFinite(center.Y)&&double.IsFinite(radius)&&double.IsFinite(sweep),"NATIVE_HATCH_ASSOCIATION_MISMATCH","Native grouped Hatch bulge geometry is nonfinite.");
                // A negative bulge marks a clockwise arc.
                edges.Add(new("circle",start.Point,end.Point,center,radius,0,default,default,sweep,start.Bulge<0));
            }
        }
        return edges.ToArray();
    }

    /// <summary>
    /// Sorting makes the key independent of handle order, so one source group matches however the
    /// native object IDs are listed.
    /// </summary>
    private static string Key(IEnumerable<string> handles)=>string.Join(",",handles.OrderBy(static value=>value,StringComparer.Ordinal));

    /// <summary>
    /// Builds a diagnostic list of edges whose encoded JSON stays within 3072 bytes.
    /// </summary>
    private static object EdgeWitness(Edge[] edges,Action cancel)
    {
        var witness = new List<object>();
        // Starts at 2 for the array brackets and adds 1 per edge for its separator.
        var bytes = 2;
        foreach(var e in edges){cancel();var value=new{kind=e.Kind,start=new[]{e.Start.X,e.Start.Y},end=new[]{e.End.X,e.End.Y},
                center=new[]{e.Center.X,e.Center.Y},radius=e.Radius,minor_radius=e.MinorRadius,sweep=e.Sweep,clockwise=e.Clockwise };
            var encodedBytes = JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json).Length+1;
            // Stops at the first edge that would exceed the budget, so complete is false and
            // expected_count shows how many edges were left out.
            if(bytes+encodedBytes>3072)break;
            bytes+=encodedBytes;
            witness.Add(value);
        }
        return new{ expected_count=edges.Length, complete=witness.Count==edges.Length, edges=witness };
    }

    /// <summary>
    /// Matches loops to boundaries by handle key rather than by index; expected[0] must be the
    /// outer boundary.
    /// </summary>
    internal static void Verify(Teigha.DatabaseServices.Hatch hatch,Boundary[] expected,Action cancel,bool verifyGeometry=true)
    {
        CadHatchBoundaryState349.Need(hatch.NumberOfLoops==expected.Length,"NATIVE_HATCH_ASSOCIATION_MISMATCH","Native loop count differs from the explicit outer and holes.");
        // Two boundaries with the same handle key make ToDictionary throw before any loop is read.
        var requested=expected.ToDictionary(static value=>Key(value.SourceHandles),StringComparer.Ordinal);
        var verified=new HashSet<string>(StringComparer.Ordinal);
        for(int index=0;index<hatch.NumberOfLoops;index++)
        {
            cancel();using var associated=hatch.GetAssociatedObjectIdsAt(index);
            var owners=new List<string>();foreach(Teigha.DatabaseServices.ObjectId id in associated){cancel();owners.Add(Validation.NormalizeHandle(id.Handle.ToString()));}
            var handle=Key(owners);var found=requested.TryGetValue(handle,out var source);
            // Because & binds tighter than &&, verified.Add runs only for a non-empty,
            // duplicate-free, requested group, and it fails when a second loop claims the same
            // group.
            CadHatchBoundaryState349.Need((owners.Count>0&&owners.Distinct(StringComparer.Ordinal).Count()==owners.Count)&found&&verified.Add(handle),"NATIVE_HATCH_ASSOCIATION_MISMATCH","Each rebound loop must retain exactly its complete requested source group, without duplicate or mixed IDs.");
            var loop=hatch.GetLoopAt(index);
            // Unclosed, self-intersecting or duplicate loops fail, and the External flag must be
            // set exactly on the loop whose key equals the first boundary's key.
            CadHatchBoundaryState349.Need(((int)loop.LoopType&(int)(Teigha.DatabaseServices.HatchLoopTypes.NotClosed|Teigha.DatabaseServices.HatchLoopTypes.SelfIntersecting|Teigha.DatabaseServices.HatchLoopTypes.Duplicate))==0 && ((int)loop.LoopType&(int)Teigha.DatabaseServices.HatchLoopTypes.External)!=0==(handle==Key(expected[0].SourceHandles)),"NATIVE_HATCH_ASSOCIATION_MISMATCH","Native loop validity/outer-hole role differs from the request.");
            // With verifyGeometry false, only ownership, loop count and flags are checked.
            if(!verifyGeometry)continue;
            var actual=Array.Empty<Edge>();
            bool ok;
            if(source.Spline443 is { } spline)
            {
                // Curves are disposed once each by reference identity, even when the comparison
                // throws.
                var result=loop.IsPolyline?CadHatchSpline443.StoredPolyline(loop,cancel):loop.Curves.Cast<Teigha.Geometry.Curve2d>().ToArray();
                try{ok=CadHatchSpline443.Same(spline,result,cancel);}
                finally{foreach(Teigha.Geometry.Curve2d disposable in result.ToHashSet(ReferenceEqualityComparer.Instance))disposable.Dispose();}
            }
            else if(loop.IsPolyline)
            {
                var vertices=new List<Vertex>();foreach(Teigha.DatabaseServices.BulgeVertex bulgeVertex in loop.Polyline){cancel();vertices.Add(new(bulgeVertex.Vertex,bulgeVertex.Bulge));}
                // Chains compare through edges, vertex boundaries through bulge sequences, and a
                // Circle through its two-semicircle form; any other vertexless kind yields false,
                // and actual stays empty except for chains.
                ok = source.Kind=="Line_Arc_chain"?Chain(source.Edges,actual=PolylineEdges(vertices.ToArray(),cancel),cancel): source.Vertices.Length != 0
                    ? Polyline(source.Vertices,vertices.ToArray(),cancel)
                    : source.Kind == "Circle" && CirclePolyline(source.Edges[0],vertices.ToArray());
            }
            else
            {
                var associatedCurves=loop.Curves;
                var edges=new List<Edge>();try
                {
                    foreach(Teigha.Geometry.Curve2d curve in associatedCurves){cancel();edges.Add(Capture(curve));}
                }
                finally{foreach(Teigha.Geometry.Curve2d disposable in associatedCurves.Cast<Teigha.Geometry.Curve2d>().ToHashSet(ReferenceEqualityComparer.Instance))disposable.Dispose();}
                actual=edges.ToArray();
                // Curve loops allow the piece-wise fallback, because native curve adapters can
                // keep an arc in several parameter pieces.
                ok=source.Kind=="Line_Arc_chain"?Chain(source.Edges,actual,cancel,true)
                    : source.Vertices.Length != 0
                        ? Segments(source.Edges, actual, cancel)
                        : FullConic(source.Edges[0], actual, cancel);
            }
            // The witness includes both inventories so the mismatch can be inspected; for
            // non-chain polyline and spline loops, actual is empty.
            if(!ok)
            throw new NanoCAD.Contracts.DomainException("NATIVE_HATCH_ASSOCIATION_MISMATCH","Stored native loop geometry differs from its unchanged source primitive inventory.",false,new{loop=index,loop_type=loop.LoopType.ToString(),polyline=loop.IsPolyline,expected_kind=source.Kind,owner=source.Handle,ocs="hatch_ocs",expected=EdgeWitness(source.Edges,cancel),actual=EdgeWitness(actual,cancel)});
        }
    }

    internal sealed record Vertex(Teigha.Geometry.Point2d Point,double Bulge);
    /// <summary>
    /// Kind is "line", "circle" or "ellipse", Radius is the major radius for ellipses, and Sweep is
    /// in radians.
    /// </summary>
    internal sealed record Edge(string Kind,Teigha.Geometry.Point2d Start,Teigha.Geometry.Point2d End,Teigha.Geometry.Point2d Center,double Radius,double MinorRadius,Teigha.Geometry.Vector2d MajorAxis,Teigha.Geometry.Vector2d MinorAxis,double Sweep,bool Clockwise);
    /// <summary>
    /// SourceHandles falls back to the single Handle when no group was given, and it is what Verify
    /// keys loops by.
    /// </summary>
    internal sealed record Boundary(string Handle,string Kind,Vertex[] Vertices,Edge[] Edges,string[]? Handles=null,CadHatchSpline443.Definition? Spline443=null)
    { internal string[] SourceHandles=>Handles??new[]{Handle}; }
}
