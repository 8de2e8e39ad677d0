/*
 * Holds optional new scale, text height and arrow size for a dimension style.
 */
namespace NanoCAD.Contracts;

public sealed record DimensionStyleChanges(
    double? DimensionScale,
    double? TextHeight,
    double? ArrowSize,
    DimensionStyleDefaults364? Defaults = null);
