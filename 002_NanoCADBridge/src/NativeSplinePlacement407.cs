/*
 * Checks whether a list of edit operations holds only rigid placements, and validates a native
 * Spline before it is placed. CheckSource is the entry check. It runs OnlyPlacement over the
 * operations, then checks that the source is live in this database and owned by a layout. It then
 * calls CheckGeometry for the planar and finite shape, delegates curve independence, rejects
 * annotative sources and, when copies will be made, rejects non-empty extension dictionaries. The
 * geometry CheckGeometry returns can later be passed to VerifyUnchanged. That call re-reads the
 * Spline and fails if its serialized definition differs. The cancel callback is invoked during the
 * point checks so a caller can abort long inspections.
 */
using CadTeigha=global::Teigha; using CadGeom=global::Teigha.Geometry; using CadDb=global::Teigha.DatabaseServices; using CadHost=global::Teigha.Runtime; using NanoCAD.Contracts;
namespace NanoCADBridge;internal static class NativeSplinePlacement407{internal static bool Placement(EditSpec operation)=>operation is CopyTransform2d407 or PolarRepeat2d407||
 (operation is MoveSpec or CopySpec or RotateSpec or ScaleSpec or Mirror2dSpec&&PlaneCurveTransforms394.Frame(operation)is null);
 /// <summary>
 /// An empty sequence returns false, so an operation list must contain at least one placement.
 /// </summary>
 internal static bool OnlyPlacement(IEnumerable<EditSpec> operations){bool any=false;foreach(var item in operations){any=true;if(!Placement(item))return false;}return any;}
 /// <summary>
 /// Only these cases add new entities: a polar repeat with Count 1 or a mirror without Copy only
 /// moves the source.
 /// </summary>
 private static bool Copies(EditSpec operation)=>operation is CopySpec||operation is CopyTransform2d407||operation is PolarRepeat2d407 r&&r.Count>1||operation is Mirror2dSpec m&&m.Copy;
 /// <summary>
 /// Every failed check throws instead of returning, so the first unmet condition stops validation.
 /// </summary>
 private static void Need(bool condition,string message,string code="UNSUPPORTED_SPLINE_PLACEMENT"){if(!condition)throw new DomainException(code,message);}
 /// <summary>
 /// Point requires |Z| ≤ 1e-9. For example, a control point (3, 4, 0.00001) fails with
 /// PLANAR_GEOMETRY_REQUIRED, because nothing is projected onto Z=0.
 /// </summary>
 internal static NativeSplineGeometry342 CheckGeometry(CadDb.Entity entity,Action cancel){void Point(double[]point){cancel();Need(Math.Abs(point[2])<=1e-9,"The complete native Spline must lie in WCS XY/Z=0; no projection is performed.","PLANAR_GEOMETRY_REQUIRED");}
 // The exact-type comparison rejects any subclass of Spline even though the `is` test alone would
 // accept it.
 Need(entity.GetType()==typeof(CadDb.Spline)&&entity is CadDb.Spline,"Placement requires an exact native Spline.","UNSUPPORTED_ENTITY_TYPE");var splineValue=(CadDb.Spline)entity;cancel();var inspected=CadNativeCurveInspection342.ReadSpline(splineValue,cancel,8388608);NativeCurveRead342.RequireFinite(inspected,cancel);
 Need(inspected.planar,"Native Spline placement in XY requires a reported planar shape; no projection is performed.","PLANAR_GEOMETRY_REQUIRED");Need(inspected.degree>=1&&inspected.control_points.Length>0&&inspected.knots.Length>0&&inspected.end_parameter>inspected.start_parameter,"Native Spline must report its complete nonempty shape and increasing finite parameter domain.","INVALID_GEOMETRY");
 // Both the control points and the reported endpoints must lie on Z=0.
 foreach(var p in inspected.control_points)Point(p);Point(inspected.start_point);Point(inspected.end_point);
 // Fit tangents go through the same Z check, so they must have no Z component.
 if(inspected.has_fit_data){var fitData=inspected.native_inspection.fit_data;Need(fitData is not null,"Native fitted Spline data is unavailable; its fitted definition cannot be verified for placement.","SPLINE_FIT_DATA_UNAVAILABLE");foreach(var p in fitData.points)Point(p);if(fitData.start_tangent is not null)Point(fitData.start_tangent);if(fitData.end_tangent is not null)Point(fitData.end_tangent);}
 // Each control point's distance from the reported plane is its offset dotted with the unit
 // normal. With plane point (0,0,0) and normal (0,0,2), the unit normal is (0,0,1), and a control
 // at Z=0.0000002 passes the 1e-7 limit.
 var reported=inspected.native_inspection.plane;if(reported is not null){var normal=new CadGeom.Vector3d(reported.normal[0],reported.normal[1],reported.normal[2]);Need(normal.Length>0,"Native Spline plane has no usable normal.","INVALID_GEOMETRY");var unit=normal.GetNormal();var point=new CadGeom.Point3d(reported.point[0],reported.point[1],reported.point[2]);foreach(var p in inspected.control_points){cancel();Need(Math.Abs(((new CadGeom.Point3d(p[0],p[1],p[2]))-point).DotProduct(unit))<=1e-7,"Reported native plane does not contain the complete Spline controls.","NATIVE_SPLINE_PLANE_MISMATCH");}}
 return inspected;}
 internal static NativeSplineGeometry342 CheckSource(CadDb.Entity source,IReadOnlyCollection<EditSpec> operations,CadDb.Database database,CadDb.Transaction transaction,Action cancel){
 // This runs first, so an empty or mixed operation list fails before the source is touched.
 Need(OnlyPlacement(operations),"The fitted/periodic Spline placement route cannot mix replacement, curvature, constraint or content edits.","INVALID_OPERATION_ORDER");
 Need(!source.ObjectId.IsNull&&source.Database==database&&!source.ObjectId.IsErased&&!source.ObjectId.IsEffectivelyErased,"Placement source must be a live resident Spline in the current document.","OBJECT_NOT_FOUND");
 // Only Splines directly owned by a layout block record (model or paper space) pass; Splines
 // inside block definitions are refused.
 Need(!source.OwnerId.IsNull&&transaction.GetObject(source.OwnerId,CadDb.OpenMode.ForRead)is CadDb.BlockTableRecord owner&&owner.IsLayout,"A nested/block-owned Spline requires its owning definition edit route.","OUT_OF_SCOPE");
 var inspected=CheckGeometry(source,cancel);
 CadIndependentCurve.Require(source,database,transaction,cancel);
 Need(source.Annotative!=CadDb.AnnotativeStates.True,"Native annotation contexts require their owning placement route.","UNSUPPORTED_CURVE_DEPENDENCIES");
 // An extension dictionary with zero entries is accepted; any entry blocks copying operations.
 if(operations.Any(Copies)&&!source.ExtensionDictionary.IsNull){cancel();Need(transaction.GetObject(source.ExtensionDictionary,CadDb.OpenMode.ForRead)is CadDb.DBDictionary extension&&extension.Count==0,"A fitted/periodic Spline with owned extension records requires a resident deep-clone route; ordinary detached copies cannot certify those records.","UNSUPPORTED_CURVE_CLONE_DEPENDENCIES");}
 return inspected;}
 internal static void VerifyUnchanged(CadDb.Spline source,NativeSplineGeometry342 before,Action cancel){
 // Both snapshots project the same fields, including the arrays, fit data and the native entity
 // definition.
 object Definition(NativeSplineGeometry342 value)=>new{value.degree,value.rational,value.periodic,value.closed,value.planar,value.has_fit_data,value.control_points,value.knots,value.weights,value.control_point_tolerance,value.knot_tolerance,value.start_parameter,value.end_parameter,value.start_point,value.end_point,fit=value.native_inspection.fit_data,definition=value.native_inspection.entity_definition};
 // The comparison uses the serialized JSON text, so any change in value or order of a field counts
 // as a change.
 var after=CheckGeometry(source,cancel);Need(System.Text.Json.JsonSerializer.Serialize(Definition(before),Wire.Json)==System.Text.Json.JsonSerializer.Serialize(Definition(after),Wire.Json),"Native copy preparation changed the original Spline's complete observed definition.","NATIVE_SPLINE_SOURCE_CHANGED");}}
