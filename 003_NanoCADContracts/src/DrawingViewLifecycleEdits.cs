/*
 * Declares edit records for renaming a drawing view and setting its source handles, each target
 * pairing a DrawingViewTarget with a view token.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record DrawingViewLifecycleTarget345(
    DrawingViewTarget Target,
    string ViewToken);

public sealed record SetDrawingViewSources345(
    DrawingViewLifecycleTarget345[] Targets,
    string[] SourceHandles) : StructureEdit("set_drawing_view_sources");

public sealed record RenameDrawingView345(
    DrawingViewLifecycleTarget345 Target,
    string Name) : StructureEdit("rename_drawing_view");
