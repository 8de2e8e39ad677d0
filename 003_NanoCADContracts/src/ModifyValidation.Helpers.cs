/*
 * Checks JSON fragments of a modify request and turns each one into a typed value. On bad input it
 * throws an error that carries the dotted path of the failing field and the code INVALID_ARGUMENT.
 * These helpers build on the shared readers in the same partial class: Required, Number, Text,
 * Point, Shape and Invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static partial class ModifyValidation
{
    private static PolylineShape ReadPolylineShape(string name, JsonElement item, string path)
    {
        // A closed contour lists each vertex once, so a closed triangle has three vertices, not
        // four.
        var p=path+"."+name; var o=Required(item,name,path); Shape(o,p,"closed","vertices"); var c=Required(o,"closed",p); if(c.ValueKind!=JsonValueKind.True&&c.ValueKind!=JsonValueKind.False)throw Invalid(p+".closed","Expected Boolean.","INVALID_ARGUMENT"); var vs=Required(o,"vertices",p); if(vs.ValueKind!=JsonValueKind.Array||vs.GetArrayLength()<2)throw Invalid(p+".vertices","Use at least two explicit vertices; do not repeat the first vertex to close a contour.","INVALID_ARGUMENT"); var list=new List<PolylineShapeVertex>();
        // The vertex path uses list.Count before the Add, so the third vertex is reported as
        // ".vertices[2]". Bulge may be negative, while widths must be between 0 and 1,000,000.
        foreach(var vertex in vs.EnumerateArray()){var ip=p+".vertices["+list.Count+"]";Shape(vertex,ip,"position","bulge","start_width","end_width");list.Add(new(Point(vertex,"position",ip),Number(Required(vertex,"bulge",ip),ip+".bulge",-1_000_000,1_000_000),Number(Required(vertex,"start_width",ip),ip+".start_width",0,1_000_000),Number(Required(vertex,"end_width",ip),ip+".end_width",0,1_000_000)));}
        // Topology is checked only after every vertex has been parsed.
        var result=new PolylineShape(c.GetBoolean(),list.ToArray()); PolylineTopologyGeometry.Validate(result,null);return result;
    }
    /// <summary>
    /// The lower bound of 0.001 rejects zero and negative corner values.
    /// </summary>
    private static double CornerNumber(string name,JsonElement corner,string at){return Number(Required(corner,name,at),at+"."+name,.001,1_000_000);}
    /// <summary>
    /// If both keys are present, the pair is returned. If both are absent, the result is (null,
    /// null). If only one is present, it throws.
    /// </summary>
    private static (double?,double?) ExpectedPair(string name,JsonElement vertex,string at){var he=vertex.TryGetProperty("expected_"+name,out var e);var hc=vertex.TryGetProperty(name,out var c);if(he!=hc)throw Invalid(at,"expected_"+name+" and "+name+" must be supplied together.","INVALID_ARGUMENT");return he?(Number(e,at+".expected_"+name,0,1_000_000),Number(c,at+"."+name,0,1_000_000)):(null,null);}
    /// <summary>
    /// Accepts only the braced "B" GUID form and rejects the empty GUID. The result is uppercase,
    /// so equal IDs also compare equal as strings.
    /// </summary>
    internal static string CanonicalSketchId(JsonElement value,string field,string location){if(!Guid.TryParseExact(Text(value,field,location,38),"B",out var id)||id==Guid.Empty)throw Invalid(location+"."+field,"Use an opaque nonempty MCS ID from the current sketch geometry.","INVALID_ARGUMENT");return id.ToString("B").ToUpperInvariant();}
    /// <summary>
    /// The bounds include both ends, so max=9 accepts 0 through 9. A fractional number fails
    /// TryGetInt32.
    /// </summary>
    private static int CellIndex(string name,int max,JsonElement cell,string label){var v=Required(cell,name,label);if(v.ValueKind!=JsonValueKind.Number||!v.TryGetInt32(out var result)||result<0||result>max)throw Invalid(label+"."+name,"Index outside supported bounds.","INVALID_ARGUMENT");return result;}
    private static string CellLiteral(string name,JsonElement cell,string label){var v=Required(cell,name,label);if(v.ValueKind!=JsonValueKind.String)throw Invalid(label+"."+name,"Literal string required.","INVALID_ARGUMENT");var s=v.GetString()!;if(s.Length>4096||s.Any(char.IsControl)||s.IndexOfAny(new[]{'\\','{','}'})>=0||s.Contains("%<")||s.Contains("%%"))throw Invalid(label+"."+name,"Unsupported literal or formatting/field code.","INVALID_ARGUMENT");return s;}
}
