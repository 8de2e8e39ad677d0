/*
 * Accepts text of length min..max with no control characters, backslashes, braces, "%<" or "%%".
 */
namespace NanoCAD.Contracts;
public static class MLeaderTextLiteral { public static bool Supported(string text, int min, int max) => text.Length >= min && text.Length <= max && !text.Any(char.IsControl) && text.IndexOfAny(['\\', '{', '}']) < 0 && !text.Contains("%<") && !text.Contains("%%"); }
