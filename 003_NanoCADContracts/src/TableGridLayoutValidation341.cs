/*
 * Parses a JSON request that sets line style or double-line spacing on grid lines of one native
 * table into a TableGridLayoutEdit341. Parse walks the request top-down: Shape rejects unknown
 * fields, Required fetches each mandatory one, and Text or Index reads the values, so every
 * failure is raised through Invalid with the JSON path of the offending element. Batch keeps a
 * grid-layout edit alone in its batch, and SharedBorder and Conflicting compare cell ranges and
 * line requests separately from parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;
/// <summary>Validates native table-grid layout requests and requires them to be the only operation in a batch.</summary>
public static class TableGridLayoutValidation341
{
    public const string Operation="set_table_grid_layout";
    /// <summary>
    /// The only accepted values for a grid entry's "line"; SharedBorder matches just the four outer
    /// ones, so the Inside slots never share a border there.
    /// </summary>
    public static readonly string[] Lines={"HorizontalTop","HorizontalInside","HorizontalBottom","VerticalLeft","VerticalInside","VerticalRight"};
    public static bool Handles(string operation)=>operation==Operation;
    /// <summary>
    /// Every validation error uses the code INVALID_ARGUMENT, puts the path in front of the
    /// message, and also passes the path as a separate object.
    /// </summary>
    private static DomainException Invalid(string path,string message)=>new("INVALID_ARGUMENT",$"{path}: {message}",false,new { path });
    private static JsonElement Required(JsonElement value,string name,string path){if(!value.TryGetProperty(name,out var found))throw Invalid($"{path}.{name}","Required field.");return found;}
    /// <summary>
    /// Rejects a non-object, any field not in names, and a name that repeats, which a JsonElement
    /// can still hold. It does not check that required fields are present.
    /// </summary>
    private static void Shape(JsonElement value,string path,params string[] names){if(value.ValueKind!=JsonValueKind.Object)throw Invalid(path,"Expected object.");var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var property in value.EnumerateObject())if(!seen.Add(property.Name)||!names.Contains(property.Name,StringComparer.Ordinal))throw Invalid($"{path}.{property.Name}","Unknown or duplicate field.");}
    private static string Text(JsonElement value,string path){if(value.ValueKind!=JsonValueKind.String)throw Invalid(path,"Expected string.");try{var text=value.GetString()!;_=new System.Text.UTF8Encoding(false,true).GetByteCount(text);return text;}catch(Exception exception)when(exception is InvalidOperationException or System.Text.EncoderFallbackException){throw Invalid(path,"Invalid Unicode scalar text.");}}
    /// <summary>
    /// Needs a JSON number that fits in an Int32 and is not negative; -1 and 3000000000 both fail.
    /// </summary>
    private static int Index(JsonElement value,string path){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetInt32(out var result)||result<0)throw Invalid(path,"Expected nonnegative native integer index.");return result;}
    /// <summary>
    /// The handles parameter, not the input's "handles" field, goes into the result; Shape only
    /// permits that field. The token must be exactly 64 uppercase hex characters. Each (row,
    /// column) anchor may appear once, and each line name once per cell. A grid entry needs
    /// line_style ("Single" or "Double") or double_spacing (finite, 0 to 1e9), or both.
    /// </summary>
    public static TableGridLayoutEdit341 Parse(JsonElement input,string path,string[] handles){if(handles.Length!=1)throw Invalid($"{path}.handles","Select one existing native Table.");Shape(input,path,"operation","handles","table_token","cells");if(Text(Required(input,"operation",path),$"{path}.operation")!=Operation)throw Invalid($"{path}.operation","Unknown grid-layout operation.");var token=Text(Required(input,"table_token",path),$"{path}.table_token");if(token.Length!=64||token.Any(c=>!"0123456789ABCDEF".Contains(c)))throw Invalid($"{path}.table_token","Use the exact fresh uppercase geometry.editing.table_token.");var cellsValue=Required(input,"cells",path);if(cellsValue.ValueKind!=JsonValueKind.Array||cellsValue.GetArrayLength()==0)throw Invalid($"{path}.cells","Select at least one native anchor cell.");var cells=new List<TableGridCellLayout341>();var anchors=new HashSet<(int,int)>();foreach(var cell in cellsValue.EnumerateArray()){var cellPath=$"{path}.cells[{cells.Count}]";Shape(cell,cellPath,"row","column","grids");var row=Index(Required(cell,"row",cellPath),$"{cellPath}.row");var column=Index(Required(cell,"column",cellPath),$"{cellPath}.column");if(!anchors.Add((row,column)))throw Invalid(cellPath,"Duplicate native cell selection.");var gridsValue=Required(cell,"grids",cellPath);if(gridsValue.ValueKind!=JsonValueKind.Array||gridsValue.GetArrayLength()==0)throw Invalid($"{cellPath}.grids","Select at least one native grid slot.");var names=new HashSet<string>(StringComparer.Ordinal);var grids=new List<TableGridLineLayout341>();int g=0;foreach(var grid in gridsValue.EnumerateArray()){var gridPath=$"{cellPath}.grids[{g++}]";Shape(grid,gridPath,"line","line_style","double_spacing");var line=Text(Required(grid,"line",gridPath),$"{gridPath}.line");if(!Lines.Contains(line,StringComparer.Ordinal)||!names.Add(line))throw Invalid($"{gridPath}.line","Select distinct single native grid slots.");string? style=grid.TryGetProperty("line_style",out var styleValue)?Text(styleValue,$"{gridPath}.line_style"):null;if(style is not null and not ("Single" or "Double"))throw Invalid($"{gridPath}.line_style","Expected native Single or Double.");double? spacing=null;if(grid.TryGetProperty("double_spacing",out var spacingValue)){if(spacingValue.ValueKind!=JsonValueKind.Number||!spacingValue.TryGetDouble(out var number)||!double.IsFinite(number)||number<0||number>1_000_000_000d)throw Invalid($"{gridPath}.double_spacing","Expected finite nonnegative drawing length up to1e9.");spacing=number;}if(style is null&&spacing is null)throw Invalid(gridPath,"Request line_style or double_spacing.");grids.Add(new(line,style,spacing));}cells.Add(new(row,column,grids.ToArray()));}return new TableGridLayoutEdit341(Operation,handles,token,cells.ToArray());}
    /// <summary>
    /// An empty list, or a list with no grid-layout edit, passes. Any grid-layout edit next to
    /// another operation fails, whatever the order.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec> operations){if(operations.Any(edit=>edit is TableGridLayoutEdit341)&&operations.Count!=1)throw new DomainException("INVALID_OPERATION_ORDER","Native grid layout must be the sole operation; inspect again for its complete fresh table token.",false);}
    /// <summary>
    /// For example, if a is HorizontalTop over rows 3–4, columns 0–2, and b is HorizontalBottom
    /// over rows 1–2, columns 2–5, then b ends right above a and the columns overlap at 2, so the
    /// result is true.
    /// </summary>
    public static bool SharedBorder(TableCellRangeSpec a,string aLine,TableCellRangeSpec b,string bLine)=>aLine switch{"HorizontalTop"=>bLine=="HorizontalBottom"&&b.BottomRow+1==a.TopRow&&a.LeftColumn<=b.RightColumn&&b.LeftColumn<=a.RightColumn,"HorizontalBottom"=>bLine=="HorizontalTop"&&a.BottomRow+1==b.TopRow&&a.LeftColumn<=b.RightColumn&&b.LeftColumn<=a.RightColumn,"VerticalLeft"=>bLine=="VerticalRight"&&b.RightColumn+1==a.LeftColumn&&a.TopRow<=b.BottomRow&&b.TopRow<=a.BottomRow,"VerticalRight"=>bLine=="VerticalLeft"&&a.RightColumn+1==b.LeftColumn&&a.TopRow<=b.BottomRow&&b.TopRow<=a.BottomRow,_=>false};
    /// <summary>
    /// A field left null on either side never conflicts. Spacing values are compared exactly, with
    /// no tolerance.
    /// </summary>
    public static bool Conflicting(TableGridLineLayout341 a,TableGridLineLayout341 b)=>(a.LineStyle!=null&&b.LineStyle!=null&&a.LineStyle!=b.LineStyle)||(a.DoubleSpacing is not null&&b.DoubleSpacing is not null&&a.DoubleSpacing!=b.DoubleSpacing);
}
