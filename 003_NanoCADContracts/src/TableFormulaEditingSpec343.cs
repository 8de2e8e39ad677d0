/*
 * Parses, compares and normalizes native table formula text, checks a cell-reference graph for
 * cycles, and renders zero-based cell indexes as A1 names. Formula checking is delegated to
 * NativeTableFormula350, and SameMeaning and NativeExpression both route through Inspect, so they
 * share one grammar. RequireAcyclic runs a depth-first search with an explicit stack and a
 * three-colour state map. It also charges the serialized size of every visited node against a
 * fixed byte budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Replaces selected native Table formula anchors.</summary>
public sealed record TableFormulaEditingSpec343(
    string[] Targets,
    string TableToken,
    TableFormulaCellEdit343[] Cells,
    string Kind = "set_table_cell_formula") : EditSpec(Kind, Targets);

/// <summary>Canonical form of one native formula with its direct, aggregate-only and range references.</summary>
public sealed record TableFormulaSyntax343(
    string Canonical,
    TableFormulaReference343[] References,
    TableFormulaReference343[]? AggregateOnlyReferences = null,
    TableFormulaRangeReference350[]? Ranges = null);

public static class NativeTableFormula343
{
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes, compared against the running total of serialized node
    /// entries in RequireAcyclic.
    /// </summary>
    private const int PublishedJsonBudgetBytes = 8 * 1024 * 1024;

    private static DomainException Invalid(string message) =>
        new("UNSUPPORTED_TABLE_FORMULA", message, false);
    private static bool AsciiLetter(char value) =>
        value is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z');
    private static bool AsciiDigit(char value) =>
        value is >= '0' and <= '9';

    /// <summary>Inspect one native Table formula through the committed formula grammar/compiler.</summary>
    public static TableFormulaSyntax343 Inspect(string formula, Action? cancel = null) =>
        NativeTableFormula350.Inspect(formula, cancel);

    /// <summary>Return true when a requested replacement has the same canonical semantics as a stored formula.</summary>
    public static bool SameMeaning(string requested, string stored, Action? cancel = null)
    {
        // Ordinally identical strings return true without parsing, so identical text counts as the
        // same meaning before the grammar ever sees it.
        if (string.Equals(requested, stored, StringComparison.Ordinal))
            return true;
        // Otherwise both sides are inspected and only their canonical forms are compared, so
        // differently spelled formulas with the same canonical form match.
        return Inspect(requested, cancel).Canonical == Inspect(stored, cancel).Canonical;
    }

    /// <summary>Return the exact native formula text, only adding the leading marker when omitted.</summary>
    public static string NativeExpression(string formula, Action? cancel = null)
    {
        // The syntax result is discarded; the call is made only for its checking of the formula.
        Inspect(formula, cancel);
        // Only space characters are trimmed, not tabs or newlines; for example "  A1+B1 " becomes
        // "=A1+B1", while "=A1" is returned unchanged.
        var value = formula.Trim(' ');
        cancel?.Invoke();
        return value.StartsWith('=') ? value : "=" + value;
    }

    /// <summary>Iterative cycle check over the closed reference graph within the published JSON byte budget.</summary>
    public static void RequireAcyclic(
        IReadOnlyDictionary<TableFormulaReference343, TableFormulaReference343[]> graph,
        IEnumerable<TableFormulaReference343> roots,
        Action? cancel = null)
    {
        // Missing key means unvisited, 1 means on the current search path, 2 means fully explored.
        var state = new Dictionary<TableFormulaReference343, byte>();
        // Each frame holds a node and the index of the next dependency to follow; the node is
        // re-pushed with edge + 1 before its child, so it resumes after the child finishes.
        var stack = new Stack<(TableFormulaReference343 Node, int Edge)>();
        long jsonBytes = 0;
        foreach (var root in roots)
        {
            cancel?.Invoke();
            if (state.TryGetValue(root, out var rootState) && rootState == 2)
                continue;
            stack.Push((root, 0));
            while (stack.Count > 0)
            {
                cancel?.Invoke();
                var (node, edge) = stack.Pop();
                // Every reached node, including leaves, must be a key in the graph, even if it
                // maps to an empty array.
                if (!graph.TryGetValue(node, out var dependencies))
                    throw Invalid("Native formula reference closure is unavailable.");
                if (edge == 0)
                {
                    state[node] = 1;
                    // Bytes are charged once per node, on its first visit (edge 0), because
                    // finished nodes are never pushed again.
                    jsonBytes += JsonSerializer.SerializeToUtf8Bytes(
                        new { node, dependencies }).Length;
                    if (jsonBytes > PublishedJsonBudgetBytes)
                        throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native formula dependency graph exceeds the actual8MiB snapshot budget.", false);
                }
                if (edge == dependencies.Length)
                {
                    state[node] = 2;
                    continue;
                }
                stack.Push((node, edge + 1));
                var next = dependencies[edge];
                if (state.TryGetValue(next, out var nextState))
                {
                    // Reaching a node still on the current path is a back edge; for example A→B→A
                    // finds A in state 1 and throws.
                    if (nextState == 1) throw new DomainException("TABLE_FORMULA_CYCLE", "Selected native formulas form a local cell-reference cycle.", false);
                    if (nextState == 2) continue;
                }
                stack.Push((next, 0));
            }
        }
    }

    /// <summary>Render a native zero-based cell index as its A1-style reference.</summary>
    public static string CellName(TableFormulaReference343 cell)
    {
        // For example column 0 gives "A", 25 gives "Z", 27 gives "AB", and row 0 gives "1". Long
        // arithmetic keeps Column + 1 and Row + 1 from overflowing at int.MaxValue.
        if (cell.Row < 0 || cell.Column < 0) throw Invalid("Native cell index is negative.");
        var column = (long)cell.Column + 1;
        var letters = new System.Text.StringBuilder();
        for (; column > 0; column /= 26)
        {
            // Decrementing before taking the remainder makes the base-26 digits bijective; for
            // column 27, 28 → 27 gives 'B', then 1 → 0 gives 'A'.
            column--;
            letters.Insert(0, (char)('A' + column % 26));
        }
        return letters.Append(cell.Row + 1L).ToString();
    }
}
