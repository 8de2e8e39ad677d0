namespace NanoCAD.Contracts;

/// <summary>One gradient color stop: its value and color.</summary>
public sealed record HatchGradientColor377(float Value, RgbColor Color);

/// <summary>Native gradient hatch settings with their color stops.</summary>
public sealed record HatchGradient377(string Type, string Name, double Angle, float Shift,
    bool OneColorMode, float ShadeTint, HatchGradientColor377[] Colors);
