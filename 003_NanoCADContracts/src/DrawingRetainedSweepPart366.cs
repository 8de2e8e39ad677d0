using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// One established projection consumer of a dimensional sketch source. Downstream material is
/// not a hidden second dimension: its profile/path identity and part/operation slot are exact.
/// </summary>
public sealed record DrawingRetainedSweepConsumer366(
    string source_id, string source_handle, string projection_id, string profile_id,
    string feature_id, string[] path_ids, string taper_variable_id, string part_operation,
    double source_radius, double profile_radius, bool driven_by_requested_source);

/// <summary>
/// A whole dimensional-sweep part: one boundary sketch/source and all projected consumers
/// that must move together.
/// </summary>
public sealed record DrawingRetainedSweepPart366(
    EntityRef body_ref, string body_id, string owner_document_id, string sketch_id,
    string constraint_id, string source_variable_id, string edited_source_id,
    double source_radius_before, double source_radius_after,
    DrawingRetainedSweepConsumer366[] consumers, string observation_scope);
