using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Describes the dynamic-block property rows of one concrete instance. Raw
/// values are environment-local tokens.
/// </summary>
public sealed record DynamicBlockPropertiesInventory(
    EntityRef instance_ref,
    EntityRef dynamic_definition_ref,
    EntityRef representation_ref,
    EntityRef anonymous_representation_ref,
    string properties_token,
    string selector_scope,
    string value_scope,
    DynamicBlockPropertyInfo[] properties,
    bool complete,
    bool geometry_prediction_available);

/// <summary>Observed transition of one property state.</summary>
public sealed record DynamicBlockObservedPropertyChange(
    int property_index,
    string property_name,
    DynamicBlockPropertyInfo previous_state,
    DynamicBlockPropertyInfo state,
    bool requested);

/// <summary>
/// AcDbAttributeDefinition value captured before/after the same
/// dynamic-property transition. Values are opaque JSON.
/// </summary>
public sealed record DynamicBlockAttributeChange(
    EntityRef attribute,
    JsonElement previous_state,
    JsonElement state);
