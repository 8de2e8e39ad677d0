/*
 * Reads the native Field objects bound to a table's formula cells and checks that a table edit
 * kept their bindings and metadata consistent. Bindings walks each single-content cell and passes
 * its Field id through a Reader. The Reader requires a formula cell with an exact local Field,
 * caches one observation per id and may open its own transaction. Verify turns the before and
 * after metadata into comparable form, can reconcile retained carrier storage, and runs the MText
 * carrier and contract checks against the selected formula handles. Failures are DomainExceptions
 * raised through Need.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

static class CadTableFormulaField358
{
    internal const string Warning = "TABLE_FORMULA_FIELD_OBSERVATION: A native formula may use an actual local Field. Its cell formula flag/expression, identity, actual owner path and readable code/evaluator/format/options are observed and guarded. TableContent requires actual Table ownership and matching cell Field bindings. A layout MText carrier requires the Table's actual exclusive anonymous block, member/owner identity and matching MText.GetField()/cell FieldId; that block is not Table-owned. Its generated text cache may reflow; stored Table cells and unrelated carrier metadata remain guarded. Private Field data and internal child-field state have no complete public inventory and are not claimed complete; no external evaluator/value is substituted. Inspect the native schedule.";
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets the compiler treat the condition as true after a
    /// call, and the code defaults to UNSUPPORTED_TABLE_CONTENT.
    /// </summary>
    static void Need([DoesNotReturnIf(false)] bool value, string message, string code = "UNSUPPORTED_TABLE_CONTENT") { if (!value) throw new NanoCAD.Contracts.DomainException(code, message, false); }
    /// <summary>
    /// Rejects null, invalid, erased and effectively erased ids before returning the normalized
    /// handle string.
    /// </summary>
    static string Id(Teigha.DatabaseServices.ObjectId id)
    {
        Need(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased, "Native formula Field identity is unavailable.");
        return NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString());
    }

    internal static Dictionary<Teigha.DatabaseServices.ObjectId, JsonElement> Bindings(Teigha.DatabaseServices.Table table, Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        // The caller's transaction is passed in, so the reader neither starts nor disposes one
        // here.
        using var reader = new Reader(table, cancel, tr);
        var result = new Dictionary<Teigha.DatabaseServices.ObjectId, JsonElement>();
        for (var row = 0; row < table.Rows.Count; row++) for (var column = 0; column < table.Columns.Count; column++)
        {
            cancel();
            // Only cells with exactly one content item are inspected, only content 0's Field is
            // read, and cells without a Field id are skipped.
            if (table.Cells[row, column].Contents.Count != 1) continue;
            var content = table.Cells[row, column].Contents[0];
            var id = table.GetFieldId(row, column, 0);
            if (id.IsNull) continue;
            var field = reader.Read(id, content.HasFormula, table.GetFormula(row, column, 0), table.GetContentTypes(row, column, 0), row, column);
            // Read returns null only for a null id, which was excluded above.
            Need(field is not null, "Formula Field observation is unavailable.", "OBJECT_READ_FAILED");
            result[id] = NanoCAD.Contracts.Wire.Element(field);
        }
        return result;
    }

    internal static JsonElement Owned(Teigha.DatabaseServices.Table table, Teigha.DatabaseServices.Transaction tr, Action cancel, IReadOnlyDictionary<Teigha.DatabaseServices.ObjectId, JsonElement> fields) => CadTableFormulaOwnership360.Capture(table, tr, cancel, fields);

    /// <summary>
    /// Maps cells to the distinct handles of their recorded formula Fields and drops cells that
    /// have none. The index is row-major and overflow-checked, so row 1, column 2 of a 4-column
    /// table reads Values[6].
    /// </summary>
    internal static string[] Selected(CadTableEditingReader.Snapshot snapshot, IEnumerable<(int Row, int Column)> cells) => cells.Select(cell => snapshot.Values[checked(cell.Row * snapshot.Columns + cell.Column)]?.native_formula_field?.handle).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();

    internal static CadTableEditingReader.Snapshot Verify(JsonElement before, JsonElement after, CadTableEditingReader.Snapshot old, CadTableEditingReader.Snapshot current, IEnumerable<(int Row, int Column)> selectedBefore, IEnumerable<(int Row, int Column)> selectedAfter, Action cancel, List<string>? retainedCarrierWarnings = null, IReadOnlyList<CadTableFormulaStructuralBindings.Slot>? fieldPlan = null, Func<string, object?>? readReactor = null)
    {
        var oldSelection = Selected(old, selectedBefore);
        var currentSelection = Selected(current, selectedAfter);
        var comparableBefore = CadTableFormulaMetadata360.Comparable(before, old, cancel);
        var comparableAfter = CadTableFormulaMetadata360.Comparable(after, current, cancel);
        // retained starts as the old snapshot and is replaced only when retained carrier storage
        // is compared.
        var retained = old;
        try
        {
            if (retainedCarrierWarnings is not null)
            {
                (comparableAfter, retained) = CadTableRetainedFieldStorage.Compare(comparableBefore, comparableAfter, old, retainedCarrierWarnings, cancel, fieldPlan);
            }
            // With carrier warnings and no field plan, the MText carrier check compares the
            // comparable forms built above; otherwise it sees the raw metadata.
            var carrierContentTransitionAccepted = retainedCarrierWarnings is not null && fieldPlan is null;
            CadTableFormulaMTextMetadata362.Verify(carrierContentTransitionAccepted ? comparableBefore : before, carrierContentTransitionAccepted ? comparableAfter : after, old, current, oldSelection, currentSelection, cancel);
            // The contract check runs on the comparable metadata with carrier entries removed.
            NanoCAD.Contracts.NativeTableFormulaMetadata358.Verify(CadTableFormulaMTextMetadata362.WithoutCarriers(comparableBefore), CadTableFormulaMTextMetadata362.WithoutCarriers(comparableAfter), oldSelection, currentSelection, cancel);
        }
        catch (NanoCAD.Contracts.DomainException ex) when (fieldPlan is not null && ex.Error.code == "NATIVE_TABLE_MISMATCH")
        {
            // With a field plan, a mismatch is thrown again with the same code and message plus
            // structural binding diagnostics, and other errors pass through unchanged.
            throw new NanoCAD.Contracts.DomainException(ex.Error.code, ex.Error.message, false, CadTableFormulaStructuralBindings.Diagnostics(before, after, fieldPlan, ex, cancel, readReactor));
        }
        return retained;
    }

    /// <summary>
    /// Caches one observation per Field id for a single table, so a repeated read returns the same
    /// object and the budget sees each Field once.
    /// </summary>
    internal sealed class Reader : IDisposable
    {
        readonly Teigha.DatabaseServices.Table table;
        readonly Action cancel;
        Teigha.DatabaseServices.Transaction? transaction;
        /// <summary>
        /// The transaction is owned only when none was supplied, and one may be started lazily on
        /// the first Field read.
        /// </summary>
        readonly bool ownsTransaction;
        readonly ModelInventoryBudget budget;
        readonly Dictionary<Teigha.DatabaseServices.ObjectId, NanoCAD.Contracts.NativeTableFormulaFieldRead358> fields = [];
        internal Reader(Teigha.DatabaseServices.Table table, Action cancel, Teigha.DatabaseServices.Transaction? transaction = null) { this.table = table; this.cancel = cancel; this.transaction = transaction; ownsTransaction = transaction == null; budget = new(cancel); }
        internal NanoCAD.Contracts.NativeTableFormulaFieldRead358? Read(Teigha.DatabaseServices.ObjectId id, bool nativeFormula, string? expression, Teigha.DatabaseServices.CellContentTypes contentType, int row, int column)
        {
            cancel();
            // A cell is admitted either as an empty Value cell with no Field, or as a flagged
            // formula with a non-blank expression whose content type is Value or Field.
            var empty = contentType == Teigha.DatabaseServices.CellContentTypes.Value && id.IsNull;
            var formula = nativeFormula && !string.IsNullOrWhiteSpace(expression) && contentType is Teigha.DatabaseServices.CellContentTypes.Value or Teigha.DatabaseServices.CellContentTypes.Field;
            Need(empty || formula, "Field/block cell content is not a proved native same-table formula; its owning content adapter is required.");
            // A null id yields null for a Value cell and fails as unreadable for a Field cell.
            if (id.IsNull)
            {
                Need(contentType != Teigha.DatabaseServices.CellContentTypes.Field, "Native Field cell has no readable native Field identity.", "OBJECT_READ_FAILED");
                return null;
            }
            Need(formula, "An external/non-formula Field cannot be admitted as a table formula.");
            Need(!table.ObjectId.IsNull && table.Database != null, "Native formula Field observation requires its resident Table.", "OUT_OF_SCOPE");
            Id(id);
            // The identity check runs before the cache lookup, so a cached id that has since been
            // erased is still rejected.
            if (fields.TryGetValue(id, out var existing)) return existing;
            transaction ??= table.Database.TransactionManager.StartTransaction();
            var raw = transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
            // Only the exact Field runtime type is accepted, and the next check requires it to be
            // in the table's database with an owner.
            Need(raw.GetType() == typeof(Teigha.DatabaseServices.Field) && raw is Teigha.DatabaseServices.Field, "Native formula reference is not an exact local Field.");
            var field = (Teigha.DatabaseServices.Field)raw;
            Need(field.Database == table.Database && !field.OwnerId.IsNull, "Native formula Field has no actual local ownership.", "OUT_OF_SCOPE");
            // Records the normalized Field and owner handles, the runtime type, the default and
            // the flagged field codes, the evaluator, the format and the options, with child state
            // marked as unobserved.
            var product = new NanoCAD.Contracts.NativeTableFormulaFieldRead358(Id(field.ObjectId), Id(field.OwnerId), field.GetType().FullName!, field.GetFieldCode(), field.GetFieldCode(Teigha.DatabaseServices.FieldCodeFlags.FieldCode | Teigha.DatabaseServices.FieldCodeFlags.ObjectReference | Teigha.DatabaseServices.FieldCodeFlags.PreserveFields), field.EvaluatorId, field.Format, field.EvaluationOption.ToString(), field.FilingOption.ToString(), field.IsTextField, field.HasFields, false, "actual_native_cell_formula_binding_and_readable_field_definition; private_child_state_unobserved");
            budget.Add(product);
            fields.Add(id, product);
            return product;
        }
        internal CadTableFieldCache365.Sample Cache(Teigha.DatabaseServices.ObjectId id, string formula)
        {
            // A cache sample is allowed only for a Field that this reader has already observed,
            // which also ensures that a transaction exists.
            Need(transaction != null && fields.ContainsKey(id), "Observe the actual formula Field binding/definition before its existing cache.", "OBJECT_READ_FAILED");
            return CadTableFieldCache365.Read(table, id, transaction, cancel, formula);
        }
        internal void ValidateRoot()
        {
            cancel();
            // With no formula Field observed, the table must have no Fields at all. Otherwise the
            // cached observations are passed as JSON to the ownership capture.
            if (fields.Count == 0) { Need(!table.HasFields, "Field-bearing native tables without proved cell formulas require their owning content adapter."); return; }
            Need(transaction != null, "Native formula observation has no actual transaction.", "OBJECT_READ_FAILED");
            CadTableFormulaField358.Owned(table, transaction, cancel, fields.ToDictionary(pair => pair.Key, pair => (JsonElement)NanoCAD.Contracts.Wire.Element(pair.Value)));
        }
        /// <summary>
        /// Disposes only an owned transaction and wraps any failure in CleanupFailure, keeping the
        /// original as the inner exception.
        /// </summary>
        public void Dispose() { try { if (ownsTransaction) transaction?.Dispose(); } catch (Exception e) { throw new CleanupFailure(e); } }
    }
    internal sealed class CleanupFailure(Exception error) : InvalidOperationException("Native formula Field read transaction cleanup failed.", error);
}
