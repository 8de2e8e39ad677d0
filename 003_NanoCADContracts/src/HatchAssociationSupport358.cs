/*
 * Turns set_hatch_association operations from JSON into SetHatchAssociation358 edit specs and
 * checks how they may be batched. Parse reads the action first, which fixes the exact set of
 * allowed fields. It then rejects unknown, duplicate or missing fields, checks the single target
 * and the token, and normalizes the boundary handles. Rebind takes either a one-outer-plus-holes
 * form or a grouped form. Groups and Sources read a parsed edit back as ordered boundary groups.
 * Batch then checks a whole batch of parsed edits.
 */
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Result of a Hatch association change.</summary>
public sealed record HatchAssociationOutput358(
    string operation_id,
    string status,
    bool replayed,
    EntityRef[] modified,
    EntityRef[] erased,
    EntityRef[] created,
    CopyMapping[] copies,
    string? undo_history,
    HatchAssociationChange358[] hatch_association_changes);

/// <summary>Validation of Hatch association edits.</summary>
public static class HatchAssociationValidation358
{
    /// <summary>Boundary groups of an association edit, with the outer boundary first.</summary>
    public static string[][] Groups(SetHatchAssociation358 edit) =>
        edit.BoundaryGroups is { } groups
            ? groups
            : edit.OuterBoundaryHandle is { } outer
                ? edit.HoleBoundaryHandles.Prepend(outer).Select(handle => new[] { handle }).ToArray()
                : [];

    /// <summary>All boundary curves in group order.</summary>
    public static string[] Sources(SetHatchAssociation358 edit) =>
        Groups(edit).SelectMany(group => group).ToArray();

    /// <summary>
    /// Every argument error goes through here, so the exception's detail always names the failing
    /// JSON path in its field member.
    /// </summary>
    private static DomainException Bad(string path, string message) => new(
        "INVALID_ARGUMENT",
        message,
        false,
        new { field = path });

    private static string Text(JsonElement item, string key, string path)
    {
        // A missing key and a non-string value, JSON null included, give the same error. Because
        // only strings get past this check, GetString below cannot return null.
        if (!item.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            throw Bad(path + "." + key, "Expected a string.");
        }

        return value.GetString()!;
    }

    /// <summary>Parses and validates a set_hatch_association operation.</summary>
    public static EditSpec Parse(JsonElement item, string path, string[] handles)
    {
        // Either grouped key alone selects the grouped rebind form. For detach these keys are then
        // reported as unknown fields. Mixing both forms makes the single-form keys unknown.
        bool grouped = item.TryGetProperty("outer_boundary_handles", out JsonElement _)
            || item.TryGetProperty("hole_boundary_groups", out JsonElement _);
        string action = Text(item, "action", path);
        // This list is both the allow-list and the required-list, so each action accepts exactly
        // these fields and no others.
        string[] required = action switch
        {
            "detach" => ["operation", "handles", "hatch_token", "action"],
            "rebind" => grouped
                ? ["operation", "handles", "hatch_token", "action", "outer_boundary_handles", "hole_boundary_groups"]
                : ["operation", "handles", "hatch_token", "action", "outer_boundary_handle", "hole_boundary_handles"],
            _ => throw Bad(path + ".action", "Use detach or rebind."),
        };
        // JsonElement keeps repeated property names, so the set catches a second occurrence of the
        // same name.
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (JsonProperty property in item.EnumerateObject())
        {
            if (!required.Contains(property.Name) || !names.Add(property.Name))
            {
                throw Bad(path + "." + property.Name, "Unknown or duplicate field.");
            }
        }

        foreach (string name in required)
        {
            if (!item.TryGetProperty(name, out JsonElement _))
            {
                throw Bad(path + "." + name, "Required field.");
            }
        }

        // Exactly one target handle is accepted, even when it is valid.
        if (handles.Length != 1 || Text(item, "operation", path) != "set_hatch_association")
        {
            throw Bad(path, "Address one exact native Hatch per association operation.");
        }

        string token = Text(item, "hatch_token", path);
        // The token must be exactly 64 hex characters of either case, for example 64 of "a3". It
        // is uppercased when stored, so "ab…" and "AB…" compare equal later.
        if (token.Length != 64 || !token.All(Uri.IsHexDigit))
        {
            throw Bad(path + ".hatch_token", "Read the current geometry.editing.hatch_token.");
        }

        string? outerBoundaryHandle = null;
        List<string> holes = [];
        string[][]? boundaryGroups = null;
        if (action == "rebind")
        {
            if (grouped)
            {
                // The set is seeded with the target handle so that no boundary can be the Hatch
                // itself. It is shared by every Group call, so uniqueness holds across all groups
                // and not just within one.
                HashSet<string> distinct = new(handles, StringComparer.Ordinal);
                // Each group must be a nonempty array of strings, and each string is normalized
                // before the distinct check. For example, an outer group ["A","B"] followed by a
                // hole group ["B"] fails at hole_boundary_groups[0].
                string[] Group(JsonElement values, string key)
                {
                    if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() == 0)
                    {
                        throw Bad(key, "Use a nonempty group of existing native curve handles.");
                    }
                    List<string> group = [];
                    foreach (JsonElement value in values.EnumerateArray())
                    {
                        if (value.ValueKind != JsonValueKind.String)
                        {
                            throw Bad(key, "Expected hex handles.");
                        }
                        string source = Validation.NormalizeHandle(value.GetString()!);
                        if (!distinct.Add(source))
                        {
                            throw Bad(key, "Hatch and every source in all boundary groups must be distinct.");
                        }
                        group.Add(source);
                    }
                    return group.ToArray();
                }
                // The outer group is added first, which is why Groups can treat element 0 as the
                // outer boundary.
                List<string[]> groups = [Group(item.GetProperty("outer_boundary_handles"), path + ".outer_boundary_handles")];
                JsonElement groupValues = item.GetProperty("hole_boundary_groups");
                // An empty array is allowed and means no holes, but each hole group inside it must
                // still be nonempty.
                if (groupValues.ValueKind != JsonValueKind.Array)
                {
                    throw Bad(path + ".hole_boundary_groups", "Use an array of nonempty hole groups; empty means no holes.");
                }
                int groupIndex = 0;
                foreach (JsonElement value in groupValues.EnumerateArray())
                {
                    groups.Add(Group(value, path + ".hole_boundary_groups[" + groupIndex + "]"));
                    groupIndex++;
                }
                boundaryGroups = groups.ToArray();
            }
            else
            {
                // Single form: one outer handle and a flat list of hole handles, each of which the
                // reader later wraps in its own one-handle group.
                outerBoundaryHandle = Validation.NormalizeHandle(Text(item, "outer_boundary_handle", path));
                JsonElement holeValues = item.GetProperty("hole_boundary_handles");
            if (holeValues.ValueKind != JsonValueKind.Array)
            {
                throw Bad(path + ".hole_boundary_handles", "Use distinct native closed boundary handles; empty means no holes.");
            }
            HashSet<string> distinct = new(handles, StringComparer.Ordinal);
            // The outer handle is normalized before this check, while the seeded target handle is
            // used exactly as passed in.
            if (!distinct.Add(outerBoundaryHandle))
            {
                throw Bad(path, "Hatch and source boundaries must be distinct.");
            }
            foreach (JsonElement value in holeValues.EnumerateArray())
            {
                if (value.ValueKind != JsonValueKind.String)
                {
                    throw Bad(path + ".hole_boundary_handles", "Expected hex handles.");
                }
                string hole = Validation.NormalizeHandle(value.GetString()!);
                if (!distinct.Add(hole))
                {
                    throw Bad(path, "Source boundaries must be distinct.");
                }
                holes.Add(hole);
            }
            }
        }

        // For detach, the outer handle is null, the holes are empty and the groups are null, so
        // Groups yields an empty array. For the grouped form, only boundaryGroups is set.
        return new SetHatchAssociation358(
            handles,
            token.ToUpperInvariant(),
            action,
            outerBoundaryHandle,
            holes.ToArray(),
            boundaryGroups);
    }

    /// <summary>Association edits must form a batch of their own with distinct Hatches.</summary>
    public static void Batch(IReadOnlyCollection<EditSpec> edits)
    {
        // A batch with no association edits is left unchecked.
        if (!edits.Any(edit => edit is SetHatchAssociation358))
        {
            return;
        }
        // Each edit parsed above holds exactly one handle, so the distinct-handle count equals the
        // edit count only when no Hatch repeats. Two edits on Hatch "2A" give 1 ≠ 2 and throw, as
        // does any other edit type in the same batch.
        if (edits.Any(edit => edit is not SetHatchAssociation358) ||
            edits.SelectMany(edit => edit.Handles).Distinct(StringComparer.Ordinal).Count() != edits.Count)
        {
            throw new DomainException(
                "INVALID_OPERATION_ORDER",
                "Association changes use a dedicated batch of distinct Hatches; shared source mutation conflicts are checked before writing.",
                false,
                null);
        }
    }
}

/// <summary>A Hatch boundary loop.</summary>
public sealed record HatchBoundaryLoop349(
    string Kind,
    Point2[] Vertices,
    Point2 Center,
    double Radius);

/// <summary>Replaces the boundary of a Hatch.</summary>
public sealed record SetHatchBoundarySpec349(
    string[] Targets,
    string HatchToken,
    HatchBoundaryLoop349 Outer,
    HatchBoundaryLoop349[] Holes) : EditSpec("set_hatch_boundary", Targets);
