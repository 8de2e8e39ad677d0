/*
 * Carries a replace_text edit's targets, optional expected text and replacement.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ReplaceTextSpec(string[] Targets, string? ExpectedText, string? Text)
    : EditSpec("replace_text", Targets);
