using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>One coded viewport data value.</summary>
public sealed record ViewportDataValue(int Code, object Value);
