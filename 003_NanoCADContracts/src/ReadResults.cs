/*
 * Read-side records holding WCS leader line vertices, a geometry token, a completeness flag and
 * raw JSON style and layout data.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record MLeaderLineRead388(int leader_index, int leader_line_index, double[][] vertices_wcs);

public sealed record MLeaderGeometryRead388(
    string geometry_token, bool complete, MLeaderLineRead388[] lines,
    JsonElement line_styles, JsonElement layout, string scope);
