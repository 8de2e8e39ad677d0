/*
 * Declares the edit that sets a section view's cut line across target views, plus read and change
 * records carrying section references, tokens and a processing inventory hash.
 */
namespace NanoCAD.Contracts;

public sealed record SetSectionViewCut351(
    string SectionId,
    string SectionToken,
    DrawingViewLifecycleTarget345[] Targets,
    Point3[] SectionLine) : StructureEdit("set_section_view_cut");

public sealed record SectionCutRead351(
    EntityRef section_ref,
    string section_id,
    string section_token,
    string scope);

public sealed record SectionCutChange351(
    int operation_index,
    EntityRef section_ref,
    string section_id,
    string section_token,
    EntityRef[] view_refs,
    int processing_count,
    string processing_inventory_sha256,
    string processing_scope);
