/*
 * Edits the native leader lines and vertices of one MLeader through an ordered list of add, remove
 * and vertex instructions, then proves that only the selected topology changed. Prepare checks
 * ownership and the caller's geometry token; Run applies the instructions and compares before and
 * after captures. Run returns warnings for any layout that moved on its own. Preview runs the
 * edits on a detached copy and confirms the resident leader is untouched. Apply runs them on the
 * resident leader opened for write, and also requires its metadata to be unchanged.
 */
namespace NanoCADBridge;

using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

internal static class CadMLeaderTopology431
{
    /// <summary>
    /// Always the first warning Run returns, so every successful edit reports that layout may
    /// reflow and undo is not guaranteed.
    /// </summary>
    private const string Warning = "NATIVE_MLEADER_TOPOLOGY: Native leader lines/vertices were edited on the retained callout; text/style and unrelated owned data are retained. Native landing/dogleg/text placement can reflow. Inspect actual geometry.leader_editing after the group. Undo/recovery is not guaranteed.";
    /// <summary>
    /// DoesNotReturnIf(false) tells the compiler that code after a passed check can rely on the
    /// condition, such as non-null results.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool yes, string message,
        string code = "INVALID_MLEADER_TOPOLOGY")
    { if (!yes) throw new DomainException(code, message); }      private static bool Same(System.Text.Json.JsonElement a, System.Text.Json.JsonElement b) =>
        a.GetRawText() == b.GetRawText();
    private static Point3d P(Point3 p) => new(
        p.X, p.Y, p.Z);
    /// <summary>
    /// Points closer than the global EqualPoint tolerance count as the same point.
    /// </summary>
    private static bool Near(Point3d a, Point3d b) =>
        a.DistanceTo(b) <= Tolerance.Global.EqualPoint;
    private static System.Text.Json.JsonElement Content(
        System.Text.Json.JsonElement content)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(
            content.GetRawText())!.AsObject();
        // line_styles is removed because per-line styles are compared separately, keyed by
        // leader_line_index, and lines may legitimately be added or removed.
        node.Remove("line_styles");
        return Wire.Element(node);
    }
    private static CadMLeaderGeometry388.State Prepare(MLeader source,
        MLeaderTopologyEdit431 edit, Transaction tr, Action cancel)
    {
        CadMLeaderGeometry388.Ownership(source, tr, cancel);
        var before = CadMLeaderGeometry388.Capture(source, tr, cancel);
        // The edit applies only if the whole current capture still hashes to the token the caller
        // read; any change in between fails with GEOMETRY_CHANGED.
        Need(MLeaderGeometryValidation388.Token(before, cancel) ==
             edit.ExpectedGeometryToken, "Leader geometry/content/layout changed; refresh its complete geometry token.", "GEOMETRY_CHANGED");
        return before;
    }    internal static void CheckSource(Entity source, MLeaderTopologyEdit431 edit,
        Transaction tr, Action cancel)
    {
        // Requires the exact runtime type, so types derived from MLeader are rejected.
        Need(source.GetType() == typeof(MLeader), "Select an exact native MLeader.",
            "UNSUPPORTED_ENTITY_TYPE");
        Prepare((MLeader)(object)source, edit, tr, cancel);
    }
    private static void Points(MLeader source, int line,
        Point3d[] requested, Action cancel)
    {
        // Brings the native line to exactly the requested vertex count by appending or trimming at
        // its end, and then overwrites every position with SetVertex.
        int current = source.VerticesCount(line);
        Need(current >= 0, "Native leader returned a negative vertex count.",
            "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
        Need(requested.Length >= 2, "A surviving line requires at least two vertices.");
        // No two adjacent requested vertices may coincide, because the line would then contain a
        // zero-length segment.
        for (int i = 1; i < requested.Length; i++)
            Need(!Near(requested[i - 1], requested[i]),
                "Adjacent leader vertices would collapse.", "DEGENERATE_GEOMETRY");
        while (current < requested.Length)
        {
            cancel();
            Point3d temporary;
            // Temporary appended vertices continue the last segment; previous (0,0,0) and last
            // (1,0,0) give (2,0,0); if the last two coincide, one unit along X is added.
            if (current >= 2)
            {
                var last = source.GetVertex(line, current - 1);
                var previous = source.GetVertex(line, current - 2);
                temporary = Near(last, previous)
                    ? last + Vector3d.XAxis
                    : last + (last - previous);
            }
            else
            {
                // With fewer than two vertices the requested point is used directly, moved by one
                // X unit if it would sit on vertex 0.
                temporary = requested[current];
                if (current == 1 && Near(source.GetVertex(line, 0), temporary))
                    temporary += Vector3d.XAxis;
            }
            source.AddLastVertex(line, temporary);
            int next = source.VerticesCount(line);
            // The count must grow after each append, otherwise the loop could never end.
            Need(next > current, "Native AddLastVertex did not increase the selected line's actual vertex count.", "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
            current = next;
        }
        while (current > requested.Length)
        {
            cancel();
            source.RemoveLastVertex(line);
            int next = source.VerticesCount(line);
            // Each removal must shrink the count without going below the requested length.
            Need(next >= requested.Length && next < current, "Native RemoveLastVertex did not retain the requested surviving line topology.", "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
            current = next;
        }
        for (int i = 0; i < requested.Length; i++)
        {
            cancel(); source.SetVertex(line, i, requested[i]);
        }
    }
    private static string[] Run(MLeader source,
        CadMLeaderGeometry388.Geometry before,
        MLeaderTopologyEdit431 edit, Action cancel)
    {
        // removed holds lines deleted by instructions. added holds lines whose vertices were set
        // on request, including edited lines. wanted maps each such line to its final requested
        // vertices.
        var warnings = new List<string> { Warning };
        var removed = new HashSet<int>();
        var added = new HashSet<int>();
        var wanted = new Dictionary<int, Point3d[]>();
        foreach (var instruction in edit.Edits)
        {
            cancel();
            // The list of branch and line pairs is rebuilt for each instruction, because earlier
            // instructions change the topology.
            var existing = source.GetLeaderIndexes().Cast<int>().SelectMany(branch =>
                source.GetLeaderLineIndexes(branch).Cast<int>().Select(
                    line => (Branch: branch, Line: line))).ToArray();
            if (instruction.Action == "add_line")
            {
                if (instruction.LeaderIndex is int targetBranch)
                    Need(existing.Any(l => l.Branch == targetBranch),
                        "Selected leader_index does not exist.",
                        "MLEADER_BRANCH_NOT_FOUND");
                // With no leader_index a new branch is created to hold the line.
                int leaderIndex = instruction.LeaderIndex ??
                    source.AddLeader();
                int line = source.AddLeaderLine(leaderIndex);
                added.Add(line);
                wanted[line] = instruction.Points.Select(P).ToArray();
                Points(source, line, wanted[line], cancel);
                // Reads the native line back and requires the exact count and positions, so an
                // altered vertex fails the edit.
                Need(source.VerticesCount(line) == instruction.Points.Length,
                    "Added native leader line did not retain all requested vertices.", "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
                for (int i = 0; i < instruction.Points.Length; i++)
                    Need(Near(source.GetVertex(line, i), P(
                        instruction.Points[i])),
                        "Added leader vertex differs from requested WCS point.",
                        "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
                warnings.Add("NATIVE_MLEADER_LINE_ADDED: leader_index=" +
                    leaderIndex + ", leader_line_index=" + line + ".");
            }
            else if (instruction.Action == "remove_branch")
            {                    int branch = instruction.LeaderIndex!.Value;
                var branchLines = existing.Where(
                    l => l.Branch == branch).ToArray();
                Need(branchLines.Length != 0, "Selected leader_index does not exist.",
                    "MLEADER_BRANCH_NOT_FOUND");
                Need(branchLines.Length < existing.Length,
                    "Removing the last callout branch would leave no leader; use ordinary erase to remove the whole callout.");
                source.RemoveLeader(branch);
                // Lines of the removed branch leave wanted, so a line that was added and then
                // removed is not expected in the final check.
                foreach (var item in branchLines)
                {
                    removed.Add(item.Line);
                    wanted.Remove(item.Line);
                }                   Need(!source.GetLeaderIndexes().Cast<int>().Contains(branch),
                    "Requested native branch deletion did not complete.",
                    "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
            }
            else
            {
                int chosen = instruction.LeaderLineIndex!.Value;
                Need(existing.Any(l => l.Line == chosen),
                    "Selected leader_line_index does not exist.",
                    "MLEADER_LINE_NOT_FOUND");
                if (instruction.Action == "remove_line")
                {
                    // existing counts lines across all branches, so this blocks removing the
                    // callout's only line.
                    Need(existing.Length > 1,
                        "Removing the last callout line would leave no leader; use ordinary erase to remove the whole callout.");
                    source.RemoveLeaderLine(chosen); removed.Add(chosen);
                    wanted.Remove(chosen);
                    Need(!source.GetLeaderIndexes().Cast<int>().SelectMany(
                        b => source.GetLeaderLineIndexes(b).Cast<int>()).Contains(
                            chosen), "Requested native line deletion did not complete.",
                        "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
                }
                else
                {
                    // Any action other than add_line, remove_branch, remove_line or insert_vertex
                    // removes the vertex at vertex_index. The line's full vertex list is rebuilt
                    // and written back through Points.
                    int count = source.VerticesCount(chosen);
                    int index = instruction.VertexIndex!.Value;
                    var points = Enumerable.Range(0, count).Select(
                        current => source.GetVertex(
                            chosen, current)).ToList();
                    if (instruction.Action == "insert_vertex")
                    {
                        // index may equal count, which appends; with three vertices, index 3 adds
                        // a fourth at the end.
                        Need(index <= count,
                            "vertex_index is the insertion position in the current ordered line.",
                            "MLEADER_VERTEX_NOT_FOUND");
                        points.Insert(index, P(instruction.Points.Single()));
                    }
                    else
                    {
                        Need(index < count,
                            "Selected vertex is absent from the current native line.",
                            "MLEADER_VERTEX_NOT_FOUND");
                        // Removal needs at least three vertices so that two remain.
                        Need(count > 2,
                            "A surviving native leader line requires at least two vertices.");
                        points.RemoveAt(index);
                    }
                    // Marking the line as added keeps its intended vertex change from producing a
                    // layout-adjustment warning later.
                    added.Add(chosen);
                    wanted[chosen] = points.ToArray();
                    Points(source, chosen, points.ToArray(), cancel);
                    Need(source.VerticesCount(chosen) == points.Count,
                        "Native vertex count differs from the requested edit.", "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
                    for (int i = 0; i < points.Count; i++)
                        Need(Near(source.GetVertex(chosen, i), points[i]),
                            "Native ordered vertices differ from the requested edit.",
                            "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
                }
            }
        }        if (!source.ObjectId.IsNull)
            source.RecordGraphicsModified(true);
        var after = CadMLeaderGeometry388.CaptureGeometry(source, cancel);
        // Text, content without line_styles, and display must be identical after the topology
        // edit.
        Need(MLeaderTextVerification.Unchanged(Content(before.Content),
                 Content(after.Content)) &&
             Same(before.Display, after.Display),
            "Topology editing changed retained raw text/style/display.",
            "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
        // ToDictionary throws if two style entries share a leader_line_index.
        var priorStyle = before.Content.GetProperty("line_styles").EnumerateArray()
            .ToDictionary(s => s.GetProperty("leader_line_index").GetInt32(),
                s => s);
        var finalStyle = after.Content.GetProperty("line_styles").EnumerateArray()
            .ToDictionary(s => s.GetProperty("leader_line_index").GetInt32(),
                s => s);
        foreach (var prior in before.Lines)
        {
            cancel();
            // Every line that no instruction removed must still exist under the same branch and
            // keep its own style override.
            if (removed.Contains(prior.leader_line_index)) continue;                var current = after.Lines.SingleOrDefault(line =>
                line.leader_line_index == prior.leader_line_index);
            Need(current is not null && current.leader_index == prior.leader_index,
                "Topology editing removed/reparented an unselected retained line.", "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
            Need(finalStyle.TryGetValue(prior.leader_line_index, out var priorNative) &&
                Same(priorStyle[prior.leader_line_index], priorNative),
                "Native topology editing changed a retained line override.",
                "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
            // Vertices of a line not selected by any instruction may still move on their own; this
            // is reported as a warning, not an error.
            if (!added.Contains(prior.leader_line_index) && !Same(
                Wire.Element(prior.vertices_wcs), Wire.Element(
                    current.vertices_wcs)))
                warnings.Add("NATIVE_MLEADER_LAYOUT_ADJUSTMENT: Native layout adjusted unselected line " + prior.leader_line_index + "; read actual vertices and landing placement.");
        }        foreach (var wantedLine in wanted)
        {            cancel();
            var actual = after.Lines.SingleOrDefault(
                line => line.leader_line_index == wantedLine.Key);
            Need(actual is not null && actual.vertices_wcs.Length == wantedLine.Value.Length,
                "Final native line/vertex topology differs from the ordered edits.", "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
            for (int i = 0; i < wantedLine.Value.Length; i++)
                Need(Near(new Point3d(actual.vertices_wcs[i][0],
                    actual.vertices_wcs[i][1], actual.vertices_wcs[i][2]),
                    wantedLine.Value[i]),
                    "Final native leader vertex differs from the ordered edits.",
                    "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
        }
        // Reflowed text, landing or dogleg layout is only warned about, not rejected.
        if (!Same(before.Layout, after.Layout))
            warnings.Add("NATIVE_MLEADER_LAYOUT_ADJUSTMENT: Native text/landing/dogleg layout reflowed; inspect the complete result.");
        return warnings.ToArray();
    }
    /// <summary>
    /// Reports the single selected handle as the modified entity, with empty lists for the other
    /// entity groups and for copy mappings.
    /// </summary>
    private static ModifiedEntities Result(ModifyArguments args,
        MLeaderTopologyEdit431 edit) =>
        new(args.OperationId, "committed", false,
            new[] { new EntityRef(args.BridgeId, args.DocumentId,
                edit.Handles.Single()) },
            System.Array.Empty<EntityRef>(), System.Array.Empty<EntityRef>(),
            System.Array.Empty<CopyMapping>(), "not_guaranteed");

    internal static void Preview(ModifyArguments args, CadModifier.Resolved resolved,
        Transaction tr, Action cancel)
    {
        var edit = (MLeaderTopologyEdit431)args.Operations.Single();
        var source = (MLeader)tr.GetObject(
            resolved.Sources[edit.Handles.Single()], OpenMode.ForRead);
        var before = Prepare(source, edit, tr, cancel);
        // Edits run on a detached copy, and the copy must first match the source's content and
        // lines, so that checks on the copy hold for the source.
        using var preview = CadContourBudget344.Detached(source);
        var detachedBefore = CadMLeaderGeometry388.CaptureGeometry((MLeader)(object)preview,
            cancel);
        Need(Same(Content(before.Geometry.Content),
                Content(detachedBefore.Content)) && Same(
                Wire.Element(before.Geometry.Lines), Wire.Element(
                    detachedBefore.Lines)),
            "Detached leader preview did not retain original content/geometry.",
            "UNSAFE_NATIVE_CLONE");
        var warnings = Run((MLeader)(object)preview, detachedBefore, edit, cancel);
        // The would-be result and warnings must serialize within 224 KiB.
        SerializedCapacity357.Check(
            new { result = Result(args, edit), warnings }, 224L * 1024, cancel);
        // A second token taken from the resident leader must equal the first, confirming the
        // preview wrote nothing back to it.
        Need(MLeaderGeometryValidation388.Token(before, cancel) ==
             MLeaderGeometryValidation388.Token(
                CadMLeaderGeometry388.Capture(source, tr, cancel), cancel),
            "Detached preview changed the resident callout.",
            "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
    }
    internal static ModifiedEntities Apply(ModifyArguments args,
        CadModifier.Resolved resolved, Transaction tr,
        WriteJob job, List<string>? warnings)
    {
        var edit = (MLeaderTopologyEdit431)args.Operations.Single();
        var source = (MLeader)tr.GetObject(
            resolved.Sources[edit.Handles.Single()], OpenMode.ForRead);
        // The leader must be owned by the resolved model space, and that space must also be the
        // writable target space.
        Need(source.OwnerId == resolved.Model &&
             CadBlockSpace.RequireWriteSpace(source.Database, tr,
                 args.TargetSpace, job.CheckCancellation) == resolved.Model,
            "Leader differs from requested active space.", "OUT_OF_SCOPE");
        var before = Prepare(source, edit, tr, job.CheckCancellation);
        // Write access is requested only after the geometry token check in Prepare has passed.
        source.UpgradeOpen();
        var done = Run(source, before.Geometry, edit, job.CheckCancellation);
        var metadata = CadMLeaderGeometry388.Capture(source, tr,
            job.CheckCancellation);
        // Root, owner and owned application data must be identical after the edit.
        Need(Same(before.Metadata, metadata.Metadata),
            "Native topology edit changed root/owner/owned application data.",
            "NATIVE_MLEADER_TOPOLOGY_MISMATCH");
        var result = Result(args, edit);
        SerializedCapacity357.Check(
            new { result, warnings = done }, 224L * 1024, job.CheckCancellation);
        // Warnings are added to the caller's list only after the size check passes; a null list
        // discards them.
        warnings?.AddRange(done);
        return result;
    }
}
