/*
 * Builds native geometry from specifications. Resolve turns source handles into object ids in the
 * fixed order profiles, guides, then path, and Create sweeps or lofts a solid from detached copies
 * of those sources. Create relies on that order: a sweep takes the first and last copies, and a
 * loft splits the copies by profile and guide counts. A second Create builds a helix and checks
 * that it kept the requested height and turn count.
 */
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using Point3 = NanoCAD.Contracts.Point3;
using AcPoint3 = Teigha.Geometry.Point3d;namespace NanoCADBridge;static class CurveSolidCreator
{
    internal static ObjectId[] Resolve(CurveSolidSpec s,Database db,Transaction tx,ObjectId model,Action? cancel=null)
    {cancel??=()=>{};var sources=new List<ObjectId>();
        // A failure is rethrown with the same code and retry flag, adding the role, index and
        // handle of the failing source along with the native details.
        void ResolveSource(string handle,string role,int index)
        {
            try{sources.Add(CadLoftSource409.Resolve(handle,role=="section",db,tx,model,cancel).ObjectId);}
            catch(DomainException e){throw new DomainException(e.Error.code,e.Message,e.Error.retryable,
                new{operation="resolve_native_source",kind=s.Kind,role,index,handle,profile=s.Kind=="loft"?(s.Ruled?"ruled":"smooth"):null,native=e.Error.details});}
        }
        // This order must match the way Create slices the copies.
        for(int i=0;i<s.Profiles.Length;i++)ResolveSource(s.Profiles[i],"section",i);
        for(int i=0;i<s.Guides.Length;i++)ResolveSource(s.Guides[i],"guide",i);
        if(s.PathHandle is not null)ResolveSource(s.PathHandle,"path",0);
        return sources.ToArray();
    }
    /// <summary>
    /// The kernel receives independent detached copies of the resolved sources (profiles, then
    /// guides, then the path), so the originals stay read-only; they are rechecked afterwards.
    /// </summary>
    internal static Solid3d Create(CurveSolidSpec s,ObjectId[] sources,Transaction tx,Action cancel,List<string>? warnings)
    {var states=sources.Select(id=>CadLoftSource409.Capture((Entity)tx.GetObject(id,OpenMode.ForRead),cancel)).ToArray();var copies=new List<Entity>();
        // Every copy is disposed in the finally block whether creation succeeds or not; the
        // returned solid is a separate object.
        try{
            // Curves are copied with Detached and other entities are cloned, and each copy is
            // checked against its captured source before use.
            foreach(var state in states){cancel();var copy=state.Source is Curve?CadContourBudget344.Detached(state.Source):(Entity)state.Source.Clone();copies.Add(copy);CadLoftSource409.VerifyCopy(state,copy,cancel,warnings);}
            var solid=new Solid3d();
            try{solid.RecordHistory=false;cancel();
                if(s.Kind=="sweep"){
                    using var options=new SweepOptions{Align=s.Align,Bank=s.Bank,TwistAngle=s.Twist,ScaleFactor=s.Scale,BasePoint=new AcPoint3(s.BasePoint.X,s.BasePoint.Y,s.BasePoint.Z)};
                    // For a sweep, the first copy is the profile and the last copy is the path.
                    solid.CreateSweptSolid(copies[0],copies[^1],options);
                }else{
                    // Sections come first, then guides; a direct path, when given, is the last copy.
                    var sections=copies.Take(s.Profiles.Length).ToArray();var guides=copies.Skip(s.Profiles.Length).Take(s.Guides.Length).ToArray();
                    var path=s.PathHandle is null?null:copies[^1];
                    var builder=new LoftOptionsBuilder{Ruled=s.Ruled,Closed=s.Closed??false,NoTwist=true,AlignDirection=true,Simplify=true};
                    using var options=builder.ToLoftOptions();
                    // The built options are read back, so an unhonoured ruled or closed flag fails
                    // instead of producing different geometry.
                    if(options.Ruled!=s.Ruled||options.Closed!=(s.Closed??false))throw new DomainException("NATIVE_OPTIONS_MISMATCH","Loft options do not preserve the requested interpolation or closure.",false);
                    solid.CreateLoftedSolid(sections,guides,path,options);
                }
                // A solid with a non-finite or non-positive volume is disposed by the catch below
                // and reported as empty.
                if(solid.IsNull||!double.IsFinite(solid.MassProperties.Volume)||solid.MassProperties.Volume<=0)throw new DomainException("EMPTY_SOLID_RESULT","Kernel returned an empty solid; nothing appended.",false);
            }catch{solid.Dispose();throw;}
            // Sources are checked again against their captured states after the kernel call.
            CadLoftSource409.Verify(states,cancel);CadLoftSource409.Warnings(states,warnings);
            return solid;
        }finally{foreach(var copy in copies)copy.Dispose();}
    }
    internal static Helix Create(HelixSpec s)
    {var helix=new Helix();
        // Axis and radial vectors are normalized, so only their directions matter, and the start
        // point lies BaseRadius from the origin along the radial direction.
        try{var origin=new Point3d(s.Origin.X,s.Origin.Y,s.Origin.Z);var axis=new Vector3d(s.Axis.X,s.Axis.Y,s.Axis.Z).GetNormal();
            var radial=new Vector3d(s.Radial.X,s.Radial.Y,s.Radial.Z).GetNormal();helix.SetAxisPoint(origin,false);
            helix.AxisVector=axis;helix.StartPoint=origin+radial*s.BaseRadius;
            helix.BaseRadius=s.BaseRadius;helix.TopRadius=s.TopRadius;
            helix.Constrain=ConstrainType.Turns;helix.Turns=s.Turns;helix.Height=s.Height;
            helix.Twist=s.RightHanded;helix.CreateHelix();
            // Height is checked as the end point's rise along the axis, with tolerance max(1e-7,
            // |Height|·1e-8), which is 1e-5 for a height of 1000.
            if(Math.Abs((helix.EndPoint-helix.StartPoint).DotProduct(axis)-s.Height)
                >Math.Max(1e-7,Math.Abs(s.Height)*1e-8)
                ||Math.Abs(helix.Turns-s.Turns)>1e-8)
                throw new DomainException("NATIVE_GEOMETRY_MISMATCH","Helix did not retain the requested height and turn count.");
            return helix;
        }
        catch{helix.Dispose();throw;}}
}
