/*
 * Validates and applies a polygon clip, or its removal, on a raster image. Requests arrive in
 * world coordinates, while the image stores its boundary in pixel coordinates. Resolve normalizes
 * and checks the contour before Apply touches the image. Apply then compares
 * CadRasterImageDisplay390 snapshots taken before and after, and throws if anything besides
 * clipping changed or if the stored boundary differs from the request.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;
internal static class CadRasterImageClip391{private static double[] P(Point3d p)=>new[]{p.X,p.Y,p.Z};
private static bool Enabled(RasterImage image)=>(image.DisplayOptions&ImageDisplayOptions.Clip)!=0;
/// <summary>
/// Needs at least four points with first and last exactly equal, so a closed triangle repeats its
/// start point.
/// </summary>
internal static bool Closed(Point2dCollection ring)=>ring.Count>=4&&ring[0].X==ring[^1].X&&ring[0].Y==ring[^1].Y;
/// <summary>
/// A read failure is not rethrown: it becomes a type-and-message reason capped at 1024 characters,
/// and boundary_world stays null.
/// </summary>
internal static object Read(RasterImage image){double[][]? boundary=null;string? error=null;try{Matrix3d to=image.PixelToModelTransform;using var path=image.GetClipBoundary();boundary=path.Cast<Point2d>().Select(p=>P(new Point3d(p.X,p.Y,0).TransformBy(to))).ToArray();}catch(System.Exception ex){error=ex.GetType().Name+": "+ex.Message;if(error.Length>1024)error=error[..1024];}
return new{enabled=Enabled(image),boundary_world=boundary,unavailable_reason=error};}
private static Point3d[] Normalize(Point3d[] points,double tolerance){if(points.Length>1&&points[0].DistanceTo(points[^1])<=tolerance)points=points[..^1];
var vertices=new LinkedList<Point3d>(points);var node=vertices.First;var fruitless=0;
// A vertex is removed when its projection onto the previous-to-next segment lies inside that
// segment and within tolerance of it. For example, (1,0) between (0,0) and (2,0) gives factor 2,
// denominator 4 and distance 0. The ring stops shrinking at three vertices, or after a full lap
// with no removal.
while(vertices.Count>3&&fruitless<vertices.Count){var previous=node!.Previous??vertices.Last!;var next=node.Next??vertices.First!;var segment=next.Value-previous.Value;var denominator=segment.DotProduct(segment);var factor=(node.Value-previous.Value).DotProduct(segment);if(denominator>0&&factor>=0&&factor<=denominator&&node.Value.DistanceTo(previous.Value+segment*(factor/denominator))<=tolerance){vertices.Remove(node);node=previous;fruitless=0;continue;}
node=next;fruitless++;}
return vertices.ToArray();}
internal static Point2d[] Resolve(RasterImage image,SetRasterImageClip391 edit,Action cancel){if(edit.Mode=="clear")return Array.Empty<Point2d>();var to=image.PixelToModelTransform;var from=to.Inverse();var tolerance=Tolerance.Global.EqualPoint;var vertices=Normalize(edit.Boundary.Select(p=>new Point3d(p.X,p.Y,p.Z)).ToArray(),tolerance);
if(vertices.Length<3)throw new DomainException("INVALID_ARGUMENT","The clip polygon requires three distinct image-plane vertices.");
// Each vertex is mapped to pixels and back with Z set to zero; a vertex off the image plane then
// moves beyond tolerance, which is how off-plane input is caught.
var pixels=new List<Point2d>(vertices.Length);foreach(var world in vertices){cancel();var pixel=world.TransformBy(from);var returned=new Point3d(pixel.X,pixel.Y,0).TransformBy(to);if(!double.IsFinite(pixel.X)||!double.IsFinite(pixel.Y)||returned.DistanceTo(world)>tolerance)throw new DomainException("INVALID_ARGUMENT","Every clip vertex must lie on this actual native raster plane; no WCS XY assumption or silent projection is used.");pixels.Add(new(pixel.X,pixel.Y));}
for(var index=0;index<vertices.Length;index++)if(vertices[index].DistanceTo(vertices[(index+1)%vertices.Length])<=tolerance)throw new DomainException("INVALID_ARGUMENT","A clip polygon cannot have zero-length adjacent edges.");
return pixels.ToArray();}
private static bool SamePolygon(Point3d[] expected,Point3d[] actual,double tolerance){expected=Normalize(expected,tolerance);actual=Normalize(actual,tolerance);if(expected.Length!=actual.Length)return false;
// Tries every start vertex in both directions, so a rotated or reversed ring still matches.
for(var offsetIndex=0;offsetIndex<actual.Length;offsetIndex++)foreach(var direction in new[]{1,-1}){var match=true;for(var i=0;i<expected.Length;i++)if(expected[i].DistanceTo(actual[(offsetIndex+direction*i+actual.Length)%actual.Length])>tolerance){match=false;break;}
if(match)return true;}
return false;}
/// <summary>
/// Resolve runs before any mutation, so rejected input leaves the image untouched.
/// </summary>
internal static void Apply(RasterImage image,SetRasterImageClip391 edit,Action cancel){var pixels=Resolve(image,edit,cancel);var before=Wire.Element(CadRasterImageDisplay390.Read(image));cancel();
if(edit.Mode=="clear"){image.SetClipBoundaryToWholeImage();image.DisplayOptions&=~ImageDisplayOptions.Clip;}
else{using var path=new Point2dCollection(pixels);path.Add(pixels[0]);image.SetClipBoundary(ClipBoundaryType.Poly,path);image.DisplayOptions|=ImageDisplayOptions.Clip;}
// Clip-related fields and the raw option bits are excluded here; the raw bits are checked below
// with only the Clip bit masked.
cancel();var after=Wire.Element(CadRasterImageDisplay390.Read(image));foreach(var required in before.EnumerateObject()){if(required.Name is"is_clipped"or"clip_boundary_type"or"clip_boundary"or"clip_editing"or"display_options_raw")continue;if(required.Value.GetRawText()!=after.GetProperty(required.Name).GetRawText())throw new DomainException("API_EXCEPTION","Native raster clipping changed retained placement or appearance: "+required.Name+".");}
const int displayMask=~((int)ImageDisplayOptions.Clip);
if((before.GetProperty("display_options_raw").GetInt32()&displayMask)!=(after.GetProperty("display_options_raw").GetInt32()&displayMask)||Enabled(image)!=(edit.Mode=="polygon"))throw new DomainException("API_EXCEPTION","Native raster clipping changed an unrequested display option or did not retain the requested clip enable flag.");
// Reads the stored boundary back into world coordinates and compares it with the original,
// unnormalized request.
if(edit.Mode=="polygon"){using var actual=image.GetClipBoundary();var to=image.PixelToModelTransform;if(!Closed(actual)||!SamePolygon(edit.Boundary.Select(p=>new Point3d(p.X,p.Y,p.Z)).ToArray(),actual.Cast<Point2d>().Select(p=>new Point3d(p.X,p.Y,0).TransformBy(to)).ToArray(),Tolerance.Global.EqualPoint))throw new DomainException("API_EXCEPTION","Native clip boundary differs from the requested WCS contour; refresh the actual native image before dependent work.");}}}
