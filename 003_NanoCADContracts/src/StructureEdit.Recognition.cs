/*
 * Parses one JSON operation into an immutable CreateSectionViewEdit that creates a section view
 * from top-level source bodies. Parse checks fields in a fixed order and throws on the first
 * failure, with INVALID_ARGUMENT for shape or range errors and INVALID_GEOMETRY for direction or
 * line errors. It normalizes handles, numbers and defaults before building the record.
 * ValidateBatch then requires such an edit to be the only one in its batch. The private readers
 * share one range check, so each point coordinate, origin value and direction component lies
 * within ±1e6.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>Strict, atomic live-document section-view creation.</summary>
public sealed record CreateSectionViewEdit : StructureEdit
{
    public string[] SourceHandles { get; init; }
    public string Name { get; init; }
    public Point3[] SectionLine { get; init; }
    public Point2 Origin { get; init; }
    public double Scale { get; init; }
    public Point3 ViewingDirection { get; init; }
    public Point3 VerticalDirection { get; init; }
    /// <summary>
    /// Omitted from serialized output when null, which is what Parse stores when layout_handle is
    /// absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string LayoutHandle { get; init; }
    /// <summary>
    /// The base constructor receives the operation tag "create_section_view".
    /// </summary>
    public CreateSectionViewEdit(string[] SourceHandles, string Name, Point3[] SectionLine, Point2 Origin, double Scale, Point3 ViewingDirection, Point3 VerticalDirection, string LayoutHandle = null) : base("create_section_view") { this.SourceHandles=SourceHandles;this.Name=Name;this.SectionLine=SectionLine;this.Origin=Origin;this.Scale=Scale;this.ViewingDirection=ViewingDirection;this.VerticalDirection=VerticalDirection;this.LayoutHandle=LayoutHandle; }
    public void Deconstruct(out string[] SourceHandles, out string Name, out Point3[] SectionLine, out Point2 Origin, out double Scale, out Point3 ViewingDirection, out Point3 VerticalDirection, out string LayoutHandle) { SourceHandles=this.SourceHandles;Name=this.Name;SectionLine=this.SectionLine;Origin=this.Origin;Scale=this.Scale;ViewingDirection=this.ViewingDirection;VerticalDirection=this.VerticalDirection;LayoutHandle=this.LayoutHandle; }
}

public static class SectionViewValidation
{
    /// <summary>Accepts only WCS constructor inputs.</summary>
    public static CreateSectionViewEdit Parse(JsonElement item,string path)
    {
        // Lists every property name this operation may carry; Shape receives them before any field
        // is read.
        StructureWriteValidation.Shape(item,path,"operation","source_handles","name","section_line","origin","scale","viewing_direction","vertical_direction","layout_handle");
        // The name must equal its own trimmed form and must not contain the ordinal sequence "%<".
        var name=StructureWriteValidation.Text(item,"name",path,64,false);if(name!=name.Trim()||name.Contains("%<",System.StringComparison.Ordinal))throw StructureWriteValidation.Invalid(path,"Use a trimmed literal view name.","INVALID_ARGUMENT");
        // At least one source handle is required, and an empty array is rejected here.
        var sources=StructureWriteValidation.Required(item,"source_handles",path);if(sources.ValueKind!=JsonValueKind.Array||sources.GetArrayLength()<1)throw StructureWriteValidation.Invalid(path,"Specify the top-level source bodies.","INVALID_ARGUMENT");var seen=new HashSet<string>(System.StringComparer.Ordinal);
        // Uniqueness is tested on normalized handles, so two spellings that normalize alike count
        // as duplicates.
        foreach(var h in sources.EnumerateArray())if(h.ValueKind!=JsonValueKind.String||!seen.Add(Validation.NormalizeHandle(h.GetString())))throw StructureWriteValidation.Invalid(path,"Source handles must be valid and unique.","INVALID_ARGUMENT");
        var lineElement=StructureWriteValidation.Required(item,"section_line",path);if(lineElement.ValueKind!=JsonValueKind.Array||lineElement.GetArrayLength()!=2)throw StructureWriteValidation.Invalid(path,"Expected two WCS section-line points.","INVALID_ARGUMENT");var line=lineElement.EnumerateArray().Select(v=>ReadPoint(v,path)).ToArray();
        // Both directions must be given or neither; when omitted, viewing defaults to +X and
        // vertical to +Z.
        bool hasV=item.TryGetProperty("viewing_direction",out var vd);bool hasP=item.TryGetProperty("vertical_direction",out var pd);if(hasV!=hasP)throw StructureWriteValidation.Invalid(path,"Specify both viewing_direction and vertical_direction, or omit both for +X/+Z.","INVALID_ARGUMENT");
        var direction=hasV?ReadUnitVector(vd,path):new Point3(1,0,0);var up=hasP?ReadUnitVector(pd,path):new Point3(0,0,1);
        static double Dot(Point3 a,Point3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
        // Squared lengths must be within 1e-10 of 1 and the dot product within 1e-10 of 0; for
        // example, (0.6,0.8,0) with (0,0,1) passes.
        if(System.Math.Abs(Dot(direction,direction)-1)>1e-10||System.Math.Abs(Dot(up,up)-1)>1e-10||System.Math.Abs(Dot(direction,up))>1e-10)throw StructureWriteValidation.Invalid(path,"Viewing and vertical directions must be perpendicular unit vectors.","INVALID_GEOMETRY");
        // Computes right as vertical cross viewing; with the defaults, (0,0,1)×(1,0,0) gives
        // (0,1,0).
        var right=new Point3(up.Y*direction.Z-up.Z*direction.Y,up.Z*direction.X-up.X*direction.Z,up.X*direction.Y-up.Y*direction.X);
        // The first-to-second point vector must advance at least 0.001 along right and stay within
        // 1e-8 of zero along vertical and viewing; with the defaults, (0,0,0)→(0,5,0) passes but
        // its reverse fails.
        var tangent=new Point3(line[1].X-line[0].X,line[1].Y-line[0].Y,line[1].Z-line[0].Z);if(Dot(tangent,right)<0.001||System.Math.Abs(Dot(tangent,up))>1e-8||System.Math.Abs(Dot(tangent,direction))>1e-8)throw StructureWriteValidation.Invalid(path,"Section line must follow vertical_direction cross viewing_direction for at least0.001 mm.","INVALID_GEOMETRY");
        var originElement=StructureWriteValidation.Required(item,"origin",path);if(originElement.ValueKind!=JsonValueKind.Array||originElement.GetArrayLength()!=2)throw StructureWriteValidation.Invalid(path,"Expected WCS XY origin [x,y].","INVALID_ARGUMENT");
        // Handles are sorted ordinally so the same set in any order yields the same array; scale
        // is limited to 0.001–1000.
        return new CreateSectionViewEdit(sources.EnumerateArray().Select(x=>Validation.NormalizeHandle(x.GetString())).OrderBy(h=>h,System.StringComparer.Ordinal).ToArray(),name,line,new Point2(ReadNumber(originElement[0],path),ReadNumber(originElement[1],path)),ReadNumber(StructureWriteValidation.Required(item,"scale",path),path,.001,1000),direction,up,item.TryGetProperty("layout_handle",out _)?Validation.NormalizeHandle(StructureWriteValidation.Text(item,"layout_handle",path,16,false)):null);
    }
    /// <summary>
    /// Any section edit in a batch of more than one edit throws; an empty batch passes.
    /// </summary>
    public static void ValidateBatch(IReadOnlyList<StructureEdit> edits){if(edits.Any(e=>e is CreateSectionViewEdit)&&edits.Count!=1)throw StructureWriteValidation.Invalid("$.operations","Section creation must be the sole operation.","INVALID_OPERATION_ORDER");}
    private static double ReadNumber(JsonElement value,string path,double min=-1e6,double max=1e6)
    {
        if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var number)||!double.IsFinite(number)||number<min||number>max)throw StructureWriteValidation.Invalid(path,"Number outside supported range.","INVALID_ARGUMENT");
        // Returns +0.0 for -0.0, because -0.0 compares equal to 0.
        return number!=0?number:0;
    }
    private static Point3 ReadPoint(JsonElement value,string path)
    {
        if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=3)throw StructureWriteValidation.Invalid(path,"Expected [x,y,z].","INVALID_ARGUMENT");
        return new Point3(ReadNumber(value[0],path),ReadNumber(value[1],path),ReadNumber(value[2],path));
    }
    private static Point3 ReadUnitVector(JsonElement value,string path)
    {
        // Checks only shape and per-component range; Parse checks unit length and perpendicularity
        // afterwards.
        if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=3)throw StructureWriteValidation.Invalid(path,"Expected a unit WCS vector [x,y,z].","INVALID_ARGUMENT");
        return new Point3(ReadNumber(value[0],path),ReadNumber(value[1],path),ReadNumber(value[2],path));
    }
}
