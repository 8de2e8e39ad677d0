using System.Buffers.Binary;

namespace NanoCAD.Ipc;

/// <summary>Pipe framing: a 4-byte little-endian length, then that many bytes of UTF-8 JSON.</summary>
internal static class Frame
{
    internal static async Task WriteAsync(Stream stream, byte[] body, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one frame. A length above the limit is returned without reading (or allocating) the
    /// body, with a null body.
    /// </summary>
    internal static async Task<(int Length, byte[]? Body)> ReadAsync(Stream stream, int limit, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > limit) return (length, null);
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        return (length, body);
    }
}
