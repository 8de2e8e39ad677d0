/*
 * Validates, previews and applies edits to a native dimension's display settings or defining
 * geometry, then uses readback to confirm that nothing else changed. Resolve checks the entity and
 * the request. Preview runs the edit on a bound clone and then confirms that the resident source
 * still reads back identically. Apply runs the edit on the real entity and collects warnings. Run
 * is the shared core: it captures a State snapshot, patches a copy of the style snapshot with each
 * requested value, performs the edit, and compares every captured aspect, throwing
 * NATIVE_DIMENSION_MISMATCH on any difference that was not requested. The cancel callback runs
 * between native reads throughout.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Security.Cryptography;using System.Text;
using System.Text.Json;using System.Text.Json.Nodes;using Teigha.Colors;using Teigha.DatabaseServices;using Teigha.Geometry;using Teigha.Runtime;
using NanoCAD.Contracts;
namespace NanoCADBridge {
internal static class CadDimensionEditing341 {
/// <summary>
/// Apply appends this text to the caller's warning list after every successful edit, whenever a
/// list is supplied.
/// </summary>
internal const string Warning="Native dimension editing does not drive CAD source geometry or create automatic associations. Automatic label placement may reflow; existing explicit text can mask display settings. Explicit/inherited override behavior after later style changes is not certified. Recovery/Undo is not guaranteed.";
/// <summary>
/// Raises a DomainException carrying the given code when the condition fails; the checks below rely
/// on it instead of returning a status.
/// </summary>
static void Need(bool condition,string message,string code="NATIVE_DIMENSION_MISMATCH")
{if(!condition)throw new DomainException(code,message);}
/// <summary>
/// A null ObjectId maps to JSON null, so absent references such as a missing extension dictionary
/// still appear in the snapshot with a stable shape.
/// </summary>
static string? Id(ObjectId id)=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString());
static double[] Point(Point3d p)=>new[]{p.X,p.Y,p.Z};
/// <summary>
/// Compares serialized text, so it is sensitive to property order and number formatting; both sides
/// must come from the same serializer for a match.
/// </summary>
static bool Exact(JsonElement a,JsonElement b)=>a.GetRawText()==b.GetRawText();
/// <summary>
/// Raises DIMENSION_DISPLAY_UNAVAILABLE on NaN or infinity, which TryReadDisplay turns into an
/// "unavailable" message instead of a failure.
/// </summary>
static double Finite(double n)=>double.IsFinite(n)?n:throw new DomainException("DIMENSION_DISPLAY_UNAVAILABLE","A native display value is nonfinite.");
/// <summary>
/// Reads the per-entity DIM values as they are stored; the units marker records that no conversion
/// between measurement and display units is applied.
/// </summary>
internal static object ReadDisplay(Dimension d)=>new{linear_factor=Finite(d.Dimlfac),linear_unit_format=d.Dimlunit,angular_unit_format=d.Dimaunit,rounding=Finite(d.Dimrnd),linear_zero_suppression=d.Dimzin,angular_zero_suppression=d.Dimazin,primary_template=d.Dimpost,alternate_enabled=d.Dimalt,alternate_factor=Finite(d.Dimaltf),alternate_unit_format=d.Dimaltu,alternate_precision=d.Dimaltd,alternate_rounding=Finite(d.Dimaltrnd),alternate_zero_suppression=d.Dimaltz,alternate_template=d.Dimapost,extension_offset=Finite(d.Dimexo),extension_beyond=Finite(d.Dimexe),text_gap=Finite(d.Dimgap),suppress_extension1=d.Dimse1,suppress_extension2=d.Dimse2,suppress_dimension1=d.Dimsd1,suppress_dimension2=d.Dimsd2,text_movement=d.Dimtmove,automatic_text_position=d.UsingDefaultTextPosition,units="native_DIM_variables_no_implicit_conversion_measurement_separate"};
/// <summary>
/// Returns either the display object or a reason it is unavailable, never both. Nonfinite values,
/// an oversized response and native Teigha errors become messages; any other exception, including
/// cancellation, propagates.
/// </summary>
internal static (object? value,string? unavailable) TryReadDisplay(Dimension d,Action cancel){cancel();try{var value=ReadDisplay(d);new ModelInventoryBudget(cancel).Add(value);cancel();return(value,null);}catch(DomainException e)when(e.Error.code is "DIMENSION_DISPLAY_UNAVAILABLE"or"RESPONSE_LIMIT_EXCEEDED"){return(null,e.Error.message);}catch(Teigha.Runtime.Exception e){return(null,"Native dimension display is unavailable: "+e.ErrorStatus);}}
/// <summary>
/// Captures the owned metadata and rejects owned entries with reactors. It then serializes root
/// properties, colour, transparency and XData into one JSON element, charging the XData to a budget
/// as it is read and the whole root to a fresh budget. The XData buffer is disposed even if
/// serialization or a budget check throws.
/// </summary>
static System.Text.Json.JsonElement Metadata(Dimension d,Teigha.DatabaseServices.Transaction tr,Action cancel){System.Text.Json.JsonElement ergonomic=NativeOwnedMetadata.Capture(d,tr,cancel);foreach(System.Text.Json.JsonElement owned in ergonomic.EnumerateArray()){cancel();System.Text.Json.JsonElement common=owned.GetProperty("common");Need(common.GetProperty("reactors").GetArrayLength()==0,"Owned dimension dependency data requires its owning adapter.","UNSUPPORTED_DIMENSION_CONTENT");}ResultBuffer? buffer=d.XData;ModelInventoryBudget budget=new ModelInventoryBudget(cancel);try{using Teigha.Colors.Color color=d.Color;var root=new{objectId=Id(d.ObjectId),ownerId=Id(d.OwnerId),layerId=Id(d.LayerId),visible=d.Visible,color=new{method=color.ColorMethod.ToString(),index=color.ColorIndex,red=color.Red,green=color.Green,blue=color.Blue,hasColorName=color.HasColorName,name=color.ColorName,book=color.BookName},linetypeId=Id(d.LinetypeId),linetypeScale=d.LinetypeScale,lineWeight=(int)d.LineWeight,transparency=new{alpha=d.Transparency.Alpha,isByAlpha=d.Transparency.IsByAlpha,isByLayer=d.Transparency.IsByLayer,isByBlock=d.Transparency.IsByBlock},extensionDictionaryId=Id(d.ExtensionDictionary),xdata=buffer is null?null:NativeOwnedMetadata.Buffer(buffer,cancel,budget.Add,"buffer"),owned=ergonomic};new ModelInventoryBudget(cancel).Add(root);return Wire.Element(root);}finally{buffer?.Dispose();}}
/// <summary>
/// Reads the effective style values from a detached copy that GetDimstyleData returns. The exact
/// type and the null ObjectId check confirm that the copy is not a database-resident record before
/// it is read. Every property goes through und, so cancellation is checked before and after each
/// native call. The result has a fixed layout (scalars, variables, ids, colors, lineweights), which
/// Display patches by name and Run compares against the fresh readback.
/// </summary>
static System.Text.Json.JsonElement Style(Dimension d,Database db,Teigha.DatabaseServices.Transaction tr,Action cancel){cancel();using DimStyleTableRecord data=d.GetDimstyleData();Need(data is not null&&data.GetType()==typeof(DimStyleTableRecord)&&data.ObjectId.IsNull,"Dimension.GetDimstyleData did not return an exact detached record.","UNSAFE_NATIVE_CLONE");var v=new DimensionVariables{dimadec=und(()=>data.Dimadec),dimalt=und(()=>data.Dimalt),dimaltd=und(()=>data.Dimaltd),dimaltf=und(()=>data.Dimaltf),dimaltrnd=und(()=>data.Dimaltrnd),dimalttd=und(()=>data.Dimalttd),dimalttz=und(()=>data.Dimalttz),dimaltu=und(()=>data.Dimaltu),dimaltz=und(()=>data.Dimaltz),dimapost=und(()=>data.Dimapost),dimarcsym=und(()=>data.Dimarcsym),dimatfit=und(()=>data.Dimatfit),dimaunit=und(()=>data.Dimaunit),dimazin=und(()=>data.Dimazin),dimcen=und(()=>data.Dimcen),dimdec=und(()=>data.Dimdec),dimdle=und(()=>data.Dimdle),dimdli=und(()=>data.Dimdli),dimdsep=und(()=>data.Dimdsep),dimexe=und(()=>data.Dimexe),dimexo=und(()=>data.Dimexo),dimfrac=und(()=>data.Dimfrac),dimfxlen=und(()=>data.Dimfxlen),dimfxlenon=und(()=>data.DimfxlenOn),dimgap=und(()=>data.Dimgap),dimjogang=und(()=>data.Dimjogang),dimjust=und(()=>data.Dimjust),dimlfac=und(()=>data.Dimlfac),dimlim=und(()=>data.Dimlim),dimlunit=und(()=>data.Dimlunit),dimpost=und(()=>data.Dimpost),dimrnd=und(()=>data.Dimrnd),dimsah=und(()=>data.Dimsah),dimsd1=und(()=>data.Dimsd1),dimsd2=und(()=>data.Dimsd2),dimse1=und(()=>data.Dimse1),dimse2=und(()=>data.Dimse2),dimsoxd=und(()=>data.Dimsoxd),dimtad=und(()=>data.Dimtad),dimtdec=und(()=>data.Dimtdec),dimtfac=und(()=>data.Dimtfac),dimtfill=und(()=>data.Dimtfill),dimtih=und(()=>data.Dimtih),dimtix=und(()=>data.Dimtix),dimtm=und(()=>data.Dimtm),dimtmove=und(()=>data.Dimtmove),dimtofl=und(()=>data.Dimtofl),dimtoh=und(()=>data.Dimtoh),dimtol=und(()=>data.Dimtol),dimtolj=und(()=>data.Dimtolj),dimtp=und(()=>data.Dimtp),dimtsz=und(()=>data.Dimtsz),dimtvp=und(()=>data.Dimtvp),dimtzin=und(()=>data.Dimtzin),dimupt=und(()=>data.Dimupt),dimzin=und(()=>data.Dimzin)};var e=Wire.Element(new{dimscale=und(()=>data.Dimscale),dimtxt=und(()=>data.Dimtxt),dimasz=und(()=>data.Dimasz),variables=v,ids=new{dimblk=Id(und(()=>data.Dimblk)),dimblk1=Id(und(()=>data.Dimblk1)),dimblk2=Id(und(()=>data.Dimblk2)),dimldrblk=Id(und(()=>data.Dimldrblk)),dimltex1=Id(und(()=>data.Dimltex1)),dimltex2=Id(und(()=>data.Dimltex2)),dimltype=Id(und(()=>data.Dimltype)),dimtxsty=Id(und(()=>data.Dimtxsty))},colors=new{dimclrd=und(()=>Col(data.Dimclrd)),dimclre=und(()=>Col(data.Dimclre)),dimclrt=und(()=>Col(data.Dimclrt)),dimtfillclr=und(()=>Col(data.Dimtfillclr))},lineweights=new{dimlwd=(int)und(()=>data.Dimlwd),dimlwe=(int)und(()=>data.Dimlwe)}});new ModelInventoryBudget(cancel).Add(e);return e;
// Col disposes each returned Color once it has been read; und wraps a single native getter between
// two cancel checks.
object Col(Color c){using(c){var m=c.ColorMethod;return new{method=m.ToString(),index=c.ColorIndex,red=c.Red,green=c.Green,blue=c.Blue,hasColorName=c.HasColorName,name=c.ColorName,book=c.BookName};}}T und<T>(Func<T> native){cancel();T value=native();cancel();return value;}}

/// <summary>
/// Exposes the same style snapshot that Run uses, so external callers get output identical to what
/// edit verification compares.
/// </summary>
internal static System.Text.Json.JsonElement RetainedStyleSnapshot(Dimension dimension,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Action cancel)=>Style(dimension,db,tr,cancel);

/// <summary>
/// Everything a native edit must leave unchanged or must change only as requested; Run captures it
/// before the edit and compares it field by field afterwards.
/// </summary>
sealed record State(System.Text.Json.JsonElement Metadata,System.Text.Json.JsonElement Style,System.Text.Json.JsonElement Definition,ObjectId StyleId,Vector3d Normal,double Elevation,string Text,double TextRotation,int Movement,bool Automatic,Point3d TextPosition,System.Text.Json.JsonElement NativeDetails);
/// <summary>
/// When metadata is false, Metadata stays as the default JsonElement and must not be compared; Run
/// skips the metadata check in that case.
/// </summary>
static State Capture(Dimension d,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Action cancel,bool metadata)=>new(metadata?Metadata(d,tr,cancel):default,Style(d,db,tr,cancel),Wire.Element(DimensionGeometryReader.Definition(d)),d.DimensionStyle,d.Normal,d.Elevation,d.DimensionText,d.TextRotation,d.Dimtmove,d.UsingDefaultTextPosition,d.TextPosition,CadExtendedDimensions356.Controls(d,true));
/// <summary>
/// Rejects any source this route cannot edit safely; every check throws rather than returning.
/// </summary>
static void Source(Entity source,Teigha.DatabaseServices.Transaction tr,Action cancel)
{cancel();
// Only the exact subtypes that DimensionGeometryReader reports as supported pass, so derived or
// custom dimension classes are refused.
Need(source is Dimension&&DimensionGeometryReader.Supported(source.GetType()),"Use one of the nine exact ordinary native dimension kinds.","UNSUPPORTED_DIMENSION_CONTENT");
var d=(Dimension)source;
using ObjectIdCollection reactors=d.GetPersistentReactorIds();
// Fields, persistent reactors and an annotative state of True each cause a refusal. These checks
// use the dimension's own reactor list, while owned objects are checked inside Metadata.
Need(!d.HasFields&&reactors.Count==0&&d.Annotative!=AnnotativeStates.True,"Associated, field-bearing or contextual dimensions need their owning adapter.","UNSUPPORTED_DIMENSION_CONTENT");
Need(!d.DimensionStyle.IsNull&&d.DimensionStyle.IsValid&&!d.DimensionStyle.IsErased,"Dimension style is unavailable.","DIMENSION_STYLE_UNAVAILABLE");
// The style must be exactly a DimStyleTableRecord and must not be dependent, so styles that are
// not local to this database are refused.
var style=tr.GetObject(d.DimensionStyle,OpenMode.ForRead);Need(style.GetType()==typeof(DimStyleTableRecord)&&!((DimStyleTableRecord)style).IsDependent,"Use a native local dimension style.","DIMENSION_STYLE_UNAVAILABLE");
// Called for its checks only: it throws if an owned object has reactors or if the capture exceeds
// its budget. The returned element is discarded.
Metadata(d,tr,cancel);}
/// <summary>
/// Collects every character the requested display would add to the rendered text, then checks it
/// against the dimension's text style font. Only display edits are checked. Prefix and suffix
/// values are concatenated; for example, primary_prefix "R" and primary_suffix " mm" give "R mm".
/// </summary>
static void Fonts(Dimension d,EditSpec edit,Teigha.DatabaseServices.Transaction tr,Action cancel,List<string>? warnings){if(edit is not DimensionDisplayEdit341 display)return;var text="";foreach(var p in display.Properties.EnumerateObject())if(p.Name.EndsWith("_prefix",StringComparison.Ordinal)||p.Name.EndsWith("_suffix",StringComparison.Ordinal))text+=p.Value.GetString();
// Angular unit formats add symbol characters only for the two angular dimension subtypes; codes 0,
// 1 and 4 map to the strings shown, and any other code adds nothing.
if(d is LineAngularDimension2||d is Point3AngularDimension)if(display.Properties.TryGetProperty("angular_unit_format",out var angle))text+=angle.GetInt32() switch{0=>"°",1=>"°'\"",4=>"NSEW°'\"",_=>""};
// Linear formats 3 and 4 and alternate formats 3, 4 and 6 add the foot and inch marks.
if(display.Properties.TryGetProperty("linear_unit_format",out var linear)&&linear.GetInt32() is 3 or 4)text+="'\"";
if(display.Properties.TryGetProperty("alternate_unit_format",out var alternate)&&alternate.GetInt32() is 3 or 4 or 6)text+="'\"";
// Any unit-format request adds a visual-review warning, even when no extra characters were
// collected.
if(display.Properties.TryGetProperty("angular_unit_format",out _)||display.Properties.TryGetProperty("linear_unit_format",out _)||display.Properties.TryGetProperty("alternate_unit_format",out _))warnings?.Add("DIMENSION_NOTATION_VISUAL_REVIEW: Some generated engineering symbols and retained inline font runs cannot be completely verified automatically; inspect the rendered dimensions.");
// SHX, big-font and typeface-less styles cannot be checked by FontCoverage, so a warning replaces
// the check. Only the FONT_CHECK_UNAVAILABLE failure becomes a warning; any other coverage error
// propagates and stops the edit.
if(text.Length==0)return;cancel();var style=FontCoverage.DimensionStyle(d);var record=(TextStyleTableRecord)tr.GetObject(style,OpenMode.ForRead);if(record.IsShapeFile||!string.IsNullOrEmpty(record.BigFontFileName)||string.IsNullOrWhiteSpace(record.Font.TypeFace)){warnings?.Add("FONT_CHECK_UNAVAILABLE: Native SHX/big-font glyphs for requested dimension affixes/notation need visual review.");return;}try{FontCoverage.Require(tr,style,text);}catch(DomainException e)when(e.Error.code=="FONT_CHECK_UNAVAILABLE")
{warnings?.Add("FONT_CHECK_UNAVAILABLE: Requested dimension affixes/notation could not be completely verified; inspect actual rendered text.");}cancel();}
/// <summary>
/// Runs every precondition without modifying anything; Preview and Apply both call it first.
/// </summary>
internal static void Resolve(Entity source,EditSpec edit,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Action cancel)
{using var bound=CadNativeDimensionBinding357.Bind(source);source=bound.Value;
// The type name is compared literally, so dimension_kind must equal the runtime class name, for
// example "RotatedDimension".
Source(source,tr,cancel);var d=(Dimension)source;if(edit is DimensionDefinitionEdit341 def){Need(d.GetType().Name==def.DimensionKind,"dimension_kind differs from the actual native subtype.","PRECONDITION_FAILED");
// Definition edits require the exact world Z normal and zero elevation; a tilted or raised plane
// is refused rather than reprojected.
Need(d.Normal==Vector3d.ZAxis&&d.Elevation==0,"Definition editing retains an ordinary WCS XY/Z0 plane.","UNSUPPORTED_DIMENSION_CONTENT");
// A diametric dimension passes only with automatic text placement or DIMTMOVE 2.
Need(d is not DiametricDimension||d.UsingDefaultTextPosition||d.Dimtmove==2,"Manual diametric DIMTMOVE0/1 remains outside this route.","UNSUPPORTED_DIMENSION_CONTENT");
// The caller must echo the current definition, so an edit based on stale geometry fails with
// PRECONDITION_FAILED.
Need(SameDefinition(def.ExpectedDefinition,Wire.Element(DimensionGeometryReader.Definition(d))),"Read the complete current geometry.definition before editing its anchors.","PRECONDITION_FAILED");}
else Need(edit is DimensionDisplayEdit341,"Unknown native dimension editing operation.","INVALID_ARGUMENT");
// A full capture proves that metadata and style can be read within budget. Fonts is given no
// warning list, so at this stage only hard font failures stop the request.
Capture(d,db,tr,cancel,true);Fonts(d,edit,tr,cancel,null);}
/// <summary>
/// Runs the edit on a clone and then proves the resident dimension still reads back identically.
/// </summary>
internal static void Preview(Entity source,EditSpec edit,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Action cancel)
{using var bound=CadNativeDimensionBinding357.Bind(source);source=bound.Value;
// The clone is edited without regeneration and without a metadata comparison, so preview checks
// style, geometry and controls but not owned metadata.
Resolve(source,edit,db,tr,cancel);var original=(Dimension)source;var before=Capture(original,db,tr,cancel,true);using(var clone=CadNativeDimensionBinding357.Clone(original)){using var item=CadNativeDimensionBinding357.Bind(clone);Run((Dimension)item.Value,edit,db,tr,cancel,false,false,null);
// The original's metadata, style and definition are captured again and compared with the
// pre-preview snapshot; any drift means the clone shared state with its source.
Need(Exact(before.Metadata,Metadata(original,tr,cancel))&&Exact(before.Style,Style(original,db,tr,cancel))&&SameDefinition(before.Definition,Wire.Element(DimensionGeometryReader.Definition(original))),"Dimension preview changed its resident source.","NATIVE_DIMENSION_MISMATCH");}}
/// <summary>
/// Edits the real entity; warnings collects font, layout and normalization notices plus the general
/// Warning text, and regenerate controls whether the dimension block is rebuilt.
/// </summary>
internal static void Apply(Entity source,EditSpec edit,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Action cancel,bool regenerate,List<string>? warnings=null)
{using var bound=CadNativeDimensionBinding357.Bind(source);source=bound.Value;
// Fonts runs before Run, so font warnings are recorded even if the later readback checks throw.
Resolve(source,edit,db,tr,cancel);Fonts((Dimension)source,edit,tr,cancel,warnings);Run((Dimension)source,edit,db,tr,cancel,regenerate,true,warnings);if(warnings is not null)warnings.Add(Warning);}
/// <summary>
/// Maps a request property name to its lowercase key in the style snapshot's variables object; only
/// the 19 names with a direct DIM variable are listed, and the prefix and suffix pairs are handled
/// separately.
/// </summary>
static string NativeField(string name)=>name switch{"linear_factor"=>"dimlfac","linear_unit_format"=>"dimlunit","angular_unit_format"=>"dimaunit","rounding"=>"dimrnd","linear_zero_suppression"=>"dimzin","angular_zero_suppression"=>"dimazin","alternate_enabled"=>"dimalt","alternate_factor"=>"dimaltf","alternate_unit_format"=>"dimaltu","alternate_precision"=>"dimaltd","alternate_rounding"=>"dimaltrnd","alternate_zero_suppression"=>"dimaltz","extension_offset"=>"dimexo","extension_beyond"=>"dimexe","text_gap"=>"dimgap","suppress_extension1"=>"dimse1","suppress_extension2"=>"dimse2","suppress_dimension1"=>"dimsd1","suppress_dimension2"=>"dimsd2",_=>throw new DomainException("INVALID_ARGUMENT","Unknown display field.")};
/// <summary>
/// Writes each requested value to the entity and records the same value in expected, so the
/// following style readback must match the request exactly while every other variable keeps its
/// captured value.
/// </summary>
static void Display(Dimension d,DimensionDisplayEdit341 edit,JsonObject expected,Action cancel)
{foreach(var p in edit.Properties.EnumerateObject()){cancel();var v=p.Value;
// The expected value comes from NativeDisplayValue rather than the raw JSON, so the comparison
// uses the value as the native style stores it.
if(!p.Name.EndsWith("_prefix",StringComparison.Ordinal)&&!p.Name.EndsWith("_suffix",StringComparison.Ordinal)){switch(p.Name){case "linear_factor":d.Dimlfac=v.GetDouble();break;case "linear_unit_format":d.Dimlunit=v.GetInt32();break;case "angular_unit_format":d.Dimaunit=v.GetInt32();break;case "rounding":d.Dimrnd=v.GetDouble();break;case "linear_zero_suppression":d.Dimzin=v.GetInt32();break;case "angular_zero_suppression":d.Dimazin=v.GetInt32();break;case "alternate_enabled":d.Dimalt=v.GetBoolean();break;case "alternate_factor":d.Dimaltf=v.GetDouble();break;case "alternate_unit_format":d.Dimaltu=v.GetInt32();break;case "alternate_precision":d.Dimaltd=v.GetInt32();break;case "alternate_rounding":d.Dimaltrnd=v.GetDouble();break;case "alternate_zero_suppression":d.Dimaltz=v.GetInt32();break;case "extension_offset":d.Dimexo=v.GetDouble();break;case "extension_beyond":d.Dimexe=v.GetDouble();break;case "text_gap":d.Dimgap=v.GetDouble();break;case "suppress_extension1":d.Dimse1=v.GetBoolean();break;case "suppress_extension2":d.Dimse2=v.GetBoolean();break;case "suppress_dimension1":d.Dimsd1=v.GetBoolean();break;case "suppress_dimension2":d.Dimsd2=v.GetBoolean();break;default:throw new DomainException("INVALID_ARGUMENT","Unknown dimension display field.");}expected["variables"]![NativeField(p.Name)]=JsonSerializer.SerializeToNode(DimensionEditingValidation341.NativeDisplayValue(p.Name,v),Wire.Json);}}
// The prefix and the suffix are joined around the "<>" measured-value marker, for example "R" and
// " mm" give "R<> mm". A prefix requires its matching suffix property, because GetProperty throws
// when it is absent.
if(edit.Properties.TryGetProperty("primary_prefix",out var pre)){cancel();var post=pre.GetString()+"<>"+edit.Properties.GetProperty("primary_suffix").GetString();d.Dimpost=post;expected["variables"]!["dimpost"]=post;}
if(edit.Properties.TryGetProperty("alternate_prefix",out var apre)){cancel();var post=apre.GetString()+"<>"+edit.Properties.GetProperty("alternate_suffix").GetString();d.Dimapost=post;expected["variables"]!["dimapost"]=post;}}
/// <summary>
/// Writes the requested defining points and scalars onto the matching subtype; names missing from
/// value cause GetProperty to throw before any later setter runs.
/// </summary>
static void Definition(Dimension d,System.Text.Json.JsonElement value,Action cancel)
{Point3d P(string name){cancel();var a=value.GetProperty(name);return new Point3d(a[0].GetDouble(),a[1].GetDouble(),a[2].GetDouble());}
// The type tests run in order and the first match wins; subtypes outside these seven go to
// CadExtendedDimensions356, and anything else is refused.
if(d is AlignedDimension a){a.XLine1Point=P("xline1_point");a.XLine2Point=P("xline2_point");a.DimLinePoint=P("dimline_point");}
else if(d is RotatedDimension r){r.XLine1Point=P("xline1_point");r.XLine2Point=P("xline2_point");r.Rotation=value.GetProperty("rotation").GetDouble();r.DimLinePoint=P("dimline_point");}
else if(d is RadialDimension rad){rad.Center=P("center");rad.ChordPoint=P("chord_point");rad.LeaderLength=value.GetProperty("leader_length").GetDouble();}
else if(d is DiametricDimension dia){dia.ChordPoint=P("chord_point");dia.FarChordPoint=P("far_chord_point");dia.LeaderLength=value.GetProperty("leader_length").GetDouble();}
else if(d is LineAngularDimension2 l){l.XLine1Start=P("xline1_start");l.XLine1End=P("xline1_end");l.XLine2Start=P("xline2_start");l.XLine2End=P("xline2_end");l.ArcPoint=P("arc_point");}
else if(d is Point3AngularDimension t){t.CenterPoint=P("center_point");t.XLine1Point=P("xline1_point");t.XLine2Point=P("xline2_point");t.ArcPoint=P("arc_point");}
else if(d is OrdinateDimension o){o.Origin=P("origin");o.DefiningPoint=P("defining_point");o.LeaderEndPoint=P("leader_end_point");o.UsingXAxis=value.GetProperty("using_x_axis").GetBoolean();}
else if(CadExtendedDimensions356.Supported(d.GetType())){CadExtendedDimensions356.SetDefinition(d,value,cancel);}
else throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT","Unsupported native subtype.");
// A final cancel check follows the last native setter.
cancel();}
internal static bool SameDefinition(System.Text.Json.JsonElement expected,System.Text.Json.JsonElement actual)=>DimensionEditingValidation341.SameDefinition(expected,actual);
/// <summary>
/// Two absent values count as equal; a present value never equals an absent one. Otherwise the raw
/// text must match character for character.
/// </summary>
internal static bool MetadataEquivalent(JsonElement? first,JsonElement? second)=>(first is null)==(second is null)&&(first is null||first.Value.GetRawText()==second!.Value.GetRawText());
/// <summary>
/// Returns the upper-case hex SHA-256 of the value's UTF-8 raw text, or null when the value is
/// absent, so diagnostics show that a value changed without revealing it.
/// </summary>
static string? Fingerprint(JsonElement? value,ref MetadataScan scan)
{scan.Cancel();if(value is null)return null;byte[] unicode=Encoding.UTF8.GetBytes(value.Value.GetRawText());scan.Cancel();string hash=Convert.ToHexString(SHA256.HashData(unicode));scan.Cancel();return hash;}
/// <summary>
/// Counts every mismatch, but lists it only while the running byte total stays at or below 8192.
/// Bytes starts at 1024, so roughly 7168 bytes of entries fit; with 200-byte entries (201 counted
/// with the separator), 35 are listed and the rest are reported as omitted.
/// </summary>
static void AddMismatch(string path,JsonElement? first,JsonElement? second,ref MetadataScan scan,ref MetadataComparison comparison)
{scan.Cancel();if(MetadataEquivalent(first,second))return;var item=new MetadataFingerprint(path,Fingerprint(first,ref scan),Fingerprint(second,ref scan));int length=JsonSerializer.SerializeToUtf8Bytes(item,Wire.Json).Length+1;comparison.Different++;if((long)comparison.Bytes+length<=8192){comparison.Fields.Add(item);comparison.Bytes+=length;}}
/// <summary>
/// Records a mismatch at this path and then descends, so a changed leaf also records each changed
/// ancestor. Nodes of different JSON kinds are recorded once without descending.
/// </summary>
static void Compare(string path,JsonElement? first,JsonElement? second,ref MetadataScan scan,ref MetadataComparison comparison)
{scan.Cancel();if(MetadataEquivalent(first,second))return;AddMismatch(path,first,second,ref scan,ref comparison);if(first is not null&&second is not null&&first.Value.ValueKind==second.Value.ValueKind)
{if(first.Value.ValueKind==JsonValueKind.Object)
{foreach(var property in first.Value.EnumerateObject())
{scan.Cancel();Compare(path+"/"+property.Name,property.Value,second.Value.TryGetProperty(property.Name,out var other)?other:null,ref scan,ref comparison);}
// Second pass: properties present only in after are compared against null, so added keys are
// listed as well as removed ones.
foreach(var property in second.Value.EnumerateObject())
{scan.Cancel();if(!first.Value.TryGetProperty(property.Name,out _))Compare(path+"/"+property.Name,null,property.Value,ref scan,ref comparison);}}
else if(first.Value.ValueKind==JsonValueKind.Array)
{int count=Math.Max(first.Value.GetArrayLength(),second.Value.GetArrayLength());for(int i=0;i<count;i++)
{scan.Cancel();Compare(path+"/"+i,i<first.Value.GetArrayLength()?first.Value[i]:null,i<second.Value.GetArrayLength()?second.Value[i]:null,ref scan,ref comparison);}}}}
/// <summary>
/// Builds the diagnostic payload attached to a metadata mismatch; it never throws except for
/// cancellation, returning an "unavailable" object instead.
/// </summary>
static object MetadataDetails(JsonElement before,JsonElement after,Action cancel)
{var scan=new MetadataScan{Cancel=cancel};var comparison=new MetadataComparison{Different=0,Bytes=1024,Fields=new List<MetadataFingerprint>()};
// A payload whose serialized size exceeds 32768 bytes is replaced entirely instead of being
// truncated, so no partial list is reported as complete.
try{Compare("/metadata",before,after,ref scan,ref comparison);var result=new{rule="completed_dimension_metadata_component_fingerprints_only",differenceCount=comparison.Different,fields=comparison.Fields.ToArray(),omitted=comparison.Different-comparison.Fields.Count,xdataDiagnostics=CadDimensionMetadataDiagnostics358.XData(before,after,scan.Cancel)};return JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length<=32768?result:new{unavailable="Captured metadata diagnostics exceed their byte budget; no complete changed-field list is claimed."};}
catch(OperationCanceledException){throw;}
catch(System.Exception e){return new{unavailable="Captured metadata diagnostics unavailable: "+e.GetType().Name};}}
/// <summary>
/// Shared edit-and-verify core. regenerate rebuilds the dimension block before the checks, metadata
/// enables the owned and root metadata comparison, and warnings may be null.
/// </summary>
static void Run(Dimension d,EditSpec edit,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Action cancel,bool regenerate,bool metadata,List<string>? warnings)
{cancel();var before=Capture(d,db,tr,cancel,metadata);
// Removes the placement-only keys (dimension line, arc point, leader end and leader length),
// leaving the measured references that a display edit must not move.
JsonElement Measured(JsonElement definition)=>Wire.Element(definition.EnumerateObject().Where(i=>i.Name is not ("dimline_point"or"arc_point"or"leader_end_point"or"leader_length")).ToDictionary(r=>r.Name,s=>s.Value.Clone()));
// A mutable copy of the pre-edit style; Display patches it, and the result is the exact style the
// readback must produce.
var expected=JsonNode.Parse(before.Style.GetRawText())!.AsObject();
// A definition edit leaves expected untouched, so every style variable must read back unchanged.
if(edit is DimensionDisplayEdit341 display)Display(d,display,expected,cancel);else Definition(d,((DimensionDefinitionEdit341)edit).Definition,cancel);
// Rebuilding the block here lets the checks below observe any layout the native engine produces.
if(regenerate){cancel();d.RecomputeDimensionBlock(true);d.RecordGraphicsModified(true);cancel();}
// The extended controls read before the edit must come back byte-identical.
Need(Exact(before.NativeDetails,CadExtendedDimensions356.Controls(d,true)),"Native editing changed unrequested stored arc partial/leader/symbol controls.","NATIVE_DIMENSION_MISMATCH");
Need(Exact(Wire.Element(expected),Style(d,db,tr,cancel)),"Native dimension style readback changed a requested or retained effective field.","NATIVE_DIMENSION_MISMATCH");
// Style id, plane, literal text, text rotation and text-movement policy must all read back exactly
// as captured; floating values are compared without tolerance.
Need(d.DimensionStyle==before.StyleId&&d.Normal==before.Normal&&d.Elevation==before.Elevation&&d.DimensionText==before.Text&&d.TextRotation==before.TextRotation&&d.Dimtmove==before.Movement&&d.UsingDefaultTextPosition==before.Automatic,"Native edit changed retained style, plane, literal text override or text movement policy.","NATIVE_DIMENSION_MISMATCH");
// Only manual text anchors are pinned, within 1e-8 drawing units; automatic positions may move
// with the layout.
if(!before.Automatic)Need(d.TextPosition.DistanceTo(before.TextPosition)<=1e-8,"Native edit moved the retained manual text anchor.","NATIVE_DIMENSION_MISMATCH");
var after=Wire.Element(DimensionGeometryReader.Definition(d));
// SameDefinition from DimensionEditingValidation341 decides whether the readback still matches the
// request; exact equality is checked later only to choose a warning.
if(edit is DimensionDefinitionEdit341 requested)Need(SameDefinition(requested.Definition,after),"Native dimension edit changed specified defining references or physical dimension placement.","NATIVE_DIMENSION_MISMATCH");
// Display edits allow the metadata changes that CadDimensionDStyleXData349 accepts for the
// requested properties; definition edits need exact equality, unless a regenerated edit only added
// XData that DimensionAddedXData358 accepts, which becomes a warning.
if(metadata){var afterMetadata=Metadata(d,tr,cancel);bool same=edit is DimensionDisplayEdit341 displayEdit?CadDimensionDStyleXData349.MetadataPreserved(before.Metadata,afterMetadata,displayEdit.Properties,cancel):Exact(before.Metadata,afterMetadata);JsonElement removedXData=default;if(!same&&regenerate&&edit is DimensionDefinitionEdit341&&DimensionAddedXData358.MetadataPreserved(before.Metadata,afterMetadata,cancel,out removedXData)){same=true;if(warnings is not null)DimensionAddedXDataWarning358.Append(warnings,d.Handle.ToString(),removedXData,cancel);}if(!same)throw new DomainException("NATIVE_DIMENSION_MISMATCH","Native dimension edit changed unrelated root or owned metadata.",false,MetadataDetails(before.Metadata,afterMetadata,cancel));}
// A readback that passed SameDefinition but is not byte-identical means the native engine moved a
// stored point; it is reported, not refused.
if(edit is DimensionDefinitionEdit341 definition){if(!Exact(definition.Definition,after))warnings?.Add("DIMENSION_PLACEMENT_NORMALIZED: Native readback normalized the stored point along the same physical dimension line/arc; defining references and physical offset/radius/sector remain.");}
else{Need(Exact(Measured(before.Definition),Measured(after)),"Display editing changed a measured native dimension reference.","NATIVE_DIMENSION_MISMATCH");if(!Exact(before.Definition,after))warnings?.Add("DIMENSION_AUTOMATIC_LAYOUT_OBSERVED: Native dimension annotation placement changed after display formatting; measured references and retained plane remain. Inspect the useful result.");}
// A non-empty DimensionText was left untouched by the checks above, so the display changes may not
// show in the rendered label.
if(edit is DimensionDisplayEdit341&&d.DimensionText.Length>0)warnings?.Add("DIMENSION_TEXT_OVERRIDE: Existing explicit native DimensionText is retained and may mask primary/alternate display settings.");}
/// <summary>
/// Same filtering as Run's Measured: the definition without placement-only keys, for callers
/// comparing measured references.
/// </summary>
internal static JsonElement StableDefinition(JsonElement definition)=>Wire.Element(definition.EnumerateObject().Where(p=>p.Name is not ("dimline_point"or"arc_point"or"leader_end_point"or"leader_length")).ToDictionary(p=>p.Name,p=>p.Value.Clone()));
/// <summary>
/// One changed metadata path with hashes of its before and after values; a null hash means the
/// value was absent on that side.
/// </summary>
sealed record MetadataFingerprint(string path,string? expected_sha256,string? current_sha256);
/// <summary>
/// Wraps the cancel callback so it can travel by reference through the recursive comparison.
/// </summary>
struct MetadataScan{public Action Cancel;}
/// <summary>
/// Different counts every mismatch, Bytes tracks the listed size against the 8192 limit, and Fields
/// holds the entries that fit.
/// </summary>
struct MetadataComparison{public int Different;public int Bytes;public System.Collections.Generic.List<MetadataFingerprint> Fields;}
}
}
