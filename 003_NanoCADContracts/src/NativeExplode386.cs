namespace NanoCAD.Contracts;

/// <summary>
/// Explicitly replaces native selections by their native child work.
/// </summary>
/// <param name="Targets">The normalized "B"-form native inputs.</param>
/// <param name="SourceMode">The source mode of the explode.</param>
public sealed record NativeExplode386(string[] Targets, string SourceMode)
    : EditSpec("explode_native", Targets);
