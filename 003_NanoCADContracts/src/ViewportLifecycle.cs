/*
 * Turns JSON wire input into copy or delete viewport lifecycle edits, checks each edit's handles
 * and center, requires an operation group to hold only one kind of lifecycle edit on one layout,
 * and checks native viewport properties before and after a copy. Parse builds an edit and ends by
 * calling Validate, so parsed edits and directly constructed ones meet the same rules; Batch
 * reruns Validate for every edit in a group. RequireOrdinary guards a viewport's properties, and
 * RequireCopy compares a copy's actual properties against the expected ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>A validated Paper Model viewport lifecycle operation, independent of the native edit engine.</summary>
public abstract record ViewportLifecycleEdit(string LayoutHandle, string Handle, string Kind) : StructureEdit(Kind);

/// <summary>Copy a resident rectangular paper viewport to a new paper-space center.</summary>
public sealed record CopyViewportEdit(
    string LayoutHandle,
    string Handle,
    double[] Center,
    bool? IsOn = null) : ViewportLifecycleEdit(LayoutHandle, Handle, "copy_viewport");

/// <summary>Delete a resident ordinary rectangular viewport under the same narrow lifecycle envelope.</summary>
public sealed record DeleteViewportEdit(string LayoutHandle, string Handle) : ViewportLifecycleEdit(LayoutHandle, Handle, "delete_viewport");

/// <summary>One prepared create/erase lifecycle receipt at an individual group operation index.</summary>
public sealed record ViewportLifecycleChange(
    int operation_index,
    string operation,
    EntityRef layout,
    EntityRef? source,
    EntityRef? created,
    bool erased);

/// <summary>Wire and domain validation for the separate Paper Space viewport lifecycle boundary.</summary>
public static class ViewportLifecycleValidation
{
    /// <summary>Returns whether the operation is a recognized Paper Space viewport lifecycle operation.</summary>
    public static bool Handles(string operation) => operation is "copy_viewport" or "delete_viewport";

    /// <summary>Parses one validated wire value with JSON Pointer diagnostics.</summary>
    public static ViewportLifecycleEdit Parse(JsonElement input, string path = "$")
    {
        var operation = StructureWriteValidation.Text(input, "operation", path, 32);
        if (!Handles(operation)) throw StructureWriteValidation.Invalid(path, "Expected copy_viewport or delete_viewport.");
        // The operation is read and checked first so that the allowed property set can depend on
        // it: copy_viewport also permits center and is_on, while delete_viewport permits only the
        // two handles.
        StructureWriteValidation.Shape(input, path, operation == "copy_viewport"
            ? ["operation", "layout_handle", "handle", "center", "is_on"]
            : ["operation", "layout_handle", "handle"]);
        // Handles are normalized here, so the later Validate check that normalizing changes
        // nothing holds for every parsed edit.
        var layout = Validation.NormalizeHandle(StructureWriteValidation.Text(input, "layout_handle", path, 16));
        var handle = Validation.NormalizeHandle(StructureWriteValidation.Text(input, "handle", path, 16));
        ViewportLifecycleEdit edit;
        if (operation == "copy_viewport")
        {
            var center = StructureWriteValidation.Required(input, "center", path);
            // The center must be an array of exactly two entries; for example [10, 20] passes,
            // while [10, 20, 0] or a single number fails.
            if (center.ValueKind != JsonValueKind.Array || center.GetArrayLength() != 2) throw StructureWriteValidation.Invalid(path + ".center", "Expected two paper-space coordinates in millimeters.");
            var values = center.EnumerateArray().Select(value => {
                // A non-number, a non-finite value, or a magnitude above 1e9 fails; exactly 1e9
                // passes because the test is strictly greater.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number) || Math.Abs(number) > 1000000000) throw StructureWriteValidation.Invalid(path + ".center", "Expected finite paper coordinates within ±1e9 mm.");
                return number;
            }).ToArray();
            bool? isOn = null;
            // is_on is optional, and when absent it stays null rather than false.
            if (input.TryGetProperty("is_on", out var flag))
            {
                if (flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw StructureWriteValidation.Invalid(path + ".is_on", "Expected boolean.");
                isOn = flag.GetBoolean();
            }
            edit = new CopyViewportEdit(layout, handle, values, isOn);
        }
        else edit = new DeleteViewportEdit(layout, handle);
        Validate(edit);
        return edit;
    }

    /// <summary>Validates one lifecycle operation before a bridge request is built.</summary>
    public static void Validate(ViewportLifecycleEdit operation)
    {
        foreach (var value in new[] { operation.LayoutHandle, operation.Handle })
            if (Validation.NormalizeHandle(value) != value) throw StructureWriteValidation.Invalid("handle", "Expected normalized native handle.");
        // A layout handle equal to the viewport handle is rejected for both operations.
        if (operation.LayoutHandle == operation.Handle) throw StructureWriteValidation.Invalid("handle", "Layout and viewport identities must differ.");
        if (operation is CopyViewportEdit copy && (copy.Center == null || copy.Center.Length != 2 || copy.Center.Any(value => !double.IsFinite(value) || Math.Abs(value) > 1000000000)))
            throw StructureWriteValidation.Invalid("center", "Expected two finite paper coordinates within ±1e9 mm.");
        // The type check runs last, after the checks that apply to the known edit types.
        if (operation is not (CopyViewportEdit or DeleteViewportEdit)) throw StructureWriteValidation.Invalid("operation", "Unknown viewport lifecycle operation.");
    }

    /// <summary>Validates an all-viewport group and forbids unrelated drawing entity substitution or mutation.</summary>
    public static void Batch(IEnumerable<StructureEdit> operations)
    {
        var values = operations.ToArray();
        var viewports = values.OfType<ViewportLifecycleEdit>().ToArray();
        // A group with no lifecycle edits returns with no checks, so other structure groups pass
        // through unchanged.
        if (viewports.Length == 0) return;
        // Mixing is rejected either way: two copies plus one other edit gives 2 against 3 and
        // fails, and a copy together with a delete gives two distinct operations and fails.
        if (viewports.Length != values.Length || viewports.Select(edit => edit.Operation).Distinct(StringComparer.Ordinal).Count() != 1) throw StructureWriteValidation.Invalid("operations", "Copy or delete ordinary paper viewports in a separate operation group.", "INVALID_OPERATION_ORDER");
        if (viewports.Select(edit => edit.LayoutHandle).Distinct(StringComparer.Ordinal).Count() != 1) throw StructureWriteValidation.Invalid("operations", "Viewport lifecycle uses one explicit active Paper layout.", "INVALID_OPERATION_ORDER");
        // Duplicate handles are rejected only for deletes, so copying the same viewport twice to
        // different centers is allowed.
        if (viewports[0] is DeleteViewportEdit && viewports.Select(edit => edit.Handle).Distinct(StringComparer.Ordinal).Count() != viewports.Length) throw StructureWriteValidation.Invalid("operations", "Each viewport may be deleted only once.", "INVALID_OPERATION_ORDER");
        foreach (var edit in viewports) Validate(edit);
    }

    /// <summary>Requires an ordinary rectangular paper viewport; the overview viewport 1 is protected.</summary>
    public static void RequireOrdinary(ViewportProperties value)
    {
        // Number 1 is always rejected; an on viewport needs a number above 1, and an off one needs
        // a number above 1 or exactly -1, so 0 or -2 fail. The center must have z equal to 0,
        // sizes, view height and scale must be positive, the view direction nonzero, with no
        // perspective or clipping, a clip boundary state of "null" and every frozen layer
        // resolved.
        if (value.number == 1 || (value.is_on && value.number <= 1) || (!value.is_on && value.number <= 1 && value.number != -1) || value.center[2] != 0 || value.width <= 0 || value.height <= 0 || value.view_height <= 0 || value.custom_scale <= 0 || value.view_direction.All(number => number == 0) || value.is_perspective || value.non_rect_clip_on || value.clip_boundary.state != "null" || value.front_clip_on || value.back_clip_on || value.frozen_layers.Any(layer => layer.state != "resolved")) throw new DomainException("UNSUPPORTED_VIEWPORT", "Expected a valid ordinary rectangular paper viewport without perspective/clipping. The overview viewport1 is protected.");
    }

    /// <summary>Requires an exact copy apart from the viewport number and, when not resident, its on state.</summary>
    public static void RequireCopy(ViewportProperties expected, ViewportProperties actual, bool resident)
    {
        // Only a resident copy must itself pass the ordinary-viewport checks.
        if (resident) RequireOrdinary(actual);
        // The expected value takes the actual number, and when not resident also the actual on
        // state, so RequireSame ignores those differences; for example, expected number 3 against
        // actual 5 still matches.
        ViewportWriteValidation.RequireSame(expected with { number = actual.number, is_on = resident ? expected.is_on : actual.is_on }, actual);
    }
}
