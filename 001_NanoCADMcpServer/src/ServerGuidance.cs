/*
 * Exposes a version string and the server's engineering instructions, which are loaded once from
 * an embedded resource when the class is first initialized.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

public static class ServerGuidance
{
    public const string Version = "0.295.0";
    private static string ReadInstructions()
    {
        using var stream = typeof(ServerGuidance).Assembly.GetManifestResourceStream(
            "NanoCAD.McpServer.EngineeringInstructions")
            ?? throw new InvalidOperationException("Embedded engineering instructions are missing.");
        using var reader = new StreamReader(stream); return reader.ReadToEnd();
    }
    /// <summary>
    /// If the resource is missing, the exception is raised during static initialization, so the
    /// first access to Instructions fails with a TypeInitializationException.
    /// </summary>
    public static string Instructions { get; } = ReadInstructions();
}
