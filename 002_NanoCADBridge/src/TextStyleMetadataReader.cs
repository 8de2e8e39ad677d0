/*
 * Turns a native text style record into a TextStyleMetadata description. It rejects any record
 * that is not exactly a TextStyleTableRecord, captures the font descriptor, decodes the record's
 * XData into font metadata, and packs those with the other record properties into TextStyleFacts.
 * The caller's check action runs before and between each stage, so whatever it enforces can stop
 * the read between native property reads.
 */
using System;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.GraphicsInterface;

namespace NanoCADBridge {
    internal static class TextStyleMetadataReader {
        public static TextStyleProperties Read(TextStyleTableRecord source, Action check) {
            check();
            // An exact type comparison is used, so subclasses of TextStyleTableRecord are rejected
            // too, not only unrelated types.
            if (source.GetType() != typeof(TextStyleTableRecord)) {
                throw new DomainException("OBJECT_READ_FAILED", "Expected an exact native text style record.", false);
            }
            var font = source.Font;
            var descriptor = new TextFontDescriptor(font.TypeFace, font.Bold, font.Italic, font.CharacterSet, font.PitchAndFamily);
            check();
            TextFontMetadata metadata;
            using (var data = source.XData) {
                try {
                    // A record with no XData passes null to TextFontMetadata.From. Any XData
                    // element that is not a TypedValue aborts the read as OBJECT_READ_FAILED.
                    metadata = TextFontMetadata.From(data == null ? null : StyleFontMetadata.Read(data.GetEnumerator(), value => {
                        if (!(value is TypedValue typed)) throw new DomainException("OBJECT_READ_FAILED", "Unexpected native XData element.", false);
                        return new FontMetadataValue(typed.TypeCode, typed.Value);
                    }, check));
                } catch (DomainException error) when (error.Error.code == "UNSUPPORTED_STYLE_TYPE") {
                    metadata = TextFontMetadata.Unsupported();
                }
            }
            check();
            var facts = new TextStyleFacts(
                source.Name,
                source.IsDependent,
                source.FileName,
                source.BigFontFileName,
                source.TextSize,
                source.XScale,
                source.IsVertical,
                source.IsShapeFile,
                descriptor,
                source.ObliquingAngle,
                (int)source.FlagBits,
                (int)source.Annotative,
                !source.ExtensionDictionary.IsNull,
                source.HasFields,
                metadata);
            check();
            return TextStyleMetadata.Describe(facts);
        }
    }
}
