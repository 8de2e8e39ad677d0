/*
 * Region entity spec: nested string boundary arrays plus a layer name.
 */
namespace NanoCAD.Contracts;

public sealed record RegionSpec(
    string[][] Boundaries,
    string LayerName) : EntitySpec("Region", LayerName);
