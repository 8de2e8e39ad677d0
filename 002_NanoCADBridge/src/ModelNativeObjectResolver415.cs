/*
 * Turns a caller-supplied native ID into the matching profile, sketch or work plane, and refuses
 * any result that is not exactly that ID inside the given owner document. String IDs are parsed
 * strictly first, then resolved through McObjectId.GetObjectOfType, then checked by Verify.
 * Failures surface as DomainException codes. The cancel callback runs before each public step, so
 * a caller can abort before any lookup starts.
 */
using System;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelNativeObjectResolver415
{
    private static void Need(
        [System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,
        string code,
        string message)
    {
        if (!ok)
            throw new DomainException(code, message);
    }

    /// <summary>
    /// Accepts only the braced "B" Guid form and rejects the empty Guid. The McObjectId built from
    /// it must also print back to the same text, ignoring case, so any input the native ID type
    /// would render differently is refused.
    /// </summary>
    private static McObjectId Parse(string identity, string message)
    {
        Need(System.Guid.TryParseExact(identity,"B",out var g) && g!=System.Guid.Empty,"INVALID_ARGUMENT",message);
        var id=new McObjectId(g);
        Need(!id.IsNull && id.ToString().Equals(identity,StringComparison.OrdinalIgnoreCase),"INVALID_ARGUMENT",message);
        return id;
    }

    /// <summary>
    /// Requires a non-null result whose ID equals the request both by value and by string form, and
    /// whose owning document has the same ID as owner. Otherwise it throws the caller's code with a
    /// detail object holding both object IDs, both document IDs and the expected type name.
    /// </summary>
    private static T Verify<T>(McObjectId requested,T? actual,McDocument owner,string code,string message)
        where T : McEntity
    {
        var actualOwner=actual?.DbEntity.Document;
        if(actual==null || actual.ID!=requested ||
           !actual.ID.ToString().Equals(requested.ToString(),StringComparison.OrdinalIgnoreCase) ||
           actualOwner==null || ((McObject)actualOwner!).ID!=((McObject)owner).ID)
        { throw new DomainException(code,message,false,new{method="exact_native_work_id_resolution",requested=requested.ToString(),resolved=((McObject?)actual)?.ID.ToString(),requested_document=((McObject)owner).ID.ToString(),resolved_document=actualOwner==null?(string?)null:((McObject)actualOwner).ID.ToString(),type=typeof(T).FullName}); }
        return actual;
    }

    internal static SketchProfile Profile(
        string identity,
        McDocument owner,
        Action cancel)
    {
        cancel();
        // The string overload parses and then delegates to the McObjectId overload, so cancel runs
        // twice on this path.
        return Profile(Parse(identity,"Read a current native profile ID."),owner,cancel);
    }
    internal static SketchProfile Profile(
        McObjectId identity,
        McDocument owner,
        Action cancel)
    {
        cancel();
        // A null ID skips the lookup and passes null, so Verify throws the ownership-mismatch code
        // rather than a lookup error.
        return Verify(identity,identity.IsNull?null:identity.GetObjectOfType<SketchProfile>(),owner,"PROFILE_OWNERSHIP_MISMATCH","The exact native profile ID is not present in this document.");
    }
    internal static PlanarSketch Sketch(
        string identity,
        McDocument owner,
        Action cancel)
    {
        cancel();
        return Sketch(Parse(identity,"Read the current native sketch ID."),owner,cancel);
    }
    internal static PlanarSketch Sketch(
        McObjectId identity,
        McDocument owner,
        Action cancel)
    {
        cancel();
        return Verify(identity,identity.IsNull?null:identity.GetObjectOfType<PlanarSketch>(),owner,"SKETCH_OWNERSHIP_MISMATCH","The exact PlanarSketch is absent from the selected part's actual native owner document.");
    }
    internal static WorkPlane Plane(
        string identity,
        McDocument owner,
        Action cancel)
    {
        cancel();
        var id=Parse(identity,"Choose an actual current native plane ID.");
        // Parse has already refused a null ID, so the lookup runs without a null check here.
        return Verify(id,id.GetObjectOfType<WorkPlane>(),owner,"DATUM_DOCUMENT_MISMATCH","The exact WorkPlane is unavailable in the selected part's actual native owner document.");
    }
}
