/*
 * Compile-time constant version strings for the server, bridge and protocol.
 */
namespace NanoCAD.Contracts;

public static class ComponentVersions
{
    public const string Server = "0.295.0";
    public const string Bridge = "0.252.0";
    public const string Protocol = "0.149";
}
