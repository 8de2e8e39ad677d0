namespace NanoCAD.Contracts;

/// <summary>Grid (border) line style patch for one AcDbTable line of a cell.</summary>
/// <remarks>AI-agent rule: pass null for any property to leave it unchanged on the selected line(s); a value applies it.
/// ColorAci=0 = BYBLOCK, 256 = BYLAYER.</remarks>
/// <param name="Line">Which border (left, right, top, bottom, inside-vertical or inside-horizontal)</param>
/// <param name="Visible">true=on, false=hidden — null = unchanged</param>
/// <param name="ColorAci">Border color index 0..256 — null = unchanged</param>
/// <param name="ColorRgb">True color — null = unchanged</param>
/// <param name="Lineweight">Line weight — null = unchanged</param>
/// <param name="LinetypeHandle">Object handle of linetype object — null = unchanged</param>
public sealed record TableGridFormatChanges(
    string Line,
    bool? Visible,                         // null = don't change visibility
    int? ColorAci,                         // null = unchanged
    RgbColor ColorRgb,                     // null = unchanged
    int? Lineweight,                       // null = unchanged
    string LinetypeHandle = null           // object handle of linetype
);
