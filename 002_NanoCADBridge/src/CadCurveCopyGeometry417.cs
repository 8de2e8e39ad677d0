/*
 * Decides whether a copied curve's JSON description matches its source's. Compare first tries a
 * caller-supplied equality test. If that fails, it collects a bounded list of field differences.
 * When exact spline checking is requested, it also validates both sides as complete spline
 * definitions, removes two optional geometry fields and compares the remaining raw JSON text.
 * Require turns an unequal result into a DomainException that carries the comparison, and can
 * record a warning when equality held only after that removal; the cancel callback runs throughout
 * so long walks can be aborted.
 */
namespace NanoCADBridge
{
    using NanoCAD.Contracts;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    internal static class CadCurveCopyGeometry417
    {
        /// <summary>
        /// DifferenceLimit caps how many differences are recorded; ValueLimit and PathLimit cap the
        /// characters kept from a scalar's raw text and from a path, with "…" appended past the
        /// cap.
        /// </summary>
        private const int DifferenceLimit = 8, ValueLimit = 128, PathLimit = 256;

        /// <summary>
        /// Accepts only JSON numbers that can be read as a double whose value is finite.
        /// </summary>
        private static bool Number(JsonElement value) => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var n) && double.IsFinite(n);

        private static bool Boolean(JsonElement value) => value.ValueKind is JsonValueKind.True or JsonValueKind.False;

        /// <summary>
        /// A point is an array of exactly three finite numbers: [1,2,3] passes, while [1,2] or
        /// [1,"2",3] fails.
        /// </summary>
        private static bool Point(JsonElement value) => value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == 3 && value.EnumerateArray().All(Number);

        private static bool Property(JsonElement value, string name, Func<JsonElement, bool> valid) => value.TryGetProperty(name, out var property) && valid(property);

        /// <summary>
        /// Returns false at the first shape violation; on success, definition holds a copy of the
        /// whole value with two geometry fields removed.
        /// </summary>
        private static bool SplineDefinition(JsonElement value, Action cancel, out JsonElement definition)
        {
            definition = default;

            cancel();

            // The runtime_type must be exactly the Teigha Spline type name, so any other curve
            // type is rejected before geometry is read.
            if (value.ValueKind != JsonValueKind.Object || !Property(value, "runtime_type", v => v.ValueKind == JsonValueKind.String && v.GetString() == "Teigha.DatabaseServices.Spline") || !Property(value, "closed", Boolean) || !Property(value, "start_parameter", Number) || !Property(value, "end_parameter", Number) || !Property(value, "start_point", Point) || !Property(value, "end_point", Point) || !value.TryGetProperty("geometry", out var geometry) || geometry.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // The degree must parse as an Int32, so 3 passes but 2.5 fails.
            if (!Property(geometry, "degree", v => v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out _)) || !Property(geometry, "rational", Boolean) || !Property(geometry, "periodic", Boolean) || !Property(geometry, "closed", Boolean))
            {
                return false;
            }

            foreach (var name in new[] { "control_point_tolerance", "knot_tolerance", "start_parameter", "end_parameter" })
            {
                cancel();
                if (!Property(geometry, name, Number))
                {
                    return false;
                }
            }

            foreach (var name in new[] { "start_point", "end_point" })
            {
                cancel();
                if (!Property(geometry, name, Point))
                {
                    return false;
                }
            }

            // At least one control point is required; an empty array fails.
            if (!geometry.TryGetProperty("control_points", out var controls) || controls.ValueKind != JsonValueKind.Array || controls.GetArrayLength() == 0)
            {
                return false;
            }

            foreach (var point in controls.EnumerateArray())
            {
                cancel();
                if (!Point(point))
                {
                    return false;
                }
            }

            foreach (var name in new[] { "knots", "weights" })
            {
                cancel();
                // Knots must be a non-empty array, but weights may be an empty array.
                if (!geometry.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array || (name == "knots" && array.GetArrayLength() == 0))
                {
                    return false;
                }

                foreach (var number in array.EnumerateArray())
                {
                    cancel();
                    if (!Number(number))
                    {
                        return false;
                    }
                }
            }

            // Re-parsing into a mutable node tree lets fields be removed without touching the
            // caller's element. Only has_fit_data and native_inspection are dropped, and a missing
            // one is simply skipped. Any other extra fields stay in and take part in the equality
            // check.
            var root = JsonNode.Parse(value.GetRawText())!.AsObject();
            var kernelInput = root["geometry"]!.AsObject();
            kernelInput.Remove("has_fit_data");
            kernelInput.Remove("native_inspection");
            definition = Wire.Element(root);
            cancel();
            return true;
        }

        /// <summary>
        /// Reduces a value to a short label: "&lt;missing&gt;" for an absent side, "array[4]" for a
        /// four-item array, "object{3}" for a three-property object, or otherwise the raw text.
        /// </summary>
        private static string Summary(JsonElement? value)
        {
            if (value is not { } element)
            {
                return "<missing>";
            }

            if (element.ValueKind == JsonValueKind.Array)
            {
                return $"array[{element.GetArrayLength()}]";
            }

            if (element.ValueKind == JsonValueKind.Object)
            {
                return $"object{{{element.EnumerateObject().Count()}}}";
            }

            var text = element.GetRawText();
            return text.Length <= ValueLimit ? text : text[..ValueLimit] + "…";
        }

        /// <summary>
        /// Walks both trees depth-first from the root path "$", building paths such as
        /// $.geometry.knots[2].
        /// </summary>
        internal static Diff Differences(JsonElement source, JsonElement copy, Action cancel)
        {
            var list = new List<Difference>();
            bool truncated = false;

            void Path(string path, JsonElement? before, JsonElement? after)
            {
                // Once eight entries exist, the next difference sets truncated instead of being
                // added, so truncated means at least one more difference was found.
                if (list.Count == DifferenceLimit)
                {
                    truncated = true;
                    return;
                }

                list.Add(new(path.Length <= PathLimit ? path : path[..PathLimit] + "…", Summary(before), Summary(after)));
            }

            void Compare(JsonElement before, JsonElement after, string path)
            {
                cancel();
                if (truncated)
                {
                    return;
                }

                // A kind mismatch, including true against false, is recorded once at this path
                // with no descent.
                if (before.ValueKind != after.ValueKind)
                {
                    Path(path, before, after);
                    return;
                }

                if (before.ValueKind == JsonValueKind.Object)
                {
                    // The first pass recurses into shared properties and records removed ones; the
                    // second pass records only properties added in the copy.
                    foreach (var property in before.EnumerateObject())
                    {
                        cancel();
                        if (truncated)
                        {
                            return;
                        }

                        var child = path + "." + property.Name;
                        if (after.TryGetProperty(property.Name, out var other))
                        {
                            Compare(property.Value, other, child);
                        }
                        else
                        {
                            Path(child, property.Value, null);
                        }
                    }

                    foreach (var property in after.EnumerateObject())
                    {
                        cancel();
                        if (truncated)
                        {
                            return;
                        }

                        if (!before.TryGetProperty(property.Name, out _))
                        {
                            Path(path + "." + property.Name, null, property.Value);
                        }
                    }
                }
                else if (before.ValueKind == JsonValueKind.Array)
                {
                    var beforeItems = before.GetArrayLength();
                    var afterItems = after.GetArrayLength();
                    // A length mismatch becomes a ".length" entry; for 5 versus 3 items, only
                    // indices 0 to 2 are then compared.
                    if (beforeItems != afterItems)
                    {
                        Path(path + ".length", Wire.Element(beforeItems), Wire.Element(afterItems));
                    }

                    for (var index = 0; index < Math.Min(beforeItems, afterItems); index++)
                    {
                        if (truncated)
                        {
                            return;
                        }

                        Compare(before[index], after[index], $"{path}[{index}]");
                    }
                }
                else if (before.GetRawText() != after.GetRawText())
                {
                    Path(path, before, after);
                }
            }

            Compare(source, copy, "$");
            return new(list.ToArray(), truncated);
        }

        /// <summary>
        /// Returns equal only if the supplied equality holds or, with exactSpline set, both
        /// stripped spline definitions have identical raw text.
        /// </summary>
        internal static Comparison Compare(JsonElement source, JsonElement copy, bool exactSpline, Func<JsonElement, JsonElement, bool> previousEquality, Action cancel)
        {
            cancel();
            var empty = new Diff(Array.Empty<Difference>(), false);
            // When the previous test already agrees, no differences are computed and both diffs
            // are empty.
            if (previousEquality(source, copy))
            {
                return new(true, false, "unchanged_previous_comparison", empty, empty);
            }

            var diff = Differences(source, copy, cancel);
            // Short-circuiting means the copy is validated only when the source passes; any
            // failure yields an unequal result that carries only the observed differences.
            if (!exactSpline || !SplineDefinition(source, cancel, out var defining) || !SplineDefinition(copy, cancel, out var createdDefinition))
            {
                return new(false, false, "previous_comparison_failed_no_complete_exact_spline_definition", empty, diff);
            }

            // A match here sets both equal and optional_metadata_normalized. The defining
            // differences are computed only on a mismatch.
            var equal = defining.GetRawText() == createdDefinition.GetRawText();
            cancel();
            return new(equal, equal, "exact_complete_spline_nurbs_type_domain_endpoints_and_all_other_nonfit_fields", equal ? empty : Differences(defining, createdDefinition, cancel), diff);
        }

        /// <summary>
        /// Throws on inequality with the given code and message, attaching the route and the full
        /// comparison as details.
        /// </summary>
        internal static void Require(JsonElement source, JsonElement copy, bool exactSpline, Func<JsonElement, JsonElement, bool> previousEquality, string code, string message, string route, Action cancel, List<string>? warnings = null)
        {
            var result = Compare(source, copy, exactSpline, previousEquality, cancel);
            if (!result.equal)
            {
                throw new DomainException(code, message, false, new { route, comparison = result });
            }

            // The warning is written only when the caller passes a list; it embeds the route and
            // the observed differences.
            if (result.optional_metadata_normalized && warnings is not null)
            {
                warnings.Add("NATIVE_SPLINE_COPY_METADATA_NORMALIZED: Detached kernel input retains the complete reported NURBS, native type, parameter span and endpoints. Optional fit/read observations differ; original source preservation is checked separately. " + JsonSerializer.Serialize(new { route, differences = result.observed_differences }, Wire.Json));
            }
        }

        internal sealed record Difference(string path, string source, string copy);
        /// <summary>
        /// fields holds at most DifferenceLimit entries.
        /// </summary>
        internal sealed record Diff(Difference[] fields, bool truncated);
        internal sealed record Comparison(bool equal, bool optional_metadata_normalized, string basis, Diff defining_differences, Diff observed_differences);
    }
}
