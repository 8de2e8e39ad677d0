/*
 * Predicts a table's JSON after a resize and checks the observed table against it. Expected copies
 * the before-snapshot, and Apply checks and replaces each row height and column width and then
 * recomputes the totals. Verify compares that prediction with the actual JSON.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.Contracts;
public sealed record TableSizeEdit(int Index,double ExpectedSize,double Size);
public sealed record ResizeTableSpec(string[] Targets,TableSizeEdit[] Rows,TableSizeEdit[] Columns):EditSpec("resize_table",Targets);
public static class TableSizeVerification
{
    /// <summary>
    /// Tolerance is the larger of 1e-7 and 1e-8 of the bigger magnitude: 1000 and 1000.000005
    /// differ by 5e-6, under 1e-5, so they are equal. NaN or infinity is never equal.
    /// </summary>
    public static bool Equal(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=Math.Max(1e-7,1e-8*Math.Max(Math.Abs(a),Math.Abs(b)));
    public static JsonElement Expected(JsonElement before,ResizeTableSpec edit)
    {var expected=JsonNode.Parse(before.GetRawText())!;Apply("row_heights",edit.Rows,"height",expected);Apply("column_widths",edit.Columns,"width",expected);return Wire.Element(expected);}    public static void Verify(JsonElement expected,JsonElement actual){if(!TableTextVerification.Equivalent(expected,actual))throw new DomainException("NATIVE_TABLE_MISMATCH","Native table sizes were clamped or observed content, formatting or placement changed.",false);}
    /// <summary>
    /// Edits apply in order, so a later edit on the same index must give the size an earlier one
    /// set. Heights [10,20] with index 1 expected 20, size 25 become [10,25] and height 35.
    /// </summary>
    private static void Apply(string field,TableSizeEdit[] sizes,string total,JsonNode expected)
    {var array=expected[field]!.AsArray();foreach(var e in sizes){if(e.Index>=array.Count)throw new DomainException("CELL_OUT_OF_RANGE","Row/column index exceeds current table dimensions.",false);if(!Equal(array[e.Index]!.GetValue<double>(),e.ExpectedSize))throw new DomainException("TABLE_SIZE_CHANGED","Row height or column width differs from expected_size after preceding edits.",false);array[e.Index]=e.Size;}expected[total]=array.Sum(v=>v!.GetValue<double>());}
}
