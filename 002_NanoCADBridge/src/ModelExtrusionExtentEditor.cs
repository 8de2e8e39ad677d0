/*
 * Reads an extrusion's extent request from a JSON object and applies it to, checks it against, or
 * reads it back from a native ExtrudeFeature. The "extent" string picks through-all or to-face,
 * and any other value means distance mode; "direction" is positive only for exactly "positive",
 * otherwise negative. Validate checks the numeric drivers, Apply writes direction, extent, target
 * face and drivers, Verify compares the feature's readback with the request, and Read returns an
 * anonymous record of the same fields.
 */
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using System.Text.Json;
using Teigha.DatabaseServices;
namespace NanoCADBridge; internal static class ModelExtrusionExtentEditor { internal static ExtrudeParamExtType Mode(JsonElement d)=>d.GetProperty("extent").GetString() switch { "through_all"=>ExtrudeParamExtType.ThroughAll, "to_face"=>ExtrudeParamExtType.ToFace, _=>ExtrudeParamExtType.Dist }; internal static FeatureExtentDirection Direction(JsonElement d)=>d.GetProperty("direction").GetString()=="positive"?FeatureExtentDirection.Positive:FeatureExtentDirection.Negative; internal static bool ReplacesFormulas(JsonElement d)=>d.TryGetProperty("replace_driver_formulas",out var v)&&v.GetBoolean();
 /// <summary>
 /// Distance is checked only in Dist mode, while the taper is always checked; the JSON taper is in
 /// radians and is converted to degrees for the driver, so 0.1 becomes about 5.73. A missing
 /// "replace_driver_formulas" counts as false.
 /// </summary>
 internal static void Validate(ExtrudeFeature f,JsonElement d){ if(Mode(d)==ExtrudeParamExtType.Dist)ModelNumericDriverEditor.Validate(f,f.DistanceParamVarID,d.GetProperty("distance").GetDouble(),ReplacesFormulas(d)); ModelNumericDriverEditor.Validate(f,f.TaperAngleParamVarID,d.GetProperty("taper_angle").GetDouble()*180/System.Math.PI,ReplacesFormulas(d)); }
 /// <summary>
 /// A null face clears the target with an empty complex id. The entity is updated before the
 /// drivers are set, and distance is written only when the extent just set is Dist.
 /// </summary>
 internal static void Apply(ExtrudeFeature f,JsonElement d,McObjectId face){ f.Direction=Direction(d); f.Extent=Mode(d); using(var v=face.IsNull?new McObjectComplexId():new McObjectComplexId(face)) f.EntityTo1_id=v; f.DbEntity.Update(); if(f.Extent==ExtrudeParamExtType.Dist) Set(f.DistanceParamVarID,d.GetProperty("distance").GetDouble()); Set(f.TaperAngleParamVarID,d.GetProperty("taper_angle").GetDouble()*180/System.Math.PI); void Set(McObjectId id,double value)=>ModelNumericDriverEditor.Set(f,id,value,ReplacesFormulas(d)); }
 /// <summary>
 /// The taper is compared with the radian Angle getter within 1e-8, and distance within 1e-7 only
 /// in Dist mode; in ToFace mode the target id must match "face_id" ignoring case.
 /// </summary>
 internal static bool Verify(ExtrudeFeature f,JsonElement d){ if(f.Extent!=Mode(d) || f.Direction!=Direction(d) || System.Math.Abs(f.Angle-d.GetProperty("taper_angle").GetDouble())>1e-8)return false; if(f.Extent==ExtrudeParamExtType.Dist && System.Math.Abs(f.Distance-d.GetProperty("distance").GetDouble())>1e-7)return false; if(f.Extent==ExtrudeParamExtType.ToFace) using(var v=f.EntityTo1_id) if(v==null || v.IsNull || !v.TargetId.ToString().Equals(d.GetProperty("face_id").GetString(),System.StringComparison.OrdinalIgnoreCase))return false; return true; }
 /// <summary>
 /// face_id is null when the feature has no target entity.
 /// </summary>
 internal static object Read(ExtrudeFeature f){ using var face=f.EntityTo1_id; return new{type="extrusion",profile_id=f.ProfileID.ToString(),extent=f.Extent.ToString(),direction=f.Direction.ToString(),distance=f.Distance,taper_angle=f.Angle,face_id=face==null||face.IsNull?null:face.TargetId.ToString(),boolean=f.PartOperation.ToString()}; }
}
