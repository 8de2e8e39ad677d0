/*
 * Validates set_viewport_view edits in three stages. It parses a JSON request into a
 * SetViewportViewEdit, checks that a batch of such edits stands alone, and, once the viewport's
 * state before and after the native write is known, confirms the viewport was writable and now
 * holds exactly the requested view. Parse ends in Validate, ValidateBatch calls Validate for each
 * edit, and RequireDesired calls RequireWritable (which calls Validate) and then RequireSame, so
 * the range rules are applied again at every stage. A property left out stays null throughout and
 * means the current value is kept.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Text.Json;namespace NanoCAD.Contracts;
/// <summary>
/// Parse rejects unknown keys at both levels through Shape and requires operation to equal
/// set_viewport_view. It reads each property only when its key is present.
/// </summary>
public static class ViewportWriteValidation
{public static SetViewportViewEdit Parse(JsonElement input,string path="$"){StructureWriteValidation.Shape(input,path,"operation","layout_handle","handle","properties");if(StructureWriteValidation.Text(input,"operation",path,32)!="set_viewport_view")throw StructureWriteValidation.Invalid(path,"Expected set_viewport_view.");var p=StructureWriteValidation.Required(input,"properties",path);StructureWriteValidation.Shape(p,path+".properties","view_center","view_height","twist_angle","is_locked","center","width","height","is_on","view_direction","view_target","frozen_layer_handles");
// An absent key gives null, but an explicit JSON null reaches Number and is rejected as not a
// number.
double? N(string name){if(!p.TryGetProperty(name,out var v))return null;return Number(v,path+".properties."+name);}
// Only JSON true or false is accepted; the string "true" or the number 1 fails.
bool? B(string name){if(!p.TryGetProperty(name,out var v))return null;if(v.ValueKind is not JsonValueKind.True and not JsonValueKind.False)throw StructureWriteValidation.Invalid(path,name+" requires a boolean.");return v.GetBoolean();}
// Only the three-element shape and finiteness are checked here; the ±1e9 range and the nonzero
// direction rule are left to Validate.
double[]? T(string name){if(!p.TryGetProperty(name,out var v))return null;if(v.ValueKind!=JsonValueKind.Array||v.GetArrayLength()!=3)throw StructureWriteValidation.Invalid(path,name+" requires exactly three WCS coordinates.");return v.EnumerateArray().Select(item=>Number(item,name)).ToArray();}
double[]? view=null;if(p.TryGetProperty("view_center",out var view0)){if(view0.ValueKind!=JsonValueKind.Array||view0.GetArrayLength()!=2)throw StructureWriteValidation.Invalid(path,"view_center requires exactly two view coordinates.");view=view0.EnumerateArray().Select(v=>Number(v,"view_center")).ToArray();}
// Each handle must be a JSON string and goes through NormalizeHandle, so the distinctness check in
// Validate compares normalized handles. An empty array stays an empty array, which is not the same
// as null.
string[]? frozen=null;if(p.TryGetProperty("frozen_layer_handles",out var frozen0)){if(frozen0.ValueKind!=JsonValueKind.Array)throw StructureWriteValidation.Invalid(path,"Expected existing layer handles; empty thaws all viewport layers. Requests are bounded by actual serialized bytes.");frozen=frozen0.EnumerateArray().Select(v=>{if(v.ValueKind!=JsonValueKind.String)throw StructureWriteValidation.Invalid(path,"Frozen layer handles must be strings.");return Validation.NormalizeHandle(v.GetString());}).ToArray();}
// center holds only x and y; RequireDesired keeps the viewport's existing third coordinate.
double[]? center=null;if(p.TryGetProperty("center",out var center0)){if(center0.ValueKind!=JsonValueKind.Array||center0.GetArrayLength()!=2)throw StructureWriteValidation.Invalid(path,"center requires two paper coordinates.");center=center0.EnumerateArray().Select(v=>Number(v,"center")).ToArray();}
// Both handles are limited to 16 characters before normalizing. Validate runs last, so parsed
// edits meet the same rules as edits built directly.
var operation=new SetViewportViewEdit(Validation.NormalizeHandle(StructureWriteValidation.Text(input,"layout_handle",path,16)),Validation.NormalizeHandle(StructureWriteValidation.Text(input,"handle",path,16)),new ViewportViewChanges(view,N("view_height"),N("twist_angle"),B("is_locked"),center,N("width"),N("height"),B("is_on"),T("view_direction"),T("view_target"),frozen));Validate(operation);return operation;}
/// <summary>
/// Properties that are null, or whose members are all null, are rejected, so every edit must change
/// something. A zero view_direction such as (0,0,0) fails because it gives no view axis, while
/// view_target may be zero. The paper width and height must lie between 1e-6 and 1e9.
/// </summary>
public static void Validate(SetViewportViewEdit operation)
{var p=operation.Properties;if(p is null||(p.ViewCenter is null&&p.ViewHeight is null&&p.TwistAngle is null&&p.IsLocked is null&&p.Center is null&&p.Width is null&&p.Height is null&&p.IsOn is null&&p.ViewDirection is null&&p.ViewTarget is null&&p.FrozenLayerHandles is null))
throw StructureWriteValidation.Invalid("properties","At least one viewport property is required.");foreach(var d in new[]{p.ViewDirection,p.ViewTarget})if(d is not null&&(d.Length!=3||d.Any(n=>!double.IsFinite(n)||Math.Abs(n)>1e9)))throw StructureWriteValidation.Invalid("view_direction/view_target","Expected three finite WCS coordinates within ±1e9.");if(p.ViewDirection is not null&&p.ViewDirection.All(n=>n==0))throw StructureWriteValidation.Invalid("view_direction","View direction must be nonzero.");if(p.FrozenLayerHandles is not null&&p.FrozenLayerHandles.Distinct(StringComparer.Ordinal).Count()!=p.FrozenLayerHandles.Length)throw StructureWriteValidation.Invalid("frozen_layer_handles","Expected distinct existing layer handles.");if(p.Center is not null&&(p.Center.Length!=2||p.Center.Any(n=>!double.IsFinite(n)||Math.Abs(n)>1e9)))throw StructureWriteValidation.Invalid("center","Expected two finite paper coordinates within ±1e9.");foreach(var dimension in new[]{p.Width,p.Height})if(dimension is not null&&(!double.IsFinite(dimension.Value)||dimension.Value<1e-6||dimension.Value>1e9))throw StructureWriteValidation.Invalid("width/height","Paper dimensions must be1e-6..1e9 mm.");if(operation.LayoutHandle==operation.Handle)throw StructureWriteValidation.Invalid("handle","Layout and viewport identities must differ.");
// view_height must be at least 1e-9 because RequireDesired divides by it. twist_angle excludes 2π
// so each angle has one form: a full turn must be sent as 0.
if(p.ViewCenter is not null&&(p.ViewCenter.Length!=2||p.ViewCenter.Any(n=>!double.IsFinite(n)||Math.Abs(n)>1e9)))throw StructureWriteValidation.Invalid("view_center","Expected two finite view coordinates within ±1e9 model mm.");if(p.ViewHeight is{}height&&(!double.IsFinite(height)||height<1e-9||height>1e9))throw StructureWriteValidation.Invalid("view_height","Expected 1e-9..1e9 model mm.");if(p.TwistAngle is{}angle&&(!double.IsFinite(angle)||angle<0||angle>=Math.PI*2))throw StructureWriteValidation.Invalid("twist_angle","Expected radians in [0, 2*pi).");}
/// <summary>
/// If any edit is a viewport edit, every edit must be one, and each viewport handle may appear
/// once, compared ordinally. A batch with no viewport edits skips these checks.
/// </summary>
public static int ValidateBatch(IEnumerable<StructureEdit> operations)
{StructureEdit[] edits=[.. operations];var views=edits.OfType<SetViewportViewEdit>().ToArray();if(views.Length!=0){if(views.Length!=edits.Length)throw StructureWriteValidation.Invalid("operations","Viewport view edits cannot mix with other structural operations.","INVALID_OPERATION_ORDER");var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var view in views){Validate(view);if(!seen.Add(view.Handle))throw StructureWriteValidation.Invalid("operations","Each viewport may occur only once per batch.","INVALID_OPERATION_ORDER");}}
// Every batch then goes through LinetypeWriteValidation.ValidateBatch, and its int result is
// returned unchanged.
return LinetypeWriteValidation.ValidateBatch(edits);}
/// <summary>
/// Rejects viewport number 1, perspective, any clipping, a clip boundary state other than "null", a
/// zero direction, nonpositive sizes and unresolved frozen layers. On a locked viewport, changing
/// any view, paper or frozen-layer property needs IsLocked explicitly false; null and true both
/// fail. IsOn and IsLocked are not in that list, so they can be changed alone while locked.
/// </summary>
public static void RequireWritable(ViewportProperties before,SetViewportViewEdit operation)
{Validate(operation);if(before.number==1||before.is_perspective||before.non_rect_clip_on||before.clip_boundary.state!="null"||before.front_clip_on||before.back_clip_on||before.view_direction.Length!=3||before.view_direction.All(n=>n==0)||before.height<=0||before.width<=0||before.view_height<=0||before.frozen_layers.Any(l=>l.state!="resolved"))throw new DomainException("UNSUPPORTED_VIEWPORT","Expected an ordinary rectangular viewport without perspective or clipping; the paper overview viewport is protected.");var edit=operation.Properties;if(before.is_locked&&(edit.ViewCenter is not null||edit.ViewHeight is not null||edit.TwistAngle is not null||edit.Center is not null||edit.Width is not null||edit.Height is not null||edit.ViewDirection is not null||edit.ViewTarget is not null||edit.FrozenLayerHandles is not null)&&edit.IsLocked!=false)throw new DomainException("VIEWPORT_LOCKED","Explicitly include is_locked=false to change a locked viewport view.");}
/// <summary>
/// The expected state is before with each non-null requested field laid over it. When view or paper
/// height changes, the native scale must equal height/view_height within a relative 1e-12, and the
/// standard scale value must be 1..34. For example, paper height 100 with view height 5000 expects
/// 0.02. Both native values are then copied into the expected state.
/// </summary>
public static void RequireDesired(ViewportProperties before,ViewportProperties actual,SetViewportViewEdit operation)
{RequireWritable(before,operation);var p=operation.Properties;var expectedView=before with{view_center=p.ViewCenter??before.view_center,view_height=p.ViewHeight??before.view_height,twist_angle=p.TwistAngle??before.twist_angle,is_locked=p.IsLocked??before.is_locked,is_on=p.IsOn??before.is_on,view_direction=p.ViewDirection??before.view_direction,view_target=p.ViewTarget??before.view_target,center=p.Center is{}center?new[]{center[0],center[1],before.center[2]}:before.center,width=p.Width??before.width,height=p.Height??before.height};if((p.ViewHeight is not null||p.Height is not null)){var expectedScale=expectedView.height/expectedView.view_height;if(!double.IsFinite(actual.custom_scale)||!double.IsFinite(expectedScale)||expectedScale<=0||Math.Abs(actual.custom_scale-expectedScale)>Math.Max(Math.Abs(expectedScale)*1e-12,double.Epsilon)||actual.standard_scale_native_value is < 1 or > 34)throw new DomainException("API_EXCEPTION","Native viewport scale is inconsistent with the requested view height.");expectedView=expectedView with{custom_scale=actual.custom_scale,standard_scale_native_value=actual.standard_scale_native_value};}
// Frozen layers are compared as sorted handle lists, so order is ignored but duplicates and counts
// matter, and every actual entry must be resolved. Without a frozen request, frozen layers must
// equal before.
if(p.FrozenLayerHandles is{}frozen){if(actual.frozen_layers.Any(l=>l.state!="resolved")||!actual.frozen_layers.Select(l=>l.@ref.handle).OrderBy(h=>h,StringComparer.Ordinal).SequenceEqual(frozen.OrderBy(h=>h,StringComparer.Ordinal)))throw new DomainException("API_EXCEPTION","Viewport frozen layers differ from the requested layer handles.");expectedView=expectedView with{frozen_layers=actual.frozen_layers};}RequireSame(expectedView,actual);}
/// <summary>
/// Whole records are compared by their bytes serialized with Wire.Json, so any unrequested field
/// that changed fails the check. A direction equal after normalizing, such as (0,0,2) against
/// (0,0,1), takes the actual value first. The error reports the first top-level field whose raw
/// JSON differs.
/// </summary>
public static void RequireSame(ViewportProperties expected,ViewportProperties actual)
{if(SameDirection(expected.view_direction,actual.view_direction))expected=expected with{view_direction=actual.view_direction};expected=expected with{frozen_layers=[.. expected.frozen_layers.OrderBy(l=>l.@ref?.handle,StringComparer.Ordinal)]};actual=actual with{frozen_layers=[.. actual.frozen_layers.OrderBy(l=>l.@ref?.handle,StringComparer.Ordinal)]};var a=JsonSerializer.SerializeToUtf8Bytes(expected,Wire.Json).AsSpan();var b=JsonSerializer.SerializeToUtf8Bytes(actual,Wire.Json).AsSpan();if(!a.SequenceEqual(b)){var expectedFields=Wire.Element(expected);var actualFields=Wire.Element(actual);var mismatch=expectedFields.EnumerateObject().First(p=>p.Value.GetRawText()!=actualFields.GetProperty(p.Name).GetRawText()).Name;throw new DomainException("API_EXCEPTION","Viewport edit changed unexpected metadata or did not preserve the requested view; batch cannot commit.",details:new{field=mismatch});}}
/// <summary>
/// Returns false for a wrong length, a non-finite value or a zero vector, which normalizes to null.
/// Otherwise it compares the unit vectors component by component within 1e-12.
/// </summary>
public static bool SameDirection(double[] expected,double[] actual){if(expected.Length!=3||actual.Length!=3||expected.Concat(actual).Any(n=>!double.IsFinite(n)))return false;var left=Normalize(expected);var right=Normalize(actual);return left is not null&&right is not null&&Enumerable.Range(0,3).All(i=>Math.Abs(left[i]-right[i])<=1e-12);}
/// <summary>
/// A zero result is checked against the literal: a nonzero digit before any exponent means the
/// value underflowed, so 1e-400 is rejected while 0e5 passes. The final expression turns -0.0 into
/// 0 so both serialize the same way.
/// </summary>
static double Number(JsonElement value,string name){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var parsed)||!double.IsFinite(parsed))throw StructureWriteValidation.Invalid(name,"Expected a finite number.");if(parsed==0){var raw=value.GetRawText();var exponent=raw.IndexOfAny(['e','E']);if(raw.Take(exponent<0?raw.Length:exponent).Any(c=>c is >= '1' and <= '9'))throw StructureWriteValidation.Invalid(name,"Nonzero number underflows to zero.");}return parsed==0?0:parsed;}
/// <summary>
/// Dividing by the largest magnitude first keeps squaring from overflowing or underflowing. For
/// (3,4,0), scale 4 gives (0.75,1,0) with length 1.25, and the result is (0.6,0.8,0).
/// </summary>
static double[]? Normalize(double[] value){double scale=value.Max(Math.Abs);if(scale==0)return null;var normalized=value.Select(n=>n/scale).ToArray();var length=Math.Sqrt(normalized.Sum(n=>n*n));return normalized.Select(n=>n/length).ToArray();}
}
