namespace NanoCAD.Contracts;

/// <summary>
/// Operational native-only observation for one associative path's datum-owner
/// bindings. A missing live datum-owner property is an explicit unavailable
/// state, not an empty binding container or a simple input binding.
/// </summary>
public sealed record AssociativePathBindingObservation441(
    string state,
    string unavailable_reason,
    bool? simple,
    bool? external,
    string native_leaf_handle,
    bool? native_leaf_live,
    bool? same_space,
    bool? same_database,
    bool? native_curve_geometry_available,
    string native_curve_geometry_observation);
