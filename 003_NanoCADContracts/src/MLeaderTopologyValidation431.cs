/*
 * Checks a JSON request to edit the leader topology of one multileader and turns it into an
 * MLeaderTopologyEdit431 record. Parse checks the outer object's fields, the single handle, the
 * operation name and a 64-character hex geometry token. It then walks the edits array in order and
 * checks each action's fields through the private helpers, which all throw an INVALID_ARGUMENT
 * DomainException that names the JSON path at fault. Batch separately requires such an edit to be
 * the only operation in its batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
namespace NanoCAD.Contracts;

public static class MLeaderTopologyValidation431
{
    public static readonly string[] Actions = ["add_line", "remove_line", "remove_branch", "insert_vertex", "remove_vertex"];
    /// <summary>
    /// The message puts the path first, such as "req.edits[0].action: Expected string.", and the
    /// same path is passed again as a one-element array.
    /// </summary>
    private static DomainException Bad(string path, string message) => new("INVALID_ARGUMENT", path + ": " + message, false, new[] { path });
    private static JsonElement Required(JsonElement value, string name, string path) { if (!value.TryGetProperty(name, out var r)) throw Bad(path + "." + name, "Required field."); return r; }
    private static void Shape(JsonElement value, string path, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Bad(path, "Expected object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A property name that appears twice fails as well as an unlisted one, and names are
        // compared ordinally, so "Action" is not "action". Shape does not require any field;
        // Required does that.
        foreach (var p in value.EnumerateObject()) if (!seen.Add(p.Name) || !fields.Contains(p.Name, StringComparer.Ordinal)) throw Bad(path + "." + p.Name, "Unknown or duplicate field.");
    }
    private static string Text(JsonElement value, string path) { if(value.ValueKind!=JsonValueKind.String) throw Bad(path,"Expected string."); return value.GetString()!; }
    /// <summary>
    /// Only a JSON number that fits Int32 exactly and is not negative passes, so 1.5 and 3e9 fail
    /// TryGetInt32, and -1 fails the range test.
    /// </summary>
    private static int Index(JsonElement value, string path) { if(value.ValueKind!=JsonValueKind.Number || !value.TryGetInt32(out var result) || result<0) throw Bad(path,"Expected nonnegative actual native Int32 index."); return result; }
    private static Point3 Point(JsonElement value, string path)
    {
        if(value.ValueKind!=JsonValueKind.Array || value.GetArrayLength()!=3) throw Bad(path,"Expected WCS XYZ point.");
        var c = value.EnumerateArray().Select((v,i)=>{ if(v.ValueKind!=JsonValueKind.Number || !v.TryGetDouble(out var n)||!double.IsFinite(n)||Math.Abs(n)>1_000_000) throw Bad($"{path}[{i}]","Expected finite drawing coordinate within +/-1000000 mm."); return n; }).ToArray();
        // Z must equal zero exactly, so [10, 20, 0.001] is rejected, while -0.0 compares equal to
        // 0 and passes.
        if(c[2]!=0) throw Bad(path,"This ordinary leader route uses WCS XY/Z0.");
        return new Point3(c[0],c[1],c[2]);
    }
    public static MLeaderTopologyEdit431 Parse(JsonElement value, string path, string[] handles)
    {
        Shape(value,path,"operation","handles","expected_geometry_token","edits");
        // The handle count is checked before any field value, so a wrong count is reported ahead
        // of other content errors.
        if(handles.Length!=1) throw Bad(path+".handles","Select one current ordinary native MLeader.");
        if(Text(Required(value,"operation",path),path+".operation")!="edit_mleader_topology") throw Bad(path+".operation","Expected edit_mleader_topology.");
        var token=Text(Required(value,"expected_geometry_token",path),path+".expected_geometry_token");
        if(token.Length!=64 || token.Any(c=>!Uri.IsHexDigit(c))) throw Bad(path+".expected_geometry_token","Read complete geometry.leader_editing.geometry_token.");
        var edits=Required(value,"edits",path);
        if(edits.ValueKind!=JsonValueKind.Array || edits.GetArrayLength()==0) throw Bad(path+".edits","Supply ordered topology edits.");
        var actions=new List<MLeaderTopologyAction431>();
        int n=0;
        foreach(var v in edits.EnumerateArray())
        {
            // n is incremented after use, so the first edit reports its path as edits[0].
            var at=path+$".edits[{n++}]";
            var action=Text(Required(v,"action",at),at+".action");
            // Fields that an action does not use stay null, and verts stays empty.
            int? li=null, line=null, vertex=null;
            Point3[] verts=Array.Empty<Point3>();
            switch(action)
            {
                case "add_line":
                    Shape(v,at,"action","leader_index","vertices_wcs");
                    // For add_line, leader_index is optional, and an absent field or a JSON null
                    // both leave li null.
                    if(v.TryGetProperty("leader_index",out var st)&&st.ValueKind!=JsonValueKind.Null) li=Index(st,at+".leader_index");
                    var arr=Required(v,"vertices_wcs",at);
                    if(arr.ValueKind!=JsonValueKind.Array || arr.GetArrayLength()<2) throw Bad(at+".vertices_wcs","A line needs at least two ordered native vertices, arrow first and landing last.");
                    verts=arr.EnumerateArray().Select((p,i)=>Point(p,at+$".vertices_wcs[{i}]")).ToArray();
                    break;
                case "remove_branch":
                    Shape(v,at,"action","leader_index");
                    li=Index(Required(v,"leader_index",at),at+".leader_index");
                    break;
                case "remove_line":
                    Shape(v,at,"action","leader_line_index");
                    line=Index(Required(v,"leader_line_index",at),at+".leader_line_index");
                    break;
                case "insert_vertex":
                    Shape(v,at,"action","leader_line_index","vertex_index","point_wcs");
                    line=Index(Required(v,"leader_line_index",at),at+".leader_line_index");
                    vertex=Index(Required(v,"vertex_index",at),at+".vertex_index");
                    verts=new[]{Point(Required(v,"point_wcs",at),at+".point_wcs")};
                    break;
                case "remove_vertex":
                    Shape(v,at,"action","leader_line_index","vertex_index");
                    line=Index(Required(v,"leader_line_index",at),at+".leader_line_index");
                    vertex=Index(Required(v,"vertex_index",at),at+".vertex_index");
                    break;
                // Any action name outside the five cases lands here before Shape runs, so an
                // unknown action is reported before its fields are checked.
                default: throw Bad(at+".action","Use a published native topology action.");
            }
            // Each vertex is compared only with the one before it, so a route such as A, B, A
            // passes. The loop does not run for one vertex or none.
            for(int i=1;i<verts.Length;i++) if(verts[i]==verts[i-1]) throw Bad(at,"Adjacent line vertices cannot coincide.");
            actions.Add(new(action,li,line,vertex,verts));
        }
        var result=new MLeaderTopologyEdit431(handles,token.ToUpperInvariant(),actions.ToArray());
        // The assembled edit is passed to SerializedCapacity357.Check with 8388608L before it is
        // returned.
        SerializedCapacity357.Check(result,8388608L,null);
        return result;
    }
    public static void Batch(IReadOnlyCollection<EditSpec> operations)
    {
        // A batch that holds a topology edit alongside any other operation, including a second
        // topology edit, is rejected. A batch with no topology edit passes unchecked.
        if(operations.Any(e=>e is MLeaderTopologyEdit431) && operations.Count!=1)
            throw new DomainException("INVALID_OPERATION_ORDER","Use the complete token-bound leader topology group as the sole operation; ordered edits use current native indices.",false,null);
    }
}
