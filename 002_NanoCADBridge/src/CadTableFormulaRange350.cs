/*
 * Turns one native formula range request into per-cell formula edits on an existing Table. First
 * it checks the operation shape, the exact Table type, the owning space, the table token and the
 * range bounds. When relative references are requested, the formula is shifted by each cell's
 * offset from the range origin. The request is then returned as a single cell-by-cell editing
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
namespace NanoCADBridge
{
    internal static class CadTableFormulaRange350
    {
        /// <summary>
        /// True if any operation is a range spec. Expand then rejects mixing it with other
        /// operations.
        /// </summary>
        internal static bool Handles(ModifyArguments args) =>
            args.Operations.Any(edit => edit is TableFormulaRangeSpec350);
        internal static ModifyArguments Expand(
            ModifyArguments args, DocumentState state, Transaction tr, Action cancel)
        {
            if (args.Operations.Length != 1 ||
                args.Operations[0] is not TableFormulaRangeSpec350 range)
                throw new DomainException("INVALID_OPERATION_ORDER",
                    "Use one native formula range operation.");
            var database = state.Document.Database;
            // Single throws unless the range names exactly one handle.
            var objectId = CadStructureWriter.Find(database, range.Handles.Single());
            // The exact type comparison rejects objects derived from Table. The owner check ties
            // the table to the requested write space.
            if (tr.GetObject(objectId, OpenMode.ForRead) is not Table table ||
                table.GetType() != typeof(Table) ||
                table.OwnerId != CadWriteSpace.Resolve(database, tr, args.TargetSpace))
                throw new DomainException("OUT_OF_SCOPE",
                    "Select an exact existing Table in the requested ordinary space.");
            var snapshot = CadTableFormulaEditor343.Read(table, cancel);
            // The token is checked against the same snapshot whose row and column counts bound the
            // range below.
            CadTableToken349.Require(table, snapshot, range.TableToken, range.Operation, cancel);
            if (range.LastRow >= snapshot.Rows || range.LastColumn >= snapshot.Columns)
                throw new DomainException("CELL_OUT_OF_RANGE",
                    "Formula destination rectangle is outside this exact Table.");
            var cells = new List<TableFormulaCellEdit343>();
            var budget = new ModelInventoryBudget(cancel);
            // Cells are generated row by row. For example, rows 2–3 by columns 1–2 yields (2,1),
            // (2,2), (3,1) and (3,2). With relative references, cell (3,2) gets the formula
            // shifted by one row and one column.
            for (long row = range.FirstRow; row <= range.LastRow; row++)
                for (long column = range.FirstColumn; column <= range.LastColumn; column++)
                {
                    cancel();
                    var formula = range.RelativeReferences
                        ? NativeTableFormula350.Shift(
                            range.Formula, (int)row - range.FirstRow,
                            (int)column - range.FirstColumn, cancel)
                        : range.Formula;
                    var edit = new TableFormulaCellEdit343(
                        (int)row, (int)column, formula,
                        range.UnitType, range.DataFormat);
                    // Each edit is registered with the budget before being kept, so the
                    // cancel-aware budget sees every generated cell.
                    budget.Add(edit);
                    cells.Add(edit);
                }
            // Other arguments are preserved. Only the operation list is replaced, with the same
            // handles, token and operation carried over.
            return args with
            {
                Operations = new EditSpec[]
                {
                    new TableFormulaEditingSpec343(
                        range.Handles, range.TableToken, cells.ToArray(), range.Operation)
                }
            };
        }
    }
}
