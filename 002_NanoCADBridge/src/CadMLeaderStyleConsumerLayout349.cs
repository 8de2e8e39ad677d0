/*
 * Captures an MLeader's branch geometry and its MText layout as one JSON element, passing every
 * coordinate and length through a finiteness check. Capture walks root indexes, then each root's
 * leader line indexes, then each line's vertices, adding each point and root record to a
 * ModelInventoryBudget and calling cancel between items. It then reads the MText column settings
 * and builds the element through Wire.Element. N, R and V3 share that check, so any NaN or
 * infinity aborts the capture with INVALID_GEOMETRY.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadMLeaderStyleConsumerLayout349
{
    internal static JsonElement Capture(MLeader leader, MText text, Action cancel)
    {
        var b = new ModelInventoryBudget(cancel);
        var roots = new List<object>();
        foreach (int rootIndex in leader.GetLeaderIndexes())
        {
            cancel();
            var lines = new List<object>();
            foreach (int lineIndex in leader.GetLeaderLineIndexes(rootIndex))
            {
                cancel();
                // A negative native count is rejected; a count of zero gives a line with an empty
                // vertex list.
                int count = leader.VerticesCount(lineIndex);
                if (count < 0) throw new DomainException("INVALID_GEOMETRY",
                    "Native MLeader vertex count is invalid.");
                var vertices = new List<double[]>();
                for (int i = 0; i < count; i++) { cancel(); var p=R(leader.GetVertex(lineIndex,i));
                    b.Add(p); vertices.Add(p); }
                lines.Add(new { index = lineIndex, vertices });
            }
            var root = new { rootIndex, dogleg = R(leader.GetDogleg(rootIndex).ToPoint()),
                doglegLength = N(leader.GetDoglegLength(rootIndex)), lines };
            b.Add(root); roots.Add(root);
        }
        var texts = new List<double>();
        // Any column type other than NoColumns sets blocked, and only then are the count, width,
        // gutter, auto height and flow direction read; otherwise they are emitted as null.
        bool blocked=text.ColumnType!=ColumnType.NoColumns;
        int? columnCount=blocked?text.ColumnCount:null;
        // Only static columns get per-column heights: with ColumnCount 3 the loop reads
        // GetColumnHeight(0), (1) and (2), while dynamic columns leave heights empty.
        // StaticColumns also sets blocked, so columnCount is never null in this loop.
        if(text.ColumnType==ColumnType.StaticColumns)
            for(int i=0;i<columnCount.Value;i++)
                { cancel(); double h=N(text.GetColumnHeight(i)); b.Add(h); texts.Add(h); }
        var value=Wire.Element(new { branches = roots, text_location = R(leader.TextLocation),
            normal = V3(leader.Normal), textAlignmentType = leader.TextAlignmentType.ToString(),
            textAngleType = leader.TextAngleType.ToString(), textAttachmentDirection = leader.TextAttachmentDirection.ToString(),
            textAttachmentType = leader.TextAttachmentType.ToString(), enableFrameText = leader.EnableFrameText,
            mtext = new { location = R(text.Location), normal = V3(text.Normal), direction = V3(text.Direction), rotation = N(text.Rotation),
                width = N(text.Width), height = N(text.Height), textHeight = N(text.TextHeight), attachment = text.Attachment.ToString(),
                columns = new { type = text.ColumnType.ToString(), count = columnCount, heights = texts,
                    heightSemantics = text.ColumnType==ColumnType.DynamicColumns?"aggregate_dynamic_height_only_individual_automatic_heights_unverified":"ordinary_or_stored_static_heights",
                    width = blocked?N(text.ColumnWidth):(double?)null, gutterWidth = blocked?N(text.ColumnGutterWidth):(double?)null,
                    autoHeight = blocked?text.ColumnAutoHeight:(bool?)null, flowReversed = blocked?text.ColumnFlowReversed:(bool?)null } } });
        // The finished element goes to a new budget, separate from b, before it is returned.
        new ModelInventoryBudget(cancel).Add(value);
        return value;
    }
    /// <summary>
    /// Throws rather than clamping, and R and V3 apply it to each of the three components.
    /// </summary>
    static double N(double value) {
        if (!double.IsFinite(value)) throw new DomainException("INVALID_GEOMETRY",
            "Native MLeader layout is nonfinite.");
        return value;
    }
    static double[] R(Point3d point)=>new[]{N(point.X),N(point.Y),N(point.Z)};
    static double[] V3(Vector3d vector)=>new[]{N(vector.X),N(vector.Y),N(vector.Z)};
}
