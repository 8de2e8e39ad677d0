/*
 * Parses JSON into Wipeout create and edit specs and enforces a batch rule for boundary edits.
 * ParseCreate reads a local XY polygon and passes it to SimplePolygonValidation. ParseEdit reads a
 * replacement WCS boundary bound to one handle and a geometry token, then checks its serialized
 * size. Batch rejects a boundary edit mixed with any other edit. Every failure is raised as an
 * INVALID_ARGUMENT or INVALID_OPERATION_ORDER DomainException.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record WipeoutSpec431 : EntitySpec
{
    public WipeoutSpec431(Point2[] Boundary, string LayerName) : base("Wipeout", LayerName) { this.Boundary = Boundary; this.LayerName = LayerName; }
    public Point2[] Boundary { get; init; }
    public string LayerName { get; init; }
}

public sealed record WipeoutBoundaryEdit431 : EditSpec
{
    public WipeoutBoundaryEdit431(string[] Targets, string ExpectedGeometryToken, Point3[] BoundaryWorld) : base("set_wipeout_boundary", Targets) { this.Targets = Targets; this.ExpectedGeometryToken = ExpectedGeometryToken; this.BoundaryWorld = BoundaryWorld; }
    public string[] Targets { get; init; }
    public string ExpectedGeometryToken { get; init; }
    public Point3[] BoundaryWorld { get; init; }
}

public static class WipeoutValidation431
{
    /// <summary>
    /// The JSON path appears both in the message text and in the details object.
    /// </summary>
    static DomainException Bad(string path,string message)=>new("INVALID_ARGUMENT",path+": "+message,details:new { path });
    static JsonElement Required(JsonElement value,string name,string path)=>value.TryGetProperty(name,out var result)?result:throw Bad(path+"."+name,"Required field.");
    static string Text(JsonElement value,string path)=>value.ValueKind==JsonValueKind.String?value.GetString()!:throw Bad(path,"Expected string.");
    /// <summary>
    /// Shape only rejects unknown or repeated keys. Required fields are checked separately through
    /// Required.
    /// </summary>
    static void Shape(JsonElement value,string path,params string[] names){if(value.ValueKind!=JsonValueKind.Object)throw Bad(path,"Expected object.");var seen=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);foreach(var p in value.EnumerateObject())if(!seen.Add(p.Name)||!names.Contains(p.Name,StringComparer.Ordinal))throw Bad(path+"."+p.Name,"Unknown or duplicate field.");}
    /// <summary>
    /// Both NaN and infinities are rejected, as is any magnitude above 1,000,000.
    /// </summary>
    static double Coordinate(JsonElement value,string path){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var n)||!double.IsFinite(n)||Math.Abs(n)>1_000_000)throw Bad(path,"Expected finite drawing coordinate within +/-1000000 mm.");return n;}
    /// <summary>
    /// "type" and "layer" are tolerated as keys, but the layer comes from the parameter. Points are
    /// read inside Select and forced by ToArray, so the first bad point throws with its index in
    /// the path. The point count is left entirely to SimplePolygonValidation.
    /// </summary>
    public static WipeoutSpec431 ParseCreate(JsonElement value,string path,string layer){Shape(value,path,"type","layer","boundary");var boundary=Required(value,"boundary",path);if(boundary.ValueKind!=JsonValueKind.Array)throw Bad(path+".boundary","Expected simple polygon boundary; do not repeat its closing vertex.");var points=boundary.EnumerateArray().Select((p,i)=>{var where=path+".boundary["+i+"]";if(p.ValueKind!=JsonValueKind.Array||p.GetArrayLength()!=2)throw Bad(where,"Expected local XY drawing point.");return new Point2(Coordinate(p[0],where+"[0]"),Coordinate(p[1],where+"[1]"));}).ToArray();SimplePolygonValidation.Validate(points,path+".boundary");return new WipeoutSpec431(points,layer);}
    /// <summary>
    /// The handle comes from the parameter, and "handles" is only an allowed key. Exactly one
    /// handle is required. The token accepts hex in either case and is stored uppercased. At least
    /// three XYZ points are needed, and the finished edit must pass the 8388608 capacity check.
    /// </summary>
    public static WipeoutBoundaryEdit431 ParseEdit(JsonElement value,string path,string[] handles){Shape(value,path,"operation","handles","expected_geometry_token","boundary_world");if(handles.Length!=1)throw Bad(path+".handles","Select one current native Wipeout.");var token=Text(Required(value,"expected_geometry_token",path),path+".expected_geometry_token");if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c)))throw Bad(path+".expected_geometry_token","Read current Wipeout geometry_token.");var boundary=Required(value,"boundary_world",path);if(boundary.ValueKind!=JsonValueKind.Array||boundary.GetArrayLength()<3)throw Bad(path+".boundary_world","Supply at least three ordered WCS points in the existing mask plane.");var points=boundary.EnumerateArray().Select((p,i)=>{var where=path+".boundary_world["+i+"]";if(p.ValueKind!=JsonValueKind.Array||p.GetArrayLength()!=3)throw Bad(where,"Expected WCS XYZ point.");return new Point3(Coordinate(p[0],where+"[0]"),Coordinate(p[1],where+"[1]"),Coordinate(p[2],where+"[2]"));}).ToArray();var edit=new WipeoutBoundaryEdit431(handles,token.ToUpperInvariant(),points);SerializedCapacity357.Check(edit,8388608L);return edit;}
    public static void Batch(System.Collections.Generic.IReadOnlyCollection<EditSpec> edits)
    {
        // A batch containing a boundary edit must hold only that edit. Two edits with one boundary
        // edit throw, while an empty batch passes.
        if(edits.Any(e=>e is WipeoutBoundaryEdit431)&&edits.Count!=1)
            throw new DomainException("INVALID_OPERATION_ORDER","Use one complete token-bound Wipeout boundary edit; refresh its geometry before placement changes.");
    }
}
