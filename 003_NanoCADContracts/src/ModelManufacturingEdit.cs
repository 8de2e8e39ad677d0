/*
 * Carries a manufacturing feature edit with its targets, expected last item ID and a JSON
 * definition.
 */
namespace NanoCAD.Contracts;
/// <summary>
/// Kind and Targets pass unchanged to the base EditSpec.
/// </summary>
public sealed record ModelManufacturingEdit(string Kind,string[] Targets,string ExpectedLastItemId,string FeatureId,System.Text.Json.JsonElement Definition):EditSpec(Kind,Targets);
