// Native edits of pattern properties on an existing Hatch.
//
// Captures the affected Hatch state, applies only the requested components,
// evaluates the hatch, then verifies the requested values while requiring all
// other stored content to be unchanged. Without evaluate nothing is changed.
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using System.Security.Cryptography;

namespace NanoCADBridge;

internal static class CadHatchPropertiesEditor
{
    /// <summary>
    /// The full pattern state the hatch must hold after the edit, built by Expected from the
    /// request over the stored values; Space is set only for a UserDefined target.
    /// </summary>
    private sealed record Target(
        string Name,
        HatchPatternType Type,
        double Angle,
        double Scale,
        Point2d Origin,
        HatchStyle Style,
        bool Double,
        bool Solid,
        double? Space);

    /// <summary>
    /// One diagnostic entry: a JSON path, hex SHA-256 digests of the serialized before and after
    /// values, and whether the path counts as different once the allowed origin XData change is
    /// taken into account.
    /// </summary>
    private sealed record PreservationField(
        string path,
        string expected_sha256,
        string current_sha256,
        bool different_under_guard);

    /// <summary>
    /// Compares the captured state token with the request's hatch_token, so an edit built from an
    /// older inspection is rejected with HATCH_STATE_CHANGED before anything is written.
    /// </summary>
    private static void Token(
        CadHatchEditingReader.Snapshot before, SetHatchPropertiesSpec edit)
    {
        CadHatchEditingReader.Need(before.Token == edit.HatchToken,
            "Stored Hatch state differs from hatch_token; refresh inspect_objects geometry.editing.",
            "HATCH_STATE_CHANGED");
    }

    /// <summary>
    /// Merges the requested changes over the stored pattern values and rejects impossible
    /// combinations. For example, a stored UserDefined hatch with scale 0 and a request of only
    /// PatternName "ANSI31" gives a PreDefined, non-solid target with scale 0, which fails with
    /// INVALID_ARGUMENT.
    /// </summary>
    private static Target Expected(CadHatchEditingReader.PatternValue before,
        HatchPropertyChanges edit)
    {
        // Only the three known pattern kinds pass; a type string that does not parse, or parses to
        // any other value, is rejected as unsupported content.
        var kindValid = Enum.TryParse<HatchPatternType>(before.Type, out var kind)
            && kind is HatchPatternType.PreDefined or HatchPatternType.UserDefined
                or HatchPatternType.CustomDefined;
        CadHatchEditingReader.Need(kindValid,
            "Unknown native pattern type requires its owning adapter.",
            "UNSUPPORTED_HATCH_CONTENT");
        var name = edit.PatternName ?? before.Name;
        // Naming a pattern always makes the target PreDefined, even when the stored hatch was
        // CustomDefined or UserDefined.
        var type = edit.PatternName is not null ? HatchPatternType.PreDefined : kind;
        // Because of the rule above, pattern_space together with pattern_name is always rejected,
        // and pattern_space on a PreDefined or CustomDefined hatch is rejected too.
        CadHatchEditingReader.Need(edit.PatternSpace is null
                || type == HatchPatternType.UserDefined,
            "pattern_space applies only to the retained native UserDefined pattern; " +
            "selecting pattern_name chooses PreDefined.",
            "INVALID_ARGUMENT");
        // Solid is derived from the name only when a name is requested, with a case-insensitive
        // match, so "solid" also counts; otherwise the stored flag is kept.
        var solid = edit.PatternName is not null
            ? name.Equals("SOLID", StringComparison.OrdinalIgnoreCase)
            : before.Solid;
        var scale = edit.PatternScale ?? before.Scale;
        var angle = edit.PatternAngle ?? before.Angle;
        // Solid and UserDefined targets are exempt; any other target needs scale > 0, so a stored
        // scale of 0 or below must be overridden by an explicit positive pattern_scale.
        CadHatchEditingReader.Need(solid || type == HatchPatternType.UserDefined || scale > 0,
            "Changing this hatch to a predefined/custom line pattern requires an explicit " +
            "positive pattern_scale when its stored scale is not positive.",
            "INVALID_ARGUMENT");
        var origin = edit.OriginOcs is null
            ? new Point2d(before.Origin[0], before.Origin[1])
            : new Point2d(edit.OriginOcs.X, edit.OriginOcs.Y);
        // Style strings must match the lowercase names exactly; any other value, including a
        // different casing, throws UNSUPPORTED_HATCH_CONTENT.
        var style = (edit.HatchStyle ?? before.Style) switch
        {
            "normal" => HatchStyle.Normal,
            "outer" => HatchStyle.Outer,
            "ignore" => HatchStyle.Ignore,
            _ =>
                throw new DomainException("UNSUPPORTED_HATCH_CONTENT",
                    "Unknown native island handling requires its owning adapter."),
        };
        // A non-UserDefined target gets a null Space, so Verify and Apply never check or write
        // spacing for it.
        return new Target(
            name, type, angle, scale, origin, style,
            edit.PatternDouble ?? before.Double, solid,
            type == HatchPatternType.UserDefined
                ? edit.PatternSpace ?? before.Space : null);
    }

    /// <summary>
    /// Performs the same capture, token check and argument checks as Apply without writing
    /// anything; the Expected result is discarded and the snapshot is returned.
    /// </summary>
    internal static CadHatchEditingReader.Snapshot CheckSource(
        Hatch hatch, SetHatchPropertiesSpec edit, Database db, Transaction tr, Action cancel)
    {
        var before = CadHatchEditingReader.Capture(hatch, db, tr, cancel);
        Token(before, edit);
        Expected(before.Stored.Pattern, edit.Properties);
        return before;
    }

    /// <summary>
    /// Tolerance is 1e-12 absolute plus 1e-12 relative to the expected value: expected 1000 and
    /// actual 1000 + 5e-10 gives a limit of about 1.001e-9, so they match. NaN or infinity never
    /// matches, not even itself.
    /// </summary>
    private static bool Close(double expected, double actual) =>
        double.IsFinite(expected)
        && double.IsFinite(actual)
        && Math.Abs(expected - actual) <= 1e-12 + Math.Abs(expected) * 1e-12;

    /// <summary>
    /// Checks the evaluated hatch against the target. The name is compared case-insensitively and
    /// the type by its enum name. For a solid target, angle, scale, origin and double are checked
    /// only when the request set them. Style and the solid flag are always checked, and spacing
    /// only when Space is set.
    /// </summary>
    private static void Verify(Target target, CadHatchEditingReader.PatternValue actual,
        HatchPropertyChanges requested) =>
        CadHatchEditingReader.Need(
            string.Equals(target.Name, actual.Name, StringComparison.OrdinalIgnoreCase)
            && actual.Type == target.Type.ToString()
            && (target.Solid && requested.PatternAngle is null
                || Close(target.Angle, actual.Angle))
            && (target.Solid && requested.PatternScale is null
                || Close(target.Scale, actual.Scale))
            && (target.Solid && requested.OriginOcs is null
                || Close(target.Origin.X, actual.Origin[0])
                    && Close(target.Origin.Y, actual.Origin[1]))
            && actual.Style == CadHatchEditingReader.Style(target.Style)
            && (target.Solid && requested.PatternDouble is null
                || actual.Double == target.Double)
            && actual.Solid == target.Solid
            && (target.Space is null || Close(target.Space.Value, actual.Space)),
            "Resident native Hatch did not retain requested pattern properties or " +
            "unspecified editable values.",
            "NATIVE_HATCH_MISMATCH");

    /// <summary>
    /// Checks the content the edit must not touch. Normal, elevation and loops use the tolerant
    /// SameProperties comparison, while hatch_object_type and associative must match their raw JSON
    /// text; the metadata result comes from the caller.
    /// </summary>
    private static bool Preserved(
        System.Text.Json.JsonElement expected, System.Text.Json.JsonElement actual,
        bool metadataPreserved) =>
        BlockMoveGeometry.SameProperties(
                expected.GetProperty("normal"), actual.GetProperty("normal"))
            && BlockMoveGeometry.SameProperties(
                expected.GetProperty("elevation"), actual.GetProperty("elevation"))
            && BlockMoveGeometry.SameProperties(
                expected.GetProperty("loops"), actual.GetProperty("loops"))
            && expected.GetProperty("hatch_object_type").GetRawText()
                == actual.GetProperty("hatch_object_type").GetRawText()
            && expected.GetProperty("associative").GetRawText()
                == actual.GetProperty("associative").GetRawText()
            && metadataPreserved;

    /// <summary>
    /// Builds the diagnostic payload attached to the mismatch exception. It records per-path
    /// digests rather than values. Entries that would push the running byte count past 8192 are
    /// counted but left out of the list.
    /// </summary>
    private static object PreservationDetails(
        CadHatchEditingReader.Snapshot before,
        CadHatchEditingReader.Snapshot after,
        Action cancel, bool expectedNativeOriginXDataChange)
    {
        var fields = new List<PreservationField>();
        var observed = 0;
        var different = 0;
        var bytes = 1_536; // Reserve both top-level digest values conservatively.
        try
        {
            var beforePreserved = before.Stored.Preserved;
            var afterPreserved = after.Stored.Preserved;
            // Identity is converted with Wire.Element and compared by raw text.
            Compare("/identity",
                Wire.Element(before.Identity), Wire.Element(after.Identity), exact: true);
            Compare("/normal",
                beforePreserved.GetProperty("normal"),
                afterPreserved.GetProperty("normal"));
            Compare("/elevation",
                beforePreserved.GetProperty("elevation"),
                afterPreserved.GetProperty("elevation"));
            Compare("/hatch_object_type",
                beforePreserved.GetProperty("hatch_object_type"),
                afterPreserved.GetProperty("hatch_object_type"), exact: true);
            Compare("/associative",
                beforePreserved.GetProperty("associative"),
                afterPreserved.GetProperty("associative"), exact: true);
            Compare("/loops",
                beforePreserved.GetProperty("loops"),
                afterPreserved.GetProperty("loops"));
            Compare("/metadata",
                beforePreserved.GetProperty("metadata"),
                afterPreserved.GetProperty("metadata"), exact: true);
            Compare("/sources", before.Sources, after.Sources);
            var beforeMetadata = beforePreserved.GetProperty("metadata");
            var afterMetadata = afterPreserved.GetProperty("metadata");
            // After the whole-envelope comparisons, metadata and its properties are broken down
            // per property to show which key changed; one change can therefore be counted at
            // several levels.
            CompareProperties("/metadata", beforeMetadata, afterMetadata, exact: true);
            CompareProperties("/metadata/properties",
                beforeMetadata.GetProperty("properties"),
                afterMetadata.GetProperty("properties"), exact: true);
            var beforeLoops = beforePreserved.GetProperty("loops");
            var afterLoops = afterPreserved.GetProperty("loops");
            // Using the longer length turns loops that were added or removed at the end into
            // entries with null on one side.
            var loopCount = Math.Max(
                beforeLoops.GetArrayLength(), afterLoops.GetArrayLength());
            for (var index = 0; index < loopCount; index++)
            {
                cancel();
                var expected = index < beforeLoops.GetArrayLength()
                    ? (System.Text.Json.JsonElement?)beforeLoops[index] : null;
                var current = index < afterLoops.GetArrayLength()
                    ? (System.Text.Json.JsonElement?)afterLoops[index] : null;
                // When both loops exist they are compared property by property; when one is
                // missing, the whole entry is compared against null and counts as different.
                if (expected is { } expectedLoop && current is { } currentLoop)
                    CompareProperties($"/loops/{index}", expectedLoop, currentLoop,
                        exact: false);
                else
                    Compare($"/loops/{index}", expected, current);
            }
            var diagnostics = new
            {
                digest_domain = "complete_captured_state_component_fingerprints_only",
                expected_token = before.Token,
                actual_token = after.Token,
                expected_native_origin_xdata_change =
                    expectedNativeOriginXDataChange,
                observed_fields = observed,
                different_fields = different,
                fields = fields.ToArray(),
                omitted_fields = observed - fields.Count,
                omitted_different_fields = different - fields.Count(
                    field => field.different_under_guard),
            };
            // The finished envelope is serialized again; if it exceeds 8192 bytes it is replaced
            // entirely by a notice instead of being truncated.
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                diagnostics, Wire.Json).Length <= 8192
                ? diagnostics
                : new
                {
                    state =
                        "Complete diagnostic envelope exceeded its byte budget; no " +
                        "partial state comparison is claimed."
                };
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates. Any other failure while building diagnostics becomes a
            // short state naming only the exception type, so the caller's mismatch error is still
            // thrown.
            throw;
        }
        catch (Exception ex)
        {
            return new
            {
                state =
                    "Captured-state diagnostics unavailable: " +
                    ex.GetType().Name,
            };
        }

        void Compare(
            string path, System.Text.Json.JsonElement? expected,
            System.Text.Json.JsonElement? current, bool exact = false)
        {
            cancel();
            observed++;
            // The values differ when exactly one side is null, or when both exist and either their
            // raw text differs (exact) or SameProperties rejects them; two nulls count as equal.
            var differs = expected is null != current is null || expected is not null
                && (exact
                    ? expected.Value.GetRawText() != current!.Value.GetRawText()
                    : !BlockMoveGeometry.SameProperties(expected.Value, current!.Value));
            // Only positively identified origin XData is volatile. All other
            // changes under the metadata envelopes remain conclusive.
            if (expectedNativeOriginXDataChange
                && path is "/metadata" or "/metadata/xdata")
                differs = false;
            if (differs)
                different++;
            // A missing side serializes as JSON null, so its digest is the digest of that literal.
            var expectedBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                expected, Wire.Json);
            cancel();
            var currentBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                current, Wire.Json);
            cancel();
            var field = new PreservationField(
                path, Convert.ToHexString(SHA256.HashData(expectedBytes)),
                Convert.ToHexString(SHA256.HashData(currentBytes)), differs);
            // The extra byte allows for the separator between list entries. Counters are updated
            // even when the entry does not fit.
            var fieldBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                field, Wire.Json).Length + 1;
            if (bytes + fieldBytes <= 8192)
            {
                fields.Add(field);
                bytes += fieldBytes;
            }
        }

        // Compares each property of expected with the property of the same name in current, then
        // compares properties found only in current against null, so added keys count as different
        // too.
        void CompareProperties(
            string path, System.Text.Json.JsonElement expected,
            System.Text.Json.JsonElement current, bool exact)
        {
            foreach (var property in expected.EnumerateObject())
            {
                cancel();
                Compare($"{path}/{property.Name}", property.Value,
                    current.TryGetProperty(property.Name, out var value)
                        ? value : null, exact);
            }
            foreach (var property in current.EnumerateObject())
            {
                cancel();
                if (!expected.TryGetProperty(property.Name, out _))
                    Compare($"{path}/{property.Name}", null, property.Value,
                        exact);
            }
        }
    }

    /// <summary>
    /// With evaluate false, Apply only checks for cancellation and returns without capturing or
    /// writing anything. Otherwise it captures, computes the target, writes properties, evaluates,
    /// recaptures, and then verifies both the requested values and the preserved content.
    /// </summary>
    internal static void Apply(Hatch hatch, SetHatchPropertiesSpec edit, Database db,
        Transaction tr, Action cancel, bool evaluate, bool checkToken = true)
    {
        if (!evaluate)
        {
            cancel();
            return;
        }
        var before = CadHatchEditingReader.Capture(hatch, db, tr, cancel);
        // With checkToken false, the hatch_token guard is skipped, while all other checks still
        // run.
        if (checkToken)
            Token(before, edit);
        var target = Expected(before.Stored.Pattern, edit.Properties);
        cancel();
        var originChanged = false;
        // Compares the target with the stored values, excluding style and the solid flag. It is
        // used after evaluation to require that the stored pattern definitions stay identical when
        // nothing pattern-related changed.
        var noChange = string.Equals(target.Name, before.Stored.Pattern.Name, StringComparison.OrdinalIgnoreCase)
            && target.Type.ToString() == before.Stored.Pattern.Type
            && Close(target.Angle, before.Stored.Pattern.Angle)
            && Close(target.Scale, before.Stored.Pattern.Scale)
            && Close(target.Origin.X, before.Stored.Pattern.Origin[0])
            && Close(target.Origin.Y, before.Stored.Pattern.Origin[1])
            && target.Double == before.Stored.Pattern.Double
            && (target.Space is null || Close(target.Space.Value, before.Stored.Pattern.Space));
        // The full pattern replacement runs only when a name is requested and either the name or
        // the type differs; re-requesting the current name falls through to the per-property
        // branch.
        if (edit.Properties.PatternName is not null
            && (!string.Equals(target.Name, before.Stored.Pattern.Name,
                    StringComparison.OrdinalIgnoreCase)
                || before.Stored.Pattern.Type != target.Type.ToString()))
        {
            // SetHatchPattern runs first and the other values are written afterwards. Scale is
            // written only when positive. For a solid target, scale, angle, double and origin are
            // written only when explicitly requested, so switching to SOLID without pattern_scale
            // leaves the scale unset.
            hatch.SetHatchPattern(target.Type, target.Name);
            cancel();
            if (target.Scale > 0 && (!target.Solid || edit.Properties.PatternScale is not null))
                hatch.PatternScale = target.Scale;
            if (!target.Solid || edit.Properties.PatternAngle is not null)
                hatch.PatternAngle = target.Angle;
            if (!target.Solid || edit.Properties.PatternDouble is not null)
                hatch.PatternDouble = target.Double;
            if (!target.Solid || edit.Properties.OriginOcs is not null)
            {
                hatch.Origin = target.Origin;
                originChanged = true;
            }
            // In this branch the style is always written, whether or not it changed.
            hatch.HatchStyle = target.Style;
        }
        else
        {
            // Each value is written only when it was requested and differs from the stored value
            // by Close, so unrequested or unchanged properties are never assigned.
            if (edit.Properties.PatternScale is not null
                && !Close(target.Scale, before.Stored.Pattern.Scale))
                hatch.PatternScale = target.Scale;
            if (edit.Properties.PatternAngle is not null
                && !Close(target.Angle, before.Stored.Pattern.Angle))
                hatch.PatternAngle = target.Angle;
            if (edit.Properties.PatternDouble is not null
                && target.Double != before.Stored.Pattern.Double)
                hatch.PatternDouble = target.Double;
            if (edit.Properties.OriginOcs is not null
                && (!Close(target.Origin.X, before.Stored.Pattern.Origin[0])
                    || !Close(target.Origin.Y, before.Stored.Pattern.Origin[1])))
            {
                hatch.Origin = target.Origin;
                originChanged = true;
            }
            if (edit.Properties.HatchStyle is not null
                && CadHatchEditingReader.Style(target.Style)
                    != before.Stored.Pattern.Style)
                hatch.HatchStyle = target.Style;
        }
        // Spacing is compared with the hatch's live PatternSpace, which reflects any
        // SetHatchPattern call above, not the snapshot value.
        if (target.Space is not null && !Close(target.Space.Value, hatch.PatternSpace))
            hatch.PatternSpace = target.Space.Value;
        cancel();
        // Regeneration has to happen before the second capture, so the verification sees the
        // evaluated native state.
        hatch.EvaluateHatch(true);
        cancel();
        var after = CadHatchEditingReader.Capture(hatch, db, tr, cancel);
        Verify(target, after.Stored.Pattern, edit.Properties);
        // Applies only when noChange is true; any change in stored definitions during evaluation
        // is then treated as a mismatch.
        if (noChange)
            CadHatchEditingReader.Need(BlockMoveGeometry.SameProperties(
                before.Stored.Definitions, after.Stored.Definitions),
                "Native Hatch changed an unedited stored pattern definition.",
                "NATIVE_HATCH_MISMATCH");
        var beforeMetadata = before.Stored.Preserved.GetProperty("metadata");
        var afterMetadata = after.Stored.Preserved.GetProperty("metadata");
        // Decides whether the metadata still counts as preserved, given the old and new origins
        // and whether this edit wrote the origin.
        var metadataPreserved = CadHatchOriginXData348.MetadataPreserved(
            beforeMetadata, afterMetadata, before.Stored.Pattern.Origin,
            after.Stored.Pattern.Origin, originChanged, cancel);
        // This is true only when the metadata was accepted even though its raw text differs,
        // meaning the accepted origin XData change. It stops the diagnostics from flagging the
        // metadata paths.
        var expectedNativeOriginXDataChange = metadataPreserved
            && beforeMetadata.GetRawText() != afterMetadata.GetRawText();
        // Any change to identity, preserved content or associative sources throws a mismatch error
        // that carries the per-path digest diagnostics.
        if (before.Identity != after.Identity
            || !Preserved(before.Stored.Preserved, after.Stored.Preserved,
                metadataPreserved)
            || !BlockMoveGeometry.SameProperties(before.Sources, after.Sources))
            throw new DomainException("NATIVE_HATCH_MISMATCH",
                "Native Hatch evaluation changed its identity, stored loops, plane, " +
                "display values or associative sources.",
                false, PreservationDetails(before, after, cancel,
                    expectedNativeOriginXDataChange));
        // The count is checked first because Zip stops at the shorter sequence and would otherwise
        // hide sources that were added or removed.
        CadHatchEditingReader.Need(
            before.Sources.GetArrayLength() == after.Sources.GetArrayLength(),
            "Associative native boundary inventory changed.",
            "NATIVE_HATCH_MISMATCH");
        foreach (var (previous, current) in before.Sources.EnumerateArray().Zip(
            after.Sources.EnumerateArray()))
        {
            cancel();
            // Each paired source must keep the exact raw handle, owner_handle, runtime_type and
            // metadata text, which is stricter than the tolerant comparison used above.
            CadHatchEditingReader.Need(
                previous.GetProperty("handle").GetRawText()
                    == current.GetProperty("handle").GetRawText()
                && previous.GetProperty("owner_handle").GetRawText()
                    == current.GetProperty("owner_handle").GetRawText()
                && previous.GetProperty("runtime_type").GetRawText()
                    == current.GetProperty("runtime_type").GetRawText()
                && previous.GetProperty("metadata").GetRawText()
                    == current.GetProperty("metadata").GetRawText(),
                "Native Hatch evaluation changed associative source identities or " +
                    "stored metadata/reactors.",
                "NATIVE_HATCH_MISMATCH");
        }
    }
}
