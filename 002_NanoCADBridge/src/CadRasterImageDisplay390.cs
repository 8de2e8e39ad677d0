/*
 * Snapshots a raster image's placement, appearance flags and clip state as an anonymous object,
 * and applies optional appearance changes. Apply serializes the snapshot before and after writing
 * the non-null fields. It throws unless each requested field took its value and every other field,
 * including placement and clipping, is unchanged.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;
internal static class CadRasterImageDisplay390{internal static object Read(RasterImage image){double[] Point(Point3d p)=>new[]{p.X,p.Y,p.Z};
double[] Vector(Vector3d v)=>new[]{v.X,v.Y,v.Z};
var orientation=image.Orientation;using var path=image.GetClipBoundary();
return new{position=Point(orientation.Origin),x_axis=Vector(orientation.Xaxis),y_axis=Vector(orientation.Yaxis),show_image=image.ShowImage,is_clipped=image.IsClipped,brightness=image.Brightness,contrast=image.Contrast,fade=image.Fade,image_transparency=image.ImageTransparency,show_unaligned=(image.DisplayOptions&ImageDisplayOptions.ShowUnaligned)!=0,display_options_raw=(int)image.DisplayOptions,clip_boundary_type=image.ClipBoundaryType.ToString(),clip_boundary=path.Cast<Point2d>().Select(p=>new[]{p.X,p.Y}).ToArray(),clip_editing=CadRasterImageClip391.Read(image)};}
internal static void Apply(RasterImage image,RasterImageDisplay390 change){var before=Wire.Element(Read(image));
if(change.Brightness is{} brightness)image.Brightness=(byte)brightness;
if(change.Contrast is{} contrast)image.Contrast=(byte)contrast;
if(change.Fade is{} fade)image.Fade=(byte)fade;
if(change.ShowImage is{} showImage)image.ShowImage=showImage;
if(change.ImageTransparency is{} transparency)image.ImageTransparency=transparency;
// Sets or clears only the ShowUnaligned bit and leaves the other display options as they were.
if(change.ShowUnaligned is{} showUnaligned)image.DisplayOptions=showUnaligned?image.DisplayOptions|ImageDisplayOptions.ShowUnaligned:image.DisplayOptions&~ImageDisplayOptions.ShowUnaligned;
var after=Wire.Element(Read(image));
var requested=new Dictionary<string,System.Text.Json.JsonElement>();
void AddRequested(string name,object? value){if(value is not null)requested.Add(name,Wire.Element(value));}
// Only non-null requests are recorded; each becomes the expected serialized value for its field.
// All other fields must keep their before value, compared as raw JSON text.
AddRequested("brightness",change.Brightness);AddRequested("contrast",change.Contrast);AddRequested("fade",change.Fade);AddRequested("show_image",change.ShowImage);AddRequested("image_transparency",change.ImageTransparency);AddRequested("show_unaligned",change.ShowUnaligned);
// display_options_raw is skipped here because requested flag changes alter it; it is checked below
// with a mask.
foreach(var required in before.EnumerateObject())
{if(required.Name=="display_options_raw")continue;var expected=requested.TryGetValue(required.Name,out var value)?value:required.Value;if(expected.GetRawText()!=after.GetProperty(required.Name).GetRawText())
throw new DomainException("API_EXCEPTION","Native image adjustment did not retain the requested display or unchanged placement/clipping: "+required.Name+".");}
// Masks out only the option bits tied to requested fields; for example, a ShowImage request frees
// the Show bit, so a flip in any other bit still throws.
var changedOptions=(change.ShowImage is null?0:ImageDisplayOptions.Show)|(change.ImageTransparency is null?0:ImageDisplayOptions.Transparent)|(change.ShowUnaligned is null?0:ImageDisplayOptions.ShowUnaligned);
if((before.GetProperty("display_options_raw").GetInt32()&~((int)changedOptions))!=(after.GetProperty("display_options_raw").GetInt32()&~((int)changedOptions)))
throw new DomainException("API_EXCEPTION","Native image adjustment changed an unrequested display option.");}}
