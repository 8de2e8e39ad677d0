/*
 * Edits the text of literal Text/MText labels that sit directly in a block definition, so the
 * change shows in every insertion of that block. TryRead lists each direct label with an
 * eligibility reason and computes a definition token. Resolve later rebuilds the same eligible set
 * with the same checks, and the edit proceeds only if the token still matches and each requested
 * label still holds its expected text. Execute opens one transaction, resolves, snapshots a JSON
 * invariant, sets each label through SetContents and marks the labels and referring insertions as
 * graphically modified. It then re-reads the labels and the invariant both before and after the
 * commit. Preflight runs only the resolution step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;
internal static partial class CadBlockDefinitionText391
{
    /// <summary>
    /// Execute attaches this warning to both its success and its error results.
    /// </summary>
    private const string Warning = "SHARED_BLOCK_TEXT: Literal definition labels change in every actual Model/Paper/nested insertion. Existing members, insertion placement, literal occurrence attributes and observed source metadata remain; native graphics are marked modified. Text glyph origin and MText evaluated layout can reflow. Unselected opaque payloads and private evaluated graphics are not exhaustively observed. Refresh inspect_block and inspect a useful titleblock/symbol view. Undo/rollback is not guaranteed.";
    /// <summary>
    /// Matches only a request with exactly one operation, and that operation must be a
    /// SetBlockDefinitionText391.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations is
    {
        Length: 1
    } && args.Operations[0]
        is SetBlockDefinitionText391;
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true after the call; a false
    /// value throws a DomainException carrying the given code.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool value, string message, string code = "UNSUPPORTED_BLOCK_TEXT")
    {
        if (!value)
        {
            throw new DomainException(code, message);
        }
    }
    /// <summary>
    /// Passes handles through Validation.NormalizeHandle so that references in results use one
    /// consistent form.
    /// </summary>
    private static string Id(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Compares exact runtime types, so any type derived from DBText or MText is rejected;
    /// AttributeDefinition, which derives from DBText in this API, falls into that case.
    /// </summary>
    private static string Kind(Entity entity) => entity.GetType() == typeof(DBText)
        ? "Text"
        : entity.GetType() == typeof(MText)
        ? "MText"
        : throw new DomainException("UNSUPPORTED_BLOCK_MEMBER", "Select direct native Text/MText definition labels; AttributeDefinition/occurrence values have a separate scope.");
    /// <summary>
    /// The cast assumes the entity has already passed Kind; any other type would throw
    /// InvalidCastException here.
    /// </summary>
    private static string Contents(Entity entity) => entity
        is MText text
        ? text.Contents
        : ((DBText)entity).TextString;
    /// <summary>
    /// Returns the label's text-style id only if it is live and opens as a TextStyleTableRecord of
    /// exactly that type. The record must also be owned by this database's text style table and
    /// belong to the same unmanaged database.
    /// </summary>
    private static ObjectId Style(Entity entity, Database db, Transaction tr)
    {
        var id = entity
            is MText text
            ? text.TextStyleId
            : ((DBText)entity).TextStyleId;
        Need(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased && tr.GetObject(id, OpenMode.ForRead)
            is TextStyleTableRecord, "Selected label has no current native text-style identity.", "TEXT_STYLE_UNAVAILABLE");
        var record = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
        Need(record.GetType() == typeof(TextStyleTableRecord) && record.ObjectId == id && record.OwnerId == db.TextStyleTableId && record.Database?.UnmanagedObject == db.UnmanagedObject, "Selected label's native text style has a foreign owner/database.", "TEXT_STYLE_UNAVAILABLE");
        return id;
    }
    /// <summary>
    /// Rejects labels with fields, annotative labels and labels with persistent reactors. DBText
    /// must be plain single-line text whose horizontal mode is Left, Center or Right; the &lt;=
    /// TextRight test relies on that enum order, which places Aligned, Mid and Fit after Right. Its
    /// oblique angle must be finite and less than 90 degrees in magnitude. MText needs canonical
    /// contents. A non-Text/MText entity makes Kind throw at the start.
    /// </summary>
    internal static void RequireLiteral(Entity entity, Action cancel)
    {
        cancel();
        Kind(entity);
        Need(!entity.HasFields && entity.Annotative != AnnotativeStates.True, "Selected labels must be native literal nonannotative Text/MText without Fields.");
        using var reactors = entity.GetPersistentReactorIds();
        Need(reactors.Count == 0, "Selected labels have persistent dependencies requiring their owning route.");
        if (entity is DBText text)
        {
            var plain = StructureWriteValidation.IsPlainAttribute(text.TextString) && text.HorizontalMode <= TextHorizontalMode.TextRight;
            Need(plain && Enum.IsDefined(typeof(TextVerticalMode), text.VerticalMode) && double.IsFinite(text.Oblique) && Math.Abs(text.Oblique) < Math.PI / 2, "Text labels require literal single-line content with left/center/right justification; fit/aligned labels need their native placement/format route.");
        }
        else
        {
            Need(MTextEditContent.IsCanonical(((MText)entity).Contents), "MText labels require canonical literal native paragraph Contents; formatted/Field content needs its owning route.");
        }
        CadModifier.CheckGeometry(entity, cancel, false);
    }
    /// <summary>
    /// Builds "code: message", using the DomainException code or else the exception type name, and
    /// cuts it to 1024 characters.
    /// </summary>
    private static string Reason(Exception error)
    {
        var reason = (error is DomainException domain ? domain.Error.code : error.GetType().Name) + ": " + error.Message;
        return reason.Length > 1024 ? reason[..1024] : reason;
    }
    /// <summary>
    /// Round-trips the stored geometry through JSON and strips the fields a text change is allowed
    /// to alter. What remains must be identical before and after SetContents.
    /// </summary>
    private static JsonObject StoredInvariant(Entity entity, Action cancel)
    {
        var value = JsonNode.Parse(Wire.Element(CadBlockDefinitionGeometry388.StoredGeometry(entity, cancel)).GetRawText())!.AsObject();
        RemoveRequested(value);
        return value;
    }
    /// <summary>
    /// For Text, the string is always removed. The position is removed as well unless the label is
    /// left/baseline, because AdjustAlignment recomputes it for other justifications. For MText,
    /// the contents are removed, and the width is removed only when the label uses columns.
    /// </summary>
    private static void RemoveRequested(JsonObject value)
    {
        if (value["type"]!.GetValue<string>() == "Text")
        {
            value.Remove("text");
            if (value["horizontal"]!.GetValue<string>() != TextHorizontalMode.TextLeft.ToString() || value["vertical"]!.GetValue<string>() != TextVerticalMode.TextBaseline.ToString())
            {
                value.Remove("position");
            }
        }
        else
        {
            value.Remove("contents");
            if (value["column_type"]!.GetValue<string>() != ColumnType.NoColumns.ToString())
            {
                value.Remove("width");
            }
        }
    }
    /// <summary>
    /// Clones the captured definition state and strips the allowed-to-change fields only from items
    /// whose root handle was requested (matched case-insensitively). Every other member stays fully
    /// compared.
    /// </summary>
    private static JsonElement Invariants(CadBlockDefinitionGeometry388.State state, SetBlockDefinitionText391 edit)
    {
        var result = JsonNode.Parse(state.Value.GetRawText())!.AsObject();
        var requested = edit.Members.Select(e => e.Handle).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in result["contents"]!.AsArray())
        {
            if (item?["header"]?["root"]?["handle"] is JsonValue root && requested.Contains(root.GetValue<string>()))
            {
                RemoveRequested(item["geometry"]!.AsObject());
            }
        }
        return Wire.Element(result);
    }
    /// <summary>
    /// Repeats the literal, type and expected-text checks on the write-opened entity before
    /// changing it. It then checks again afterwards, because the new text itself must still pass
    /// RequireLiteral, for example by staying single-line and plain.
    /// </summary>
    private static void SetContents(Entity entity, BlockMemberText391 member, Database db, Action cancel)
    {
        cancel();
        RequireLiteral(entity, cancel);
        Need(Kind(entity) == member.Type, "Requested type differs from the actual native label.", "UNSUPPORTED_BLOCK_MEMBER");
        Need(Contents(entity) == member.ExpectedText, "Stored label differs from expected_text; refresh inspect_block.definition_text_editing.", "BLOCK_TEXT_MISMATCH");
        var beforeInvariant = StoredInvariant(entity, cancel);
        if (entity is MText text)
        {
            text.Contents = member.Text;
        }
        else
        {
            var dbText = (DBText)entity;
            dbText.TextString = member.Text;
            // For a label that is not left/baseline, AdjustAlignment recomputes the position from
            // the alignment point so that it fits the new string.
            if (dbText.HorizontalMode != TextHorizontalMode.TextLeft || dbText.VerticalMode != TextVerticalMode.TextBaseline)
            {
                cancel();
                dbText.AdjustAlignment(db);
            }
        }
        cancel();
        RequireLiteral(entity, cancel);
        Need(Contents(entity) == member.Text, "Native label did not retain the exact requested stored content.", "NATIVE_BLOCK_TEXT_MISMATCH");
        // Compares the serialized invariant strings, so any change to style, frame or anchor, or
        // to the position of a left/baseline label, fails the member.
        Need(beforeInvariant.ToJsonString() == StoredInvariant(entity, cancel).ToJsonString(), "Native label replacement changed its retained alignment anchor, frame, style or appearance.", "NATIVE_BLOCK_TEXT_MISMATCH");
    }
    /// <summary>
    /// Rebuilds the observation the client edited against: the eligible direct literal labels of
    /// the definition give the token that must equal expected_definition_token. Every requested
    /// member must be one of them, still of the requested type and holding the expected text, and
    /// its new text is checked against the label's font (an unverifiable font only warns). The
    /// returned capture selects just the requested members.
    /// </summary>
    private static CadBlockDefinitionGeometry388.State Resolve(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel, Action<string>? warning)
    {
        var edit = (SetBlockDefinitionText391)args.Operations[0];
        var db = state.Document.Database;
        var target = CadStructureWriter.Find(db, edit.DefinitionHandle);
        var definition = CadBlockDefinitionGeometry388.Definition(target, db, tr, false);
        var eligible = new HashSet<ObjectId>();
        // Non-text members are skipped. Any check failure other than cancellation only leaves the
        // label out of the eligible set, which mirrors how TryRead decides eligibility.
        foreach (var id in CadBlockDefinitionGeometry388.Members(definition, db, tr, cancel))
        {
            cancel();
            var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            if (entity.GetType() != typeof(DBText) && entity.GetType() != typeof(MText)) continue;
            try
            {
                RequireLiteral(entity, cancel);
                CadBlockDefinitionGeometry388.Writable(entity, db, tr);
                _ = Style(entity, db, tr);
                NativeOwnedMetadata.Capture(entity, tr, cancel, false);
                eligible.Add(id);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { }
        }
        // The token is computed over the entire eligible set with the same Capture flags TryRead
        // uses. A label that gained or lost eligibility therefore changes the token, and so does
        // any change to the definition.
        var whole = CadBlockDefinitionGeometry388.Capture(target, eligible, db, tr, cancel, true, true);
        Need(CadBlockDefinitionGeometry388.Token(whole) == edit.ExpectedDefinitionToken,
            "Definition, labels or referring insertions changed; refresh inspect_block.definition_text_editing.", "STALE_BLOCK_DEFINITION_TOKEN");
        var requested = new HashSet<ObjectId>();
        foreach (var member in edit.Members)
        {
            cancel();
            var id = CadStructureWriter.Find(db, member.Handle);
            Need(eligible.Contains(id), "The member is not an eligible direct literal label of this definition.", "UNSUPPORTED_BLOCK_MEMBER");
            var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            Need(Kind(entity) == member.Type, "Requested type differs from the actual native label.", "UNSUPPORTED_BLOCK_MEMBER");
            Need(Contents(entity) == member.ExpectedText, "Stored label differs from expected_text; refresh inspect_block.definition_text_editing.", "BLOCK_TEXT_MISMATCH");
            // The font check uses the plain text of MText, or the raw string if none can be
            // extracted. Only a FONT_CHECK_UNAVAILABLE failure becomes a warning; any other font
            // error fails the request.
            try { FontCoverage.Require(tr, Style(entity, db, tr), entity is MText ? MTextContent.PlainText(member.Text) ?? member.Text : member.Text); }
            catch (DomainException error) when (error.Error.code == "FONT_CHECK_UNAVAILABLE")
            { warning?.Invoke("FONT_CHECK_UNAVAILABLE: Requested label glyph coverage could not be verified; review actual rendered text."); }
            requested.Add(id);
        }
        // This second capture covers only the requested members, and Execute compares it before
        // and after the write.
        return CadBlockDefinitionGeometry388.Capture(target, requested, db, tr, cancel, true, true);
    }

    /// <summary>
    /// Passes no warning sink, so font-check warnings are dropped here and the result is discarded;
    /// only the thrown errors matter.
    /// </summary>
    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel) => Resolve(args, state, tr, cancel, null);
    internal static object? TryRead(ObjectId target, string bridge, string document, Database db, Transaction tr, Action cancel)
    {
        var children = new List<object>();
        var references = Array.Empty<EntityRef>();
        string? token = null;
        string? reason = null;
        var name = "";
        var budget = new ModelInventoryBudget(cancel);
        try
        {
            // Reads the name before Definition validates the target, so a rejected definition can
            // still report its name.
            if (!target.IsNull && target.IsValid && tr.GetObject(target, OpenMode.ForRead)
                is BlockTableRecord named)
            {
                name = named.Name;
            }
            var definition = CadBlockDefinitionGeometry388.Definition(target, db, tr, false);
            name = definition.Name;
            var immediate = new HashSet<ObjectId>();
            foreach (var id in CadBlockDefinitionGeometry388.Members(definition, db, tr, cancel))
            {
                cancel();
                var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                if (entity.GetType() != typeof(DBText) && entity.GetType() != typeof(MText))
                {
                    continue;
                }
                // The reason for each member is recorded instead of thrown, so ineligible labels
                // still appear with eligible false.
                string? memberReason = null;
                try
                {
                    RequireLiteral(entity, cancel);
                    CadBlockDefinitionGeometry388.Writable(entity, db, tr);
                    _ = Style(entity, db, tr);
                    NativeOwnedMetadata.Capture(entity, tr, cancel, false);
                    _ = immediate.Add(id);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    memberReason = Reason(error);
                }
                var content = Contents(entity);
                var descriptor = new
                {
                    @ref = new EntityRef(bridge, document, Id(id)),
                    type = Kind(entity),
                    contents = content,
                    plain_text = entity is MText ? MTextContent.PlainText(content) : content,
                    eligible = memberReason is null,
                    unavailable_reason = memberReason
                };
                // Counts each descriptor against the inventory budget before it is kept.
                budget.Add(descriptor);
                children.Add(descriptor);
            }
            var state = CadBlockDefinitionGeometry388.Capture(target, immediate, db, tr, cancel, true, true);
            references = [.. state.References.Select(id => new EntityRef(bridge, document, Id(id)))];
            token = CadBlockDefinitionGeometry388.Token(state);
            // A readable definition with no eligible label still gets a token, but can_edit
            // becomes false.
            if (immediate.Count == 0)
            {
                reason = "This definition has no currently eligible direct native literal Text/MText label.";
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            // Any failure other than cancellation leaves the token null and is reported as the
            // unavailable reason.
            reason = Reason(error);
        }
        var value = new
        {
            definition_ref = new EntityRef(bridge, document, Id(target)),
            definition_name = name,
            coordinate_system = "parent_definition",
            definition_token = token,
            can_edit = reason is null,
            unavailable_reason = reason,
            members = children.ToArray(),
            referencing_insertions = references
        };
        // Rejects the result if its serialized size exceeds 237,568.
        SerializedCapacity357.Check(value, 237_568, cancel);
        return value;
    }
    /// <summary>
    /// Readback check that each requested member is still a literal label of the requested type and
    /// now holds exactly the requested text.
    /// </summary>
    private static void Requested(SetBlockDefinitionText391 edit, Database db, Transaction tr, Action cancel)
    {
        foreach (var member in edit.Members)
        {
            cancel();
            var entity = (Entity)tr.GetObject(CadStructureWriter.Find(db, member.Handle), OpenMode.ForRead);
            RequireLiteral(entity, cancel);
            Need(Kind(entity) == member.Type && Contents(entity) == member.Text, "An existing native definition label did not retain the exact requested content.", "NATIVE_BLOCK_TEXT_MISMATCH");
        }
    }
    /// <summary>
    /// Equality is an exact comparison of raw JSON text, so even a difference in property order
    /// counts as a change.
    /// </summary>
    private static void Retained(JsonElement before, JsonElement after) => Need(before.GetRawText() == after.GetRawText(), "Shared label editing changed retained native members, source data, owners, insertion placement or occurrence attributes.", "NATIVE_BLOCK_TEXT_MISMATCH");
    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        Transaction? transaction = null;
        // mutated is set just before the first native change. After that point, any failure is
        // reported as WRITE_OUTCOME_UNKNOWN rather than the specific error.
        var mutated = false;
        var committed = false;
        var phase = "resolve";
        var warnings = new List<string> {
            Warning,
            "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."
        };
        try
        {
            var db = state.Document.Database;
            var edit = (SetBlockDefinitionText391)args.Operations[0];
            transaction = db.TransactionManager.StartTransaction();
            var observed = Resolve(args, state, transaction, job.CheckCancellation, warnings.Add);
            var members = edit.Members.Select(e => CadStructureWriter.Find(db, e.Handle)).ToHashSet();
            var before = Invariants(observed, edit);
            // Lists each requested label at its request index, then each referring insertion at
            // index 0.
            var changes = edit.Members.Select((e, i) => new StructureChild(new(args.BridgeId, args.DocumentId, e.Handle), e.Type, i, null)).Concat(observed.References.Select(id => new StructureChild(new(args.BridgeId, args.DocumentId, Id(id)), "block_reference", 0, null))).ToArray();
            var structural = new ModifiedStructure(args.OperationId, "committed", false, [new(0, edit.Operation, new(args.BridgeId, args.DocumentId, edit.DefinitionHandle), "block_definition", observed.Name, false, changes)], "not_guaranteed");
            // The size check runs before any mutation, so an oversized result fails with nothing
            // changed.
            SerializedCapacity357.Check(structural, 237_568, job.CheckCancellation);
            job.CheckCancellation();
            phase = "native_content_setters";
            mutated = true;
            log.Write(job.Operation, job.OriginalRequestId, "block_definition_text_started", operationId: job.OperationId);
            foreach (var member in edit.Members)
            {
                job.CheckCancellation();
                var entity = (Entity)transaction.GetObject(CadStructureWriter.Find(db, member.Handle), OpenMode.ForWrite);
                SetContents(entity, member, db, job.CheckCancellation);
                entity.RecordGraphicsModified(true);
            }
            phase = "native_graphics_notification";
            // Referring insertions are also marked as graphically modified, so their display of
            // the shared definition can update.
            foreach (var reference in observed.References)
            {
                job.CheckCancellation();
                ((Entity)transaction.GetObject(reference, OpenMode.ForWrite)).RecordGraphicsModified(true);
            }
            phase = "native_readback";
            Requested(edit, db, transaction, job.CheckCancellation);
            // Recaptures the same requested members from the definition and compares them with the
            // snapshot taken during resolution.
            Retained(before, Invariants(CadBlockDefinitionGeometry388.Capture(observed.Definition, members, db, transaction, job.CheckCancellation, true, true), edit));
            job.CheckCancellation();
            phase = "commit";
            // committed is set before Commit, and the error details report it as
            // transaction_operations_started.
            job.BeginCommit();
            committed = true;
            transaction.Commit();
            transaction.Dispose();
            transaction = null;
            phase = "postcommit_readback";
            // The post-commit checks run in a fresh transaction against the committed database. A
            // failure here still goes to the catch block with mutated set.
            using (var read = db.TransactionManager.StartTransaction())
            {
                Requested(edit, db, read, job.CheckCancellation);
                Retained(before, Invariants(CadBlockDefinitionGeometry388.Capture(observed.Definition, members, db, read, job.CheckCancellation, true, true), edit));
            }
            var result = Result.Ok(job.OriginalRequestId, structural, context, [.. warnings.Distinct(StringComparer.Ordinal)]);
            job.RecordCommit(result);
            return result;
        }
        catch (Exception error)
        {
            // If the job already has a recorded committed result, that result is returned instead
            // of an error.
            if (job.CommittedResult is { } completed)
            {
                return completed;
            }
            Exception? disposeError = null;
            // Disposing the uncommitted transaction is attempted; a disposal failure is reported
            // only by its type name.
            try { transaction?.Dispose(); }
            catch (Exception next) { disposeError = next; }
            // Cancellation maps to CANCELLED, and unexpected exceptions map to BLOCK_TEXT_FAILED.
            var code = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "BLOCK_TEXT_FAILED";
            return job.Error(
                mutated ? "WRITE_OUTCOME_UNKNOWN" : code,
                mutated
                    ? "Native shared label editing started but the complete outcome is unverified; refresh the definition and its actual insertions before further dependent writes."
                    : error.Message,
                mutated ? "unknown" : "not_started",
                context,
                new
                {
                    category = code,
                    phase,
                    transaction_operations_started = committed,
                    cause = Reason(error),
                    native_error = (error as DomainException)?.Error.details,
                    rollback_error = disposeError?.GetType().Name
                }) with { warnings = [.. warnings.Distinct(StringComparer.Ordinal)] };
        }
    }
}
