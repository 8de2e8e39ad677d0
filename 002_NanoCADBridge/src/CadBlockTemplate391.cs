/*
 * Validates and verifies the block-definition members a template may hold: hatches, MText, nested
 * block references and other geometry. RequireHatch limits hatches to plain, non-associative,
 * non-annotative XY fills with no boundary source links. StoredHatch returns the stored
 * description of such a hatch. VerifyHatch rebuilds the expected loops from a HatchSpec, matches
 * them against the stored loops allowing rotation and reversal, and then checks the pattern
 * settings. VerifyMember dispatches on the spec type and casts the member to the matching entity
 * class.
 */
using System.Diagnostics.CodeAnalysis;
using HostMgd.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using H=NanoCAD.Contracts.BlockMoveGeometry;
using E=NanoCAD.Contracts.EntitySpec;
namespace NanoCADBridge;

/// <summary>Native hatch, MText, and ordinary static nested-reference block content.</summary>
internal static class CadBlockTemplate391
{
    internal const string Warning="STATIC_BLOCK_TEMPLATE: " +
        "Native MText, independent Hatch and ordinary nested static references remain shared definition content. " +
        "Nested occurrences retain their values; only the new root variable attributes are initialized. " +
        "Inspect the local hierarchy and useful Model/Paper result. Native fill completion and nested ownership " +
        "have no guaranteed Undo/rollback.";
    /// <summary>
    /// Content checks route through here, so their rejections carry the same
    /// UNSUPPORTED_BLOCK_CONTENT code.
    /// </summary>
    private static void Need(bool condition,string message)
    {
        if(!condition)throw new DomainException("UNSUPPORTED_BLOCK_CONTENT",message);
    }

    internal static void RequireHatch(Hatch hatch,Action cancel)
    {
        cancel();
        // A +Z normal and an elevation within 1e-9 of zero place the hatch in the XY plane.
        // HasFields, the Associative flag and HatchObjectType exclude field-bearing,
        // boundary-associative and non-plain hatch objects.
        Need(hatch.GetType()==typeof(Hatch)&&!hatch.HasFields&&hatch.Annotative!=AnnotativeStates.True&&
            !hatch.Associative&&hatch.HatchObjectType==HatchObjectType.HatchObject&&
            hatch.Normal.IsEqualTo(Vector3d.ZAxis)&&double.IsFinite(hatch.Elevation)&&
            Math.Abs(hatch.Elevation)<=1e-9,"Static block fills require independent non-annotative native XY Hatch loops; dependent/gradient/Field content needs its owning route.");
        // Any retained boundary source handle ties the fill to other entities, so the hatch is
        // rejected.
        Need(CadHatchEditingReader.Stored(hatch,cancel).SourceHandles.Length==0,
            "Independent block fill retains boundary source links requiring their owning adapter.");
    }
    internal static object StoredHatch(Hatch hatch,Action cancel)
    {
        // Validation runs first, so no stored description is produced for a hatch this class would
        // reject.
        RequireHatch(hatch,cancel);
        var stored=CadHatchEditingReader.Stored(hatch,cancel);
        return new{kind="Hatch",preserved=stored.Preserved,pattern=stored.Pattern,definitions=stored.Definitions};
    }
    internal static void VerifyHatch(Hatch hatch,HatchSpec spec,Action cancel)
    {
        RequireHatch(hatch,cancel);
        var stored=CadHatchEditingReader.Stored(hatch,cancel).Preserved;
        var loops=stored.GetProperty("loops");
        // The outer boundary is loop 0, followed by the holes in spec order; straight-edged loops
        // get all-zero bulges.
        var expected=new List<(Point2[] points,double[] bulges)>
            {(spec.Boundary,new double[spec.Boundary.Length])};
        // A circular hole becomes two points on its horizontal diameter with bulge 1 each, two
        // semicircular arcs. For example, centre (5,5) with radius 2 gives (7,5) and (3,5).
        foreach(var hole in spec.Holes??Array.Empty<HatchHole>())
            if(hole.Vertices is {} points)expected.Add((points,new double[points.Length]));
            else expected.Add((new[]{new Point2(hole.Center.X+hole.Radius,hole.Center.Y),
                new Point2(hole.Center.X-hole.Radius,hole.Center.Y)},new[]{1.0,1.0}));
        // The loop count must match exactly, and loops are compared by position, so a hole stored
        // in a different slot fails.
        Need(loops.GetArrayLength()==expected.Count,"Native block fill returned a different complete loop count.");
        for(int i=0;i<expected.Count;i++)
        {
            cancel();
            var loop=loops[i];
            // Each loop must be stored as a polyline loop so that its vertices and bulges can be
            // compared.
            Need(loop.GetProperty("polyline").GetBoolean(),
                "Native block fill did not retain its requested polyline/bulge loops.");
            var vertices=loop.GetProperty("vertices");
            Need(vertices.GetArrayLength()==expected[i].points.Length,"Native block fill changed a requested loop vertex count.");
            // Cyclic start and the exact equivalent reversed traversal preserve boundary/hole ownership. A
            // reversed sequence must be negated together with the destination bulge's start vertex.
            bool Matches(int first,bool reversed)
            {
                int n=expected[i].points.Length;
                for(int j=0;j<n;j++)
                {
                    cancel();
                    // k walks the expected ring from first, forward or backward; adding n keeps
                    // the value non-negative before the modulo. For example, with n=4, first=0,
                    // reversed and j=1, k becomes 3.
                    int k=(first+(reversed?-j:j)+n)%n;
                    var v=vertices[j];var p=v.GetProperty("point_ocs");
                    // In reverse, the segment leaving vertex k runs back to k-1, so it takes the
                    // negated bulge of vertex k-1. For the circular-hole ring, both expected
                    // bulges become -1.
                    double expectedBulge=reversed
                        ?-expected[i].bulges[(k-1+n)%n]:expected[i].bulges[k];
                    if(!H.Close(p[0].GetDouble(),expected[i].points[k].X)||
                        !H.Close(p[1].GetDouble(),expected[i].points[k].Y)||
                        !H.Close(v.GetProperty("bulge").GetDouble(),expectedBulge))return false;
                }
                return true;
            }
            // Every start offset is tried in both directions, so an n-vertex loop can cost up to
            // 2n² vertex comparisons.
            Need(Enumerable.Range(0,expected[i].points.Length).Any(first=>
                Matches(first,false)||Matches(first,true)),
                "Native block fill does not retain the requested local boundary or hole; cyclic start and equivalent reversed traversal are allowed.");
        }
        // SOLID requires a solid fill and ignores angle and scale. Any other predefined pattern
        // must be non-solid and not doubled, with angle and scale close to the spec. Normal island
        // style is required in both cases.
        Need(hatch.PatternName==spec.PatternName&&hatch.PatternType==HatchPatternType.PreDefined&&
            hatch.HatchStyle==HatchStyle.Normal&&(spec.PatternName=="SOLID"?hatch.IsSolidFill:
            !hatch.IsSolidFill&&!hatch.PatternDouble&&H.Close(hatch.PatternAngle,spec.PatternAngle)&&
            H.Close(hatch.PatternScale,spec.PatternScale)),
            "Native block fill does not retain the requested pattern/island settings.");
    }
    internal static void VerifyMember(Entity member,E spec,ObjectId style,Action cancel)
    {
        // The casts assume the member's type matches the spec, so a mismatch raises
        // InvalidCastException rather than a DomainException.
        if(spec is HatchSpec hatch)VerifyHatch((Hatch)member,hatch,cancel);
        else if(spec is MTextSpec text)CadMTextCreator.Verify((MText)member,text,style);
        else if(spec is BlockReferenceSpec391 nested)
        {
            var reference=(BlockReference)member;
            CadBlockMover.CheckRoot(reference);
            // Only the X scale factor is compared with the spec's single scale, and the definition
            // handle is normalized before comparison.
            Need(Validation.NormalizeHandle(reference.BlockTableRecord.Handle.ToString())==nested.DefinitionHandle
                &&H.Close(reference.Position.X,nested.Position.X)&&H.Close(reference.Position.Y,nested.Position.Y)&&
                H.Close(reference.Rotation,nested.Rotation)&&H.Close(reference.ScaleFactors.X,nested.Scale),
                "Native nested reference does not retain its requested definition/placement.");
        }
        else
        {
            // Other specs get the generic geometry check; extra verification runs only when both
            // member and spec are an ellipse, or both a spline.
            CadModifier.CheckGeometry(member,cancel);
            if(member is Ellipse ellipse&&spec is EllipseSpec e)CadEllipseCreator.Verify(ellipse,e,cancel);
            if(member is Spline spline&&spec is SplineSpec s)CadSplineCreator.Verify(spline,s,cancel);
        }
    }
}
