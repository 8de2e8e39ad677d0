using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using Point3 = NanoCAD.Contracts.Point3;
using AcPoint3 = Teigha.Geometry.Point3d;namespace NanoCADBridge;static class CurveSolidCreator
{
    internal static ObjectId[] Resolve(CurveSolidSpec s,Database db,Transaction tx,ObjectId model,Action? cancel=null)
    {cancel??=()=>{};var sources=new List<ObjectId>();
        void ResolveSource(string handle,string role,int index)
        {
            // Sections and other roles are resolved with different rules, chosen by the role flag.
            try{sources.Add(CadLoftSource409.Resolve(handle,role=="section",db,tx,model,cancel).ObjectId);}
            catch(DomainException e){throw new DomainException(e.Error.code,e.Message,e.Error.retryable,
                new{operation="resolve_native_source",kind=s.Kind,role,index,handle,profile=s.Kind=="loft"?(s.Ruled?"ruled":"smooth"):null,native=e.Error.details});}
        }
        // Sources come out in the order profiles, then guides, then the path.
        for(int i=0;i<s.Profiles.Length;i++)ResolveSource(s.Profiles[i],"section",i);
        for(int i=0;i<s.Guides.Length;i++)ResolveSource(s.Guides[i],"guide",i);
        if(s.PathHandle is not null)ResolveSource(s.PathHandle,"path",0);
        return sources.ToArray();
    }
    internal static Helix Create(HelixSpec s)
    {var helix=new Helix();
        // Axis and radial direction are normalised, so only their directions matter; the start
        // point lies BaseRadius along the radial direction from the origin.
        try{var origin=new Point3d(s.Origin.X,s.Origin.Y,s.Origin.Z);var axis=new Vector3d(s.Axis.X,s.Axis.Y,s.Axis.Z).GetNormal();
            var radial=new Vector3d(s.Radial.X,s.Radial.Y,s.Radial.Z).GetNormal();helix.SetAxisPoint(origin,false);
            helix.AxisVector=axis;helix.StartPoint=origin+radial*s.BaseRadius;
            helix.BaseRadius=s.BaseRadius;helix.TopRadius=s.TopRadius;
            // Turns are constrained, and Height is set after Turns.
            helix.Constrain=ConstrainType.Turns;helix.Turns=s.Turns;helix.Height=s.Height;
            helix.Twist=s.RightHanded;helix.CreateHelix();
            // After creation, the axial rise and the turn count must match the request; the height
            // tolerance is 1e-7 or a relative 1e-8, whichever is larger.
            if(Math.Abs((helix.EndPoint-helix.StartPoint).DotProduct(axis)-s.Height)
                >Math.Max(1e-7,Math.Abs(s.Height)*1e-8)
                ||Math.Abs(helix.Turns-s.Turns)>1e-8)
                throw new DomainException("NATIVE_GEOMETRY_MISMATCH","Helix did not retain the requested height and turn count.");
            return helix;
        }
        catch{helix.Dispose();throw;}}
}
