/*
 * Checks the JSON arguments for a boundary-trace request and turns them into
 * GeometryAnalysisArguments. The shared fields are checked by the common query_objects parser. The
 * seed point and the island flag are checked here.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record BoundaryTrace408(double[] Point, bool DetectIslands);

public static class BoundaryTraceValidation408
{
    public static GeometryAnalysisArguments Parse(JsonElement input)
    {
        if(input.ValueKind!=JsonValueKind.Object)throw new DomainException("INVALID_ARGUMENT","Boundary arguments must be an object.");
        var seen=new HashSet<string>(StringComparer.Ordinal);var raw=new Dictionary<string,JsonElement>();
        // Any duplicate or unlisted property name is rejected. Only bridge, document, revision and
        // space are copied on to the shared parser.
        foreach(var p in input.EnumerateObject()){if(!seen.Add(p.Name)||p.Name is not("bridge_instance_id"or"document_id"or"expected_revision"or"mode"or"point"or"space"or"detect_islands"))throw new DomainException("INVALID_ARGUMENT","Unknown or duplicate boundary argument: "+p.Name);if(p.Name is not("mode"or"point"or"detect_islands"))raw.Add(p.Name,p.Value);}
        // The shared parser may leave these fields null. This operation needs all three, so a
        // missing one is an error.
        var common=Validation.Parse("query_objects",Wire.Element(raw));if(common.BridgeId==null||common.DocumentId==null||common.ExpectedRevision==null)throw new DomainException("INVALID_ARGUMENT","Boundary discovery requires the current bridge, active document and expected_revision.");
        // The seed must be an array of exactly three elements.
        if(!input.TryGetProperty("point",out var points)||points.ValueKind!=JsonValueKind.Array||points.GetArrayLength()!=3)throw new DomainException("INVALID_ARGUMENT","point must be a WCS XYZ seed.");
        // If any element is not a finite number within ±1e12, the exception is raised from inside
        // the lambda while ToArray runs.
        var values=points.EnumerateArray().Select(static item=>item.ValueKind is JsonValueKind.Number&&item.TryGetDouble(out var value)&&double.IsFinite(value)&&Math.Abs(value)<=1e12?value:throw new DomainException("INVALID_GEOMETRY","Seed coordinates must be finite drawing-unit values within ±1e12.")).ToArray();
        // detect_islands defaults to true when it is absent. A JSON null or any other non-boolean
        // value is rejected.
        var islands=true;if(input.TryGetProperty("detect_islands",out var detect)){if(detect.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw new DomainException("INVALID_ARGUMENT","detect_islands must be boolean.");islands=detect.GetBoolean();}
        // The same seed array is used both as the generic values and inside BoundaryTrace408.
        return new GeometryAnalysisArguments(common,"trace_boundary",values,(SketchPlaneSpec?)null){BoundaryTrace=new BoundaryTrace408(values,islands)};
    }
}
