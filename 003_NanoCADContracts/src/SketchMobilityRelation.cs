/*
 * Pairs a relation id with its constraint spec and optional object ids.
 */
namespace NanoCAD.Contracts;

public sealed record SketchMobilityRelation(string Id, SketchConstraintSpec Spec, string[]? ObjectIds = null);
