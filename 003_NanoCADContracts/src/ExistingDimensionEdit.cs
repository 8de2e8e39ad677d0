/*
 * Declares edits for existing dimensions: one replaces display properties, one swaps an expected
 * definition for a new one.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record DimensionDisplayEdit341(string[] Targets, JsonElement Properties) : EditSpec("set_dimension_display", Targets);
public sealed record DimensionDefinitionEdit341(string[] Targets, string DimensionKind, JsonElement ExpectedDefinition, JsonElement Definition) : EditSpec("set_dimension_definition", Targets);
