/*
 * Record pairing an operation's source entities with generated entities and whether sources were
 * erased.
 */
namespace NanoCAD.Contracts;

public sealed record ContourAssemblyMapping(string operation, EntityRef[] sources, EntityRef[] generated, bool sources_erased);
