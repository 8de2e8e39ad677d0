/*
 * Checks that a native table edit left the table's row and column structure intact and reports
 * whether row heights or column widths moved. VerifyTopology compares before and after snapshots,
 * throwing NATIVE_TABLE_MISMATCH when counts change and returning true when only sizes differ.
 * Diagnostics builds the layout details attached to such errors, and WithDiagnostics adds them to
 * an error that has none. The cancel callback runs before and between steps throughout.
 */
using System;
using System.Linq;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Text.Json;

namespace NanoCADBridge;

internal static class CadTableNativeLayout356
{
    internal const string Warning = "TABLE_NATIVE_LAYOUT_REFLOWED: Native scalar/style layout changed observed row heights or column widths. Read current geometry.row_heights/column_widths and inspect readability/spacing; topology, stored raw values/types/units/formulas, merge/protection, explicit appearance, identity/owner and requested style remain checked. Explicit resize requests retain their own size verification.";
    internal static object Describe() => new {
        scope = "native_scalar_formula_style_layout_observed_separately_from_stored_content",
        operations = new[] { "set_table_cell_value", "set_table_cell_formula", "set_table_style" },
        native_size_reflow = "observed_with_warning; no promised_fixed_row_column_sizes_for_content_or_style_edit",
        size_observation = "geometry.row_heights and geometry.column_widths",
        explicit_resize = "requested_physical_sizes_verified_by_resize_table"
    };
    /// <summary>
    /// Returns false only when every size pair compares equal under TableSizeVerification.Equal;
    /// counts and array lengths are checked first, so Zip never silently drops trailing sizes.
    /// </summary>
    internal static bool VerifyTopology(CadTableEditingReader.Snapshot before, CadTableEditingReader.Snapshot after, Action cancel)
    {
        cancel();
        if (before.Rows != after.Rows || before.Columns != after.Columns || before.RowHeights.Length != after.RowHeights.Length || before.ColumnWidths.Length != after.ColumnWidths.Length) throw new DomainException("NATIVE_TABLE_MISMATCH", "Native scalar/style editing changed row/column topology.", false, Diagnostics(before, after, cancel));
        var rows = before.RowHeights.Zip(after.RowHeights).Any(pair => !TableSizeVerification.Equal(pair.First, pair.Second));
        var columns = before.ColumnWidths.Zip(after.ColumnWidths).Any(pair => !TableSizeVerification.Equal(pair.First, pair.Second));
        return rows || columns;
    }
    internal static object Diagnostics(CadTableEditingReader.Snapshot before, CadTableEditingReader.Snapshot after, Action cancel)
    {
        string Hash(double[] values) { cancel(); var d = JsonSerializer.SerializeToUtf8Bytes(values, Wire.Json); cancel(); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(d)); }
        cancel(); var b = new { confirmation = "completed_managed_native_table_layout_snapshots_only", before = new { before.Rows, before.Columns, before.RowHeights, before.ColumnWidths }, after = new { after.Rows, after.Columns, after.RowHeights, after.ColumnWidths } };
        var encoded = JsonSerializer.SerializeToUtf8Bytes(b, Wire.Json); cancel();
        // Full arrays are kept when their JSON fits 8192 bytes, so a 9000-byte encoding falls back
        // to a SHA-256 hex of each array's own JSON, letting equal arrays still show matching
        // fingerprints.
        return encoded.Length <= 8192 ? b : new { confirmation = "completed_managed_layout_array_fingerprints; full_arrays_exceed_failure_detail_byte_budget", before = new { before.Rows, before.Columns, rows_sha256 = Hash(before.RowHeights), columns_sha256 = Hash(before.ColumnWidths) }, after = new { after.Rows, after.Columns, rows_sha256 = Hash(after.RowHeights), columns_sha256 = Hash(after.ColumnWidths) } };
    }
    /// <summary>
    /// Existing details are kept; only an error without details is rebuilt with the same code,
    /// message and retryable flag plus layout diagnostics.
    /// </summary>
    internal static DomainException WithDiagnostics(DomainException error, CadTableEditingReader.Snapshot before, CadTableEditingReader.Snapshot after, Action cancel)
        => error.Error.details == null ? new DomainException(error.Error.code, error.Error.message, error.Error.retryable, Diagnostics(before, after, cancel)) : error;
}
