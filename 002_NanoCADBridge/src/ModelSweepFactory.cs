/*
 * Builds a native sweep feature on a 3D body from a section profile and path curves given as
 * handles, and checks that the feature kept what was asked. Append resolves and checks the path
 * handles in a short read-only transaction, creates the profile through ModelExtrusionFactory,
 * adds the feature, sets its name and orientation, and writes its taper through the same driver
 * editor that ValidateTaper uses. Verify is the check to run once the model has rebuilt.
 */
namespace NanoCADBridge;

internal static class ModelSweepFactory
{
    /// <summary>
    /// Each handle must resolve to a curve owned by the current space, so nested or block-contained
    /// curves are rejected. It is then mapped by raw handle value into the active Multicad
    /// document, and the resulting IDs keep the input order.
    /// </summary>
    internal static Multicad.McObjectId[] ResolvePaths(string[] handles, DocumentState state, Teigha.DatabaseServices.Transaction tx)=>handles.Select(h=>{ var id=CadStructureWriter.Find(state.Document.Database,h);
        // A null Multicad ID means the curve has no native counterpart, and that is reported as an
        // identity mismatch rather than as bad geometry.
        if(tx.GetObject(id,Teigha.DatabaseServices.OpenMode.ForRead) is not Teigha.DatabaseServices.Curve || ((Teigha.DatabaseServices.DBObject)tx.GetObject(id,Teigha.DatabaseServices.OpenMode.ForRead)).OwnerId!=state.Document.Database.CurrentSpaceId) throw new NanoCAD.Contracts.DomainException("INVALID_GEOMETRY","Sweep path must contain top-level native curves in active Model Space.",false); var m=Multicad.McObjectId.FromHandle(id.Handle.Value,Multicad.DatabaseServices.McDocument.ActiveDocument.ID); return m.IsNull?throw new NanoCAD.Contracts.DomainException("OBJECT_IDENTITY_MISMATCH","Path has no native identity."):m;}).ToArray();

    /// <summary>
    /// The transaction only reads while paths are resolved and is disposed before the feature is
    /// built. Any orientation string other than "normal_to_path" falls back to
    /// VerticalToPlaneProfile. The taper is written with replaceFormula set to true.
    /// </summary>
    internal static (Multicad.Mc3D.PlanarSketch Sketch,Multicad.Mc3D.ExtrudeAlongPathFeature Sweep,Multicad.Mc3D.SketchProfile Profile) Append(Multicad.Mc3D.Mc3dSolid body,NanoCAD.Contracts.ModelSweepSpec s,DocumentState state,Action cancel,Action<string>trace,Action<Multicad.Mc3D.PlanarSketch,Multicad.Mc3D.SketchProfile>?observeConstruction=null)
    { Multicad.McObjectId[] paths; using(var tx=state.Document.Database.TransactionManager.StartTransaction()) paths=ResolvePaths(s.PathHandles,state,tx);
        var p=ModelExtrusionFactory.CreateProfile(body,s.Section,cancel,trace,observeConstruction:observeConstruction);
        var f=body.AddExtrudeAlongPathFeature(p.Profile.ID,System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(paths,id=>new Multicad.DatabaseServices.McGeomParam{ID=id})))?? throw new NanoCAD.Contracts.DomainException("MODEL_UPDATE_FAILED","Native sweep feature was not created.");
        f.Name=s.Section.Name+" Sweep"; f.ProfileOrientation=s.Orientation=="normal_to_path"?Multicad.Mc3D.SweepProfileOrientation.NormalToPath:Multicad.Mc3D.SweepProfileOrientation.VerticalToPlaneProfile;
        SetTaper(f,s.TaperAngle,true); trace("sweep_created"); return(p.Sketch,f,p.Profile);
    }
    /// <summary>
    /// Spec tapers are in radians, but the driver works in degrees: 0.1 rad becomes about 5.73°.
    /// </summary>
    internal static void ValidateTaper(Multicad.Mc3D.ExtrudeAlongPathFeature f,double radians,bool replaceFormula=false)=>ModelNumericDriverEditor.Validate(f,f.TaperAngleParamVarID,radians*180/Math.PI,replaceFormula);
    /// <summary>
    /// The owning database entity is updated before the taper driver is written.
    /// </summary>
    internal static void SetTaper(Multicad.Mc3D.ExtrudeAlongPathFeature f,double radians,bool replaceFormula=false)
    { ((Multicad.DatabaseServices.McDbObject)((Multicad.DatabaseServices.McEntity)f).DbEntity).Update();
        ModelNumericDriverEditor.Set(f,f.TaperAngleParamVarID,radians*180/Math.PI,replaceFormula);
    }
    /// <summary>
    /// Path IDs must match the handles in the same order, and the handles are parsed here as
    /// hexadecimal. The angle is compared in radians to within 1e-8, and the status text must be
    /// exactly "Ok".
    /// </summary>
    internal static void Verify(Multicad.Mc3D.ExtrudeAlongPathFeature f,NanoCAD.Contracts.ModelSweepSpec s)
    { if(f.Status.ToString()!="Ok"||!System.Linq.Enumerable.SequenceEqual(f.GetPath().Select(p=>p.ID),s.PathHandles.Select(h=>Multicad.McObjectId.FromHandle((long)Convert.ToUInt64(h,16),Multicad.DatabaseServices.McDocument.ActiveDocument.ID)))||Math.Abs(f.Angle-s.TaperAngle)>.00000001||f.ProfileOrientation!=(s.Orientation=="normal_to_path"?Multicad.Mc3D.SweepProfileOrientation.NormalToPath:Multicad.Mc3D.SweepProfileOrientation.VerticalToPlaneProfile)) throw new NanoCAD.Contracts.DomainException("MODEL_UPDATE_FAILED","Native sweep did not retain the requested path/orientation/taper or failed to rebuild.");
    }
}
