/*
 * Immutable record naming a tool, bridge instance, operation and three modes.
 */
namespace NanoCAD.Contracts;

public sealed record OperationResultLocator432(
    string tool,
    string bridge_instance_id,
    string operation_id,
    string result_mode,
    string references_mode,
    string warnings_mode);
