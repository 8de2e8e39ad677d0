/*
 * Captures an MLeader's literal text, geometry, per-branch landing attachments and, inside a
 * transaction, native metadata as one JSON element, and replaces that text when it still matches
 * an expected value. Capture rejects leaders whose text MLeaderTextLiteral.Supported refuses, or
 * whose doglegs are not horizontal unit vectors. Apply captures before and after the change and
 * passes both to MLeaderTextVerification, so both sides are compared through the same view.
 */
namespace NanoCADBridge;

using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;

internal static class CadMLeaderTextEditor
{
    /// <summary>
    /// Throws DomainException with the given code when the condition is false; the default code
    /// marks leader content this editor does not handle.
    /// </summary>
    private static void Need(bool yes, string message, string code =
        "UNSUPPORTED_MLEADER_CONTENT")
    { if (!yes) throw new DomainException(code, message); }
    internal static System.Text.Json.JsonElement Capture(MLeader leader, Action cancel)
    {
        var transaction = leader.Database?.TransactionManager.TopTransaction;
        // Ownership is checked only when a top transaction exists and the leader has an ObjectId;
        // a leader outside the database skips this check.
        if (transaction is not null && !leader.ObjectId.IsNull)
            CadMLeaderGeometry388.Ownership(leader, transaction, cancel);
        var geometry = CadMLeaderGeometry388.CaptureGeometry(leader, cancel);
        using var text = CadAnnotationTransformEditor.OwnedText(leader);
        Need(text is not null && MLeaderTextLiteral.Supported(
            text.Contents, 0, 16384), "Formatted or Field-bearing text requires its content adapter.");
        System.Text.Json.JsonElement content = geometry.Content;
        // The content is re-parsed into a mutable node so that "text" can be dropped; the text is
        // reported once, in the top-level text field.
        var object_ = System.Text.Json.Nodes.JsonNode.Parse(
            content.GetRawText())!.AsObject();
        object_.Remove("text");
        var lines = new List<object>();
        // A single 8 MiB budget is charged for each vertex and attachment record as it is built,
        // and the finished element is checked against the same limit.
        var allocation = new SerializedCapacity357(
            8L * 1024 * 1024, cancel);
        foreach (int branch in leader.GetLeaderIndexes())
        {
            cancel();
            var dogleg = leader.GetDogleg(branch);
            // Every branch needs horizontal attachment and a dogleg of unit length with zero Z,
            // each within 1e-9.
            Need(leader.TextAttachmentDirection ==
                 TextAttachmentDirection.AttachmentHorizontal &&
                 Math.Abs(dogleg.Length - 1) <= 1e-9 &&
                 Math.Abs(dogleg.Z) <= 1e-9,
                "Literal editing retains ordinary horizontal native doglegs.");
            var vertices = new List<double[]>();
            foreach (int line in leader.GetLeaderLineIndexes(branch))
            {
                cancel();
                // Each landing point is the line's last vertex moved along the dogleg by the
                // branch's dogleg length; last vertex (10,5,0), dogleg (1,0,0) and length 2.5 give
                // (12.5,5,0).
                var p = Coordinates(
                    leader.GetLastVertex(line) + dogleg * leader.GetDoglegLength(branch));
                allocation.Add(p);
                vertices.Add(p);
            }
            var cross = new { leader_index = branch,
                attachment_point_wcs = Coordinates(leader.ConnectionPoint(
                    -dogleg, leader.TextAttachmentDirection)),
                vertices_wcs = vertices };
            allocation.Add(cross);
            lines.Add(cross);
        }
        var result = Wire.Element(new
        {
            editable = true,
            text = text.Contents,
            content_json = object_,
            lines = geometry.Lines,
            display = geometry.Display,
            layout = geometry.Layout,
            attachments = lines,
            native_metadata = transaction is null
                ? (System.Text.Json.JsonElement?)null
                : CadMLeaderGeometry388.Metadata(leader, transaction, cancel),
        });
        SerializedCapacity357.Check(result, 8L * 1024 * 1024, cancel);
        return result;
    }

    internal static void Apply(MLeader leader,
        ReplaceMLeaderTextSpec edit, Action cancel)
    {
        var before = Capture(leader, cancel);
        // The captured text must equal expected_text before any contents are written; otherwise
        // TEXT_CONTENT_CHANGED is thrown.
        Need(before.GetProperty("text").GetString() == edit.ExpectedText,
            "MLeader text differs from expected_text.",
            "TEXT_CONTENT_CHANGED");
        cancel();
        using (var text = CadAnnotationTransformEditor.OwnedText(leader))
        {
            Need(text is not null, "MLeader text unavailable.");
            text!.Contents = edit.Text;
            leader.MText = text;
        }
        // Verification gets the pre-edit capture, a fresh capture of the edited leader and the
        // requested text.
        MLeaderTextVerification.Verify(before,
            Capture(leader, cancel), edit.Text);
    }

    internal static double[] Coordinates(Point3d p) => [p.X, p.Y, p.Z];
}
