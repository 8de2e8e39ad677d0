/*
 * Edit records for setting polyline vertices, plus pure geometry helpers that validate, compare,
 * reverse and round off corners of PolylineShape values. Validate is the gate: Reverse and Corners
 * call it on their input, and Corners calls it again on its output. Segment data lives on the
 * vertex that starts the segment; for an open polyline the last vertex's bulge and widths start no
 * segment. Each helper takes an optional cancel callback that it invokes repeatedly inside its
 * loops, so a throwing callback aborts the work. Failures surface as non-retryable DomainException
 * codes.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Each Expected* value is paired with its new value; the optional bulge and width pairs are left
/// out of the JSON when null.
/// </summary>
public sealed record PolylineVertexEdit(int Index, Point2 ExpectedPosition, Point2 Position, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] double? ExpectedBulge = null, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] double? Bulge = null, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] double? ExpectedStartWidth = null, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] double? StartWidth = null, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] double? ExpectedEndWidth = null, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] double? EndWidth = null);
/// <summary>
/// Serialized as the "set_polyline_vertices" edit kind; Workplane is omitted from the JSON when
/// null.
/// </summary>
public sealed record PolylineVerticesSpec(string[] Targets, PolylineVertexEdit[] Vertices, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] SketchPlaneSpec? Workplane = null) : EditSpec("set_polyline_vertices", Targets);
public static class PolylineTopologyGeometry {
 static DomainException Bad(string message,string code="INVALID_GEOMETRY")=>new(code,message,false);
 static Point2 Sub(Point2 a,Point2 b)=>new(a.X-b.X,a.Y-b.Y);
 static Point2 Along(Point2 p,Point2 d,double t)=>new(p.X+d.X*t,p.Y+d.Y*t);
 static double Length(Point2 p)=>Math.Sqrt(p.X*p.X+p.Y*p.Y);
 /// <summary>
 /// Coordinates and |bulge| must lie within ±1e6, and widths within 0..1e6; NaN and infinity fail
 /// the IsFinite checks.
 /// </summary>
 public static void Validate(PolylineShape shape,Action? cancel=null){ cancel?.Invoke(); if(shape.Vertices.Length<2)throw Bad("Polyline geometry requires at least two vertices.");var b=new ContourGeometryBudget344(cancel); foreach(var v in shape.Vertices){ cancel?.Invoke(); if(!double.IsFinite(v.Position.X)||!double.IsFinite(v.Position.Y)||Math.Abs(v.Position.X)>1_000_000||Math.Abs(v.Position.Y)>1_000_000||!double.IsFinite(v.Bulge)||Math.Abs(v.Bulge)>1_000_000||!double.IsFinite(v.StartWidth)||!double.IsFinite(v.EndWidth)||v.StartWidth<0||v.EndWidth<0||v.StartWidth>1_000_000||v.EndWidth>1_000_000)throw Bad("Polyline coordinates, widths and bulges must be finite and within declared bounds.");b.Add(v);}
 // A closed shape also checks the wrap segment from the last vertex back to the first. Arc radius
 // is chord·(1+bulge²)/(4|bulge|); a chord of 2 with bulge 1 (a semicircle) gives 2·2/4 = 1.
 for(int i=0;i<(shape.Closed?shape.Vertices.Length:shape.Vertices.Length-1);i++){ cancel?.Invoke();var a=shape.Vertices[i];var c=Length(Sub(shape.Vertices[(i+1)%shape.Vertices.Length].Position,a.Position));if(c<1e-7)throw Bad("Polyline contains a collapsed segment; closure uses closed=true, not a repeated endpoint.","DEGENERATE_GEOMETRY");if(a.Bulge!=0&&c*(1+a.Bulge*a.Bulge)/(4*Math.Abs(a.Bulge))>1_000_000_000)throw Bad("Polyline arc radius exceeds the supported geometry range.");}
 ContourGeometryBudget344.Check(shape,cancel);
}
 /// <summary>
 /// Index-by-index comparison with tolerances of 1e-7 on position, 1e-12 on bulge and 1e-9 on
 /// widths; the negated &lt;= makes any NaN difference count as unequal.
 /// </summary>
 public static bool Equivalent(PolylineShape a,PolylineShape b,Action? cancel=null){ cancel?.Invoke(); if(a.Closed!=b.Closed||a.Vertices.Length!=b.Vertices.Length)return false; for(int i=0;i<a.Vertices.Length;i++){cancel?.Invoke();var x=a.Vertices[i];var y=b.Vertices[i];if(!(Length(Sub(x.Position,y.Position))<=1e-7)||!(Math.Abs(x.Bulge-y.Bulge)<=1e-12)||!(Math.Abs(x.StartWidth-y.StartWidth)<=1e-9)||!(Math.Abs(x.EndWidth-y.EndWidth)<=1e-9))return false;}return true; }
 /// <summary>
 /// Tests whether b traces the same path as a, allowing a different start vertex and reversed
 /// direction. The point tolerance scales with a's bounding box: a span of 10000 gives 1e-5, and
 /// spans below 1 use 1e-7. The last vertex of an open shape starts no segment, so Match skips its
 /// bulge and widths.
 /// </summary>
 public static bool SameLocus(PolylineShape a,PolylineShape b,Action? cancel=null){cancel?.Invoke();if(a.Closed!=b.Closed||a.Vertices.Length!=b.Vertices.Length)return false;int n=a.Vertices.Length;double minX=double.PositiveInfinity,maxX=double.NegativeInfinity,minY=double.PositiveInfinity,maxY=double.NegativeInfinity;foreach(var v in a.Vertices){cancel?.Invoke();minX=Math.Min(minX,v.Position.X);maxX=Math.Max(maxX,v.Position.X);minY=Math.Min(minY,v.Position.Y);maxY=Math.Max(maxY,v.Position.Y);}double span=Math.Max(1,Math.Max(maxX-minX,maxY-minY));double pointTolerance=Math.Max(1e-7,span*1e-9);bool Match(PolylineShape x,int shift){for(int i=0;i<n;i++){cancel?.Invoke();var va=x.Vertices[(i+shift)%n];var vb=b.Vertices[i];if(Length(Sub(va.Position,vb.Position))>pointTolerance)return false;if((!a.Closed&&i==n-1)==false){if(Math.Abs(va.Bulge-vb.Bulge)>1e-9||Math.Abs(va.StartWidth-vb.StartWidth)>Math.Max(1e-9,span*1e-9)||Math.Abs(va.EndWidth-vb.EndWidth)>Math.Max(1e-9,span*1e-9))return false;}}return true;}
// A closed shape tries all n rotations of a and of its reverse; an open shape can only match
// forwards or backwards with no shift. Reverse validates a, so an invalid a throws instead of
// returning false.
if(a.Closed){var r=Reverse(a,cancel);for(int s=0;s<n;s++){cancel?.Invoke();if(Match(a,s)||Match(r,s))return true;}return false;}return Match(a,0)||Match(Reverse(a,cancel),0);}
 /// <summary>
 /// Output vertex i takes the position of source vertex n-1-i. Its bulge is negated and its widths
 /// are swapped, both taken from the source vertex that started the segment now running backwards.
 /// Open A,B,C, where A carries bulge 0.5, gives C,B,A with B carrying -0.5. The trailing vertex of
 /// an open shape keeps the last source vertex's data unchanged.
 /// </summary>
 public static PolylineShape Reverse(PolylineShape source,Action? cancel=null){Validate(source,cancel);int n=source.Vertices.Length;var v=new PolylineShapeVertex[n];var b=new ContourGeometryBudget344(cancel);for(int i=0;i<n;i++){ cancel?.Invoke(); int j=n-1-i;var segment=source.Vertices[source.Closed?(j+n-1)%n:(i==n-1?n-1:j-1)];v[i]=source.Closed||i!=n-1?new PolylineShapeVertex(source.Vertices[j].Position,-segment.Bulge,segment.EndWidth,segment.StartWidth):segment with{Position=source.Vertices[j].Position};b.Add(v[i]);}var result=new PolylineShape(source.Closed,v);ContourGeometryBudget344.Check(result,cancel);return result;}
 public static PolylineShape Corners(PolylineShape source,PolylineCorner[] corners,Action? cancel=null){Validate(source,cancel);int n=source.Vertices.Length;if(corners.Length<1)throw Bad("Corner edits require distinct indices.");var unique=new HashSet<int>();var inputBudget=new ContourGeometryBudget344(cancel);foreach(var c in corners){ cancel?.Invoke(); if(!unique.Add(c.Index))throw Bad("Corner edits require distinct indices.");inputBudget.Add(c);}
 var incoming=new double[n];var outgoing=new double[n];var replacement=new Dictionary<int,(PolylineShapeVertex,PolylineShapeVertex)>();
 // Both segments meeting at the corner must be straight and zero-width: p starts the incoming
 // segment and v starts the outgoing one.
 foreach(var c in corners){ cancel?.Invoke();int i=c.Index;if(i<0||i>=n||(!source.Closed&&(i==0||i==n-1)))throw Bad("An open endpoint has no corner.","CORNER_NOT_FOUND");var p=source.Vertices[(i+n-1)%n];var v=source.Vertices[i];var q=source.Vertices[(i+1)%n];if(p.Bulge!=0||v.Bulge!=0||p.StartWidth!=0||p.EndWidth!=0||v.StartWidth!=0||v.EndWidth!=0)throw Bad("Fillet/chamfer needs two adjacent straight zero-width segments; other segments are preserved.","UNSUPPORTED_CORNER");
  var incomingDirection=Sub(v.Position,p.Position);var outgoingDirection=Sub(q.Position,v.Position);var incomingLength=Length(incomingDirection);var outgoingLength=Length(outgoingDirection);incomingDirection=new(incomingDirection.X/incomingLength,incomingDirection.Y/incomingLength);outgoingDirection=new(outgoingDirection.X/outgoingLength,outgoingDirection.Y/outgoingLength);
  // The signed turn angle is atan2(cross, dot) of the unit directions, and its sign sets the
  // fillet's arc direction.
  var turn=Math.Atan2(incomingDirection.X*outgoingDirection.Y-incomingDirection.Y*outgoingDirection.X,incomingDirection.X*outgoingDirection.X+incomingDirection.Y*outgoingDirection.Y);if(Math.Abs(turn)<1e-7||Math.PI-Math.Abs(turn)<1e-7)throw Bad("A straight continuation or reversing segment has no bounded corner.","UNSUPPORTED_CORNER");
  // A fillet sets back r·tan(|turn|/2) on each side with bulge tan(turn/4); a 90° turn with r=1
  // gives 1 and about 0.414. Each setback must leave more than 1e-7 of its segment.
  double a,b,bulge;if(c.Kind=="fillet"){a=b=c.Radius*Math.Tan(Math.Abs(turn)/2);bulge=Math.Tan(turn/4);}else if(c.Kind=="chamfer"){a=c.IncomingDistance;b=c.OutgoingDistance;bulge=0;}else throw Bad("Unknown corner treatment.");if(!double.IsFinite(a)||!double.IsFinite(b)||a<=0||b<=0||a>=incomingLength-1e-7||b>=outgoingLength-1e-7)throw Bad("Corner size consumes an adjacent segment.","CORNER_OVERLAP");
  // The corner vertex becomes two vertices: the first starts the arc or chamfer line, and the
  // second continues straight.
  incoming[i]=a;outgoing[i]=b;replacement[i]=(new(Along(v.Position,incomingDirection,-a),bulge,0,0),new(Along(v.Position,outgoingDirection,b),0,0,0));
 }
 // Setbacks from both ends of a shared segment must not meet.
 for(int i=0;i<(source.Closed?n:n-1);i++){ cancel?.Invoke();int j=(i+1)%n;if(outgoing[i]+incoming[j]>=Length(Sub(source.Vertices[j].Position,source.Vertices[i].Position))-1e-7)throw Bad("Neighboring corner treatments overlap or consume their shared segment.","CORNER_OVERLAP");}
 // Each treated corner adds one vertex, and the result is validated again.
 var output=new List<PolylineShapeVertex>();var budget=new ContourGeometryBudget344(cancel);for(int i=0;i<n;i++){ cancel?.Invoke();if(replacement.TryGetValue(i,out var pair)){budget.Add(pair.Item1);budget.Add(pair.Item2);output.Add(pair.Item1);output.Add(pair.Item2);}else{budget.Add(source.Vertices[i]);output.Add(source.Vertices[i]);}}var result=new PolylineShape(source.Closed,output.ToArray());Validate(result,cancel);return result;}
}
