/*
 * Binds one numeric control variable of a native CAD history feature to a typed role. With that
 * binding it reads the variable's current value, checks a requested new value, and removes the
 * matching observed entries from a JSON parameter set. Resolve is the entry point: it confirms the
 * feature belongs to the body's history and is healthy, then tries each matcher in a fixed order
 * and returns a record for the first match. Value, ValidateRequested and RemoveObservedValue all
 * branch on the same Role strings, so a role added in Resolve must also be handled in each of
 * them. Taper, shell, hole-offset and native-hole roles are handed to their own helpers.
 */
using System;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Text.Json.Nodes;
namespace NanoCADBridge{
 /// <summary>
 /// ID is the owning history feature and Variable is the parameter variable on it.
 /// PlacementComponent is the axis index for placement records and -1 otherwise. Resolve sets
 /// FinishingKind only for fillet and chamfer roles.
 /// </summary>
 internal sealed record ModelFeatureVariable(McObjectId ID,McObjectId Variable,bool IsAngle,int PlacementComponent=-1,string? FinishingKind=null,string Role="extrusion_distance"){internal ModelHoleNativeControl.Snapshot? NativeHoleSnapshot{get;init;}internal HoleNativeControlEffect? NativeHoleEffect{get;init;}
  /// <summary>
  /// Unit is chosen by precedence: native hole scalars first, then the angle flag, then count
  /// roles, and millimetres for everything else.
  /// </summary>
  internal bool IsPlacement=>PlacementComponent>=0;internal bool IsFinishing=>FinishingKind!=null;internal bool IsCount=>Role is"rect_count_x" or"rect_count_y"or"circular_count";internal string Unit=>Role=="hole_native_scalar"?"native_variable_units":IsAngle?"degrees":IsCount?"count":"Millimeters";
  /// <summary>
  /// Placement records read one axis of the placement vector, and every other role reads the live
  /// feature property. Native angles are in radians and are reported in degrees, so an angle of π/2
  /// gives 90. Any role not listed, including the default extrusion_distance, falls through to the
  /// extrude Distance.
  /// </summary>
  internal double Value=>IsPlacement?Component(ModelPlacementHistory.Read(ID).Vector,PlacementComponent):Role switch{"hole_native_scalar"=>ModelHoleNativeControl.Value(ID,Variable),"revolution_angle"=>ID.GetObjectOfType<RevolveFeature>()!.Angle*180/Math.PI,"extrusion_distance2"=>ID.GetObjectOfType<ExtrudeFeature>()!.Distance2,"fillet_radius"=>ID.GetObjectOfType<FilletFeature>()!.Radius,"chamfer_distance"=>ID.GetObjectOfType<ChamferFeature>()!.Distance,"chamfer_distance2"=>ID.GetObjectOfType<ChamferFeature>()!.Distance2,"thread_pitch"=>ID.GetObjectOfType<ThreadFeature>()!.Pitch,"thread_length"=>ID.GetObjectOfType<ThreadFeature>()!.Length,"rect_count_x"=>ID.GetObjectOfType<RectangularPatternFeature>()!.SizeX,"rect_count_y"=>ID.GetObjectOfType<RectangularPatternFeature>()!.SizeY,"rect_step_x"=>ID.GetObjectOfType<RectangularPatternFeature>()!.DistancesX,"rect_step_y"=>ID.GetObjectOfType<RectangularPatternFeature>()!.DistancesY,"circular_count"=>ID.GetObjectOfType<CircularPatternFeature>()!.Size,"circular_angle"=>ID.GetObjectOfType<CircularPatternFeature>()!.Angle*180/Math.PI,"datum_offset"=>ID.GetObjectOfType<WorkPlane>()!.OffsetParamVal,"extrusion_taper2" or "sweep_taper" or "extrusion_taper"=>ModelTaperParameter412.ValueDegrees(ID,Variable,Role),"shell_thickness"=>ModelShellParameter412.Value(ID,Role),"hole_offset1" or "hole_offset2"=>ModelHoleParameter412.Value(ID,Role),_=>ID.GetObjectOfType<ExtrudeFeature>()!.Distance};
  /// <summary>
  /// Every role must pass the finiteness check first, and count roles must also be whole numbers of
  /// at least 1: 3 passes, while 2.5 and 0 throw. Native hole scalars and shell thickness return
  /// after their own validator. Taper and hole-offset roles continue past theirs, so the owning
  /// HistoryItem must also accept the value through IsValidVarValForObject. A missing owner counts
  /// as a rejection.
  /// </summary>
  internal void ValidateRequested(double value){if(!double.IsFinite(value)||IsCount&&(value<1||value!=Math.Truncate(value)))throw new DomainException("INVALID_GEOMETRY","Native count parameters require a positive integer and all parameters must be finite.");if(Role=="hole_native_scalar"){ModelHoleNativeControl.Validate(this,value);return;}if(ModelTaperParameter412.Handles(Role))ModelTaperParameter412.ValidateRequested(value);if(Role is"shell_thickness"){ModelShellParameter412.ValidateRequested(ID.GetObjectOfType<ThicknessFeature>()!,Role,value);return;}if(Role is"hole_offset1" or"hole_offset2")ModelHoleParameter412.ValidateRequested(ID.GetObjectOfType<HoleFeature>()!,Role,value);var owner=ID.GetObjectOfType<HistoryItem>();if(owner==null||!owner.IsValidVarValForObject(Variable,value))throw new DomainException("INVALID_GEOMETRY","The native owning object rejects the requested control value.");}
  /// <summary>
  /// Each specialized role returns once its helper has removed its own keys. All remaining roles go
  /// on to remove the JSON key that mirrors the native value.
  /// </summary>
  internal void RemoveObservedValue(JsonObject parameters){if(Role=="hole_native_scalar"){ModelHoleNativeControl.RemoveWitnessed(parameters,this);return;}if(ModelTaperParameter412.Handles(Role)){ModelTaperParameter412.RemoveObservedValue(parameters,Role);return;}if(Role is"shell_thickness"){ModelShellParameter412.RemoveObservedValue(parameters,Role);return;}if(Role is"hole_offset1" or "hole_offset2"){ModelHoleParameter412.RemoveObservedValue(parameters,Role);return;}
  // Applies to an external thread whose stored pitch variable id matches this record's Variable as
  // text, compared case-insensitively. Its minimum diameter and designation are removed together
  // with the pitch.
  if(Role=="thread_pitch"&&parameters["internal"]?.GetValue<bool>()==false&&string.Equals(parameters["pitch_variable_id"]?.GetValue<string>(),Variable.ToString(),StringComparison.OrdinalIgnoreCase)){
   var minimum=parameters["minimum_diameter"]!.GetValue<double>();var maximum=parameters["maximum_diameter"]!.GetValue<double>();
   // The diameters must be finite, the minimum must be positive and not above the maximum, and a
   // designation must be present. Otherwise the thread state is reported as unavailable before any
   // key is removed.
   if(!double.IsFinite(minimum)||!double.IsFinite(maximum)||minimum<=0||minimum>maximum||string.IsNullOrWhiteSpace(parameters["designation"]?.GetValue<string>()))throw new DomainException("MODEL_STATE_UNAVAILABLE","The external thread has no consistent native designation and diameters.");
   parameters.Remove("minimum_diameter");parameters.Remove("designation");}
  // A placement component is nulled in place rather than removed, so the other axes keep their
  // positions: component 1 of displacement [5,7,9] becomes [5,null,9]. IsAngle selects which array
  // is edited.
  if(IsPlacement){if(parameters[IsAngle?"angles_degrees":"displacement"] is JsonArray values)values[PlacementComponent]=null;return;}
  // The default key "distance" serves extrusion_distance and chamfer_distance. The same key is
  // also removed from a nested terminal object when one exists, and a revolution angle drops
  // full_turn as well.
  var key=Role switch{"revolution_angle"=>"angle","extrusion_distance2"=>"distance2","fillet_radius"=>"radius","chamfer_distance2"=>"distance2","thread_pitch"=>"pitch","thread_length"=>"length","rect_count_x"=>"count_x","rect_count_y"=>"count_y","rect_step_x"=>"step_x","rect_step_y"=>"step_y","circular_count"=>"count","circular_angle"=>"angle_degrees","datum_offset"=>"support_offset",_=>"distance"};parameters.Remove(key);if(parameters["terminal"] is JsonObject terminal)terminal.Remove(key);if(Role=="revolution_angle")parameters.Remove("full_turn");}
  /// <summary>
  /// Maps axis 0, 1 and 2 to X, Y and Z; any other index throws.
  /// </summary>
  internal static double Component(Point3 vector,int axis)=>axis switch{0=>vector.X,1=>vector.Y,2=>vector.Z,_=>throw new ArgumentOutOfRangeException(nameof(axis))};
  /// <summary>
  /// angular states whether the caller wants an angle-valued control. allowPlacement and
  /// allowFinishing gate the placement and fillet/chamfer matchers, which are skipped unless
  /// enabled. cancel is passed on to the history scans.
  /// </summary>
  internal static ModelFeatureVariable Resolve(Mc3dSolid body,McObjectId featureId,McObjectId variable,bool angular,bool allowPlacement=false,bool allowFinishing=false,Action? cancel=null){
   // A null variable, or a feature outside the body's history, is rejected before any feature type
   // is examined.
   var history=ModelInventoryBudget.History(body,cancel);if(variable.IsNull||!history.Contains(featureId))throw new DomainException("OUT_OF_SCOPE","Parameter owner must belong to the selected body history.");
   // The feature must be hosted by this body and report status Ok, unless the projected-history
   // check treats it as healthy while suppressed.
   var item=featureId.GetObjectOfType<HistoryItem>();if(item==null||item.HostSolidID!=body.ID||(item.Status.ToString()!="Ok"&&!ProjectedHistorySources.HealthySuppressed(item)))throw new DomainException("MODEL_STATE_UNAVAILABLE","The native control owner is unavailable or unhealthy.");
   // Taper is tried first and always yields an angle record, whatever the angular argument says.
   if(ModelTaperParameter412.Resolve(featureId,variable,((McDbObject)body.DbEntity).Document,cancel) is{} taper)return new(featureId,variable,true,-1,null,taper.Role);
   if(featureId.GetObjectOfType<ThicknessFeature>() is{} thickness&&ModelShellParameter412.Resolve(thickness,variable,angular,cancel) is{} shell)return shell;
   if(featureId.GetObjectOfType<HoleFeature>() is{} hole&&ModelHoleParameter412.Resolve(hole,variable,angular,cancel) is{} holeParameter)return holeParameter;
   // The typed hole matcher runs before the native hole control, so a variable that both recognise
   // resolves to the typed hole role.
   if(featureId.GetObjectOfType<HoleFeature>() is{} nativeHole&&ModelHoleNativeControl.Resolve(body,nativeHole,variable,cancel) is{} nativeControl)return nativeControl;
   // Extrusion distances match only when the extent mode's name is "Dist"; other extent modes fall
   // through to the final error.
   if(!angular&&featureId.GetObjectOfType<ExtrudeFeature>() is{} extrude&&extrude.HostSolidID==body.ID&&extrude.DistanceParamVarID==variable&&extrude.Extent.ToString()=="Dist")return new(featureId,variable,false,-1,null,"extrusion_distance");
   if(!angular&&featureId.GetObjectOfType<ExtrudeFeature>() is{} extrude2&&extrude2.Distance2ParamVarID==variable&&extrude2.Extent2.ToString()=="Dist")return new(featureId,variable,false,-1,null,"extrusion_distance2");
   if(angular&&featureId.GetObjectOfType<RevolveFeature>() is{} revolve&&revolve.HostSolidID==body.ID&&revolve.RotationAngleParamVarID==variable&&revolve.Extent==RevolveParamExtType.AngleValue)return new(featureId,variable,true,-1,null,"revolution_angle");
   // The first fillet and chamfer distances also require a finite, positive current value.
   if(allowFinishing&&!angular&&featureId.GetObjectOfType<FilletFeature>() is{} fillet&&fillet.HostSolidID==body.ID&&fillet.RadiusParamVarID==variable&&double.IsFinite(fillet.Radius)&&fillet.Radius>0)return new(featureId,variable,false,-1,"fillet","fillet_radius");
   if(allowFinishing&&!angular&&featureId.GetObjectOfType<ChamferFeature>() is{} chamfer&&chamfer.HostSolidID==body.ID&&chamfer.DistanceParamVarID==variable&&double.IsFinite(chamfer.Distance)&&chamfer.Distance>0)return new(featureId,variable,false,-1,"chamfer","chamfer_distance");
   if(allowFinishing&&!angular&&featureId.GetObjectOfType<ChamferFeature>() is{} chamfer2&&chamfer2.Distance2ParamVarID==variable)return new(featureId,variable,false,-1,"chamfer","chamfer_distance2");
   // Thread length is offered only when the thread does not run the full length.
   if(!angular&&featureId.GetObjectOfType<ThreadFeature>() is{} thread)
    {if(thread.PitchVarID==variable)return new(featureId,variable,false,-1,null,"thread_pitch");if(thread.LengthVarID==variable&&!thread.IsFullLength)return new(featureId,variable,false,-1,null,"thread_length");}
   if(!angular&&featureId.GetObjectOfType<RectangularPatternFeature>() is{} rectangular)
    {if(rectangular.SizeXParamVarID==variable)return new(featureId,variable,false,-1,null,"rect_count_x");if(rectangular.SizeYParamVarID==variable)return new(featureId,variable,false,-1,null,"rect_count_y");
     if(rectangular.DistancesXParamVarID==variable)return new(featureId,variable,false,-1,null,"rect_step_x");if(rectangular.DistancesYParamVarID==variable)return new(featureId,variable,false,-1,null,"rect_step_y");}
   // A work plane matches only when it is defined by an offset.
   if(!angular&&featureId.GetObjectOfType<WorkPlane>() is{DefinitionType:WPLDefinitionType.Offset} plane&&plane.OffsetParamVarID==variable)return new(featureId,variable,false,-1,null,"datum_offset");
   // Circular count requires a non-angular request, and circular angle requires an angular one.
   if(featureId.GetObjectOfType<CircularPatternFeature>() is{} polar){if(!angular&&polar.CountParamVarID==variable)return new(featureId,variable,false,-1,null,"circular_count");if(angular&&polar.AngleParamVarID==variable)return new(featureId,variable,true,-1,null,"circular_angle");}
   if(allowPlacement&&ModelPlacementHistory.IsPlacement(featureId)){var item2=featureId.GetObjectOfType<HistoryItem>();var placement=ModelPlacementHistory.Read(featureId);var placementVariables=ModelPlacementHistory.Variables(featureId);
    // The placement must expose three distinct variables, and the position of the requested
    // variable among them becomes PlacementComponent. An angular request matches only a rotate
    // placement. The record's angle flag follows the placement kind, not the request.
    int index=Array.IndexOf(placementVariables,variable);if(item2!.HostSolidID==body.ID&&index>=0&&!variable.IsNull&&placementVariables.Distinct().Count()==3&&(!angular||placement.Kind=="rotate"))return new(featureId,variable,placement.Kind=="rotate",index,null);}
   // Reached when no matcher fits, and no unit is guessed from names.
   throw new DomainException("CAPABILITY_UNAVAILABLE","The exact native control ID, active mode or units lack a supported typed binding; use its owning specialized editor. No unit is inferred from a name or generic angular flag.");
 }
}}
