/*
 * Immutable positional record holding operation and variant strings with schema and branch JSON
 * elements.
 */
using System.Text.Json;

namespace NanoCAD.McpServer;

public sealed record ReadPreparationSelection433(
    string Operation,
    string Variant,
    JsonElement Schema,
    JsonElement Branch);
