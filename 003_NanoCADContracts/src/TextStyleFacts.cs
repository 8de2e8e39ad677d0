namespace NanoCAD.Contracts;

/// <summary>
/// A <c>STYLE</c> row of the adapter-built text-style snapshot, transcribed verbatim. The
/// immutable image of <c>styles_io::TextStyleFacts</c>, fifteen fields in declaration order
/// (the wire API is field-order-sensitive; only values are compared). The Name strings stay
/// case-sensitive.
/// </summary>
public sealed record TextStyleFacts(
    string Name,
    bool IsDependent,
    string FontFile,
    string BigFontFile,
    double Height,
    double WidthFactor,
    bool IsVertical,
    bool IsShapeFile,
    TextFontDescriptor Font,
    double ObliqueAngle,
    int GenerationFlags,
    int AnnotativeNativeValue,
    bool HasExtensionDictionary,
    bool HasFields,
    TextFontMetadata FontMetadata);
