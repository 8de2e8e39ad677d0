/*
 * Defines the request shape for a sparse, token-bound edit of a legacy Polyline2d: vertex
 * replacements, inserts after named vertices, removals and a closed flag. It also provides a batch
 * check that rejects a request carrying two such edits for the same handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record LegacyPolylineInsert408(string AfterVertexHandle, Point2 Position, double Bulge = 0, double StartWidth = 0, double EndWidth = 0);
public sealed record LegacyPolylineEdit408(
    string[] Targets, string? PolylineToken = null, bool? Closed = null,
    LegacyPolylineVertex408[]? Vertices = null, LegacyPolylineInsert408[]? Inserts = null, string[]? RemoveVertices = null)
    : EditSpec("set_legacy_polyline", Targets);

public static class LegacyPolylineValidation408
{
    public static void Batch(IEnumerable<EditSpec> edits)
    {
        // Ordinal comparison, so handles differing only in letter case count as different targets;
        // Single throws unless Handles has exactly one entry.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edit in edits.OfType<LegacyPolylineEdit408>())
            if (!seen.Add(edit.Handles.Single()))
                throw new DomainException("INVALID_OPERATION_ORDER",
                    "Use one token-bound sparse edit per Polyline2d in a request. Ordinary placement, properties, copies and erasure may surround it in order; refresh editing detail for a later sparse edit.");
    }
}
