/*
 * Shrinks a Result until a caller-supplied measure says it fits a size budget. If the original
 * fits, it is returned unchanged. Otherwise a read without a receipt becomes a
 * RESPONSE_LIMIT_EXCEEDED failure. A write, or a get_operation_result lookup, is rebuilt as a
 * compact response: it carries a WriteReceipt432 with the derived status, outcome, next action and
 * result locator. That compact form is tried in a full shape, then a small shape, and finally with
 * paged warnings, where a binary search keeps the longest prefix of the non-mass warnings that
 * still fits.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Only Assemble below builds this receipt. It always sets details_omitted to true, and
/// returned_warning_count is the length of the warnings actually attached.
/// </summary>
public sealed record WriteReceipt432(
    string operation, string operation_id, string status, string outcome, bool details_omitted,
    ReadContext? historical_context, string? original_error_code, int original_warning_count,
    int returned_warning_count, bool warnings_complete, OperationResultLocator432? lookup,
    string next_action, string detail);

public static class WriteResponseBudget432
{
    public const string SplitMassGuidance =
        "After slicing or separating a solid, nanoCAD 26 may report the original solid's volume and " +
        "centroid for a piece, even after reopening the DWG. Continue modeling with the resulting " +
        "pieces. Verify these values independently if the task requires them.";
    /// <summary>
    /// Starts with an uppercase code before the colon, like the other warnings. During paging this
    /// text is always kept and is never reduced to a code summary.
    /// </summary>
    public const string MassWarning = "NATIVE_MASS_PROPERTIES_MAY_BE_STALE: " + SplitMassGuidance;
    /// <summary>
    /// Added as the last of the always-kept warnings whenever warnings have to be paged.
    /// </summary>
    public const string PagedWarning =
        "RESPONSE_DETAILS_PAGED: Preserve this recorded outcome and operation_id. Full returned references " +
        "and original warning text are available through get_operation_result in this bridge lifetime. Do " +
        "not infer rollback, atomicity or permission to repeat a write from omitted details.";

    /// <summary>
    /// Reads one named member from a JSON object, from an IDictionary key or from a public,
    /// non-indexed instance property, and returns null when it is missing. A JsonElement that is
    /// not an object, such as an array, yields null. A found JSON property is cloned so it stays
    /// valid apart from its source document.
    /// </summary>
    static object? Field(object? value, string name)
    {
        if (value is JsonElement element)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var field)
                ? field.Clone()
                : null;
        }
        if (value is null)
        {
            return null;
        }
        if (value is IDictionary dictionary)
        {
            return dictionary.Contains(name) ? dictionary[name] : null;
        }
        var property = value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        return property is not null && property.GetIndexParameters().Length == 0 ? property.GetValue(value) : null;
    }

    /// <summary>
    /// Accepts either a CLR string or a JSON string element. Numbers, booleans and other values
    /// give null.
    /// </summary>
    static string? Text(object? value) =>
        value is string text ? text : value is JsonElement element && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    static string? TextField(object? value, string name) => Text(Field(value, name));
    /// <summary>
    /// Counts only a non-empty JSON array or a non-empty CLR array.
    /// </summary>
    static bool NonemptyArray(object? value, string name)
    {
        value = Field(value, name);
        if (value is JsonElement element)
        {
            return element.ValueKind == JsonValueKind.Array && element.GetArrayLength() != 0;
        }
        return value is Array array && array.Length != 0;
    }

    /// <summary>
    /// Data that is already typed is returned as is. JSON data is treated as a lookup only when it
    /// has both the recorded_result_included and commit_recorded properties. Malformed JSON gives
    /// null instead of an exception.
    /// </summary>
    public static OperationResultLookup432? Lookup(Result result)
    {
        if (result.data is OperationResultLookup432 typed)
        {
            return typed;
        }
        if (result.data is not JsonElement data || data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("recorded_result_included", out _) ||
            !data.TryGetProperty("commit_recorded", out _))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<OperationResultLookup432>(data.GetRawText(), Wire.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static Result AddMassWarning(Result value)
    {
        var missingPieceProperties = NonemptyArray(value.data, "solid_slice_results") ||
            NonemptyArray(value.data, "solid_separation_results");
        return value.success && missingPieceProperties && !value.warnings.Contains(MassWarning, StringComparer.Ordinal)
            ? value with { warnings = [.. value.warnings, MassWarning] }
            : value;
    }

    /// <summary>
    /// Applies the mass warning both to the outer result and to a recorded_result nested inside
    /// lookup data.
    /// </summary>
    public static Result WithPresentationWarnings(Result value)
    {
        value = AddMassWarning(value);
        if (Lookup(value) is not { } lookup || lookup.recorded_result is not { } recorded)
        {
            return value;
        }
        var normalized = AddMassWarning(recorded);
        return ReferenceEquals(recorded, normalized) ? value : value with { data = lookup with { recorded_result = normalized } };
    }

    static bool Fits(Result value, int budget, Func<Result, int> measure) => measure(value) <= budget;

    /// <summary>Keeps only the listed scalar details.</summary>
    static Dictionary<string, object?> Scalars(object? value, IEnumerable<string> fields)
    {
        // Fields that are missing, or that hold objects or arrays, are dropped. A JSON null is
        // kept, but a CLR null is not.
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var field in fields)
        {
            var item = Field(value, field);
            if (item is JsonElement element &&
                element.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null)
            {
                result[field] = element.Clone();
            }
            else if (item is string or bool or byte or short or int or long or uint or ulong or float or double or decimal)
            {
                result[field] = item;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns true when fitted is within the budget. It returns false only when even the smallest
    /// paged form is too large, and fitted then holds that form.
    /// </summary>
    public static bool TryFit(
        Result original, string operation, int budget, Func<Result, int> measure,
        out Result fitted, string? bridgeInstanceId = null)
    {
        if (budget < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(budget));
        }
        ArgumentNullException.ThrowIfNull(measure);
        fitted = original;
        OperationResultLookup432? lookup;
        // A JsonException from the measure is swallowed only for a get_operation_result response
        // that carries a recorded result. Control then goes on to compaction; any other exception
        // propagates.
        try
        {
            if (Fits(original, budget, measure))
            {
                return true;
            }
        }
        catch (JsonException) when (operation == "get_operation_result" && Lookup(original)?.recorded_result is not null)
        {
        }

        // The compact forms are built from this copy, so the mass warning can appear in them even
        // though the first measurement used the original.
        var visible = WithPresentationWarnings(original);
        lookup = Lookup(visible);
        // Reads are never shortened. They are replaced by an error result, and whether that error
        // fits decides the return value.
        if (!Wire.WriteOperations.Contains(operation) && operation != "get_operation_result" &&
            original.receipt is null)
        {
            fitted = Result.Fail(original.request_id, new DomainError(
                "RESPONSE_LIMIT_EXCEEDED", "Request a smaller page; no object data was silently truncated.",
                retryable: false), original.context);
            return Fits(fitted, budget, measure);
        }

        var receipt = visible.receipt;
        // For a lookup, status and outcome come from the stored result instead of the lookup
        // wrapper.
        var recorded = lookup?.recorded_result ?? visible;
        // The first known id wins: the lookup, then the receipt, then the data, then the error
        // details.
        var operationId = lookup?.operation_id ?? receipt?.operation_id ?? TextField(visible.data, "operation_id") ??
            TextField(visible.error?.details, "operation_id");
        var actualOperation = lookup?.operation ?? receipt?.operation ?? operation;
        var status = TextField(recorded.data, "status");
        var outcome = TextField(recorded.error?.details, "outcome") ?? TextField(recorded.data, "outcome");
        // Example: a failure with code WRITE_OUTCOME_PENDING, no receipt and no data status gives
        // a status of "pending". The outcome then falls back to "unknown" unless a lookup or error
        // details supply one.
        var pending = recorded.error?.code is "WRITE_OUTCOME_PENDING" or "DOCUMENT_OUTCOME_PENDING" or "OPERATION_PENDING";
        // When the result is not pending and there is no status or outcome, a lookup that is found
        // but not finished and not committed gives "pending". Otherwise the lookup outcome is
        // used, or "unknown".
        status = receipt?.status ?? status ?? (!pending ? outcome ?? (lookup is { found: true, job_finished: false, commit_recorded: false } ? "pending" : lookup?.outcome ?? "unknown") : "pending");
        outcome = lookup?.outcome ?? receipt?.outcome ?? outcome ?? (status == "pending" ? "unknown" : status);
        var pendingWarning = visible.warnings.Concat(recorded.warnings)
            .Any(warning => warning.StartsWith("COMMAND_COMPLETION_PENDING", StringComparison.Ordinal));
        // The wait checks come first, so a committed outcome with an unfinished job still gives
        // wait_for_result. Example: an outcome of "rolled_back" gives refresh_context, and any
        // value that is not recognized gives reconcile_affected_state.
        var nextAction = status == "pending" || lookup is { found: true, job_finished: false } || pendingWarning ||
            receipt?.next_action == "wait_for_result"
            ? "wait_for_result"
            : (status is "committed" or "completed" || outcome is "committed" or "completed")
                ? "inspect_current_result"
                : outcome == "not_started"
                    ? "correct_request_or_obstacle"
                    : outcome == "rolled_back"
                        ? "refresh_context"
                        : "reconcile_affected_state";
        // Values from an earlier receipt are preferred, so fitting an already-fitted result again
        // keeps the original context, error code and counts.
        var context = receipt?.historical_context ?? recorded.context;
        var errorCode = receipt?.original_error_code ?? recorded.error?.code;
        var instance = lookup?.bridge_instance_id ?? receipt?.lookup?.bridge_instance_id ??
            bridgeInstanceId ?? context?.bridge_instance_id;
        // A new locator needs both an operation id and a bridge instance. Without them, the
        // earlier receipt's locator, which may be null, is carried forward.
        var locator = operationId is not null && instance is not null
            ? new OperationResultLocator432("get_operation_result", instance, operationId, "result", "references", "warnings")
            : receipt?.lookup;

        // The outer warnings and the recorded warnings are joined without removing duplicates.
        var returned = lookup?.recorded_result is { } lookupResult
            ? visible.warnings.Concat(lookupResult.warnings).ToArray()
            : visible.warnings;
        // Example: with no receipt, 2 outer warnings plus 3 recorded warnings give a count of 5.
        var originalWarningCount = receipt?.original_warning_count ?? original.warnings.Length + (Lookup(original)?.recorded_result?.warnings.Length ?? 0);
        var priorWarningsComplete = receipt?.warnings_complete ?? true;

        // Keeps only scalar error details and forces operation_id and outcome to the derived
        // values. When retainMessage is false, the original message is replaced.
        DomainError? Detail(bool retainMessage)
        {
            if (visible.error is not { } error)
            {
                return null;
            }
            var details = Scalars(error.details,
                ["operation_id", "outcome", "replayed", "undo_history", "phase", "job_finished", "commit_recorded"]);
            if (operationId is not null)
            {
                details["operation_id"] = operationId;
            }
            details["outcome"] = outcome;
            details["details_omitted"] = true;
            return error with
            {
                message = retainMessage ? error.message :
                    "Original diagnostic details exceed this response budget; retain the operation outcome and use its lookup locator.",
                details = details
            };
        }

        object? compactData;
        // A lookup drops its embedded result. A success is reduced to a scalar summary. A failure
        // keeps its data unchanged.
        if (lookup is not null)
        {
            compactData = lookup with { recorded_result = null, recorded_result_included = false };
        }
        else if (visible.success)
        {
            var summary = Scalars(visible.data,
                ["operation_id", "status", "outcome", "replayed", "undo_history", "action", "written_path", "written_bytes"]);
            if (operationId is not null)
            {
                summary["operation_id"] = operationId;
            }
            if (!summary.ContainsKey("status"))
            {
                summary["status"] = status;
            }
            summary["details_omitted"] = true;
            compactData = summary;
        }
        else
        {
            compactData = visible.data;
        }
        // A dictionary, such as the summary built above, is filtered by key directly. That keeps
        // values of any type, including the nulls that Scalars drops.
        static object? SmallData(object? data)
        {
        var scalars = Scalars(data, ["operation_id", "status", "outcome", "replayed", "undo_history"]);
        if (data is Dictionary<string, object?> source)
        {
            scalars = source
                .Where(pair => pair.Key is "operation_id" or "status" or "outcome" or "replayed" or "undo_history")
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }
        scalars["details_omitted"] = true;
        return scalars;
        }

        Result Assemble(string[] warnings, bool complete, bool small)
        {
            // The small data shape is used only for successful responses that are not lookups. In
            // every small form, the error message is also replaced.
            var data = small && lookup is null && visible.success ? SmallData(compactData) : compactData;
            var assembled = visible with
            {
                data = data,
                error = Detail(!small),
                warnings = warnings,
                receipt = new WriteReceipt432(
                    actualOperation, operationId, status, outcome, true, context, errorCode,
                    originalWarningCount, warnings.Length, complete && priorWarningsComplete, locator, nextAction,
                    locator is null
                        ? "Response details were omitted; no bridge-lifetime lookup locator is available. " +
                          "Preserve this outcome; omitted details never prove that nothing changed."
                        : "The original ledger result is retained. Retrieve returned-reference and warning pages " +
                          "through the locator; never repeat a committed/completed write to obtain omitted details.")
            };
            return assembled;
        }

        // The first attempt keeps all the returned warnings and the full compact data.
        if (Fits(fitted = Assemble(returned, true, false), budget, measure))
        {
            return true;
        }
        // The second attempt keeps all the warnings but uses the small shape.
        if (Fits(fitted = Assemble(returned, true, true), budget, measure))
        {
            return true;
        }

        // Analytical warnings are never pruned. The smallest safe page count is the last response that fits;
        // the remaining warning text is still retained by its operation-result lookup.
        var pageWarnings = returned.Where(warning => warning == MassWarning)
            .Distinct(StringComparer.Ordinal).Append(PagedWarning).ToArray();
        // All warnings except the mass warning can be paged away.
        var omittedWarnings = returned.Where(warning => warning != MassWarning).ToArray();
        // Turns each omitted warning into a short note keyed by its code. Example: "FOO_1: text"
        // becomes "FOO_1: Full warning text…". A warning such as "bad code: x" or ":x" has no
        // valid code and is dropped, and repeated codes appear only once.
        var warningCodes = omittedWarnings.Select(warning =>
        {
            var index = warning.IndexOf(':');
            var code = index < 1 ? null : warning[..index];
            return code is not null && code.All(ch => ch is >= 'A' and <= 'Z' or '_' or >= '0' and <= '9')
                ? code + ": Full warning text is available in the operation-result warning pages."
                : null;
        }).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        var metaWarnings = pageWarnings.Concat(warningCodes).ToArray();
        // The code notes are kept only if the response still fits with them. Otherwise just the
        // mass and paging warnings remain.
        if (Fits(Assemble(metaWarnings, false, true), budget, measure))
        {
            pageWarnings = metaWarnings;
        }

        // low is the largest number of omitted warnings known to fit, and high is the largest
        // still possible.
        int low = 0, high = omittedWarnings.Length;
        if (!Fits(fitted = Assemble(pageWarnings, false, true), budget, measure))
        {
            return false;
        }
        while (low < high)
        {
            // Rounding up makes the search always move forward. Example: with 5 omitted warnings
            // the count is 3; if that fits, the count is 4; if 4 fails, high becomes 3, so the
            // first 3 are kept.
            int count = low + (high - low + 1) / 2;
            var candidate = Assemble(pageWarnings.Concat(omittedWarnings.Take(count)).ToArray(), false, true);
            if (Fits(candidate, budget, measure))
            {
                low = count;
                fitted = candidate;
            }
            else
            {
                high = count - 1;
            }
        }
        return true;
    }
}
