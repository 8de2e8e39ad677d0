/*
 * Adds a native revolve feature to a 3D solid from an existing sketch profile and a drawing Line
 * used as the axis, then checks the result. ResolveAxis validates the angle and the axis Line and
 * returns the resolved source. Append creates the feature and writes its extent, direction, angle,
 * operation and name. Verify re-reads those settings and requires a rotation-angle variable id,
 * which VerifyVariable then looks up in a JSON parameter snapshot. Each step calls the cancel
 * callback first and reports failure through Need as a DomainException.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using Multicad.Mc3D;
using Multicad.Mc3D.Algorithm;
using NanoCAD.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry; using Math = System.Math; using Point3d = Teigha.Geometry.Point3d;
namespace NanoCADBridge;
/// <summary>
/// Need throws when ok is false, and its attribute lets the compiler assume ok is true after the
/// call. The accepted angle range is 0 &lt; a ≤ 360, so 360 passes while 0, negative values and NaN
/// fail. OnPlane takes the dot product of (point − plane origin) with the plane normal. For origin
/// (0,0,0), normal (0,0,1) and point (5,2,3e-8), the result is 3e-8, below 1e-7, so the point
/// passes. The last check ties the resolved id back to this handle in this drawing and to a
/// DbGeometry with that id.
/// </summary>
internal static class ModelProfileRevolutionNative411 { static void Need([DoesNotReturnIf(false)] bool ok,string code,string message) { if(!ok)throw new DomainException(code,message,false,null); } internal static DrawingProfileWriter.Source ResolveAxis(ModelProfileRevolution411 edit,SketchPlaneSpec plane,McDocument drawing,DocumentState state,Transaction tx,Action cancel) { cancel(); Need(double.IsFinite(edit.AngleDegrees)&&edit.AngleDegrees>0&&edit.AngleDegrees<=360,"INVALID_ARGUMENT","Use an angle in (0,360] degrees."); var native=CadStructureWriter.Find(state.Document.Database,edit.AxisHandle); var axis=DrawingProfileWriter.SourceOf(native,state,tx,true,plane,null); Need(axis.Curve.Kind=="line"&&tx.GetObject(native,OpenMode.ForRead)is Line,"INVALID_ARGUMENT","The existing-profile revolution axis must be an actual top-level native Line."); var line=(Line)tx.GetObject(native,OpenMode.ForRead); var normal=DrawingWorkplane.Normal(plane); bool OnPlane(Point3d point)=>new[]{point.X,point.Y,point.Z}.All(double.IsFinite)&&Math.Abs((point.X-plane.Origin.X)*normal.X+(point.Y-plane.Origin.Y)*normal.Y+(point.Z-plane.Origin.Z)*normal.Z)<1e-7; Need(OnPlane(line.StartPoint)&&OnPlane(line.EndPoint),"PROFILE_PLANE_MISMATCH","The real revolution axis must lie in the selected profile's actual plane."); Need(!axis.Native.IsNull&&McObjectId.FromHandle(native.Handle.Value,drawing.ID)==axis.Native&&axis.Native.GetObjectOfType<DbGeometry>() is {} geom&&geom.ID==axis.Native,"OBJECT_IDENTITY_MISMATCH","The retained axis must resolve to its exact current drawing-native curve."); return axis; }
/// <summary>
/// The history set is taken before the add, so the returned id can be shown to be new rather than
/// an existing feature. Degrees become radians, so 90 gives π/2 ≈ 1.5708. Any PartOperation other
/// than "cut" yields New. The settings are written after creation and then pushed with
/// DbEntity.Update.
/// </summary>
internal static RevolveFeature Append(Mc3dSolid body,SketchProfile profile,McObjectId axis,ModelProfileRevolution411 edit,Action cancel) { cancel(); var before=ModelInventoryBudget.History(body,cancel).ToHashSet(); var feature=body.AddRevolveFeature(profile.ID,new McGeomParam{ID=axis},edit.AngleDegrees*Math.PI/180); Need(feature!=null&&!feature.ID.IsNull&&!before.Contains(feature.ID),"MODEL_UPDATE_FAILED","Native revolution did not return a new feature from the exact retained profile."); feature.Extent=RevolveParamExtType.Angle; feature.Direction=FeatureExtentDirection.Normal; feature.Angle=edit.AngleDegrees*Math.PI/180; feature.PartOperation=edit.PartOperation=="cut"?PartFeatureOperation.Remove:PartFeatureOperation.New; feature.Name=edit.Name; feature.DbEntity.Update(); return feature; }
/// <summary>
/// The angle is compared in radians against the converted request. The non-null
/// RotationAngleParamVarID checked here is the key that VerifyVariable reads.
/// </summary>
internal static void Verify(RevolveFeature feature,SketchProfile profile,McObjectId axis,ModelProfileRevolution411 edit,Action cancel) { cancel(); var verified=feature.ID.GetObjectOfType<RevolveFeature>(); Need(verified!=null&&verified.ID==feature.ID&&feature.ProfileID==profile.ID&&feature.Axis!=null&&feature.Axis.ID==axis&&feature.PartOperation==(edit.PartOperation=="cut"?PartFeatureOperation.Remove:PartFeatureOperation.New)&&feature.Extent==RevolveParamExtType.Angle&&feature.Direction==FeatureExtentDirection.Normal&&ModelParameterSnapshot.Near(feature.Angle,edit.AngleDegrees*Math.PI/180)&&!feature.RotationAngleParamVarID.IsNull,"PROFILE_OWNERSHIP_MISMATCH","Native revolution lost its exact profile/axis or requested angle, direction and material operation."); }
/// <summary>
/// The snapshot holds degrees while the feature holds radians, so the value is compared with the
/// unconverted AngleDegrees. GetProperty throws if a named field is missing.
/// </summary>
internal static void VerifyVariable(RevolveFeature feature,ModelProfileRevolution411 edit,JsonElement parameters,Action cancel) { cancel(); var variable=ModelParameterSnapshot.Variable(parameters,feature.RotationAngleParamVarID.ToString()); Need(variable.GetProperty("host_object_id").GetString()==feature.ID.ToString()&&variable.GetProperty("value_available").GetBoolean()&&variable.GetProperty("value_unit").GetString()=="degrees"&&ModelParameterSnapshot.Near(variable.GetProperty("value").GetDouble(),edit.AngleDegrees),"MODEL_STATE_UNAVAILABLE","The retained revolution degree variable and native radian angle disagree or have another actual host."); }
}
