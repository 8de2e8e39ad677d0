/*
 * Helpers that sort CAD read errors and add rows to a list while recording each one in a shared
 * budget.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Multicad;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NanoCADBridge
{
    internal static class CadBodyDrawingDependencies
    {
        /// <summary>
        /// Domain errors with the two response-limit codes are excluded, so only those are not
        /// treated as unreadable like unsupported, unimplemented or Teigha runtime failures.
        /// </summary>
        private static bool Unreadable(System.Exception error) => error is NotSupportedException or NotImplementedException or global::Teigha.Runtime.Exception || (error is NanoCAD.Contracts.DomainException typed && typed.Error.code is not ("RESPONSE_LIMIT_EXCEEDED" or "RESPONSE_TOO_LARGE"));
        /// <summary>
        /// The row goes into the budget before the list.
        /// </summary>
        private static void AddRow(List<object> list, object row, ref RowBudget state) { state.budget.Add(row); list.Add(row); }

        private sealed record ViewMatch(string view_handle, string source_scope);
        private struct RowBudget { public NanoCAD.Contracts.SerializedCapacity357 budget; }
    }
}
