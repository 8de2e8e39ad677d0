/*
 * Checks that native table cell Fields still hold the formula each cell records, and after a cell
 * write it re-evaluates the formula Fields whose inputs changed. WithExpression accepts either a
 * bare AcExpr Field or a text Field that wraps exactly one such Field, using WithField and
 * AcExprMatches for the structural and expression checks. AfterWrite uses WithExpression to
 * collect accepted formula cells and orders them so a formula is evaluated only after the formulas
 * it reads. It reads the table again only when at least one Field was evaluated.
 */
using System.Diagnostics.CodeAnalysis;
using Teigha.Runtime;

namespace NanoCADBridge;

static class CadTableFormulaEvaluation
{
    internal static bool WithExpression(Teigha.DatabaseServices.Field root, string formula, Action<Teigha.DatabaseServices.Field> action, Action cancel)
    {
        // A text Field is accepted only as a wrapper: its own code must be a prefixed AcExpr that
        // matches the formula, and its single child must then pass the full Field check.
        var evaluated = root.IsTextField;
        // An unsupported-formula error raised by the expression comparison becomes a plain false,
        // so the cell is treated as not matching.
        try
        {
            if (!evaluated) return WithField(root, formula, action, cancel);
            if (root.EvaluatorId != "_text" || !AcExprMatches(root, false, formula, cancel)) return false;
            var children = root.GetChildren();
            // The children are disposed in the finally block whether or not the check passes, and
            // a count other than one or a null slot rejects the wrapper.
            try { return children.Length == 1 && children[0] != null && WithField(children[0], formula, action, cancel); }
            finally { foreach (var child in children) child?.Dispose(); }
        }
        catch (NanoCAD.Contracts.DomainException e) when (e.Error.code == "UNSUPPORTED_TABLE_FORMULA") { return false; }
    }

    /// <summary>
    /// Strips a leading \AcExpr prefix (eight characters including the trailing space, in any case)
    /// before comparing meanings. Code without the prefix is compared as it stands only when bare
    /// expressions are allowed, so the wrapper path requires the prefix and WithField does not.
    /// </summary>
    static bool AcExprMatches(Teigha.DatabaseServices.Field field, bool allowBareExpression, string formula, Action cancel)
    {
        var code = field.GetFieldCode();
        if (code.StartsWith("\\AcExpr ", StringComparison.OrdinalIgnoreCase)) code = code[8..];
        else if (!allowBareExpression) return false;
        return NanoCAD.Contracts.NativeTableFormula343.SameMeaning(formula, code, cancel);
    }

    static bool WithField(Teigha.DatabaseServices.Field field, string formula, Action<Teigha.DatabaseServices.Field> action, Action cancel)
    {
        // Requires the exact Field runtime type rather than a subclass, the AcExpr evaluator in
        // any case, and a matching expression.
        if (field.GetType() != typeof(Teigha.DatabaseServices.Field) || !string.Equals(field.EvaluatorId, "AcExpr", StringComparison.OrdinalIgnoreCase) || !AcExprMatches(field, true, formula, cancel)) return false;
        var children = field.GetChildren();
        // A formula Field must be a leaf, and the action runs on that leaf only after every check
        // has passed.
        try { if (children.Length != 0) return false; action(field); return true; }
        finally { foreach (var child in children) child?.Dispose(); }
    }

    internal static CadTableEditingReader.Snapshot AfterWrite(Teigha.DatabaseServices.Table table, Teigha.DatabaseServices.Transaction transaction, CadTableEditingReader.Snapshot layout, IEnumerable<(int Row, int Column)> changed, List<string> warnings, Action cancel)
    {
        // When no cell records a native formula Field, there is nothing to re-evaluate and the
        // same snapshot comes back.
        if (!layout.Values.Any(static value => value?.native_formula_field is not null)) return layout;

        var changedCells = changed.Select(static cell => new NanoCAD.Contracts.TableFormulaReference343(cell.Row, cell.Column)).ToHashSet();
        var authored = new Dictionary<NanoCAD.Contracts.TableFormulaReference343, (Teigha.DatabaseServices.Field Field, NanoCAD.Contracts.TableFormulaReference343[] References)>();
        var modelBudget = new ModelInventoryBudget(cancel);
        for (var index = 0; index < layout.Values.Length; index++)
        {
            cancel();
            var cell = layout.Cells[index];
            var reference = new NanoCAD.Contracts.TableFormulaReference343(cell.row, cell.column);
            var value = layout.Values[index];
            if (value?.formula is null || value.native_formula_field is null) continue;
            try
            {
                var parsed = NanoCAD.Contracts.NativeTableFormula343.Inspect(value.formula, cancel);
                var expanded = NanoCAD.Contracts.NativeTableFormula350.Expand(parsed, layout.Rows, layout.Columns, cancel);
                var id = table.GetFieldId(cell.row, cell.column, 0);
                // The live Field at content 0 must carry the same normalized handle that the
                // snapshot recorded; otherwise the snapshot is stale for this cell and the cell is
                // skipped.
                if (id.IsNull || NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString()) != value.native_formula_field.handle) continue;
                var field = (Teigha.DatabaseServices.Field)transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
                // The no-op action makes this a yes/no match only, and the outer Field (wrapper or
                // leaf) is the one stored for evaluation.
                if (!WithExpression(field, value.formula, _ => { }, cancel)) continue;
                modelBudget.Add(new { reference, expanded.References });
                authored.Add(reference, (field, expanded.References));
            }
            // Grammar/future-feature outcomes are resolution states, and a stale
            // or non-evaluable cached handle is a retained observation rather than
            // permission to abort a committed cell edit.
            catch (NanoCAD.Contracts.DomainException ex) when (ex.Error.code is "UNSUPPORTED_TABLE_FORMULA" or "CELL_OUT_OF_RANGE") { continue; }
            catch (Teigha.Runtime.Exception ex) when (ex.ErrorStatus == Teigha.Runtime.ErrorStatus.InvalidInput) { continue; }
        }

        var changedAny = false;
        var dependents = new Dictionary<NanoCAD.Contracts.TableFormulaReference343, List<NanoCAD.Contracts.TableFormulaReference343>>();
        var pending = new Dictionary<NanoCAD.Contracts.TableFormulaReference343, int>();
        var ready = new Queue<NanoCAD.Contracts.TableFormulaReference343>();
        // pending counts, for each formula cell, how many accepted formula cells it reads, and
        // dependents maps each read cell to the formulas that read it.
        foreach (var (reference, item) in authored)
        {
            cancel();
            var references = 0;
            foreach (var target in item.References)
            {
                cancel();
                // Only references to cells that hold an accepted formula become graph edges; constant
                // inputs and skipped formulas do not delay evaluation. The index is row-major, so
                // row 2, column 3 in a 5-column table is 13.
                if (layout.Values[target.Row * layout.Columns + target.Column]?.formula is null || !authored.ContainsKey(target)) continue;
                references++;
                if (!dependents.TryGetValue(target, out var list)) dependents.Add(target, list = []);
                list.Add(reference);
            }
            pending.Add(reference, references);
            if (references == 0) ready.Enqueue(reference);
        }
        // A cell is dequeued only after every formula cell it reads has been handled, so upstream
        // Fields are evaluated first. Cells in a reference cycle never reach zero and are not
        // visited.
        while (ready.TryDequeue(out var reference))
        {
            cancel();
            var (field, references) = authored[reference];
            // A cell is evaluated when it was written itself or when it reads a cell in
            // changedCells, and adding it to the set here passes the change on. Example: if A1 is
            // written, B1 = A1+1 and C1 = B1*2, then B1 is evaluated and after it C1, because B1
            // is now in the set.
            if (changedCells.Contains(reference) || references.Any(changedCells.Contains))
            {
                // The freshly authored Field has no computed value until the
                // Field engine evaluates it.
                changedCells.Add(reference);
                changedAny = true;
                try
                {
                    var target = (Teigha.DatabaseServices.Field)transaction.GetObject(field.ObjectId, Teigha.DatabaseServices.OpenMode.ForWrite);
                    target.Evaluate(32, table.Database);
                    cancel();
                    var status = target.EvaluationStatus;
                    // A non-success status becomes a warning rather than an error, and the loop
                    // moves on to the next ready cell.
                    if (status.Status != Teigha.DatabaseServices.FieldEvaluationStatus.Success)
                    {
                        warnings.Add($"TABLE_FORMULA_EVALUATION_UNVERIFIED: {NanoCAD.Contracts.NativeTableFormula343.CellName(reference)} native Field.Evaluate returned {status.Status} ({status.ErrorCode}).");
                        continue;
                    }
                }
                catch (Teigha.Runtime.Exception ex) when (ex.ErrorStatus == Teigha.Runtime.ErrorStatus.InvalidInput)
                {
                    warnings.Add($"TABLE_FORMULA_EVALUATION_UNVERIFIED: {NanoCAD.Contracts.NativeTableFormula343.CellName(reference)} native Field.Evaluate returned {ex.ErrorStatus}.");
                    continue;
                }
            }
            if (!dependents.TryGetValue(reference, out var affected)) continue;
            foreach (var dependent in affected)
            {
                cancel();
                if (--pending[dependent] == 0) ready.Enqueue(dependent);
            }
        }
        // The returned snapshot carries the newly computed values only when some Field was
        // evaluated.
        return changedAny ? CadTableFormulaEditor343.Read(table, cancel) : layout;
    }
}
