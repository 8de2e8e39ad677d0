using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The OPTIONAL mutable-field set of a layer edit. Fields present in the edit set the target layer's
/// corresponding property; fields ABSENT leave that property unchanged.
///
/// The caller declares the colour as <paramref name="ColorAci"/> or <paramref name="ColorRgb"/>.
/// </summary>
public sealed record LayerChanges(
    int? ColorAci = null,
    string? Linetype = null,
    int? LineweightHundredthMm = null,
    bool? IsOff = null,
    bool? IsFrozen = null,
    bool? IsLocked = null,
    bool? IsPlottable = null,
    RgbColor? ColorRgb = null,
    TransparencyChange? Transparency = null,
    string? Description = null);
