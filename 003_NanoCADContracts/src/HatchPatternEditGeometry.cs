/*
 * Predicts and checks the result of a set_hatch_pattern edit on a hatch's JSON snapshot.
 */
namespace NanoCAD.Contracts;
public sealed record SetHatchPatternSpec(string[] Targets,double ExpectedAngle,double ExpectedScale,double Angle,double Scale):EditSpec("set_hatch_pattern",Targets);
public static class HatchPatternEditGeometry
{
 public static System.Text.Json.JsonElement Expected(System.Text.Json.JsonElement before,SetHatchPatternSpec edit)
 {
  var geometry=before.GetProperty("record");
  // Both stored values must match the edit's expected ones within 1e-10, so if a preceding edit
  // changed them, this edit fails rather than overwriting them.
  if(Math.Abs(geometry.GetProperty("pattern_angle_radians").GetDouble()-edit.ExpectedAngle)>1e-10||Math.Abs(geometry.GetProperty("pattern_scale").GetDouble()-edit.ExpectedScale)>1e-10)throw new DomainException("HATCH_PATTERN_CHANGED","Stored angle/scale differs from expectation after preceding edits.");
  // The prediction is a copy of the snapshot with only the two pattern fields replaced, so every
  // other field is expected unchanged.
  var root=System.Text.Json.Nodes.JsonNode.Parse(before.GetRawText())!; root["record"]!["pattern_angle_radians"]=edit.Angle; root["record"]!["pattern_scale"]=edit.Scale; return Wire.Element(root);
 }
 /// <summary>
 /// Throws NATIVE_HATCH_MISMATCH when BlockMoveGeometry.SameProperties reports that the predicted
 /// and actual snapshots differ.
 /// </summary>
 public static void Verify(System.Text.Json.JsonElement expected,System.Text.Json.JsonElement actual){if(!BlockMoveGeometry.SameProperties(expected,actual))throw new DomainException("NATIVE_HATCH_MISMATCH","Pattern edit changed preserved boundary/properties or failed to retain requested parameters.");}
}
