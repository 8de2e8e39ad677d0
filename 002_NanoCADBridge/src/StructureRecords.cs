using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One get_structure record: kind is the requested section.</summary>
internal sealed record StructureRecord(EntityRef @ref, string kind, string name, object properties);

/// <summary>One get_structure page of a section's records.</summary>
internal sealed record StructurePage(string section, StructureRecord[] items, int total_count, int returned_count, bool complete, string? next_cursor);
