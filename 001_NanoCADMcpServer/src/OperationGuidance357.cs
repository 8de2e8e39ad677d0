/*
 * Returns the operating help for one catalogued tool. The text comes from an embedded resource
 * that is split into sections by "# name" heading lines. The resource is read again on every call.
 */
using System.IO;

namespace NanoCAD.McpServer;

internal static class OperationGuidance357
{
    internal static string Read(string operation)
    {
        // Unknown names are rejected before the resource is opened.
        if (!ToolCatalog.OperationNames.Contains(operation, StringComparer.Ordinal))
            throw new InvalidOperationException("Unknown operating-help tool.");
        using var stream = typeof(ServerGuidance).Assembly.GetManifestResourceStream("NanoCAD.McpServer.Guidance.operations")
                           ?? throw new InvalidOperationException("Embedded operation help is missing.");
        using var reader = new StreamReader(stream);
        // Converting CRLF to LF lets the "\n"-based marker and heading searches match.
        var text = reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal);
        var marker = "# " + operation + "\n";
        var start = text.IndexOf(marker, StringComparison.Ordinal);
        // The first occurrence must begin a line, so a heading embedded mid-line is rejected
        // rather than used.
        if (start < 0 || (start > 0 && text[start - 1] != '\n'))
            throw new InvalidOperationException("Published tool operating help is missing.");
        start += marker.Length;
        // The section ends at the next line that begins with "# ". For "# a\nhelp\n# b\n", the
        // body for a is "help".
        var next = text.IndexOf("\n# ", start, StringComparison.Ordinal);
        var body = next >= 0 ? text[start..next] : text[start..];
        var trimmed = body.Trim();
        if (trimmed.Length == 0) throw new InvalidOperationException("Published tool operating help is empty.");
        return trimmed;
    }
}
