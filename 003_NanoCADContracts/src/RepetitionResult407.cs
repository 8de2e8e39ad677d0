/*
 * Reports one repetition operation: its instance count including the seed, plus source and created
 * references.
 */
namespace NanoCAD.Contracts;

public sealed record RepetitionResult407(
    int operation_index,
    string operation,
    bool associative,
    int instance_count_including_seed,
    EntityRef[] source_refs,
    EntityRef[] created_refs);
