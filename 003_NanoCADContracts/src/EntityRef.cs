namespace NanoCAD.Contracts;

/// <summary>Stable reference to an entity within a bridge session.</summary>
public sealed record EntityRef(
    string bridge_instance_id,
    string document_id,
    string handle);
