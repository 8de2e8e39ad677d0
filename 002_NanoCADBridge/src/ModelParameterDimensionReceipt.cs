/*
 * Shrinks a model-parameter result whose serialized JSON exceeds a byte budget by keeping the
 * longest leading run of observed_dimensions that fits and adding a warning. Results of another
 * type, results with no observations, and results already within budget are returned unchanged.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelParameterDimensionReceipt
{
    internal static Result Fit(Result result, int budget)
    {
        if (result.data is not ModelParameterResult data
            || data.observed_dimensions is not { Length: > 0 } observations
            || Size(result) <= budget)
        {
            return result;
        }

        // Each trial carries the added warning, so the warning's own bytes count toward the
        // budget.
        Result Trial(int count) => result with
        {
            data = data with
            {
                observed_dimensions = RuntimeHelpers.GetSubArray(observations, ..count)
            },
            warnings = [
                .. result.warnings,
                $"RESPONSE_LIMIT_EXCEEDED: Returned {count} of {observations.Length} requested dimension observations in order. Current geometry can be read again. Previous measurements for omitted dimensions cannot be recovered from the current revision."
            ]
        };
        var low = 0;
        // The search starts below the full length because the full result is already known to
        // exceed the budget.
        var high = observations.Length - 1;
        while (low < high)
        {
            // Rounding the midpoint up keeps the loop moving when low becomes candidate. With 10
            // observations where at most 4 fit, the candidates are 5 (too big), 2, 3 and 4, ending
            // at 4.
            var candidate = low + (high - low + 1) / 2;
            if (Size(Trial(candidate)) <= budget)
            {
                low = candidate;
            }
            else
            {
                high = candidate - 1;
            }
        }
        // A count of zero is never measured; it is returned when no positive count fits.
        return Trial(low);
    }

    private static int Size(Result result) => JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length;
}
