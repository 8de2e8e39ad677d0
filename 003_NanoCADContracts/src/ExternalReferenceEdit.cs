/*
 * Immutable edit records for bringing external files into a drawing; each concrete record fixes
 * its own Kind string, which the abstract base passes on to StructureEdit.
 */
namespace NanoCAD.Contracts;

public abstract record ExternalReferenceEdit385(string Kind) : StructureEdit(Kind);

public sealed record AttachXref385(
    string SourcePath,
    string Name,
    Point2 Position,
    string Layer,
    double Rotation,
    double Scale,
    bool Overlay) : ExternalReferenceEdit385("attach_xref");

/// <summary>
/// Unlike the other two records, this one sizes by explicit Width and Height rather than a single
/// Scale factor.
/// </summary>
public sealed record InsertRasterImage385(
    string SourcePath,
    string Name,
    Point2 Position,
    string Layer,
    double Rotation,
    double Width,
    double Height) : ExternalReferenceEdit385("insert_raster_image");

public sealed record AttachUnderlay385(
    string Format,
    string SourcePath,
    string ItemName,
    string Name,
    Point2 Position,
    string Layer,
    double Rotation,
    double Scale) : ExternalReferenceEdit385("attach_underlay");
