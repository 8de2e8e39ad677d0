/*
 * Changes the stored values of attribute references on block insertions that sit directly inside
 * one shared block definition, and reports which of those attributes can be changed. Resolve
 * checks a batch of edits against the owner definition and its token, checks each attribute's
 * ownership, literal kind and expected text, and previews each change on a copy; Preflight runs
 * only Resolve. TryRead lists every candidate attribute with its eligibility and the current
 * token. Execute resolves the batch and writes the values in one transaction, then verifies before
 * and after commit that nothing but the requested text changed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.Colors;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static class CadNestedAttributeEditor393
{
    /// <summary>
    /// Every Execute result carries this warning, successful or failed, because it starts the
    /// warnings list.
    /// </summary>
    private const string Warning = "SHARED_NESTED_ATTRIBUTE: The stored value of a selected nested insertion changes in every actual Model/Paper/nested consumer of its owner definition. Definition/member/attribute identities, insertion placement, defaults and other occurrence values remain. Native graphics are marked modified; aligned glyph origins and multiline layout may reflow. Opaque owned payloads/private evaluated graphics are not exhaustively observed. Refresh inspect_block and view the useful symbol/titleblock. Undo/rollback is not guaranteed.";

    /// <summary>
    /// Only one matching operation is needed here; Resolve then requires every operation in the
    /// batch to match.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) =>
        args.Operations.Any(e => e is SetAttributeEdit a && a.OwnerDefinitionHandle is not null);

    /// <summary>
    /// DoesNotReturnIf(false) lets nullable analysis assume the condition holds after a call; a
    /// false condition throws a DomainException with the given code.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool value, string message, string code = "UNSUPPORTED_NESTED_ATTRIBUTE")
    { if (!value) throw new DomainException(code, message); }

    /// <summary>
    /// The same handle form is used for EntityRef values and for matching selected handles inside
    /// the captured JSON in Invariant.
    /// </summary>
    private static string Id(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;

    /// <summary>
    /// Rejects an object that has fields, any persistent reactor or an annotative state of True. It
    /// is applied to the owner definition and to each nested insertion.
    /// </summary>
    private static void Independent(DBObject value)
    {
        using var reactors = value.GetPersistentReactorIds();
        Need(!value.HasFields && reactors.Count == 0 && value.Annotative != AnnotativeStates.True,
            "The selected definition/insertion has Fields, persistent associations or annotative context requiring its owning route.", "UNSUPPORTED_NESTED_ATTRIBUTE");
    }

    /// <summary>
    /// Token checks, the pre-write snapshot and every later comparison all use this one capture, so
    /// they can be compared with each other.
    /// </summary>
    private static CadBlockDefinitionGeometry388.State Capture(ObjectId target, Database db,
        Transaction tr, Action cancel) => CadBlockDefinitionGeometry388.Capture(target, [], db, tr, cancel,
            true);

    /// <summary>
    /// Checks run in order: the insertion must be a direct member of the definition, then a live
    /// exact BlockReference owned by that definition in this database, not dynamic and independent.
    /// Then every one of its attributes must be live, unique, exact and owned by it. A single bad
    /// sibling therefore rejects the whole insertion. Returns the requested attribute opened for
    /// read.
    /// </summary>
    private static AttributeReference Attribute(ObjectId definition, ObjectId block, ObjectId attribute,
        Database db, Transaction tr, Action cancel)
    {
        Need(Enumerable.Contains(CadBlockDefinitionGeometry388.Members(
            CadBlockDefinitionGeometry388.Definition(definition, db, tr, false), db, tr, cancel), block),
            "block_handle must be an actual direct nested insertion in owner_definition_handle.", "ATTRIBUTE_NOT_IN_BLOCK");
        Need(Live(block) && tr.GetObject(block, OpenMode.ForRead) is BlockReference,
            "The nested insertion is unavailable.", "UNSUPPORTED_NESTED_ATTRIBUTE");
        var reference = (BlockReference)tr.GetObject(block, OpenMode.ForRead);
        Need(reference.GetType() == typeof(BlockReference)
            && reference.ObjectId == block && reference.OwnerId == definition && !ReferenceEquals(reference.Database, null)
            && reference.Database.UnmanagedObject == db.UnmanagedObject && !reference.IsDynamicBlock,
            "Select an exact local static nested insertion with its actual native owner.", "UNSUPPORTED_NESTED_ATTRIBUTE");
        Independent(reference);
        // The insertion's own block table record is run through Definition so the same
        // requirements apply to it as to the owner.
        CadBlockDefinitionGeometry388.Definition(reference.BlockTableRecord, db, tr, false);
        CadBlockDefinitionGeometry388.Writable(reference, db, tr);
        // seen catches an id that appears twice in the collection. selected records whether the
        // requested attribute was met during the walk.
        var seen = new HashSet<ObjectId>();
        bool selected = false;
        foreach (ObjectId id in reference.AttributeCollection)
        {
            cancel();
            Need(Live(id) && seen.Add(id) && tr.GetObject(id, OpenMode.ForRead) is AttributeReference,
                "The nested insertion has unavailable/repeated/custom attributes.", "UNSUPPORTED_NESTED_ATTRIBUTE");
            var value = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
            Need(value.GetType() == typeof(AttributeReference) && value.ObjectId == id && value.OwnerId == block
                && !ReferenceEquals(value.Database, null) && value.Database.UnmanagedObject == db.UnmanagedObject,
                "A nested attribute has a foreign native owner/type/document.", "UNSUPPORTED_NESTED_ATTRIBUTE");
            // `|=` keeps the loop running after a match, so the remaining siblings are still
            // validated.
            selected |= id == attribute;
        }
        Need(selected, "attribute_handle is not owned by the specified actual nested insertion.", "ATTRIBUTE_NOT_IN_BLOCK");
        var result = (AttributeReference)tr.GetObject(attribute, OpenMode.ForRead);
        CadBlockDefinitionGeometry388.Writable(result, db, tr);
        return result;
    }

    /// <summary>
    /// Tag is the value read during Resolve, and Requested later requires the written attribute to
    /// still have it.
    /// </summary>
    private sealed record Item(SetAttributeEdit Edit, ObjectId Block, ObjectId Attribute, string Tag);

    /// <summary>
    /// Before holds the owner definition id and its consumer insertions, captured once before any
    /// write.
    /// </summary>
    private sealed record Plan(CadBlockDefinitionGeometry388.State Before, Item[] Items);

    /// <summary>
    /// The warning callback is optional. Preflight passes none, so in Preflight an unavailable font
    /// check is accepted silently.
    /// </summary>
    private static Plan Resolve(StructureWriteArguments args, DocumentState state,
        Transaction tr, Action cancel, Action<string> warning = null)
    {
        // A batch may contain nothing but nested edits that each carry an owner handle and a
        // token. Mixing them with other operations is rejected.
        Need(Handles(args) && args.Operations.All(e => e is SetAttributeEdit a && a.OwnerDefinitionHandle is not null && a.ExpectedDefinitionToken is not null),
            "Use a separate batch of nested attribute values for one shared definition.", "INVALID_OPERATION_ORDER");
        var edits = args.Operations.Cast<SetAttributeEdit>().ToArray();
        SetAttributeEdit first = edits[0];
        // Every edit must name the same owner and token, and the attribute handles must be
        // distinct under ordinal comparison. Example: two edits naming one attribute give 1
        // distinct handle against a length of 2, so the batch is rejected.
        Need(edits.All(e => e.OwnerDefinitionHandle == first.OwnerDefinitionHandle && e.ExpectedDefinitionToken == first.ExpectedDefinitionToken)
            && edits.Select(e => e.AttributeHandle).Distinct(StringComparer.Ordinal).Count() == edits.Length,
            "Use distinct owned attributes of one shared definition and one current token.", "INVALID_OPERATION_ORDER");
        Database db = state.Document.Database;
        CadBlockSpace.RequireWriteSpace(db, tr, args.EffectiveTargetSpace, cancel);
        ObjectId owner = CadStructureWriter.Find(db, first.OwnerDefinitionHandle);
        Independent(CadBlockDefinitionGeometry388.Definition(owner, db, tr, false));
        CadBlockDefinitionGeometry388.State before = Capture(owner, db, tr, cancel);
        // The token is computed from a fresh capture. A mismatch means membership or consumers
        // changed since the caller read the token.
        Need(CadBlockDefinitionGeometry388.Token(before) == first.ExpectedDefinitionToken,
            "Shared membership, native sources or actual consumers changed; refresh inspect_block.", "STALE_BLOCK_DEFINITION_TOKEN");
        var items = new List<Item>();
        foreach (SetAttributeEdit edit in edits)
        {
            cancel();
            ObjectId block = CadStructureWriter.Find(db, edit.BlockHandle);
            ObjectId id = CadStructureWriter.Find(db, edit.AttributeHandle);
            AttributeReference value = Attribute(owner, block, id, db, tr, cancel);
            // The attribute must be a literal of the requested kind, and its current contents must
            // equal expected_text. This makes each edit conditional on what the caller last saw.
            CadBlockAttributeEditor.RequireLiteral(value, edit.ContentType, cancel);
            Need(CadBlockAttributeEditor.Contents(value, cancel) == edit.ExpectedText,
                "Stored nested occurrence contents differ from expected_text; refresh inspect_block.", "ATTRIBUTE_TEXT_MISMATCH");
            // Only FONT_CHECK_UNAVAILABLE is turned into a warning; any other DomainException from
            // the font check rejects the batch.
            try { NativeAttributeMText377.CheckReplacementFont(value, edit, tr, cancel); }
            catch (DomainException exception) when (exception.Error.code == "FONT_CHECK_UNAVAILABLE")
            { warning?.Invoke("FONT_CHECK_UNAVAILABLE: Requested nested attribute glyph coverage is unverified; " + exception.Message); }
            // An mtext edit is previewed through NativeAttributeMText377. A single-line edit is
            // previewed on a detached copy that is disposed afterwards, so the stored attribute is
            // not touched.
            if (edit.ContentType == "mtext") NativeAttributeMText377.Preview(value, edit, null, cancel);
            else using (Entity isolated = CadContourBudget344.Detached(value))
                CadBlockAttributeEditor.Preview((AttributeReference)isolated, edit, db, tr, cancel);
            items.Add(new Item(edit, block, id, value.Tag));
        }
        // A second capture must match the first exactly, which shows that the preview steps left
        // the definition and its sources unchanged.
        Need(before.Value.GetRawText() == Capture(owner, db, tr, cancel).Value.GetRawText(),
            "Detached attribute preparation changed the retained native definition or source.", "NATIVE_BLOCK_ATTRIBUTE_SOURCE_CHANGED");
        return new Plan(before, items.ToArray());
    }

    /// <summary>
    /// Discards the plan. Preflight performs the same checks as the first step of Execute.
    /// </summary>
    internal static void Preflight(StructureWriteArguments args, DocumentState state,
        Transaction tr, Action cancel) => Resolve(args, state, tr, cancel);

    /// <summary>
    /// Builds an anonymous report of the definition. Each attribute row gets can_edit from running
    /// the same Attribute and RequireLiteral checks that Resolve uses. Cancellation propagates,
    /// while other exceptions become reason strings. The report is limited to 232 KiB when
    /// serialized.
    /// </summary>
    internal static object? TryRead(ObjectId target, string bridge, string document, Database db, Transaction tr, Action cancel)
    {
        EntityRef Ref(ObjectId id) => new(bridge, document, Id(id));
        string token = null, failure = null;
        int eligible = 0;
        var members = new List<object>();
        EntityRef[] references = [];
        var budget = new ModelInventoryBudget(cancel);
        try
        {
            BlockTableRecord record = CadBlockDefinitionGeometry388.Definition(target, db, tr, false);
            Independent(record);
            foreach (ObjectId member in CadBlockDefinitionGeometry388.Members(record, db, tr, cancel))
            {
                cancel();
                // Members that are not exact BlockReference instances are skipped here, whereas
                // Attribute would reject them.
                if (tr.GetObject(member, OpenMode.ForRead) is not BlockReference reference ||
                    reference.GetType() != typeof(BlockReference)) continue;
                foreach (ObjectId id in reference.AttributeCollection)
                {
                    cancel();
                    if (!Live(id) || tr.GetObject(id, OpenMode.ForRead) is not AttributeReference value) continue;
                    string kind = value.IsMTextAttribute ? "mtext" : "single_line";
                    string unavailable = null;
                    // The kind comes from the attribute itself, so RequireLiteral tests
                    // literal-ness against its actual kind. Attribute re-walks every sibling for
                    // each row.
                    try { Attribute(target, member, id, db, tr, cancel); CadBlockAttributeEditor.RequireLiteral(value, kind, cancel); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception error) { unavailable = Reason(error); }
                    // Rows that cannot be edited are still listed, with their reason; only
                    // eligible ones are counted.
                    if (unavailable is null) eligible++;
                    var row = new { block_ref = Ref(member), attribute_ref = Ref(id), tag = value.Tag,
                        content_type = kind, contents = CadBlockAttributeEditor.Contents(value, cancel),
                        can_edit = unavailable is null, unavailable_reason = unavailable };
                    // Each row is added to the inventory budget as it is produced.
                    budget.Add(row); members.Add(row);
                }
            }
            CadBlockDefinitionGeometry388.State state = Capture(target, db, tr, cancel);
            token = CadBlockDefinitionGeometry388.Token(state);
            references = state.References.Select(Ref).ToArray();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { failure = Reason(error); }
        // A definition that can be read but has no eligible attribute is still reported with
        // can_edit false and this reason.
        if (failure is null && eligible == 0) failure = "No currently eligible direct nested variable literal attributes in this definition.";
        // definition_token stays null when anything failed before the capture, and
        // referencing_insertions stays empty.
        var row_ = new { definition_ref = Ref(target), definition_token = token, coordinate_system = "parent_definition",
            can_edit = failure is null && eligible > 0, unavailable_reason = failure,
            members = members.ToArray(), referencing_insertions = references };
        SerializedCapacity357.Check(row_, maximum: 232L * 1024L, cancel);
        return row_;
    }

    /// <summary>
    /// Example: a DomainException with code ATTRIBUTE_NOT_IN_BLOCK yields "ATTRIBUTE_NOT_IN_BLOCK:
    /// " followed by its message. Other exceptions use their type name in place of the code.
    /// </summary>
    private static string Reason(Exception error) => (error is DomainException e ? e.Error.code : error.GetType().Name) + ": " + error.Message;

    /// <summary>
    /// Removes from the captured JSON only the fields that a requested edit may change, so a
    /// raw-text comparison of two results fails on any other difference. For a single-line
    /// attribute the text is removed, and its position too unless the alignment is left/base.
    /// Example: a TextCenter attribute loses its position, while a TextLeft/TextBase one keeps it
    /// and it must stay equal. For mtext, contents and plain_text are removed.
    /// </summary>
    private static JsonElement Invariant(CadBlockDefinitionGeometry388.State state, IEnumerable<Item> items)
    {
        JsonObject value = JsonNode.Parse(state.Value.GetRawText())!.AsObject();
        var selected = items.Select(i => Id(i.Attribute)).ToHashSet(StringComparer.Ordinal);
        void Son(JsonNode row)
        {
            if (row?["attributes"] is not JsonArray attributes) return;
            foreach (JsonNode attribute in attributes)
            {
                string h = attribute?["header"]?["root"]?["handle"]?.GetValue<string>();
                if (h is null || !selected.Contains(h)) continue;
                JsonObject stored = attribute["stored"].AsObject();
                if (stored["dbtext"] is JsonObject text)
                {
                    text.Remove("text");
                    if (text["horizontal"].GetValue<string>() != TextHorizontalMode.TextLeft.ToString()
                        || text["vertical"].GetValue<string>() != TextVerticalMode.TextBase.ToString()) text.Remove("position");
                }
                if (stored["multiline"] is JsonObject multiline) { multiline.Remove("contents"); multiline.Remove("plain_text"); }
            }
        }
        // Selected attributes are stripped wherever the capture lists them: in contents, in
        // references and in each definition's unselected_contents.
        foreach (JsonNode row in value["contents"].AsArray()) Son(row);
        foreach (JsonNode row in value["references"].AsArray()) Son(row);
        foreach (JsonNode definition in value["definitions"].AsArray())
            foreach (JsonNode row in definition["unselected_contents"].AsArray()) Son(row);
        return Wire.Element(value);
    }

    /// <summary>
    /// Every attribute is re-resolved through the full ownership checks in the given transaction.
    /// It must still be a literal of the requested kind, keep its tag and hold exactly the
    /// requested text.
    /// </summary>
    private static void Requested(Plan plan, Database db, Transaction tr, Action cancel)
    {
        foreach (Item item in plan.Items)
        {
            cancel();
            AttributeReference value = Attribute(plan.Before.Definition, item.Block, item.Attribute, db, tr, cancel);
            CadBlockAttributeEditor.RequireLiteral(value, item.Edit.ContentType, cancel);
            Need(value.Tag == item.Tag && CadBlockAttributeEditor.Contents(value, cancel) == item.Edit.Text,
                "The actual nested attribute did not retain its requested literal value/kind/tag.", "NATIVE_BLOCK_ATTRIBUTE_MISMATCH");
        }
    }

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // phase names the current stage for error details. sourceUncertain and commitStarted
        // decide whether a failure is reported as an unknown outcome.
        EntityRef Ref(ObjectId id) => new(args.BridgeId, args.DocumentId, Id(id));
        Transaction transaction = null;
        bool sourceUncertain = false, commitStarted = false;
        string phase = "resolve";
        // Font warnings from Resolve are appended to this list, and duplicates are removed when a
        // result is built.
        var warnings = new List<string> { Warning, "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." };
        try
        {
            Database db = state.Document.Database;
            transaction = db.TransactionManager.StartTransaction();
            Plan plan = Resolve(args, state, transaction, job.CheckCancellation, warnings.Add);
            JsonElement invariant = Invariant(plan.Before, plan.Items);
            // One change is produced per item, in order. Only the first change also lists every
            // consumer insertion. Example: 2 items and 3 consumers give the first change 5
            // children and the second 2.
            StructureChange[] changes = plan.Items.Select((item, index) =>
            {
                int normalized = index;
                string operation = item.Edit.Operation;
                EntityRef target = Ref(item.Attribute);
                const string role = "attribute";
                string handle = item.Tag;
                bool created = false;
                IEnumerable<StructureChild> ownerChildren = index == 0
                    ? plan.Before.References.Select(id => new StructureChild(Ref(id), "block_reference", index, null))
                    : [];
                StructureChild[] children = [new(Ref(item.Block), "nested_block_reference", index, item.Tag),
                    new(Ref(plan.Before.Definition), "owner_definition", index, null), .. ownerChildren];
                return new StructureChange(normalized, operation, target, role, handle, created, children);
            }).ToArray();
            // The report is built and size-checked before any native write, so an oversized report
            // fails with nothing modified.
            var modified = new ModifiedStructure(args.OperationId, "committed", false, changes, "not_guaranteed");
            SerializedCapacity357.Check(modified, 232L * 1024L, job.CheckCancellation);
            job.CheckCancellation();
            // From here on, any failure is reported as an unknown outcome.
            phase = "native_attribute_setters"; sourceUncertain = true;
            log.Write(job.Operation, job.OriginalRequestId, "nested_attribute_started", operationId: job.OperationId);
            foreach (Item item in plan.Items)
            {
                job.CheckCancellation();
                var value = (AttributeReference)transaction.GetObject(item.Attribute, OpenMode.ForWrite);
                CadBlockAttributeEditor.ApplyValue(value, item.Edit, db, transaction, job.CheckCancellation);
                // The attribute and its nested insertion are both flagged as graphically modified
                // after the value is applied.
                value.RecordGraphicsModified(true);
                ((BlockReference)transaction.GetObject(item.Block, OpenMode.ForWrite)).RecordGraphicsModified(true);
            }
            phase = "native_graphics_notification";
            // Every consumer insertion in the captured state is also flagged, because the nested
            // value appears in each of them.
            foreach (ObjectId id in plan.Before.References) { job.CheckCancellation(); ((BlockReference)transaction.GetObject(id, OpenMode.ForWrite)).RecordGraphicsModified(true); }
            phase = "native_readback";
            // Verifies inside the uncommitted transaction. A mismatch throws, and the catch
            // disposes the transaction without committing it.
            VerifySource();
            job.CheckCancellation();
            phase = "commit";
            // BeginCommit precedes the commitStarted flag and Commit. Setting transaction to null
            // afterwards stops the catch from disposing a committed transaction.
            job.BeginCommit();
            commitStarted = true;
            transaction.Commit();
            transaction.Dispose(); transaction = null;
            phase = "postcommit_readback";
            // Reads back in a fresh transaction after commit. A failure here is reported as an
            // unknown outcome because commitStarted is set.
            using (Transaction verification = db.TransactionManager.StartTransaction()) VerifySource(verification);
            var committed = Result.Ok(job.OriginalRequestId, modified, context, [.. warnings.Distinct(StringComparer.Ordinal)]);
            job.RecordCommit(committed);
            return committed;

            // Defaults to the operation's transaction. The recaptured and stripped state must
            // equal the invariant taken before the writes.
            void VerifySource(Transaction operationTransaction = null)
            {
                Transaction current = operationTransaction ?? transaction;
                Requested(plan, db, current, job.CheckCancellation);
                Need(invariant.GetRawText() == Invariant(Capture(plan.Before.Definition, db, current, job.CheckCancellation), plan.Items).GetRawText(),
                    "Shared attribute editing changed retained native members, sources, owners, consumer placement/defaults or other occurrence values.",
                    "NATIVE_BLOCK_ATTRIBUTE_MISMATCH");
            }
        }
        catch (Exception exception)
        {
            // If the job already holds a committed result, that result is returned instead of an
            // error.
            Result outcome = job.CommittedResult; if (outcome is not null) return outcome;
            Exception disposeFailure = null;
            try { transaction?.Dispose(); } catch (Exception error) { disposeFailure = error; }
            // Cancellation maps to CANCELLED, a DomainException keeps its own code, and anything
            // else becomes NESTED_ATTRIBUTE_FAILED.
            string actionable = exception is DomainException domain ? domain.Error.code : exception is OperationCanceledException ? "CANCELLED" : "NESTED_ATTRIBUTE_FAILED";
            // A source change detected during Resolve also counts as uncertain, even though no
            // setter ran.
            if (actionable == "NATIVE_BLOCK_ATTRIBUTE_SOURCE_CHANGED") sourceUncertain = true;
            bool uncertain = sourceUncertain || commitStarted || disposeFailure is not null;
            // An uncertain failure becomes WRITE_OUTCOME_UNKNOWN with state "unknown". Otherwise
            // the failure keeps its own code and message with "not_started". The details record
            // the phase, the commit flag and any cleanup exception type.
            return job.Error(uncertain ? "WRITE_OUTCOME_UNKNOWN" : actionable,
                uncertain ? "Native shared attribute editing started, source preservation changed or transaction cleanup failed; its complete outcome is unverified. Refresh the definition and actual insertions before dependent writes." : exception.Message,
                uncertain ? "unknown" : "not_started", context,
                new { code = actionable, phase, commit_started = commitStarted, reason = Reason(exception),
                    details = (exception as DomainException)?.Error.details, cleanup_exception = disposeFailure?.GetType().Name }) with
            { warnings = [.. warnings.Distinct(StringComparer.Ordinal)] };
        }
    }
}
