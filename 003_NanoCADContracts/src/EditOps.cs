using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Rotate the listed targets about <c>Center</c> by <c>Angle</c> radians
/// (counter‑clockwise positive).
/// </summary>
/// <param name="Targets">Target labels: <c>shape:&lt;id&gt;</c>, <c>hole:&lt;id&gt;</c>, <c>label:&lt;id&gt;</c>.</param>
/// <param name="Center">Sketch‑local rotation center.</param>
/// <param name="Angle">Angle in radians, counter‑clockwise positive.</param>
public sealed record RotateSpec(string[] Targets, Point2 Center, double Angle,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchPlaneSpec? Workplane = null)
    : EditSpec("rotate", Targets);

/// <summary>
/// Scale the listed targets about <c>Center</c> by uniform <c>Factor</c> (factor≥1 enlarges, 0&lt;factor&lt;1 shrinks).
/// </summary>
/// <param name="Targets">Target labels: <c>shape:&lt;id&gt;</c>, <c>hole:&lt;id&gt;</c>, <c>label:&lt;id&gt;</c>.</param>
/// <param name="Center">Sketch‑local scale center.</param>
/// <param name="Factor">Uniform scale factor &gt; 0.</param>
public sealed record ScaleSpec(string[] Targets, Point2 Center, double Factor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchPlaneSpec? Workplane = null)
    : EditSpec("scale", Targets);

/// <summary>
/// Copy the listed targets.
/// Displacement is added to every copied entity's sketch‑local position.
/// </summary>
/// <param name="Targets">Target labels: <c>shape:&lt;id&gt;</c>, <c>hole:&lt;id&gt;</c>, <c>label:&lt;id&gt;</c>.</param>
/// <param name="Displacement">Sketch‑local translation applied to every copied entity.</param>
public sealed record CopySpec(string[] Targets, Point2 Displacement,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchPlaneSpec? Workplane = null)
    : EditSpec("copy", Targets);

/// <summary>
/// Erase the listed targets.
/// </summary>
/// <param name="Targets">Target labels: <c>shape:&lt;id&gt;</c>, <c>hole:&lt;id&gt;</c>, <c>label:&lt;id&gt;</c>.</param>
public sealed record EraseSpec(string[] Targets) : EditSpec("erase", Targets);

/// <summary>
/// Property‑change payload. Each item is <c>null</c> → unchanged, non‑null → replace.
/// </summary>
/// <param name="Layer">New layer name (unchanged if null).</param>
/// <param name="ColorAci">AutoCAD ACI 0..256 (0=ByBlock,256=ByLayer).</param>
/// <param name="Linetype">New linetype name (unchanged if null).</param>
/// <param name="LineweightHundredthMm">
/// 0…211 in hundredths of a mm.
/// </param>
/// <param name="LinetypeScale">Linetype scale factor.</param>
/// <param name="Visible">Entity visibility (Off/On).</param>
/// <param name="ColorRgb">True‑colour override.</param>
/// <param name="Transparency">Object transparency change.</param>
public sealed record PropertyChanges(
    string? Layer,
    int? ColorAci,           // 0..256, 0=ByBlock,256=ByLayer
    string? Linetype,
    int? LineweightHundredthMm, // 0..211 hundredths of mm
    double? LinetypeScale = null,   // linetype scale factor
    bool? Visible = null,           // entity visibility (Off/On)
    RgbColor? ColorRgb = null,      // true-color setter
    TransparencyChange? Transparency = null);

/// <summary>
/// Change visible properties of the listed targets (layer / color / linetype / lineweight / linetype scale / visibility / color RGB / transparency).
/// </summary>
/// <param name="Targets">Target labels: <c>shape:&lt;id&gt;</c>, <c>hole:&lt;id&gt;</c>, <c>label:&lt;id&gt;</c>.</param>
/// <param name="Properties">Property payload; each item is <c>null</c> = unchanged, non-null = replace.</param>
public sealed record PropertiesSpec(string[] Targets, PropertyChanges Properties)
    : EditSpec("set_properties", Targets);
