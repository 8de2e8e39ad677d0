/*
 * Checks that a selected dimensional constraint fits the current Snapshot of sketch members, then
 * turns it into a SketchConstraintSpec. Prove checks the constraint type, its operands, whether a
 * member is owned, and the solver's reverse map, and returns a Binding. Spec resolves each operand
 * to one member and point role.
 */
using System.Linq; using Multicad; using Multicad.DatabaseServices.Constraints; using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class NativeSketchDimensionBinding411
{
  private static void Need(bool ok,string code,string message){NativeSketchMembers385.Need(ok,code,message);}
  internal static Binding Prove(Constraints2D manager,McObjectId relation,ConstraintInfo info,NativeSketchMembers385.Snapshot inputs,System.Action cancel)
  {Need(info.IsDimensional,"OUT_OF_SCOPE","The selected relation is not dimensional.");
    // Only these six constraint types map to a kind string; any other dimensional type throws
    // OUT_OF_SCOPE.
    string kind=info.Type switch{ConstraintType.Radius=>"radius",ConstraintType.Diameter=>"diameter",ConstraintType.Distance=>"distance",ConstraintType.DistanceX=>"distance_x",ConstraintType.DistanceY=>"distance_y",ConstraintType.Angle2L=>"angle",_=>throw new NanoCAD.Contracts.DomainException("OUT_OF_SCOPE","This dimensional type has no supported control adapter.")};
    // Keeps up to three operands in order and drops absent ones and those with a null object id.
    IConstraintObjectInfo[] refs=new[]{info.FirstObject,info.SecondObject,info.ThirdObject}.Where(r=>r is not null&&!r.ObjectId.IsNull).Select(r=>r).ToArray();Need(refs.Length>0,"SKETCH_BINDING_UNAVAILABLE","The dimensional relation has no native member binding.");
    // A member matches if its Id equals the reference id, or if its object id matches and it has
    // no segment or the same segment index. cancel runs before each check.
    foreach(IConstraintObjectInfo reference in refs){cancel();Need(inputs.Members.Any(m=>(m.ObjectId==reference.ObjectId&&(m.Segment is null||m.Segment==reference.PolylineSegmentIndex))||m.Id==reference.ObjectId),"SKETCH_BINDING_UNAVAILABLE","An actual dimensional member/segment is outside the current native input inventory.");}
    // At least one operand must match an Owned member by the same rule.
    Need(refs.Any(reference=>inputs.Members.Any(m=>m.Owned&&(m.Id==reference.ObjectId||(m.ObjectId==reference.ObjectId&&(m.Segment is null||m.Segment==reference.PolylineSegmentIndex))))),"OUT_OF_SCOPE","An editable native control must bind at least one owned internal input; source-only projection controls cannot move immutable references.");
    var map=manager.GetAllObjectsToConstraints();Need(map is not null,"CONSTRAINTS_UNAVAILABLE","Actual solver member/relation reverse inventory is unavailable.");
    // && binds tighter than ||, so the key may be the reference id itself or the Id of a member
    // matching object id and segment; either way its list must contain relation.
    foreach(IConstraintObjectInfo reference in refs){cancel();Need(map.Any(pair=>pair.Key==reference.ObjectId&&pair.Value is not null&&pair.Value.Contains(relation)||inputs.Members.Any(m=>m.Id==pair.Key&&m.ObjectId==reference.ObjectId&&m.Segment==reference.PolylineSegmentIndex)&&pair.Value is not null&&pair.Value.Contains(relation)),"SKETCH_BINDING_UNAVAILABLE","The actual solver reverse map does not bind this exact member/segment to the selected relation.");}
    return new(kind,refs);}
  internal static SketchConstraintSpec Spec(ConstraintInfo info,string kind,NativeSketchMembers385.Snapshot inputs,double value)
  {NativeSketchMembers385.Member first=Resolve(info.FirstObject,inputs);
    // Radial kinds allow only one circle or arc operand and give a spec holding only the first id.
    if(kind is "radius"or"diameter"){Need(first.Curve.Kind is "circle"or"arc"&&(info.SecondObject is null||info.SecondObject.ObjectId.IsNull)&&(info.ThirdObject is null||info.ThirdObject.ObjectId.IsNull),"OUT_OF_SCOPE","A radial control requires its exact single native circular operand.");return new(kind,first.Id.ToString(),null,null,null,value);}
    NativeSketchMembers385.Member second=Resolve(info.SecondObject,inputs);Need(info.ThirdObject is null||info.ThirdObject.ObjectId.IsNull,"OUT_OF_SCOPE","This linear control does not support a third operand.");
    string role1=Role(info.FirstObject,first,inputs),role2=Role(info.SecondObject,second,inputs);
    // A distance from a line's start to its own end becomes a length spec on that line.
    if(kind=="distance"&&first.Curve.Kind=="line"&&first.Id==second.Id&&role1=="start"&&role2=="end")return new("length",first.Id.ToString(),null,null,null,value);
    // Two points on the same member with equal roles are rejected.
    Need(first.Id!=second.Id||role1!=role2,"OUT_OF_SCOPE","A linear control requires distinct actual point references.");
    return new(kind,first.Id.ToString(),second.Id.ToString(),role1,role2,value);
  }
  /// <summary>
  /// Here a segmented match needs an exactly equal segment, and zero or several matches both fail.
  /// </summary>
  private static NativeSketchMembers385.Member Resolve(IConstraintObjectInfo reference,NativeSketchMembers385.Snapshot inputs)
  {Need(reference is not null&&!reference.ObjectId.IsNull,"SKETCH_BINDING_UNAVAILABLE","The actual dimensional operand is unavailable.");NativeSketchMembers385.Member[] matches=inputs.Members.Where(m=>m.Id==reference.ObjectId||(m.ObjectId==reference.ObjectId&&m.Segment==reference.PolylineSegmentIndex)).ToArray();Need(matches.Length==1,"SKETCH_BINDING_UNAVAILABLE","The actual control reference is not one unique native member/segment.");return matches[0];}
  /// <summary>
  /// A null role from PointRole is reported as OUT_OF_SCOPE.
  /// </summary>
  private static string Role(IConstraintObjectInfo reference,NativeSketchMembers385.Member member,NativeSketchMembers385.Snapshot inputs){Need(reference is not null,"SKETCH_BINDING_UNAVAILABLE","The dimensional point is unavailable.");string? role=NativeSketchMembers385.PointRole(inputs,member,reference);Need(role is not null,"OUT_OF_SCOPE","This control needs an actual endpoint/center selector or an exact finite WCS pick.");return role!;}
  internal sealed record Binding(string Kind,IConstraintObjectInfo[] References);
}
