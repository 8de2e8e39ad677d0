namespace NanoCAD.Contracts;

/// <summary>
/// Native-only read-model for a resumed array action body and the immutable
/// parent network reached from its root network. Missing metadata is an exact
/// unavailable condition, never an approximation from live children or
/// rerunning ObjectARX.
/// </summary>
public sealed record AssociativeArrayEvaluationObservation446(
    string state,
    bool complete,
    string unavailable_reason,
    string controller_handle,
    string controller_status,
    string action_body_handle,
    string root_write_dependency_handle,
    string root_write_dependency_status,
    string owning_network_handle,
    string database_top_network_handle,
    bool? reaches_database_top_network,
    AssociativeArrayNetworkObservation446[] owner_chain,
    string scope);

/// <summary>
/// One live owner in the observed ownerships-parent chain. Missing immutable
/// relationship propositions are unmodelled rather than inferred from the
/// mutable children currently attached to that owner.
/// </summary>
public sealed record AssociativeArrayNetworkObservation446(
    string network_handle,
    string status,
    string parent_network_handle,
    bool? contains_observed_child_action,
    bool? is_database_top_network,
    string unavailable_reason);
