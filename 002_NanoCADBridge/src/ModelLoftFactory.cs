/*
 * Builds a native loft feature on a solid from a spec of section profiles plus optional guide
 * rails or a single path, then checks the rebuilt feature against that spec. Handles are resolved
 * to object ids inside a short transaction through the sweep factory, and profiles are created
 * through the extrusion factory. The loft mode is chosen from the spec, with a path taking
 * priority over guides. Verify compares status, open state, section count, mode and rail count.
 */
namespace NanoCADBridge;
using Multicad;using Multicad.DatabaseServices;using Multicad.Mc3D;using NanoCAD.Contracts;
internal static class ModelLoftFactory
{
    /// <summary>
    /// Guide handle groups come first, and the path handle, if there is one, is appended as a
    /// one-element group at the end, so two guides plus a path give three entries.
    /// </summary>
    internal static McObjectId[][] ResolvePaths(ModelLoftSpec s,DocumentState state,Teigha.DatabaseServices.Transaction tx)=>s.GuideHandles
        .Concat(s.PathHandle==null?Array.Empty<string[]>():new[]{new[]{s.PathHandle}}).Select(p=>ModelSweepFactory.ResolvePaths(p,state,tx)).ToArray();
    internal static (PlanarSketch, LoftFeature, SketchProfile) Append(Mc3dSolid body,ModelLoftSpec s,DocumentState state,
        Action cancel,Action<string> trace,Action<PlanarSketch,SketchProfile> observeConstruction=null)
{McObjectId[][] paths;using(var tx=state.Document.Database.TransactionManager.StartTransaction())paths=ResolvePaths(s,state,tx);
    var created=s.Sections.Select(section=>ModelExtrusionFactory.CreateProfile(body,section,cancel,trace,null,null,null,observeConstruction)).ToArray();
        // The first created profile is the loft's base and the rest become its sections, so
        // Sections must hold at least one entry, because created[0] is read without a check.
        var loft=body.AddLoftFeature(created[0].Item2.ID,created.Skip(1).Select(p=>p.Item2.ID).ToArray());
        if(loft==null)throw new DomainException("MODEL_UPDATE_FAILED","Native loft was not created.");
        loft.Name="Loft";loft.Closed=false;loft.FirstSectionCondition=LoftCondition.PlanarNormal;loft.LastSectionCondition=LoftCondition.PlanarNormal;
        if(s.PathHandle!=null){loft.LoftType=LoftType.Path;loft.Path=new McGeomParam{ID=paths[0][0]};}
        else if(paths.Length>0){loft.LoftType=LoftType.Guides;
            // Each resolved group becomes one guide rail, and a rail refused by the native call
            // aborts the whole append.
            foreach(var rail in paths){if(!loft.AddGuideRailsParams(rail.Select(id=>new McGeomParam{ID=id}).ToList()))
                throw new DomainException("MODEL_UPDATE_FAILED","Native loft rejected a guide rail.");}
        }
        else loft.LoftType=LoftType.Normal;trace("loft_created");return (created[0].Item1,loft,created[0].Item2);}
    internal static void Verify(LoftFeature f,ModelLoftSpec s){if(f.Status.ToString()!="Ok"||f.ProfileID.IsNull||f.Closed||f.SectionsCount!=s.Sections.Length)
            throw new DomainException("MODEL_UPDATE_FAILED","Native loft failed to rebuild or lost its profile.");
        // Repeats the mode choice made in Append: a path wins over guides, and with neither the
        // loft is Normal.
        var expected=s.PathHandle!=null?LoftType.Path:s.GuideHandles.Length>0?LoftType.Guides:LoftType.Normal;
        if(f.LoftType!=expected||f.GuideRailsCount!=s.GuideHandles.Length)
            throw new DomainException("MODEL_UPDATE_FAILED","Loft path/guide mode differs from requested mode.");}
}
