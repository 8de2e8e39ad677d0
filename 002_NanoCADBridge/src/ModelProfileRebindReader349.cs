/*
 * Reports whether an existing extrude feature can be offered as a profile-rebind candidate, and
 * describes the inputs and limits of that route.
 */
using Multicad.Mc3D; using NanoCAD.Contracts; using static NanoCADBridge.ModelProfileDiscovery348;
namespace NanoCADBridge;
/// <summary>Boundary-scoped reader for existing ExtrudeFeature candidates.</summary>
internal static class ModelProfileRebindReader349
{
    /// <summary>
    /// A candidate needs a non-null profile id, status Ok, not suppressed and not beyond the part
    /// end. The returned read also carries the profile id, the fields a request must supply, and a
    /// text that states this is a candidate route, not a preflight check.
    /// </summary>
    internal static ModelProfileRebindRead349 Describe(ExtrudeFeature feature)=>new(!feature.ProfileID.IsNull&&feature.Status.ToString()=="Ok"&&!feature.IsSuppressed&&!feature.IsBeyondEndOfPart,Id(feature.ProfileID),new[]{"feature_id","expected_current_profile_id","expected_last_item_id","expected_sketch_id","expected_profile_token"},"candidate_route_not_preflight; choose profile_id with replacement parent/token OR replacement_regions WCS seeds with CURRENT profile parent/token to create one separate selected profile on its acquired sketch; separated/nested simple Circle/Line/Arc loops, holes and multiple areas, no open/branched/intersecting/touching loops or adjacent selected cells; replacement parent already in actual selected-part composition or actual same-part consumed profile; unused outside document construction excluded; same-part shared forward consumers and observed constraints retained; same oriented frame/support; acyclic native downstream preservation; previous profile protected, reuse unpromised");
}
