/*
 * Reads shell thickness and hole placement parameters of a feature through native entry points
 * obtained from Load(), passing document and feature IDs as strings. Each read first rejects null
 * IDs. Result turns a negative native status into an exception. Variable identities come back as
 * text in fixed-size buffers, and Id parses them into McObjectId values.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Multicad;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class NativeFeatureParameters412
{
    private static readonly object Sync = new();
    private static Api? loaded;
    /// <summary>
    /// Used both as each StringBuilder's initial capacity and as the length argument passed with
    /// that buffer to the native call.
    /// </summary>
    private const int Capacity = 39;

    internal static ShellThickness ReadShell(McObjectId document, McObjectId feature, int channel = 0)
    {
        Input(document, feature);
        // Only slots 0 and 1 are accepted; any other value fails before any native call is made.
        if (channel is not (0 or 1))
        {
            throw new DomainException("INVALID_ARGUMENT", "Unknown native thickness slot.");
        }

        var text = new StringBuilder(Capacity);
        Result(Load().Shell(document.ToString(), feature.ToString(), channel, text, Capacity, out var value));
        // NaN or infinity counts as no value, even when the status was not negative.
        if (!double.IsFinite(value))
        {
            throw new DomainException("MODEL_STATE_UNAVAILABLE", "The native thickness value is unavailable.");
        }

        return new(Id(text), value);
    }

    internal static HolePlacement ReadHolePlacement(McObjectId document, McObjectId feature)
    {
        Input(document, feature);
        var first = new StringBuilder(Capacity);
        var second = new StringBuilder(Capacity);
        Result(Load().Hole(document.ToString(), feature.ToString(), out var definition, first, Capacity, out var firstValue, second, Capacity, out var secondValue));
        // Known native codes map to names. Any other code keeps its number, so 7 becomes
        // "UnknownNative:7".
        var name = definition switch
        {
            0 => "Unknown",
            1 => "TwoEdges",
            2 => "TwoVertices",
            3 => "Concentric",
            4 => "Radial",
            5 => "Fixed",
            100 => "AlongEdges",
            101 => "CircularArray",
            102 => "RectangularArray",
            200 => "Dependent",
            201 => "PartCS",
            _ => "UnknownNative:" + definition.ToString(),
        };
        return new(name, Id(first), Id(second), firstValue, secondValue);
    }

    private static DomainException Unavailable(string message) => new("CAPABILITY_UNAVAILABLE", message);

    private static void Input(McObjectId document, McObjectId feature)
    {
        if (document.IsNull || feature.IsNull)
        {
            throw new DomainException("INVALID_ARGUMENT", "Read a current native owner document and feature identity.");
        }
    }

    private static McObjectId Id(StringBuilder text)
    {
        // An empty buffer means no variable is bound, so it yields McObjectId.Null instead of an
        // error.
        if (text.Length == 0)
        {
            return McObjectId.Null;
        }

        // The text must be a braced GUID (format "B") and must not be all zeros; anything else is
        // an error.
        if (!Guid.TryParseExact(text.ToString(), "B", out var value) || value == Guid.Empty)
        {
            throw new DomainException("MODEL_STATE_UNAVAILABLE", "The native parameter reader returned an invalid existing variable identity.");
        }

        return new(value);
    }

    private static void Result(int status)
    {
        // Only negative codes fail. The code is shown as eight hex digits of its unsigned form, so
        // -1 becomes 0xFFFFFFFF.
        if (status < 0)
        {
            throw new DomainException(
                "VARIABLE_BINDING_UNAVAILABLE",
                "The public native SDK could not read this exact feature parameter binding.",
                false,
                new { status = "0x" + ((uint)status).ToString("X8") });
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint AbiVersion();

    /// <summary>
    /// Both readers use cdecl and pass strings as UTF-16. The native side fills each [Out]
    /// StringBuilder up to the capacity it is given.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int ShellRead(
        [MarshalAs(UnmanagedType.LPWStr)] string document,
        [MarshalAs(UnmanagedType.LPWStr)] string feature,
        int channel,
        [Out] StringBuilder variable,
        int capacity,
        out double value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int HoleRead(
        [MarshalAs(UnmanagedType.LPWStr)] string document,
        [MarshalAs(UnmanagedType.LPWStr)] string feature,
        out int definition,
        [Out] StringBuilder first,
        int firstCapacity,
        out double firstValue,
        [Out] StringBuilder second,
        int secondCapacity,
        out double secondValue);

    /// <summary>
    /// Holds the native library handle together with the two bound reader delegates.
    /// </summary>
    private sealed record Api(nint Library, ShellRead Shell, HoleRead Hole);

    internal sealed record ShellThickness(McObjectId Variable, double Value);

    /// <summary>
    /// Either variable ID may be McObjectId.Null when the native reader returned an empty buffer
    /// for it.
    /// </summary>
    internal sealed record HolePlacement(
        string Definition,
        McObjectId FirstVariable,
        McObjectId SecondVariable,
        double FirstValue,
        double SecondValue);
}
