/*
 * Enforces a byte budget on JSON output by measuring UTF-8 length under the shared Wire.Json
 * options. Add keeps a running total across calls and Check tests one value; both throw a
 * RESPONSE_LIMIT_EXCEEDED DomainException when over the limit.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace NanoCAD.Contracts;

public sealed class SerializedCapacity357
{
    public const int SnapshotBytes = 8 * 1024 * 1024;
    private readonly long _maximum;
    private readonly Action _cancel;
    /// <summary>
    /// Starts at 2 and adds one separator byte per item after the first, the size of a JSON array
    /// holding the items, which is why a maximum below 2 is rejected.
    /// </summary>
    private long _bytes = 2;
    private bool _first = true;
    public SerializedCapacity357(long maximum = SnapshotBytes, Action? cancel = null) { if (maximum < 2) throw new ArgumentOutOfRangeException(nameof(maximum)); _maximum = maximum; _cancel = cancel!; }
    public void Add<T>(T item)
    {
        _cancel?.Invoke();
        var encoded = JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json).Length;
        _cancel?.Invoke();
        _bytes += encoded + (_first ? 0 : 1);
        _first = false;
        if (_bytes > _maximum) throw TooLarge();
    }
    public static void Check<T>(T value, long maximum = SnapshotBytes, Action? cancel = null)
    {
        cancel?.Invoke();
        var encoded = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length;
        cancel?.Invoke();
        if (encoded > maximum) throw TooLarge();
    }
    private static DomainException TooLarge() => new("RESPONSE_LIMIT_EXCEEDED", "Complete observation exceeds its actual serialized-byte budget; no items were truncated.");
    /// <summary>
    /// Multiplies in 64 bits so overflow is caught: 50000 × 50000 = 2.5e9 exceeds int.MaxValue and
    /// throws, as does any factor below 1.
    /// </summary>
    public static int Product(int first, int second, int minimum = 1)
    { var value = (long)first * second; if (first < 1 || second < 1 || value < minimum || value > int.MaxValue) throw new DomainException("INVALID_ARGUMENT", "Native indexed collection must fit its nonnegative Int32 representation and required minimum."); return (int)value; }
}
