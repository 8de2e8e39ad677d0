/*
 * Result records for a read-only erase admission check in Model Space: one target record per
 * entity, and an overall assessment built through two factories. Eligible reports a complete pass
 * with no blockers. Failed carries exactly one blocker with empty target and scope arrays. Both
 * mark authorization and provenance as not assessed and share the coverage and write-guard
 * strings.
 */
using System;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal sealed record EraseAssessmentTarget444(
    EntityRef? @ref,
    string entity_type,
    string route,
    string? native_owner_id,
    string[] native_owned_history_ids);

internal sealed record EraseAssessment444(
    string status,
    bool complete,
    string target_space,
    string[] requested_handles,
    EraseAssessmentTarget444[] targets,
    string[] native_owned_scope,
    DomainError[] blockers,
    bool first_blocker_only,
    string coverage,
    string authorization,
    string provenance,
    string write_guards,
    string detail)
{
    /// <summary>
    /// Both factories reuse these values, so changing them alters success and failure reports
    /// alike.
    /// </summary>
    private const string Coverage = "same_current_native_and_ordinary_erase_admission_for_selected_set";
    private const string GuardPolicy = "rechecked_at_write";

    internal static EraseAssessment444 Eligible(
        string[] handles,
        EraseAssessmentTarget444[] targets,
        string[] scope) => new(
            "eligible", true, "model",
            handles, targets, scope, Array.Empty<DomainError>(), false,
            Coverage,
            "not_assessed",
            "not_assessed",
            GuardPolicy,
            "Technical current Model Space admission only. The caller must establish the selected objects' task role and intended removal. Native-owned scope lists observed selected roots, owned history and proven-owned auto-erased sketch inputs; it does not promise complete private storage cleanup. No erase or write operation_id was created or submitted.");

    /// <summary>
    /// first_blocker_only is true because only the single supplied error is recorded, and complete
    /// is false, so callers must not read the empty arrays as an absence of dependencies.
    /// </summary>
    internal static EraseAssessment444 Failed(
        string[] handles,
        string status,
        DomainError error) => new(
            status, false, "model",
            handles,
            Array.Empty<EraseAssessmentTarget444>(),
            Array.Empty<string>(),
            new[] { error }, true, Coverage,
            "not_assessed",
            "not_assessed",
            GuardPolicy,
            "Admission did not complete; only the first actual blocker or unavailable observation is reported. Empty target/scope arrays mean not assessed, never absence of dependencies. This read grants no authorization and submits no erase.");
}
