using System.Text.Json;

namespace NanoCADBridge;

/// <summary>
/// One boundary element of a profile loop, serialized as written (snake_case wire names). The id
/// is the segment's position in the loop, not a native element identity.
/// </summary>
internal sealed record GeometryVertex(string element_id, object? geometry);

/// <summary>A closed profile loop in its sketch frame, with its elements in boundary order.</summary>
internal sealed record GeometryLoop(JsonElement frame, bool closed, List<object?> elements, string labeling);
