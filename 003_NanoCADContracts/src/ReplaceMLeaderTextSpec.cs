/*
 * Carries targets, expected text and new text under the "replace_mleader_text" operation name.
 */
namespace NanoCAD.Contracts;
public sealed record ReplaceMLeaderTextSpec(string[] Targets, string ExpectedText, string Text) : EditSpec("replace_mleader_text", Targets);
