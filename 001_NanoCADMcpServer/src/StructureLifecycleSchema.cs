/*
 * Produces one closed JSON schema for each structure-lifecycle operation name, in the order given
 * by StructureLifecycleValidation.Operations. The operation's prefix decides which extra fields
 * the schema has and which description text it gets. Because Operations is an iterator, every
 * enumeration builds new schema objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class StructureLifecycleSchema
{
    /// <summary>
    /// Each call returns a new node. A rename schema uses this fragment twice, and a JsonNode with
    /// a parent cannot be attached to a second one.
    /// </summary>
    private static JsonObject Text() => new()
    { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255 };
    /// <summary>
    /// Accepts 1 to 16 hexadecimal digits in either case, for example "1A2f". An empty string or 17
    /// digits fails.
    /// </summary>
    private static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    internal static IEnumerable<JsonObject> Operations()
    {
        foreach (string operation in StructureLifecycleValidation.Operations)
        {
            // The two prefixes differ, so an operation name can be a selector or a rename but
            // never both.
            bool selector = operation.StartsWith("set_current_", StringComparison.Ordinal),
                 rename = operation.StartsWith("rename_", StringComparison.Ordinal);
            JsonObject fields = new()
            {
                ["operation"] = new JsonObject { ["type"] = "string", ["const"] = operation },
                ["handle"] = Handle(), ["expected_name"] = Text()
            };
            // For a name such as "set_current_text_style", the schema gets four fields: operation,
            // handle, expected_name and expected_current_handle.
            if (selector) fields["expected_current_handle"] = Handle();
            if (rename) fields["name"] = Text();
            yield return new JsonObject
            {
                ["type"] = "object", ["additionalProperties"] = false, ["properties"] = fields,
                ["required"] = new JsonArray(fields.Select(field => JsonValue.Create(field.Key)).ToArray()),
                ["description"] = "One existing ordinary local native record per request, from Model or Paper. Read get_structure and supply its handle/exact expected_name. No implicit entity reassignment, sheet-content deletion or save. This edits native DWG records, not MultiCAD model styles. " +
                    (selector
                        ? "Read the matching style section's is_current flag and provide that handle as expected_current_handle. Select this style as the document default; existing entity style references and per-entity overrides are unchanged. " +
                        (operation=="set_current_dimension_style"?"Native selected style dimension defaults are copied into document DIM variables; this intentionally replaces current document-level DIM overrides. Defaults must retain valid local references; no child-style family lifecycle or per-object override removal is supplied. Undo/rollback is not guaranteed for this document-default change."
                        :"An ordinary text style is selected by native Database.Textstyle; shape-file records are excluded from current text selection.")
                    : rename
                        ? "Rename the native record while retaining its handle, stored style metadata, current-style identity and existing style references. Destination must be unused ignoring case; no case-only/no-op rename, fields or persistent dependencies. In-use records may be renamed by stable native identity; no child-family lifecycle or MultiCAD style cache update is claimed."
                        : operation=="delete_layout"
                            ? "Delete an inactive empty native Paper layout through LayoutManager.DeleteLayout. Model/current layout and the last Paper layout are protected. Only its optional reserved native viewport1 may exist; any sheet entity/extra viewport blocks deletion. Other sheet identities/content and relative tab order remain; native tab numbers may close the gap. This operation has no guaranteed Undo/rollback and runs outside a selector transaction."
                            : "Delete only this unused native symbol-table record after Database.Purge confirms eligibility. Current records, native LayerZero, dependent records, fields and persistent dependencies are rejected. Native protected/in-use records that Purge does not admit return STRUCTURE_IN_USE; no guessed Standard/Defpoints name ban. Their entities/definitions are never deleted or reassigned.") };
        }
    }
}
