/*
 * Validates a JSON argument object for a model parameter edit and returns it in canonical form. A
 * strict field whitelist is checked first, then the required identifiers, revision, units and body
 * handle, then exactly one of value or expression, then the optional propagate, observe and scope
 * lists. Every failure throws DomainException, with INVALID_ARGUMENT for everything except units.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class ModelParameterValidation{
 public static ModelParameterArguments Parse(JsonElement input){
  Need(input.ValueKind==JsonValueKind.Object,"Expected object.");
  var f=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
  // Names are matched ordinally against thirteen allowed fields. TryAdd rejects a name repeated in
  // the JSON, which EnumerateObject would otherwise yield twice.
  foreach(var x in input.EnumerateObject()) Need(new[]{"bridge_instance_id","document_id","variable_id","expected_revision","operation_id","units","value","handle","expected_expression","expression","propagate","scope_handles","observe_dimension_handles"}.Contains(x.Name)&&f.TryAdd(x.Name,x.Value),"Unknown or duplicate field.");
  // Str requires a non-empty string with no control characters, capped at max when one is given;
  // expected_expression is read with no cap.
  string Str(string name,int? max=null){Need(f.TryGetValue(name,out var v)&&v.ValueKind==JsonValueKind.String,"Missing string: "+name);var s=v.GetString()!;Need(s.Length>0&&(max is null||s.Length<=max)&&!s.Any(char.IsControl),"Invalid string: "+name);return s;}
  // The 36-character cap admits only the hyphenated D form. The result is rewritten as lowercase D
  // so equal UUIDs compare equal as strings.
  string Uuid(string name){Need(Guid.TryParseExact(Str(name,36),"D",out var g)&&g!=Guid.Empty,"Expected nonempty UUID: "+name);return g.ToString("D");}
  // Revision must be ASCII digits that fit a ulong, so "+5" or a 21-digit value fails. Units must
  // be exactly Millimeters and fail with their own error code. The body handle is hex of at most
  // 16 digits and nonzero. variable_id must use the 38-character braced B form.
  var bridge=Uuid("bridge_instance_id");var doc=Uuid("document_id");var op=Uuid("operation_id");var revText=Str("expected_revision",20);Need(revText.All(c=>c>='0'&&c<='9')&&ulong.TryParse(revText,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out _),"Invalid revision.");var units=Str("units",32);if(units!="Millimeters")throw new DomainException("UNSUPPORTED_UNITS","Explicit Millimeters required.");Need(ulong.TryParse(Str("handle",16),System.Globalization.NumberStyles.AllowHexSpecifier,System.Globalization.CultureInfo.InvariantCulture,out var handle)&&handle!=0,"Invalid body handle.");Need(Guid.TryParseExact(Str("variable_id",38),"B",out var var)&&var!=Guid.Empty,"Expected opaque braced MCS UUID from get_model_variables.");var expected=Str("expected_expression");Need(f.ContainsKey("value")!=f.ContainsKey("expression"),"Supply exactly one of value or expression.");
  double value=0;string? expression=null;
  // The expression is parsed only to reject bad syntax early. The parse result is discarded and
  // value stays 0.
  if(f.ContainsKey("expression")){expression=Str("expression",1024);ModelArithmetic.Parse(expression);}
  else{JsonElement v=f["value"];Need(v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out value),"Expected numeric value.");Need(double.IsFinite(value),"Use a finite scalar in the verified native control's actual units and value domain.");}
  // propagate defaults to false when omitted.
  bool propagate=false;if(f.TryGetValue("propagate",out var prop)){Need(prop.ValueKind is JsonValueKind.True or JsonValueKind.False,"propagate must be boolean.");propagate=prop.GetBoolean();}
  // Duplicates are checked after normalization, so two spellings of the same handle collide.
  string[]? observe=null;if(f.TryGetValue("observe_dimension_handles",out var observeValue)){Need(observeValue.ValueKind==JsonValueKind.Array&&observeValue.GetArrayLength()>0,"Expected a nonempty dimension handle array.");observe=observeValue.EnumerateArray().Select(item=>{Need(item.ValueKind==JsonValueKind.String,"Expected a dimension handle.");return Validation.NormalizeHandle(item.GetString());}).ToArray();Need(observe.Distinct(StringComparer.Ordinal).Count()==observe.Length,"Duplicate dimension handle.");}
  // Outputs are canonical: revision "007" becomes "7", handle "00ab" becomes "AB", and variable_id
  // is uppercased in braced form. Scope parsing receives that canonical handle as the primary.
  return new ModelParameterArguments(bridge,doc,ulong.Parse(revText,System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture),op,units,handle.ToString("X",System.Globalization.CultureInfo.InvariantCulture),var.ToString("B").ToUpperInvariant(),expected,value,expression,propagate,ModelParameterScope.Parse(input,handle.ToString("X",System.Globalization.CultureInfo.InvariantCulture))){ObserveDimensionHandles=observe};}
 internal static void Need(bool condition,string message){if(!condition)throw new DomainException("INVALID_ARGUMENT",message);}
}
