/*
 * Validates a set_block_definition_geometry request and turns it into a
 * SetBlockDefinitionGeometry388 holding one definition handle, the 64-character hex token the
 * definition must currently have, and member geometry replacements. Parse checks the envelope and
 * then walks the members array, handling each geometry by its type. Line, Circle, Arc and Polyline
 * fields are checked here. Ellipse and Spline are reduced to two-dimensional points and passed to
 * CreateValidation.ParseEntities. Local helpers share the current member's geometry element and
 * error path.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
public static class BlockDefinitionGeometryValidation388
{
    public static SetBlockDefinitionGeometry388 Parse(JsonElement value, string path)
    {
        StructureWriteValidation.Shape(value,path,["operation","definition_handle","expected_definition_token","members"]);
        if(StructureWriteValidation.Text(value,"operation",path)!="set_block_definition_geometry")throw StructureWriteValidation.Invalid(path+".operation","Expected set_block_definition_geometry.");
        string handle=Validation.NormalizeHandle(StructureWriteValidation.Text(value,"definition_handle",path));
        string token=StructureWriteValidation.Text(value,"expected_definition_token",path);
        // The token must be exactly 64 characters of uppercase hex, so lowercase letters are
        // rejected.
        if(token.Length!=64||token.Any(c=>!"0123456789ABCDEF".Contains(c)))throw StructureWriteValidation.Invalid(path+".expected_definition_token","Read the exact current definition token from inspect_block.");
        var members=StructureWriteValidation.Required(value,"members",path);
        // A non-array or an empty array is rejected, so every accepted request edits at least one
        // member.
        if(members.ValueKind!=JsonValueKind.Array||members.GetArrayLength()==0)throw StructureWriteValidation.Invalid(path+".members","Supply existing definition members to edit.");
        var parsed=new List<BlockMemberGeometry388>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);int i=0;
        // Duplicates are compared after NormalizeHandle and ignoring case, so "1A" and "1a" name
        // the same member.
        foreach(var m in members.EnumerateArray()){string at=$"{path}.members[{i++}]";StructureWriteValidation.Shape(m,at,["handle","geometry"]);string h=Validation.NormalizeHandle(StructureWriteValidation.Text(m,"handle",at));if(!seen.Add(h))throw StructureWriteValidation.Invalid(at+".handle","Each existing member may appear once.");
            var g=StructureWriteValidation.Required(m,"geometry",at);string type=StructureWriteValidation.Text(g,"type",$"{at}.geometry");
            // Endpoints are compared by Euclidean distance. Start [0,0,0] and end [3,4,0] are 5
            // apart and pass, while identical endpoints give 0 and fail. Only the member's slots
            // for its own type are filled, and the rest stay null.
            if(type=="Line"){StructureWriteValidation.Shape(g,at+".geometry",["type","start","end"]);var s=Axial("start");var e=Axial("end");if(Math.Sqrt(Math.Pow(e.X-s.X,2)+Math.Pow(e.Y-s.Y,2)+Math.Pow(e.Z-s.Z,2))<=1e-9)throw StructureWriteValidation.Invalid(at+".geometry","Line endpoints must be distinct.");parsed.Add(new(h,type,s,e,null,null,null,null,null,null,null));}
            else if(type=="Circle"){StructureWriteValidation.Shape(g,at+".geometry",["type","center","radius"]);var r=StructureWriteValidation.Required(g,"radius",at+".geometry");if(r.ValueKind!=JsonValueKind.Number||!r.TryGetDouble(out double radius)||!double.IsFinite(radius)||radius<1e-9||radius>1e9)throw StructureWriteValidation.Invalid(at+".geometry.radius","Radius must be finite and positive within native drawing bounds.");parsed.Add(new(h,type,null,null,Axial("center"),radius,null,null,null,null,null));}
            else if(type=="Arc"){StructureWriteValidation.Shape(g,at+".geometry",["type","center","radius","start_angle","sweep_angle"]);parsed.Add(new(h,type,null,null,Axial("center"),Number("radius",1e-9,1e9),ContourGeometry.Angle(Number("start_angle",-2*Math.PI,2*Math.PI)),Number("sweep_angle",1e-9,2*Math.PI-1e-9),null,null,null));}
            else if(type=="Ellipse"||type=="Spline"){var values=g.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.Clone(),StringComparer.Ordinal);
                // Ellipse and Spline get no key list here. Their keys are copied as given and the
                // whole object is judged by ParseEntities, but layer and workplane are refused
                // outright.
                if(values.ContainsKey("layer")||values.ContainsKey("workplane"))throw StructureWriteValidation.Invalid(at+".geometry","Display properties and the local definition plane are retained.");
                // The points first pass Axial, which rejects a nonzero Z, and are then replaced by
                // [x,y] pairs.
                if(type=="Ellipse"){values["center"]=Pair(Axial("center"));values["major_axis"]=Pair(Axial("major_axis"));}
                else{StructureWriteValidation.Required(g,"closed",at+".geometry");var points=StructureWriteValidation.Required(g,"control_points",at+".geometry");if(points.ValueKind!=JsonValueKind.Array)throw StructureWriteValidation.Invalid(at+".geometry.control_points","Supply complete definition-local control points.");
                    // Here closed only has to be present, and its value is left for ParseEntities.
                    // Each control point must be three finite numbers with |z| at most 1e-9 and is
                    // stored as [x,y], so [2,5,0] becomes [2,5].
                    var coordinates=new List<double[]>();
                    foreach(var p in points.EnumerateArray()){if(p.ValueKind!=JsonValueKind.Array||p.GetArrayLength()!=3||p[0].ValueKind!=JsonValueKind.Number||p[1].ValueKind!=JsonValueKind.Number||p[2].ValueKind!=JsonValueKind.Number||!p[0].TryGetDouble(out var x0)||!p[1].TryGetDouble(out var y0)||!p[2].TryGetDouble(out var z0)||!double.IsFinite(x0)||!double.IsFinite(y0)||!double.IsFinite(z0)||Math.Abs(z0)>1e-9)throw StructureWriteValidation.Invalid(at+".geometry.control_points","Use finite definition-local [x,y,0] points.");coordinates.Add([x0,y0]);}
                    values["control_points"]=JsonSerializer.SerializeToElement(coordinates);}
                // The object is wrapped in a one-element array for ParseEntities, and Single()
                // requires exactly one spec back. The as-casts leave null in whichever of the
                // ellipse or spline slots does not match.
                var spec=CreateValidation.ParseEntities(JsonSerializer.SerializeToElement(new[]{values}),at+".geometry",false,true,false).Single();parsed.Add(new(h,type,null,null,null,null,null,null,spec as EllipseSpec,spec as SplineSpec,null));
            }else if(type=="Polyline"){StructureWriteValidation.Shape(g,at+".geometry",["type","closed","vertices"]);var c=StructureWriteValidation.Required(g,"closed",at+".geometry");if(c.ValueKind!=JsonValueKind.True&&c.ValueKind!=JsonValueKind.False)throw StructureWriteValidation.Invalid(at+".geometry.closed","Expected Boolean.");
                var arr=StructureWriteValidation.Required(g,"vertices",at+".geometry");if(arr.ValueKind!=JsonValueKind.Array)throw StructureWriteValidation.Invalid(at+".geometry.vertices","Expected explicit vertices with curvature and widths.");
                // The path index uses vertices.Count, which equals the current position because
                // each accepted vertex is appended before the next is read. The bulge must lie in
                // [-1e6,1e6] and each width in [0,1e6].
                var vertices=new List<PolylineShapeVertex>();foreach(var v in arr.EnumerateArray()){string vp=at+".geometry.vertices["+vertices.Count+"]";StructureWriteValidation.Shape(v,vp,["position","bulge","start_width","end_width"]);var pos=StructureWriteValidation.Required(v,"position",vp);if(pos.ValueKind!=JsonValueKind.Array||pos.GetArrayLength()!=3||pos[0].ValueKind!=JsonValueKind.Number||pos[1].ValueKind!=JsonValueKind.Number||pos[2].ValueKind!=JsonValueKind.Number||!pos[0].TryGetDouble(out var x)||!pos[1].TryGetDouble(out var y)||!pos[2].TryGetDouble(out var z)||!double.IsFinite(x)||!double.IsFinite(y)||!double.IsFinite(z)||Math.Abs(z)>1e-9)throw StructureWriteValidation.Invalid(vp+".position","Use definition-local [x,y,0].");vertices.Add(new(new(x,y),Bounded("bulge",-1e6,1e6),Bounded("start_width",0,1e6),Bounded("end_width",0,1e6)));
                    // Declared inside the loop so it reads the current vertex v and its path vp.
                    double Bounded(string key,double low,double high)
                    {
                        var b=StructureWriteValidation.Required(v,key,vp);if(b.ValueKind!=JsonValueKind.Number||!b.TryGetDouble(out double d)||!double.IsFinite(d)||d<low||d>high)throw StructureWriteValidation.Invalid(vp+"."+key,"Expected finite explicit curvature/width.");return d;
                    }
                }
                // Validate judges the vertex sequence as a whole, after the per-vertex checks.
                var spec=new PolylineShape(c.GetBoolean(),vertices.ToArray());PolylineTopologyGeometry.Validate(spec);parsed.Add(new(h,type,null,null,null,null,null,null,null,null,spec));
            }else throw StructureWriteValidation.Invalid($"{at}.geometry.type","Supported direct definition members: Line, Circle, Arc, Polyline, Ellipse, Spline.");
            // Each coordinate must be a finite number within ±1e9, and Z must be within 1e-9 of
            // zero, so [1,2,0] passes and [1,2,0.5] is refused.
            Point3 Axial(string name)
            {
                var it=StructureWriteValidation.Required(g,name,at+".geometry");if(it.ValueKind!=JsonValueKind.Array||it.GetArrayLength()!=3)throw StructureWriteValidation.Invalid(at+".geometry."+name,"Use three definition-local coordinates.");
                var point=new Point3(Coordinate(it[0]),Coordinate(it[1]),Coordinate(it[2]));if(Math.Abs(point.Z)>1e-9)throw StructureWriteValidation.Invalid(at+".geometry."+name,"This ordinary2D definition route requires local XY coordinates, third coordinate zero.");return point;
                double Coordinate(JsonElement n)=>n.ValueKind==JsonValueKind.Number&&n.TryGetDouble(out double v)&&double.IsFinite(v)&&Math.Abs(v)<=1e9 ? v : throw StructureWriteValidation.Invalid(at+".geometry."+name,"Coordinates must be finite and within +/-1e9.");
            }
            // Bounds are inclusive. Arc uses this for a radius in [1e-9,1e9], a start angle in
            // [-2π,2π] passed on through ContourGeometry.Angle, and a sweep in [1e-9,2π−1e-9], so
            // a full 2π sweep is rejected.
            double Number(string key,double low,double high)
            {
                var e=StructureWriteValidation.Required(g,key,at+".geometry");if(e.ValueKind!=JsonValueKind.Number||!e.TryGetDouble(out double v)||!double.IsFinite(v)||v<low||v>high)throw StructureWriteValidation.Invalid(at+".geometry."+key,"Expected a finite value in the documented range.");return v;
            }
        }
        // Drops Z and writes the point as a two-number array for the ellipse fields sent to
        // ParseEntities.
        JsonElement Pair(Point3 point)=>JsonSerializer.SerializeToElement(new[]{point.X,point.Y});
        return new(handle,token,parsed.ToArray());
    }
    /// <summary>
    /// A batch holding this edit alongside any other edit fails with INVALID_OPERATION_ORDER.
    /// </summary>
    public static void Batch(IReadOnlyList<StructureEdit> edits){if(edits.Any(e=>e is SetBlockDefinitionGeometry388)&&edits.Count!=1)throw StructureWriteValidation.Invalid("operations","Edit one shared definition in a separate structural request.","INVALID_OPERATION_ORDER");}
    /// <summary>
    /// Writes only X and Y, the same form Pair produces inside Parse.
    /// </summary>
    internal static JsonElement Axial(Point3 point)=>JsonSerializer.SerializeToElement(new[]{point.X,point.Y});
}
