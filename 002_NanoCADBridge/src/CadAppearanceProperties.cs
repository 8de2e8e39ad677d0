/*
 * Writes a requested RGB color, transparency and layer description onto native entities and layer
 * records, then reads everything back. It throws a NATIVE_PROPERTY_MISMATCH domain error if a
 * requested value did not stick or if any unselected property or ownership link moved. ReadColor
 * and ReadTransparency turn native values into small wire-shaped objects that are compared through
 * JSON serialization, so the setter checks and the expected-block patchers share one
 * representation. ExpectedBlock and NormalizeRequestedBlockColorIndex rewrite a copy of an
 * expected JSON state to match what a later native read should produce.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Colors;
using Teigha.Geometry;
using Teigha.Runtime;
using x = Multicad;
using d = Multicad.DatabaseServices;
using g = Multicad.Geometry;
using i = Multicad.Runtime;
using NanoCAD.Contracts;

namespace NanoCADBridge
{
    internal static class CadAppearanceProperties
    {
        static void Need(bool value, string message)
        {
            if (!value) throw new DomainException("NATIVE_PROPERTY_MISMATCH", message);
        }
        /// <summary>
        /// Both values are serialized with the shared wire options and compared as JSON, so an
        /// anonymous object built here can be matched against a StoredTransparency or another
        /// anonymous object by their serialized fields alone.
        /// </summary>
        static bool Same(object expected, object actual)
        {
            return ModelParameterSnapshot.Equivalent(JsonSerializer.SerializeToElement(expected, Wire.Json), JsonSerializer.SerializeToElement(actual, Wire.Json));
        }
        static object ReadColor(Color color)
        {
            // The flags are tested in a fixed order, so by-layer wins over the others, and a
            // method matching none of them falls back to the enum's own name. aci_index is filled
            // only for ACI colors and rgb only for true colors; the other stays null.
            string mode = color.IsByLayer ? "by_layer" : color.IsByBlock ? "by_block" : color.IsByAci ? "aci" : color.IsByColor ? "true_color" : color.ColorMethod.ToString();
            return new { mode, aci_index = color.IsByAci ? (int?)color.ColorIndex : null, rgb = color.IsByColor ? new int[] { color.Red, color.Green, color.Blue } : null };
        }
        internal static StoredTransparency ReadTransparency(Transparency value)
        {
            if (value.IsByLayer) return new StoredTransparency("by_layer", null, null);
            if (value.IsByBlock) return new StoredTransparency("by_block", null, null);
            // Alpha is 0–255 opacity, and it is also reported as a percentage of transparency:
            // alpha 255 gives 0.0, alpha 0 gives 100.0, and alpha 51 gives 100*204/255 = 80.0.
            if (value.IsByAlpha) return new StoredTransparency("explicit", value.Alpha, (100.0 * (255 - value.Alpha)) / 255.0);
            return new StoredTransparency("unknown", null, null);
        }
        internal static string ReadDescription(LayerTableRecord layer)
        {
            string value = layer.Description;
            // The limit is measured on the JSON-encoded UTF-8 bytes, including quotes and escapes,
            // against 232 * 1024 = 237568 bytes. An oversized description is rejected whole rather
            // than cut.
            if (JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length > 232 * 1024) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Stored layer description exceeds the actual serialized-byte budget; no text truncation occurred.");
            return value;
        }
        static Teigha.Colors.Transparency NativeTransparency(TransparencyChange change)
        {
            switch (change.Mode)
            {
                // An explicit mode without an alpha breaks out of the switch and ends in the same
                // INVALID_ARGUMENT error as an unrecognized mode.
                case "explicit":
                    if (change.Alpha.HasValue) return new Teigha.Colors.Transparency(change.Alpha.Value);
                    break;
                case "by_layer":
                    return new Teigha.Colors.Transparency(Teigha.Colors.TransparencyMethod.ByLayer);
                case "by_block":
                    return new Teigha.Colors.Transparency(Teigha.Colors.TransparencyMethod.ByBlock);
            }
            throw new DomainException("INVALID_ARGUMENT", "Unsupported native transparency mode.");
        }
        static object ColorExpected(object before, RgbColor rgb)
        {
            // With no RGB requested, the color read before the write is the expectation, so any
            // change to it counts as a mismatch.
            return (object)rgb is not null ? new { mode = "true_color", aci_index = (int?)null, rgb = rgb.Channels() } : before;
        }
        internal static void Apply(Entity entity, RgbColor rgb, TransparencyChange transparency)
        {
            if ((object)rgb is null && transparency is null) return;
            using Color before = entity.Color;
            // Snapshot of every value that must survive the write. Color and transparency are kept
            // in wire form; identity, ownership and display properties are kept for direct
            // equality.
            var c = ReadColor(before); var t = ReadTransparency(entity.Transparency);
            var id = entity.ObjectId; var owner = entity.OwnerId; var layer = entity.LayerId; var linetype = entity.LinetypeId; var weight = entity.LineWeight; var visible = entity.Visible; var scale = entity.LinetypeScale;
            if ((object)rgb is not null) using (Color target = Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue)) entity.Color = target;
            if (transparency is not null) entity.Transparency = NativeTransparency(transparency);
            using Color after = entity.Color;
            // Transparency is expected to be unchanged when it was not requested, and otherwise to
            // equal AppearanceValidation.Expected for the request. The check runs after the
            // setters, so a failure throws with the entity already modified.
            Need(Same(ColorExpected(c, rgb), ReadColor(after)) && Same(transparency is null ? t : AppearanceValidation.Expected(transparency), ReadTransparency(entity.Transparency)) && entity.ObjectId == id && entity.OwnerId == owner && entity.LayerId == layer && entity.LinetypeId == linetype && entity.LineWeight == weight && entity.Visible == visible && entity.LinetypeScale == scale, "Native entity appearance setter did not retain requested RGB/transparency or changed unselected root properties/ownership.");
        }
        internal static void Apply(LayerTableRecord layer, RgbColor rgb, TransparencyChange transparency, string description)
        {
            if ((object)rgb is null && transparency is null && description is null) return;
            using Color before = layer.Color;
            // Same snapshot pattern as the entity overload, extended to the name, the description
            // and the off, frozen, locked and plottable flags.
            var c = ReadColor(before); var t = ReadTransparency(layer.Transparency); string d = layer.Description; string name = layer.Name; var id = layer.ObjectId; var owner = layer.OwnerId; var linetype = layer.LinetypeObjectId; var weight = layer.LineWeight; var off = layer.IsOff; var frozen = layer.IsFrozen; var locked = layer.IsLocked; var plot = layer.IsPlottable;
            if ((object)rgb is not null) using (Color target = Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue)) layer.Color = target;
            if (transparency is not null) layer.Transparency = NativeTransparency(transparency);
            if (description is not null) layer.Description = description;
            using Color after = layer.Color;
            // A null description means keep the old one, hence the comparison against description
            // ?? d.
            Need(Same(ColorExpected(c, rgb), ReadColor(after)) && Same(transparency is null ? t : AppearanceValidation.Expected(transparency), ReadTransparency(layer.Transparency)) && layer.Description == (description ?? d) && layer.Name == name && layer.ObjectId == id && layer.OwnerId == owner && layer.LinetypeObjectId == linetype && layer.LineWeight == weight && layer.IsOff == off && layer.IsFrozen == frozen && layer.IsLocked == locked && layer.IsPlottable == plot, "Native layer appearance setter did not retain requested RGB/transparency/description or changed unselected properties/ownership.");
        }
        internal static JsonElement ExpectedBlock(JsonElement expected, RgbColor rgb, TransparencyChange transparency)
        {
            if ((object)rgb is null && transparency is null) return expected;
            // The expected element is copied by reparsing its raw text, so the caller's
            // JsonElement is left untouched. The path state.properties.stored.common must already
            // exist, or the indexing fails.
            var root = System.Text.Json.Nodes.JsonNode.Parse(expected.GetRawText())!; var stored = root["state"]!["properties"]!["stored"]!; var common = stored["common"]!;
            // The expected color is produced by reading a native Color built from the same
            // channels, so the JSON matches what ReadColor will later return from the block.
            if ((object)rgb is not null) { using Color target = Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue); common["color"] = JsonSerializer.SerializeToNode(ReadColor(target), Wire.Json); }
            // Transparency is recorded twice: in wire form under common, and as the native
            // Transparency's raw alpha and method flags under stored.transparency.
            if (transparency is not null) { var native = NativeTransparency(transparency); common["transparency"] = JsonSerializer.SerializeToNode(AppearanceValidation.Expected(transparency), Wire.Json); stored["transparency"] = JsonSerializer.SerializeToNode(new { alpha = native.Alpha, by_alpha = native.IsByAlpha, by_layer = native.IsByLayer, by_block = native.IsByBlock }, Wire.Json); }
            return Wire.Element(root);
        }
        internal static System.Text.Json.JsonElement NormalizeRequestedBlockColorIndex(System.Text.Json.JsonElement expected, NanoCAD.Contracts.RgbColor rgb, BlockReference actual)
        {
            if ((object)rgb is null) return expected;
            using Color display = actual.Color;
            // The RGB must first be confirmed on the actual block reference. Only then is its
            // native ColorIndex copied into the expected state.
            Need(Same(new { mode = "true_color", aci_index = (int?)null, rgb = rgb.Channels() }, ReadColor(display)), "Block RGB must be independently verified before normalizing its derived native color index.");
            var root = System.Text.Json.Nodes.JsonNode.Parse(expected.GetRawText())!;
            // state.properties.color is replaced with the index read from the block itself, not
            // one computed from the RGB.
            root["state"]!["properties"]!["color"] = (System.Text.Json.Nodes.JsonNode)actual.ColorIndex;
            return Wire.Element(root);
        }
    }
}
