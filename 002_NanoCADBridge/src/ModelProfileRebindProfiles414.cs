/*
 * Captures a hashed snapshot of a selected native sketch profile so it can later be checked for
 * rebinding. A profile with exactly one closed area goes to the lifecycle capture. A profile with
 * several areas is checked here: its document, parent sketch, part affinity and health must agree.
 * Each area's outer loop and holes are then read in the sketch frame, and the profile plane is
 * compared with the sketch plane. Projections, dependencies and identity fields go into one JSON
 * element whose SHA-256 fingerprints the state. Native contour and loop objects are disposed on
 * every path, including when a check throws.
 */
using System.Text.Json; using Multicad; using Multicad.DatabaseServices; using Multicad.Geometry; using Multicad.Mc3D; using NanoCAD.Contracts; using Teigha.DatabaseServices; using H = NanoCADBridge.ProjectedHistorySources; using static NanoCADBridge.ModelProfileAreas377; using static NanoCADBridge.ModelProfileDiscovery348; using static NanoCADBridge.ModelProfileElementsReader358; using static NanoCADBridge.ModelProfileLifecycleState340; using static NanoCADBridge.SketchGeometryReader;
namespace NanoCADBridge;
internal static class ModelProfileRebindProfiles414
{
    /// <summary>
    /// Throws a non-retryable DomainException when the condition is false; DoesNotReturnIf(false)
    /// lets the compiler treat the condition as true afterwards, so later code needs no null
    /// checks.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok, string code, string message){if(!ok)throw new DomainException(code,message,false,null);}
    /// <summary>
    /// String form of an id, used both for identity comparison and as the sortable key written into
    /// the snapshot.
    /// </summary>
    static string Key(McObjectId id)=>id.ToString();
    internal static ModelProfileLifecycleState340.Snapshot Capture(Multicad.Mc3D.SketchProfile profile, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, McDocument documentScope=null)
    {
        cancel();var contours=profile.GetContours(false);Need(contours!=null,"PROFILE_GEOMETRY_UNAVAILABLE","The native selected profile areas are unavailable.");var areaCount=contours.Count;
        // Exactly one area hands off to the lifecycle capture, so the contours are disposed here
        // first; Distinct by reference disposes an instance listed twice only once. From here on
        // the outer finally disposes them, and zero areas is rejected.
        if(areaCount==1){foreach(var contour in contours.Distinct(ReferenceEqualityComparer.Instance))if(contour is IDisposable disposable)disposable.Dispose();return ModelProfileLifecycleState340.Capture(profile,body,state,tx,cancel,body==null||documentScope!=null,documentScope,true);}try{Need(areaCount>0,"PROFILE_GEOMETRY_UNAVAILABLE","The native profile has no selected closed area.");
        // The owner document comes from the explicit scope, else from the profile when no body is
        // given, else from the body; re-resolving the profile by key in it proves the profile
        // belongs there.
        var documentContext=documentScope??(body==null?profile.DbEntity.Document:OwnerDocument(body,state));Need(documentContext!=null&&!documentContext.ID.IsNull,"DOCUMENT_CONTEXT_MISMATCH","The actual native profile owner is unavailable.");Need(Resolve(Key(profile.ID),documentContext,cancel).ID==profile.ID,"PROFILE_OWNERSHIP_MISMATCH","Native profile identity changed.");
        var sketch=profile.ParentSketchID.GetObjectOfType<PlanarSketch>();Need(sketch!=null&&sketch.ID==profile.ParentSketchID&&sketch.DbEntity.Document?.ID==documentContext.ID&&!sketch.IsInEditMode,"PROFILE_OWNERSHIP_MISMATCH","The selected profile needs its exact same-owner parent sketch outside edit mode.");
        Need(profile.HostSolidID.IsNull||sketch.HostSolidID.IsNull||profile.HostSolidID==sketch.HostSolidID,"PROFILE_OWNERSHIP_MISMATCH","The selected profile and sketch have conflicting native part affinities.");
        // Only with a body: a non-null host id must be that body and the item must appear in the
        // body's history, while a null host id passes unchecked.
        McObjectId[] members=null;if(body!=null){members=ModelInventoryBudget.History(body,cancel).ToArray();Need((profile.HostSolidID.IsNull||profile.HostSolidID==body.ID&&members.Contains(profile.ID))&&(sketch.HostSolidID.IsNull||sketch.HostSolidID==body.ID&&members.Contains(sketch.ID)),"PROFILE_OWNERSHIP_MISMATCH","A nonempty native profile/sketch affinity must match actual selected-part composition.");}
        Need((profile.Status.ToString()=="Ok"||H.HealthySuppressed(profile))&&(sketch.Status.ToString()=="Ok"||H.HealthySuppressed(sketch)),"MODEL_STATE_UNAVAILABLE","The selected profile or parent sketch needs native update.");
        // Sketch reading charges the budget and may still return partial geometry, so the
        // completeness flag is checked before its frame is used.
        var budget=new ModelInventoryBudget(cancel);var geometry=Wire.Element(SketchGeometryReader.Read(sketch,cancel,budget.Add));Need(geometry.GetProperty("geometry_details_complete").GetBoolean(),"SKETCH_GEOMETRY_UNAVAILABLE","The actual parent sketch geometry is incomplete.");
        var frame=geometry.GetProperty("frame");var sketchPlane=ModelProfileAreas377.Plane(frame);var areas=new List<object>();
        // Holes are disposed in a finally so they are released even when reading a loop throws;
        // area order and hole order follow the native contour list.
        foreach(var contour in contours){cancel();Need(contour!=null,"PROFILE_GEOMETRY_UNAVAILABLE","A selected native profile area is unavailable.");using var externalLoop=contour.External;var external=Loop(externalLoop,frame,cancel);var internals=contour.Internal;Need(internals!=null,"PROFILE_GEOMETRY_UNAVAILABLE","The selected native profile hole inventory is unavailable.");try{areas.Add(new{region=external,holes=internals.Select(hole=>{cancel();return Loop(hole,frame,cancel);}).ToArray()});}finally{foreach(var hole in internals.Distinct(ReferenceEqualityComparer.Instance))if(hole is IDisposable disposable)disposable.Dispose();}}
        var selected=Wire.Element(new{selection_kind="profile_regions",geometry_plane_convention="WCS",derived_from_profile_and_sketch3d_only=true,frame,areas,requested="selected_native_area_and_boundary_order; no_parent_sketch_boundary_substitution_or_native_subentity_alias"});
        // Checks that the sketch origin lies within 1e-7 of the profile plane and that the
        // normals' dot product is within 1e-8 of 1, assuming unit normals. Identical normals give
        // 1 and pass, while flipped normals give -1 and fail, so orientation must match, not just
        // the plane.
        object planeSignature;using (var sketchNative=profile.Plane){var n=DrawingWorkplane.Normal(sketchPlane);Need(Math.Abs(sketchNative.SignedDistanceTo(new Point3d(sketchPlane.Origin.X,sketchPlane.Origin.Y,sketchPlane.Origin.Z)))<1e-7&&Math.Abs(n.X*sketchNative.Normal.X+n.Y*sketchNative.Normal.Y+n.Z*sketchNative.Normal.Z-1)<1e-8,"PROFILE_PLANE_MISMATCH","The actual selected profile and parent sketch have different oriented physical planes.");
        planeSignature=new{origin=new[]{sketchNative.Origin.X,sketchNative.Origin.Y,sketchNative.Origin.Z},dir_u=new[]{sketchNative.DirU.X,sketchNative.DirU.Y,sketchNative.DirU.Z},dir_v=new[]{sketchNative.DirV.X,sketchNative.DirV.Y,sketchNative.DirV.Z},normal=new[]{sketchNative.Normal.X,sketchNative.Normal.Y,sketchNative.Normal.Z}};}
        // Projections are limited to the body's history members only when both profile and sketch
        // are hosted on that body; otherwise scopeMembers is null.
        var scopeMembers=body!=null&&profile.HostSolidID==body.ID&&sketch.HostSolidID==body.ID?members:null;var projections=Projections(sketch,sketchPlane,state,tx,cancel,scopeMembers);var profileDependencies=profile.GetDependsOn(false,false);var sketchDependencies=sketch.GetDependsOn(false,false);Need(profileDependencies!=null&&sketchDependencies!=null,"HISTORY_UNAVAILABLE","Actual selected profile/sketch dependencies are unavailable.");ModelInventoryBudget.Ids(profileDependencies,cancel);ModelInventoryBudget.Ids(sketchDependencies,cancel);
        // Dependency and projection ids are sorted ordinally so the native enumeration order
        // cannot change the serialized form or its hash.
        var snapshot=Wire.Element(new{mc_document_id=Key(documentContext.ID),profile_id=Key(profile.ID),sketch_id=Key(sketch.ID),host_solid_id=Id(profile.HostSolidID),sketch_host_solid_id=Id(sketch.HostSolidID),profile_last_item_id=profile.Name,sketch_last_item_id=sketch.Name,profile_order_predecessor=Key(profile.OrderObjBefore),sketch_order_predecessor=Key(sketch.OrderObjBefore),sketch_planar_id=Key(sketch.PlanarEntityID),profile_dependency_ids=profileDependencies.Select(Key).OrderBy(id=>id,StringComparer.Ordinal).ToArray(),sketch_dependency_ids=sketchDependencies.Select(Key).OrderBy(id=>id,StringComparer.Ordinal).ToArray(),external3d=projections.Bindings,downstream_dependent_feature_id=Id(profile.Dependent3dFeatureID),sketch_3d=geometry,current=selected,sketch_plane=planeSignature,projection_sources=projections.Sources,projection_ids=projections.Ids.Select(Key).OrderBy(id=>id,StringComparer.Ordinal).ToArray()});
        // The snapshot is charged to the budget before hashing. The hash is the uppercase hex
        // SHA-256 of the snapshot serialized with Wire.Json, so any changed field changes it.
        budget.Add(snapshot);return new(profile,sketch,geometry,null,sketchPlane,selected,snapshot,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(snapshot,Wire.Json))),projections.Sources,projections.Ids);}
        finally{foreach(var contour in contours.Distinct(ReferenceEqualityComparer.Instance))if(contour is IDisposable disposable)disposable.Dispose();}
    }
}
