/*
 * Small helpers: a check that raises a DomainException on failure, and a string key made from an
 * object id.
 */
using Multicad;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class ModelParameterGeometry
{
    /// <summary>
    /// Throws only when ok is false, passing code and message through unchanged.
    /// </summary>
    private static void Need(bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
    private static string Key(McObjectId id) => id.ToString();
}
