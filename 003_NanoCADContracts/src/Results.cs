/*
 * Builds a tangent fillet arc between two straight segments that share a corner, and checks
 * layer-rename edits; it also declares the create-layout edit and layout decoration records.
 * BetweenLines returns tangent points, centre, plane normal, start direction, sweep and setback,
 * or throws a DomainException whose code names the failed rule. Parse builds one rename edit from
 * JSON, Batch checks the parsed edit list as a whole, and Source checks one edit against the
 * stored layer state that the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;
public static class IndependentFilletGeometry349
{
    /// <summary>
    /// Zip stops at the shorter array, so callers pass equal-length vectors; here they are always
    /// 3D.
    /// </summary>
    private static double Dot(double[] x, double[] y) => x.Zip(y, (a, b) => a * b).Sum();
    private static double Length(double[] x) => Math.Sqrt(Dot(x, x));
    /// <summary>
    /// Exact tangent arc between two finite straight sources that share one corner; the radius must not consume either source.
    /// </summary>
    public static Plan BetweenLines(double[] corner, double[] firstOpposite, double[] secondOpposite, double radius, double pointTolerance, double vectorTolerance)
    {
        if (corner.Length != 3 || firstOpposite.Length != 3 || secondOpposite.Length != 3 || corner.Concat(firstOpposite).Concat(secondOpposite).Any(n => !double.IsFinite(n)) || !double.IsFinite(radius) || radius <= 0 || pointTolerance <= 0 || vectorTolerance <= 0) throw new DomainException("INVALID_GEOMETRY", "The selected straight fillet requires finite points and a positive radius.");
        double[] Difference(double[] t, double[] w) => t.Zip(w, (x, y) => x - y).ToArray();
        double[] Scale(double[] t, double s) => t.Select(x => x * s).ToArray(); double[] Add(double[] a, double[] b) => a.Zip(b, (x, y) => x + y).ToArray();
        double[] Cross(double[] a, double[] b) => [a[1]*b[2]-a[2]*b[1],a[2]*b[0]-a[0]*b[2],a[0]*b[1]-a[1]*b[0]];
        double[] v1 = Difference(firstOpposite, corner), v2 = Difference(secondOpposite, corner);
        double l1 = Length(v1), l2 = Length(v2); if (!double.IsFinite(l1) || !double.IsFinite(l2) || l1 <= pointTolerance || l2 <= pointTolerance) throw new DomainException("INVALID_GEOMETRY", "A selected straight source has no finite retained length.");
        double[] u1 = Scale(v1, 1 / l1), u2 = Scale(v2, 1 / l2); double angle = Math.Clamp(Dot(u1, u2), -1d, 1d);
        if (Length(Cross(u1, u2)) <= vectorTolerance) throw new DomainException("AMBIGUOUS_CORNER", "Collinear selected rays have no unique finite fillet plane.");
        // denom and numer are sin and cos of half the corner angle, so setback = radius·cot(θ/2).
        // Example: corner (0,0,0), ends (10,0,0) and (0,10,0), radius 2 gives cos 0, denom = numer
        // = √0.5, setback 2.
        double denom = Math.Sqrt((1 - angle) / 2), numer = Math.Sqrt((1 + angle) / 2), setback = radius * numer / denom;
        // Each source must keep more than pointTolerance beyond its tangent point, so a radius
        // that would use up or overrun a segment is rejected rather than extending it.
        if (!double.IsFinite(setback) || setback <= pointTolerance || l1 - setback <= pointTolerance || l2 - setback <= pointTolerance) throw new DomainException("INVALID_CORNER_SETBACK", "The requested radius would consume a selected finite source; no extension or collapsed remainder is allowed.");
        // The centre lies on the angle bisector at distance radius/sin(θ/2); in the example the
        // scale is 2/(√0.5·√2) = 2, giving centre (2,2,0).
        double[] bisector = Add(u1, u2), centre = Add(corner, Scale(bisector, radius / (denom * Length(bisector))));
        double[] first = Add(corner, Scale(u1, setback)), second = Add(corner, Scale(u2, setback));
        // The normal is r1×r2, so the arc runs from the first tangent point toward the second; in
        // the example r1 = (0,-2,0), r2 = (-2,0,0), normal (0,0,-1), sweep π/2.
        double[] r1 = Difference(first, centre), r2 = Difference(second, centre), cross = Cross(r1, r2), normal = Scale(cross, 1 / Length(cross)); double sweep = Math.Atan2(Length(cross), Dot(r1, r2));
        // For a valid corner the sweep equals π minus the corner angle, so it must be a strict
        // minor arc.
        if (new[]{centre, first, second, normal}.SelectMany(x => x).Any(n => !double.IsFinite(n)) || !double.IsFinite(sweep) || sweep <= vectorTolerance || sweep >= Math.PI) throw new DomainException("INVALID_GEOMETRY", "The requested tangent construction is not a finite minor arc.");
        return new(first, second, centre, normal, Scale(r1, 1 / Length(r1)), sweep, setback);
    }
    public sealed record Plan(double[] FirstPoint, double[] SecondPoint, double[] Center, double[] Normal, double[] ReferenceDirection, double Sweep, double Setback);
}
public sealed record RenameLayerEdit(string Handle,string ExpectedName,string Name):StructureEdit("rename_layer");
public static class LayerRenameValidation
{
    /// <summary>
    /// The same-name test ignores case, so a rename that only changes letter case is rejected.
    /// </summary>
    public static RenameLayerEdit Parse(JsonElement item,string path)
    { StructureWriteValidation.Shape(item,path,"operation","handle","expected_name","name"); string oldName=StructureWriteValidation.Text(item,"expected_name",path,255),name=StructureWriteValidation.Text(item,"name",path,255); if(!StructureWriteValidation.IsOrdinaryLayerName(oldName)||!StructureWriteValidation.IsOrdinaryLayerName(name)||string.Equals(oldName,name,StringComparison.OrdinalIgnoreCase))throw StructureWriteValidation.Invalid(path,"Expected distinct ordinary source and destination names; no0/Defpoints/special/dependent or case-only rename.","INVALID_ARGUMENT"); return new(Validation.NormalizeHandle(StructureWriteValidation.Text(item,"handle",path,16)),oldName,name); }
    /// <summary>
    /// Renames cannot be mixed with other operations. Source handles are compared ordinally after
    /// normalization, while destination names are compared case-insensitively.
    /// </summary>
    public static void Batch(IReadOnlyList<StructureEdit> edits){RenameLayerEdit[] items=edits.OfType<RenameLayerEdit>().ToArray(); if(items.Length==0)return; if(items.Length!=edits.Count||items.Select(e=>e.Handle).Distinct(StringComparer.Ordinal).Count()!=items.Length||items.Select(e=>e.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=items.Length)throw StructureWriteValidation.Invalid("operations","Rename requires a separate batch of distinct source handles and distinct destination names.","INVALID_OPERATION_ORDER");}
    /// <summary>
    /// Checks run in order: availability, then the expected name (compared case-sensitively, unlike
    /// Parse), then destination existence. The first failing rule decides the error code.
    /// </summary>
    public static void Source(string actual,bool dependent,RenameLayerEdit edit,bool destinationExists){ if(dependent||!StructureWriteValidation.IsOrdinaryLayerName(actual))throw new DomainException("LAYER_UNAVAILABLE","Only ordinary independent native layers can be renamed."); if(!string.Equals(actual,edit.ExpectedName,StringComparison.Ordinal))throw new DomainException("LAYER_NAME_CHANGED","Stored name differs from expected_name."); if(destinationExists)throw new DomainException("LAYER_EXISTS","Destination name already exists; rename never overwrites or swaps layers.");}
}
public sealed record CreateLayoutEdit(string Name,string BaseLayoutHandle,string[]? DecorationHandles=null):StructureEdit("create_layout");
/// <summary>
/// Pairs an entity reference with its copy under a tag; the property names are snake_case as
/// written.
/// </summary>
public sealed record LayoutDecorationAttribute(EntityRef source_ref,EntityRef copy_ref,string tag);
