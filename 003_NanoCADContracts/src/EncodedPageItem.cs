/*
 * Each page item is serialized to UTF-8 JSON once, using the shared Wire.Json options, and the
 * bytes are kept. The nested converter writes those bytes back verbatim as a JSON value. Reading
 * is refused, so the type is for output only.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>Writes a pre-serialized page item as a raw JSON value.</summary>
[JsonConverter(typeof(Converter))]
public sealed class EncodedPageItem
{
    private readonly byte[] _utf8;

    private EncodedPageItem(byte[] utf8)
    {
        _utf8 = utf8;
    }

    public static EncodedPageItem From<TItem>(TItem item)
    {
        return new(JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json));
    }

    public int Length => _utf8.Length;

    public sealed class Converter : JsonConverter<EncodedPageItem>
    {
        public override void Write(
            Utf8JsonWriter writer,
            EncodedPageItem value,
            JsonSerializerOptions options)
        {
            // The stored bytes were produced by JsonSerializer, so the writer's validation is
            // skipped and they are copied unchanged into the output.
            writer.WriteRawValue(value._utf8, skipInputValidation: true);
        }

        public override EncodedPageItem Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            throw new NotSupportedException(
                "Page items are serialized for output only.");
        }
    }
}
