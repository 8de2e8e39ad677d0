using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Typed dynamic block property value.</summary>
public sealed record DynamicBlockPropertyValue(string type, JsonElement value);

/// <summary>Set one writable dynamic-block property on a host-supplied block reference.</summary>
public sealed record SetDynamicBlockPropertySpec(
    string Handle,
    string ExpectedPropertiesToken,
    int PropertyIndex,
    string PropertyName,
    DynamicBlockPropertyValue Value) : EditSpec("set_dynamic_block_property", [Handle]);

/// <summary>One dynamic block property on a block reference.</summary>
public sealed record DynamicBlockPropertyInfo(
    int index,
    string name,
    string description,
    short native_type_code,
    DynamicBlockPropertyValue native_block_identity,
    int units_type,
    string units_type_name,
    string value_native_type,
    DynamicBlockPropertyValue value,
    DynamicBlockPropertyValue[] allowed_values,
    bool read_only,
    bool show,
    bool visible_in_current_visibility_state,
    bool editable,
    string unavailable_reason);
