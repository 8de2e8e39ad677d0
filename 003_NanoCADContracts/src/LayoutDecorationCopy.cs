namespace NanoCAD.Contracts;

/// <summary>Copied viewport/title-block decoration attachment, indexed to copy_refs.</summary>
public sealed record LayoutDecorationCopy(EntityRef source_ref, EntityRef copy_ref, LayoutDecorationAttribute[] attributes);
