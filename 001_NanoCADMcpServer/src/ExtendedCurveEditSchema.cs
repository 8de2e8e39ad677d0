/*
 * Adds Ellipse and Spline variants to a geometry oneOf, each copied from the create-entity input
 * schema with its layer property removed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;
internal static class ExtendedCurveEditSchema
{
    internal static void Add(JsonObject geometry)
    {
        // Reparsing the raw text gives a mutable node tree.
        var variants=JsonNode.Parse(CreateSchema.Input().GetRawText())!["properties"]!["entities"]!["items"]!["oneOf"]!.AsArray();
        foreach (var type in new[]{"Ellipse","Spline"})
        {
            // Single throws unless exactly one variant matches; for Spline, only the variant with
            // control_points qualifies.
            var o=variants.Single(c=>c?["properties"]?["type"]?["const"]?.GetValue<string>()==type&&(type!="Spline"||c?["properties"]?["control_points"]!=null)).DeepClone()!.AsObject();
            o["properties"]!.AsObject().Remove("layer");
            var required=o["required"]!.AsArray();
            // closed becomes required for Spline if it is not already.
            if(type=="Spline"&&!required.Any(n=>n!.GetValue<string>()=="closed"))required.Add("closed");
            geometry["oneOf"]!.AsArray().Add(o);
        }
    }
}
