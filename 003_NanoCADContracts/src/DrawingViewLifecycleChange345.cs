namespace NanoCAD.Contracts {
    /// <summary>Closed authority lifecycle source/shape change.</summary>
    public sealed record DrawingViewLifecycleChange345(
        int operation_index,
        EntityRef? view_ref,
        string? view_token,
        EntityRef[] source_refs,
        string[] top_source_ids,
        string? parent_view_id,
        string? root_view_id,
        string[] child_view_ids);
}
