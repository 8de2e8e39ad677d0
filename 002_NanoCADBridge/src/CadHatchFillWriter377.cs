/*
 * Changes the active fill of existing native Hatch entities to a gradient, a line pattern or a
 * solid fill, all in one database transaction, and checks the result by reading it back before the
 * commit. Execute opens the transaction. Resolve then checks every requested edit against the
 * target space, the layer, the annotative state, the island style and a fill token the caller
 * supplied, all before any write. For each binding, Execute reopens the Hatch for write and
 * confirms its token again, runs Apply, and then checks a fresh snapshot with Requested (against
 * the request) and Retained (against the earlier snapshot). The commit happens only after every
 * edit passes and the final receipt fits the byte limit. A failure after any setter has started is
 * reported as an unknown outcome, not as not started.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.Colors;

namespace NanoCADBridge;

/// <summary>Native complete Hatch fill set: the existing Hatch stays resident.</summary>
static class CadHatchFillWriter377
{
    /// <summary>
    /// Shared caution text. It is attached to every change entry, to successful results and to
    /// error results.
    /// </summary>
    const string Warning = "NATIVE_HATCH_FILL_EDIT: The existing Hatch changes active fill through its native document context. Stored loops, plane, island style and local forward/reverse boundary links remain. Native gradient names/settings may depend on the owning installation. Recovery/Undo is not guaranteed; inspect actual fill and refresh its token. Pending/unknown never means success or rollback.";
    /// <summary>
    /// True when at least one operation in the batch is a fill set. Resolve later casts each
    /// operation to SetHatchFill377.
    /// </summary>
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(edit => edit is SetHatchFill377);

    /// <summary>
    /// Validates every edit with read-only opens and returns one Binding per operation, in request
    /// order. Each Binding keeps its request index and its before snapshot, so that no native
    /// setter runs until the whole batch passes.
    /// </summary>
    static Binding[] Resolve(
        ModifyArguments args,
        Teigha.DatabaseServices.Database db,
        Teigha.DatabaseServices.Transaction tr,
        Action cancel)
    {
        HatchFillValidation377.Batch(args.Operations);
        WriteSpace.Check(args);
        var ownerId = CadWriteSpace.Resolve(db, tr, args.TargetSpace);
        var output = new List<Binding>();
        // Each edit and its captured snapshot are added to this budget, which is given the same
        // cancel callback as the loop.
        var budget = new ModelInventoryBudget(cancel);
        for (int index = 0; index < args.Operations.Length; index++)
        {
            cancel();
            var edit = (SetHatchFill377)args.Operations[index];
            // Single() throws unless the edit names exactly one handle.
            var id = CadStructureWriter.Find(db, edit.Handles.Single());
            var hatch = tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead)
                as Teigha.DatabaseServices.Hatch;
            // The exact type comparison rejects subclasses of Hatch. The database and owner checks
            // keep the target inside the space resolved above.
            CadHatchFillReader377.Need(hatch is not null && hatch.GetType() == typeof(Teigha.DatabaseServices.Hatch)
                && hatch.Database == db && hatch.OwnerId == ownerId,
                "Select an exact resident native Hatch in requested Model or active ordinary Paper space.",
                "OUT_OF_SCOPE");
            var layer = (Teigha.DatabaseServices.LayerTableRecord)
                tr.GetObject(hatch.LayerId, Teigha.DatabaseServices.OpenMode.ForRead);
            CadHatchFillReader377.Need(!layer.IsLocked && !layer.IsDependent, "The Hatch layer must be local and unlocked.",
                "LAYER_UNAVAILABLE");
            CadHatchFillReader377.Need(hatch.Annotative != Teigha.DatabaseServices.AnnotativeStates.True,
                "Annotative fill changes require their owning context adapter.",
                "UNSUPPORTED_HATCH_CONTENT");
            // The before snapshot serves two purposes: it is the baseline that Retained compares
            // against, and it supplies the origin and island style that Apply restores.
            var before = CadHatchFillReader377.Capture(hatch, db, tr, cancel);
            var boundaryStyle = before.Boundary.HatchStyle;
            // Only these three island styles are accepted, because Apply can map only these back
            // to native HatchStyle values.
            CadHatchFillReader377.Need(
                boundaryStyle is "normal" or "outer" or "ignore",
                "The retained native island style is not understood by this fill adapter.",
                "UNSUPPORTED_HATCH_CONTENT");
            // Optimistic concurrency: the caller's fill token must equal the token of the current
            // state. Any change to the fill, boundary or sources since the caller last read the
            // Hatch fails here, before any write.
            CadHatchFillReader377.Need(before.Token == edit.FillToken,
                "Native fill/boundary/source state changed; refresh geometry.fill_editing.fill_token.",
                "HATCH_STATE_CHANGED");
            budget.Add(new { edit, before });
            output.Add(new Binding(index, edit, id, before));
        }
        return output.ToArray();
    }

    /// <summary>
    /// Runs the same validation as Execute with the caller's transaction and writes nothing. A null
    /// cancel becomes a no-op.
    /// </summary>
    internal static void Preflight(
        ModifyArguments args,
        DocumentState state,
        Teigha.DatabaseServices.Transaction tr,
        Action? cancel = null) =>
        Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    /// <summary>
    /// Combined tolerance of 1e-12 absolute plus 1e-12 relative to expected. Example: expected 1000
    /// and actual 1000.0000000005 differ by 5e-10, which is within the bound of about 1e-9, so they
    /// match. A NaN or infinite value on either side never matches.
    /// </summary>
    static bool Close(double expected, double actual) =>
        double.IsFinite(expected) && double.IsFinite(actual) &&
        Math.Abs(expected - actual) <=
            1e-12 + Math.Abs(expected) * 1e-12;

    /// <summary>
    /// Builds diagnostic details. The path, expected and actual values are returned inline when
    /// their JSON is at most 4096 bytes. Otherwise only the byte length and the SHA-256 hex of each
    /// serialized side are returned. Both sides are serialized in either case.
    /// </summary>
    static object Details(string path, object expected, object actual)
    {
        var ex = JsonSerializer.SerializeToUtf8Bytes(expected, Wire.Json);
        var ac = JsonSerializer.SerializeToUtf8Bytes(actual, Wire.Json);
        var inline = new { path, expected, actual };
        if (JsonSerializer.SerializeToUtf8Bytes(inline, Wire.Json).Length <= 4096) return inline;
        return new
        {
            path,
            expected_bytes = ex.Length,
            actual_bytes = ac.Length,
            expected_sha256 = Convert.ToHexString(SHA256.HashData(ex)),
            actual_sha256 = Convert.ToHexString(SHA256.HashData(ac)),
            note = "Captured component exceeded actual4096-byte diagnostic budget."
        };
    }

    /// <summary>
    /// Throws the fill-mismatch DomainException, carrying the JSON path and the sized details, when
    /// the condition is false.
    /// </summary>
    static void Match(bool value, string path, object expected, object actual)
    {
        if (!value) throw new DomainException("NATIVE_HATCH_FILL_MISMATCH",
            "Native fill differs at " + path, false, Details(path, expected, actual));
    }

    /// <summary>
    /// Compares a readback snapshot with the request. The fill kind must match first. After that
    /// exactly one branch runs: gradient, pattern, or solid when neither is given.
    /// </summary>
    static void Requested(SetHatchFill377 edit, CadHatchFillReader377.Snapshot current)
    {
        CadHatchFillReader377.Need(current.Kind == edit.Kind,
            "Native Hatch did not retain the requested active fill kind.",
            "NATIVE_HATCH_FILL_MISMATCH");
        var active = current.Active;
        if (edit.Gradient is { } gradient)
        {
            // The gradient type is compared exactly, while the name is compared without regard to
            // case. Angle uses the Close tolerance, but shift and shade tint must be exactly equal
            // once read as single.
            Match(active.GetProperty("gradient_type").GetString() == gradient.Type,
                "/gradient_type", gradient.Type, active.GetProperty("gradient_type"));
            Match(string.Equals(active.GetProperty("gradient_name").GetString(),
                gradient.Name, StringComparison.OrdinalIgnoreCase), "/gradient_name", gradient.Name,
                active.GetProperty("gradient_name"));
            Match(Close(gradient.Angle,
                active.GetProperty("angle").GetDouble()), "/angle", gradient.Angle, active.GetProperty("angle"));
            Match(gradient.Shift == active.GetProperty("shift").GetSingle(), "/shift", gradient.Shift,
                active.GetProperty("shift"));
            Match(gradient.OneColorMode ==
                active.GetProperty("one_color_mode").GetBoolean(), "/one_color_mode",
                gradient.OneColorMode, active.GetProperty("one_color_mode"));
            Match(gradient.ShadeTint ==
                active.GetProperty("shade_tint").GetSingle(), "/shade_tint", gradient.ShadeTint,
                active.GetProperty("shade_tint"));
            var colors = active.GetProperty("colors");
            // The color array must have exactly as many entries as the request. Each entry is then
            // matched by position.
            CadHatchFillReader377.Need(colors.GetArrayLength() == gradient.Colors.Length,
                "Native gradient did not retain the complete requested color/value array.",
                "NATIVE_HATCH_FILL_MISMATCH");
            for (int index = 0; index < gradient.Colors.Length; index++)
            {
                var requested = gradient.Colors[index];
                var actualColor = colors[index];
                var color = actualColor.GetProperty("color");
                // An entry matches only if its value is equal, its color method is true_color, and
                // its RGB triple equals the requested red, green and blue in that order.
                var matched = actualColor.GetProperty("value").GetSingle() == requested.Value &&
                    color.GetProperty("method").GetString() == "true_color" &&
                    color.GetProperty("rgb").EnumerateArray().Select(value => value.GetInt32()).SequenceEqual(
                        [requested.Color.Red, requested.Color.Green, requested.Color.Blue]);
                Match(matched,
                    "/colors/" + index, new { value = requested.Value, color = requested.Color },
                    actualColor);
            }
            return;
        }
        if (edit.Pattern is { } pattern)
        {
            // All pattern fields are folded into one condition, so a failure does not say which
            // field differs. Spacing is checked only when the request gives one. The origin is
            // read from the boundary part of the snapshot.
            var matched = active.GetProperty("pattern_type").GetString() == pattern.Type &&
                string.Equals(active.GetProperty("pattern_name").GetString(),
                    pattern.Name, StringComparison.OrdinalIgnoreCase) &&
                Close(pattern.Angle,
                    active.GetProperty("angle").GetDouble()) &&
                Close(pattern.Scale,
                    active.GetProperty("scale").GetDouble()) &&
                pattern.Double == active.GetProperty("pattern_double").GetBoolean() &&
                (pattern.Space is not { } space ||
                    Close(space,
                        active.GetProperty("spacing").GetDouble())) &&
                Close(pattern.Origin.X, current.Boundary.Origin[0]) &&
                Close(pattern.Origin.Y, current.Boundary.Origin[1]);
            CadHatchFillReader377.Need(matched,
                "Resident line pattern differs from requested name/type/active settings.",
                "NATIVE_HATCH_FILL_MISMATCH");
            return;
        }
        // With neither a gradient nor a pattern requested, the fill must read back as the pattern
        // named SOLID, in any letter case.
        CadHatchFillReader377.Need(string.Equals(active.GetProperty("pattern_name").GetString(), "SOLID",
            StringComparison.OrdinalIgnoreCase), "Native Hatch did not retain the requested solid fill.",
            "NATIVE_HATCH_FILL_MISMATCH");
    }

    /// <summary>
    /// Proves that the fill change left everything else alone: Hatch identity, island style, plane,
    /// elevation, loops, associativity, source handles, owned metadata and each boundary source.
    /// originSetter tells the metadata check that Apply assigned the origin.
    /// </summary>
    static void Retained(CadHatchFillReader377.Snapshot before, CadHatchFillReader377.Snapshot current,
        bool originSetter, Action cancel)
    {
        var beforeBoundary = before.Boundary;
        var currentBoundary = current.Boundary;
        var beforePreserved = beforeBoundary.Geometry.Preserved;
        var currentPreserved = currentBoundary.Geometry.Preserved;
        CadHatchFillReader377.Need(beforeBoundary.Identity == currentBoundary.Identity &&
            beforeBoundary.HatchStyle == currentBoundary.HatchStyle,
            "Native fill changed Hatch identity/owner or retained island handling.",
            "NATIVE_HATCH_FILL_MISMATCH");
        // Checks cancellation before comparing each preserved geometry section.
        foreach (var name in new[] { "normal", "elevation", "loops" })
        {
            cancel();
            CadHatchFillReader377.Need(BlockMoveGeometry.SameProperties(
                beforePreserved.GetProperty(name), currentPreserved.GetProperty(name)),
                "Native fill changed the retained Hatch plane/loops.",
                "NATIVE_HATCH_FILL_MISMATCH");
        }
        CadHatchFillReader377.Need(beforePreserved.GetProperty("associative").GetRawText() ==
                currentPreserved.GetProperty("associative").GetRawText() &&
            beforeBoundary.Geometry.SourceHandles.AsSpan()
                .SequenceEqual(currentBoundary.Geometry.SourceHandles) &&
            CadHatchOriginXData348.MetadataPreserved(
                beforePreserved.GetProperty("metadata"), currentPreserved.GetProperty("metadata"),
                beforeBoundary.Origin, currentBoundary.Origin, originSetter, cancel),
            "Native fill changed Hatch associations, display properties or readable owned metadata.",
            "NATIVE_HATCH_FILL_MISMATCH");
        // The length equality is checked together with SameProperties, so the positional Zip below
        // covers every source and skips none.
        CadHatchFillReader377.Need(BlockMoveGeometry.SameProperties(
            beforeBoundary.Sources, currentBoundary.Sources) &&
            beforeBoundary.Sources.GetArrayLength() == currentBoundary.Sources.GetArrayLength(),
            "Native fill changed retained source geometry or source inventory.",
            "NATIVE_HATCH_FILL_MISMATCH");
        foreach (var (beforeSource, currentSource) in beforeBoundary.Sources.EnumerateArray()
            .Zip(currentBoundary.Sources.EnumerateArray()))
        {
            cancel();
            // Compares by raw JSON text, so any difference in formatting or value counts as a
            // change.
            foreach (var name in new[] { "handle", "owner_handle", "runtime_type", "metadata" })
                CadHatchFillReader377.Need(beforeSource.GetProperty(name).GetRawText() ==
                    currentSource.GetProperty(name).GetRawText(),
                    "Native fill changed a boundary source identity/owner/metadata/reactor.",
                    "NATIVE_HATCH_FILL_MISMATCH");
        }
    }

    /// <summary>Returns whether the native fill setter may have translated the resident
    /// Hatch through its origin setter.</summary>
    static bool Apply(
        Teigha.DatabaseServices.Hatch hatch,
        Binding binding,
        Action cancel)
    {
        // Checks cancellation before the first native setter, so a cancel at this point leaves the
        // Hatch untouched.
        cancel();
        var edit = binding.Edit;
        var boundary = binding.Before.Boundary;
        if (edit.Gradient is { } gradient)
        {
            // The object type is assigned only when it differs, which avoids a needless native
            // write.
            if (hatch.HatchObjectType != Teigha.DatabaseServices.HatchObjectType.GradientObject)
                hatch.HatchObjectType = Teigha.DatabaseServices.HatchObjectType.GradientObject;
            // Any gradient type other than predefined maps to a user-defined gradient.
            hatch.SetGradient(gradient.Type == "predefined" ?
                    Teigha.DatabaseServices.GradientPatternType.PreDefinedGradient :
                    Teigha.DatabaseServices.GradientPatternType.UserDefinedGradient,
                gradient.Name);
            cancel();
            hatch.GradientAngle = gradient.Angle;
            hatch.GradientShift = gradient.Shift;
            hatch.GradientOneColorMode = gradient.OneColorMode;
            hatch.ShadeTintValue = gradient.ShadeTint;
            // Managed Color instances are collected so that the finally block disposes them, even
            // if cancellation or SetGradientColors throws partway through.
            var colors = new List<Color>();
            var nativeColors = new List<Teigha.DatabaseServices.GradientColor>();
            try
            {
                foreach (var requested in gradient.Colors)
                {
                    cancel();
                    var color = Color.FromRgb(requested.Color.Red, requested.Color.Green, requested.Color.Blue);
                    colors.Add(color);
                    nativeColors.Add(new Teigha.DatabaseServices.GradientColor(color, requested.Value));
                }
                hatch.SetGradientColors(nativeColors.ToArray());
                cancel();
            }
            finally
            {
                foreach (var color in colors) color.Dispose();
            }
        }
        else
        {
            // Pattern and solid fills both need the ordinary hatch object type before
            // SetHatchPattern.
            if (hatch.HatchObjectType != Teigha.DatabaseServices.HatchObjectType.HatchObject)
                hatch.HatchObjectType = Teigha.DatabaseServices.HatchObjectType.HatchObject;
            if (edit.Pattern is { } pattern)
            {
                // An unknown pattern type throws before any pattern setter runs. By then, however,
                // the object type may already have changed, and Execute reports that as an unknown
                // outcome.
                var type = pattern.Type switch
                {
                    "predefined" => Teigha.DatabaseServices.HatchPatternType.PreDefined,
                    "user_defined" => Teigha.DatabaseServices.HatchPatternType.UserDefined,
                    "custom_defined" => Teigha.DatabaseServices.HatchPatternType.CustomDefined,
                    _ => throw new DomainException("INVALID_ARGUMENT", "Unknown pattern type.", false)
                };
                hatch.SetHatchPattern(type, pattern.Name);
                cancel();
                hatch.PatternScale = pattern.Scale;
                hatch.PatternAngle = pattern.Angle;
                hatch.PatternDouble = pattern.Double;
                // The spacing is applied only when the request supplies one, so the native value
                // stays as it is otherwise.
                if (pattern.Space is { } space) hatch.PatternSpace = space;
            }
            else hatch.SetHatchPattern(Teigha.DatabaseServices.HatchPatternType.PreDefined, "SOLID");
        }
        var translated = false;
        // A pattern request always sets its own origin. A gradient or solid request restores the
        // captured origin only if the setters moved it. Example: captured (2,3) and current (0,0)
        // after SetGradient means the origin is reset to (2,3) and the method returns true.
        var targetX = edit.Pattern?.Origin.X ?? boundary.Origin[0];
        var targetY = edit.Pattern?.Origin.Y ?? boundary.Origin[1];
        if (edit.Pattern is not null || !(Close(hatch.Origin.X,
            targetX) && Close(hatch.Origin.Y,
            targetY)))
        { cancel(); hatch.Origin = new Teigha.Geometry.Point2d(targetX, targetY); translated = true; }
        // Re-applies the island style from the before snapshot, since fill setters must not change
        // how islands are handled.
        var style = boundary.HatchStyle switch
        {
            "normal" => Teigha.DatabaseServices.HatchStyle.Normal,
            "outer" => Teigha.DatabaseServices.HatchStyle.Outer,
            "ignore" => Teigha.DatabaseServices.HatchStyle.Ignore,
            _ => throw new DomainException("UNSUPPORTED_HATCH_CONTENT",
                "Unknown retained island style.", false)
        };
        if (hatch.HatchStyle != style) hatch.HatchStyle = style;
        cancel();
        // Re-evaluates the fill only after all setters, the origin and the style are in place,
        // then marks the graphics as modified.
        hatch.EvaluateHatch(true);
        cancel();
        hatch.RecordGraphicsModified(true);
        return translated;
    }

    /// <summary>
    /// Builds the success receipt from the bindings and the given snapshots. Execute calls it
    /// twice: first with the before snapshots only to measure size, then with the real after
    /// snapshots.
    /// </summary>
    static Result Outcome(ModifyArguments args, Binding[] bindings,
        CadHatchFillReader377.Snapshot[] after, WriteJob job, ReadContext context)
    {
        var refs = bindings.Select(value => new EntityRef(
            args.BridgeId, args.DocumentId, value.Edit.Handles.Single())).ToArray();
        var changes = bindings.Select((value, index) => new HatchFillChange377(
            value.Index, refs[index], after[index].Token, after[index].Kind,
            after[index].Boundary.Geometry.SourceHandles, [Warning])).ToArray();
        var output = new HatchFillOutput377(args.OperationId, "committed", false, refs,
            [], [], [], "not_guaranteed", changes);
        return Result.Ok(job.OriginalRequestId, output, context,
            ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", Warning]);
    }

    /// <summary>
    /// Rejects any receipt whose serialized JSON exceeds 241664 bytes.
    /// </summary>
    static void Bytes(Result result, Action cancel)
    {
        cancel();
        CadHatchFillReader377.Need(JsonSerializer.SerializeToUtf8Bytes(result,
            Wire.Json).Length <= 241664, "Complete fill receipt exceeds actual response bytes; reduce the group before writing.",
            "RESPONSE_LIMIT_EXCEEDED");
    }

    /// <summary>
    /// Runs the whole write. It returns the recorded committed result when one exists; otherwise it
    /// returns an error marked not_started or unknown, depending on whether native setters began or
    /// cleanup failed.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state,
        WriteJob job, ReadContext context, JsonLog log)
    {
        Teigha.DatabaseServices.Transaction? tr = null;
        var nativeStarted = false;
        var phase = "preparation";
        Exception? failure = null;
        try
        {
            var db = state.Document.Database;
            tr = db.TransactionManager.StartTransaction();
            var bindings = Resolve(args, db, tr, job.CheckCancellation);
            // A provisional receipt is sized before any native setter, so an oversized group fails
            // cleanly as not started.
            Bytes(Outcome(args, bindings, bindings.Select(value => value.Before).ToArray(), job, context),
                job.CheckCancellation);
            var after = new List<CadHatchFillReader377.Snapshot>();
            foreach (var binding in bindings)
            {
                job.CheckCancellation();
                var hatch = (Teigha.DatabaseServices.Hatch)tr.GetObject(
                    binding.Id, Teigha.DatabaseServices.OpenMode.ForWrite);
                // The token is checked again under the write open, which catches changes made
                // between Resolve and this point.
                CadHatchFillReader377.Need(CadHatchFillReader377.Capture(
                        hatch, db, tr, job.CheckCancellation).Token == binding.Before.Token,
                    "Native Hatch changed before fill setters.", "HATCH_STATE_CHANGED");
                // The phase and the nativeStarted flag are set just before Apply. From here on any
                // failure counts as ambiguous.
                phase = "resident_native_fill_setters";
                nativeStarted = true;
                var translated = Apply(hatch, binding, job.CheckCancellation);
                phase = "complete_native_readback";
                var snapshot = CadHatchFillReader377.Capture(hatch, db, tr, job.CheckCancellation);
                Requested(binding.Edit, snapshot);
                Retained(binding.Before, snapshot, translated, job.CheckCancellation);
                after.Add(snapshot);
            }
            var result = Outcome(args, bindings, after.ToArray(), job, context);
            Bytes(result, job.CheckCancellation);
            phase = "native_commit";
            // BeginCommit, Commit and RecordCommit run in that order, so a recorded commit always
            // follows the native commit.
            job.BeginCommit();
            tr.Commit();
            job.RecordCommit(result);
        }
        catch (Exception exception) { failure = exception; }
        Exception? cleanup = null;
        // Dispose runs in every path, including after a commit. A dispose failure is recorded
        // separately and never replaces the first failure.
        try { tr?.Dispose(); } catch (Exception exception) { cleanup = exception; }
        var committed = job.CommittedResult;
        // Once a commit is recorded, success is returned even if cleanup failed; the failure only
        // adds a warning and re-records the result.
        if (committed is not null)
        {
            if (cleanup is not null)
            {
                committed = committed with { warnings = committed.warnings.Append(
                    "POST_COMMIT_CLEANUP_FAILED: Fill commit is recorded; inspect the current Hatch before another mutation.").ToArray() };
                job.RecordCommit(committed);
            }
            return committed;
        }
        // A DomainException keeps its own code, a cancellation maps to CANCELLED, and anything
        // else maps to the generic fill failure.
        var code = failure is DomainException known ? known.Error.code :
            failure is OperationCanceledException ? "CANCELLED" : "NATIVE_HATCH_FILL_FAILED";
        // Ambiguity survives even when the specific native failure is retryable:
        // only positively pre-native errors remain a clean not_started outcome.
        var ambiguous = nativeStarted || cleanup is not null;
        // The error details carry the classified code, the last phase reached, any domain details
        // and the type name of the cleanup exception.
        var error = job.Error(
            ambiguous ? "WRITE_OUTCOME_UNKNOWN" : code, ambiguous ?
                "Native fill setters started or cleanup failed; the outcome remains unverified. Preserve the exact request and inspect current state; do not retry with a new operation_id." :
                failure?.Message ?? "Native fill did not complete.",
            ambiguous ? "unknown" : "not_started", context,
            new { error = code, stage = phase, details =
                (failure as DomainException)?.Error.details, cleanup_exception = cleanup?.GetType().Name }) with
            { warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", Warning] };
        return error;
    }

    /// <summary>
    /// Ties a request index, its edit, the resolved object id and the before snapshot together from
    /// validation through receipt.
    /// </summary>
    sealed record Binding(int Index, SetHatchFill377 Edit,
        Teigha.DatabaseServices.ObjectId Id, CadHatchFillReader377.Snapshot Before);
}
