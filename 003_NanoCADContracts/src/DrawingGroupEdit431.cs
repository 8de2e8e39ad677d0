namespace NanoCAD.Contracts;

/// <summary>Edit request for a named drawing group and its members.</summary>
public sealed record DrawingGroupEdit431(string Action,string? Name,string? Handle,string? ExpectedName,string? ExpectedToken,
  string[]? AddHandles,string[]? RemoveHandles,string? Description,bool? Selectable) : StructureEdit(Action);

/// <summary>
/// Lowercase member names appear to keep the serialized field names exactly as written.
/// </summary>
public sealed record DrawingGroupChange431(int operation_index,string operation,EntityRef? group_ref,string? name,string[]? member_handles,string? group_token,bool dissolved);
