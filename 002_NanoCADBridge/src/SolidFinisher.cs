/*
 * Applies a fillet, chamfer or shell finishing operation to a solid, but only after confirming
 * that the caller's selection still matches the solid's current topology. Validate captures a
 * topology snapshot, compares its token with the spec's, and checks that the selected ids and any
 * chamfer base face belong to it. Create validates, clones the source and re-snapshots the clone,
 * then hands it to Apply with validation skipped. Apply runs the native operation and rejects an
 * empty or non-positive-volume result. The optional cancel callback is invoked between these
 * steps.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;
internal static class SolidFinisher {
 static System.Text.Json.JsonElement Snapshot(Solid3d solid, EntityRef source, Action? cancel, Solid3d? residentSource) => Wire.Element(SolidTopologyReader.Capture(solid, source, CancellationToken.None, cancel, pickRequired:false, residentSource: residentSource));
 static void Need(bool condition, string code, string message) { if (!condition) throw new DomainException(code, message); }
 internal static void Validate(SolidFinishingCopySpec spec, Solid3d source, EntityRef reference, Action? cancel = null, Solid3d? residentSource = null) {
  // The set is allocated only when a chamfer base face is given, then passed to the capture and
  // later to RequireBoundaryEdges. A null set skips that final check.
  HashSet<string>? boundary = spec.BaseFace is null ? null : new(StringComparer.Ordinal);
  var snapshot=Wire.Element(SolidTopologyReader.Capture(source,reference,CancellationToken.None,cancel,pickRequired:false,pickBoundaryBase:spec.BaseFace,pickBoundaryEdges:boundary,residentSource:residentSource));
  Need(snapshot.GetProperty("snapshot_token").GetString()==spec.TopologyToken,"STALE_TOPOLOGY","Reacquire the source topology; snapshot differs.");
  // shell_copy selections are matched against face ids, and every other kind against edge ids,
  // using ordinal comparison.
  var values=snapshot.GetProperty(spec.Kind=="shell_copy"?"faces":"edges").EnumerateArray().Select(x=>x.GetProperty("native_id").GetString()!).ToHashSet(StringComparer.Ordinal);
  // An empty selection passes this check.
  Need(spec.Subentities.All(values.Contains),"SUBENTITY_NOT_FOUND","Selected subentity does not belong to this source snapshot.");
  if(spec.BaseFace is not null) Need(snapshot.GetProperty("faces").EnumerateArray().Any(x=>x.GetProperty("native_id").GetString()==spec.BaseFace),"SUBENTITY_NOT_FOUND","Chamfer base face does not belong to the source.");
  if(boundary is not null) spec.RequireBoundaryEdges(boundary);
 }
 internal static Solid3d Create(SolidFinishingCopySpec spec, Solid3d source, EntityRef reference, Action? cancel = null) {
  Validate(spec,source,reference,cancel);
  cancel?.Invoke();
  var solid=(Solid3d)source.Clone();
  // The clone must not be database-resident and must produce the source's token (with the source
  // as resident reference), so the source's subentity ids stay valid on it. Any failure disposes
  // the clone before rethrowing, so the caller receives only a finished solid.
  try{Need(solid.ObjectId.IsNull&&Snapshot(solid,reference,cancel,source).GetProperty("snapshot_token").GetString()==spec.TopologyToken,"SUBENTITY_IDENTITY_UNAVAILABLE","Clone does not retain the complete source topology mapping.");Apply(spec,solid,reference,true,cancel);return solid;}catch{solid.Dispose();throw;}
 }
 internal static SolidStockGeometry353? Apply(SolidFinishingCopySpec spec, Solid3d target, EntityRef reference, bool topologyAlreadyValidated = false, Action? cancel = null, Solid3d? residentSource = null) {
  if(!topologyAlreadyValidated) Validate(spec,target,reference,cancel,residentSource);
  cancel?.Invoke();
  var stockKind=spec.Kind=="shell_copy"?SubentityType.Face:SubentityType.Edge;var ids=spec.Subentities.Select(value=>IdOf(value,stockKind)).ToArray();SolidStockGeometry353? platform=null;
  // Each edge gets the same radius and zero setbacks; for example, three edges with Size 2 give
  // radii [2,2,2].
  if(spec.Kind=="fillet_copy") target.FilletEdges(ids,new DoubleCollection(Enumerable.Repeat(spec.Size,ids.Length).ToArray()),new DoubleCollection(new double[ids.Length]),new DoubleCollection(new double[ids.Length]));
  else if(spec.Kind=="chamfer_copy")target.ChamferEdges(ids,IdOf(spec.BaseFace!,SubentityType.Face),spec.Size,spec.OtherSize);
  else platform=CadSolidStockEditor353.Shell(spec,target,ids,cancel??(()=>{}));
  // Only the shell branch sets a return value; fillet and chamfer return null.
  cancel?.Invoke();Need(!target.IsNull,"EMPTY_SOLID_RESULT","Native finishing produced an empty body.");var volume=target.MassProperties.Volume;Need(double.IsFinite(volume)&&volume>0,"INVALID_GEOMETRY","Native finishing did not leave a finite positive body.");return platform;
 }
 /// <summary>
 /// The id text is parsed as a 64-bit integer in invariant culture, so non-numeric text throws.
 /// </summary>
 internal static SubentityId IdOf(string value,SubentityType kind)=>new(kind,new IntPtr(long.Parse(value,System.Globalization.CultureInfo.InvariantCulture)));
}
