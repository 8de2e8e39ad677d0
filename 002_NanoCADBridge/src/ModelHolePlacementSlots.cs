/*
 * Captures a placement reference slot as a record that can be serialized, keeping the raw bits of
 * the parameter so that values which are not finite are still recorded.
 */
namespace NanoCADBridge;

using System.Globalization;
using System.Text.Json;
using NanoCAD.Contracts;

internal static class ModelHolePlacementSlots
{
    /// <summary>
    /// NaN or infinity becomes a null parameter, but parameter_bits still holds its IEEE-754 bits
    /// as 16 uppercase hex digits, so 1.0 gives 3FF0000000000000; data is written as
    /// invariant-culture decimal text.
    /// </summary>
    internal static Reference Observe(int slot, bool isNull, string objectId, int marker, double parameter, long data) =>
        new(slot, isNull, objectId, marker, double.IsFinite(parameter) ? parameter : null,
            BitConverter.DoubleToInt64Bits(parameter).ToString("X16", CultureInfo.InvariantCulture),
            data.ToString(CultureInfo.InvariantCulture));

    internal sealed record Reference(int slot, bool is_null, string object_id, int gs_marker,
        double? parameter, string parameter_bits, string data);
}
