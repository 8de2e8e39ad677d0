/*
 * Decides whether a drawing entity passes optional block, text and bounding-box filters, and turns
 * a matching entity into a compact dictionary for a query result page. The three Match methods
 * each return true when their filter is null, so callers can AND them without special cases, and
 * the cancel action is invoked before each native read. ReadBounds supplies the envelope that
 * MatchBounds compares, expanding multi-insert arrays through CadMInsertBounds407. Semantics
 * reports the matching rules and per-page counts of unusable bounds and body names alongside the
 * results. Compact copies summary fields and adds geometry or stored properties according to the
 * requested section names.
 */
using NanoCAD.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using DbException = Teigha.Runtime.Exception;

namespace NanoCADBridge;

internal static class CadTargetedRead407
{
    /// <summary>
    /// Matches a block reference against a block filter by definition handle and then by name. Any
    /// entity that is not a BlockReference fails the filter, and a reference whose definition id is
    /// null, invalid or erased raises OBJECT_READ_FAILED rather than silently not matching.
    /// </summary>
    internal static bool MatchBlock(
        Entity entity,
        QueryBlock407 filter,
        Transaction transaction,
        Action cancel)
    {
        if (filter is null)
        {
            return true;
        }

        if (entity is not BlockReference reference)
        {
            return false;
        }

        cancel();
        // Dynamic insertions point at an anonymous variant, so the named dynamic definition is
        // used to make handle and name filters see the definition the user created.
        var blockId = reference.IsDynamicBlock
            ? reference.DynamicBlockTableRecord
            : reference.BlockTableRecord;
        if (blockId.IsNull || !blockId.IsValid || blockId.IsErased || blockId.IsEffectivelyErased)
        {
            throw new DomainException(
                "OBJECT_READ_FAILED",
                "Block definition is unavailable for the requested filter.");
        }

        // The filter handle is compared ordinally against the normalized handle text, so both
        // sides must use the same normalized form.
        if (filter.Handle is not null &&
            !StringComparer.Ordinal.Equals(filter.Handle, Validation.NormalizeHandle(blockId.Handle.ToString())))
        {
            return false;
        }

        // A handle-only filter is settled here, which avoids opening the definition record.
        if (filter.Name is null)
        {
            return true;
        }

        cancel();
        // The definition is opened for read only to get its name; this is the only database object
        // this method opens through the transaction.
        var blockName = ((BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead)).Name;
        return string.Equals(
            blockName,
            filter.Name,
            filter.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches literal text from single-line text, multiline text, dimensions and text-content
    /// leaders; every other entity type returns false.
    /// </summary>
    internal static bool MatchText(Entity entity, QueryText407 filter, Action cancel)
    {
        if (filter is null)
        {
            return true;
        }

        // Text carrying fields stores an evaluated result rather than
        // literal text, so it never matches.
        cancel();
        if (entity.HasFields)
        {
            return false;
        }

        string? source;
        if (entity is DBText singleLine)
        {
            source = singleLine.TextString;
        }
        else if (entity is MText multiLine)
        {
            // Multiline contents carry formatting codes, so they are reduced to plain text before
            // comparing, which lets a filter match what the user sees.
            source = MTextContent.PlainText(multiLine.Contents);
        }
        else if (entity is Dimension dimension)
        {
            // Only the dimension's text override is compared; when that text is null the method
            // returns false below.
            source = dimension.DimensionText;
        }
        else if (entity is MLeader leader &&
                 leader.ContentType == ContentType.MTextContent)
        {
            // A leader text with no object id does not live in the database, so the finally block
            // disposes it; one with an id is left for the database and rejected.
            MText? leaderText = null;
            try
            {
                leaderText = leader.MText;
                if (leaderText is null ||
                    !leaderText.ObjectId.IsNull ||
                    leaderText.HasFields)
                {
                    return false;
                }

                source = MTextContent.PlainText(leaderText.Contents);
            }
            finally
            {
                if (leaderText is not null && leaderText.ObjectId.IsNull)
                {
                    leaderText.Dispose();
                }
            }
        }
        else
        {
            return false;
        }

        if (source is null)
        {
            return false;
        }

        // Example: source "Room 101" with value "room", not case-sensitive, matches under any
        // match mode other than "equals", since Contains finds it, but fails under "equals".
        var comparison = filter.CaseSensitive
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        return filter.Match == "equals"
            ? string.Equals(source, filter.Value, comparison)
            : source.Contains(filter.Value, comparison);
    }

    /// <summary>
    /// Match the reported entity envelope against the caller's
    /// rectangle. Entities without a usable envelope do not match and
    /// are reported as unavailable.
    /// </summary>
    internal static bool MatchBounds(
        Entity entity,
        QueryBounds407 filter,
        Action cancel,
        out bool unavailable)
    {
        // The out flag is cleared first so a null filter never reports an entity as unavailable.
        unavailable = false;
        if (filter is null)
        {
            return true;
        }

        var envelope = ReadBounds(entity, cancel);
        // An entity can be unavailable yet still evaluated: unavailable is set when there is no
        // envelope or it cannot be judged for this filter, while the return value depends only on
        // Matches.
        unavailable = envelope is null || !envelope.Value.AvailableFor(filter);
        return envelope is not null && envelope.Value.Matches(filter);
    }

    /// <summary>
    /// Returns the entity's world extents as an envelope, or null when there is none to use.
    /// </summary>
    internal static QueryEnvelope? ReadBounds(Entity entity, Action cancel)
    {
        cancel();
        // Rays and construction lines extend without end, so they have no finite envelope.
        if (entity is Ray or Xline)
        {
            return null;
        }
        Extents3d extents;
        Point3d min, max;
        QueryEnvelope result;
        try
        {
            extents = entity.GeometricExtents;
            min = extents.MinPoint;
            max = extents.MaxPoint;
            result = new QueryEnvelope(
                min.X,
                min.Y,
                min.Z,
                max.X,
                max.Y,
                max.Z);
            // Extents with NaN or infinite X or Y values are treated as missing rather than
            // compared.
            if (!result.IsFiniteXY)
            {
                return null;
            }

            // The exact type test leaves subclasses of MInsertBlock on the ordinary extents path;
            // only a plain array gets the grid expansion, and null is returned when expansion
            // fails.
            if (entity.GetType() == typeof(MInsertBlock) &&
                entity is MInsertBlock array)
            {
                return CadMInsertBounds407.TryExpand(array, min, max, cancel, out var expanded)
                    ? new QueryEnvelope(
                        expanded.MinX,
                        expanded.MinY,
                        expanded.MinZ,
                        expanded.MaxX,
                        expanded.MaxY,
                        expanded.MaxZ)
                    : null;
            }

            return result;
        }
        catch (DbException ex) when (
            !ex.ErrorStatus.ToString().Contains(
                "Lock",
                StringComparison.OrdinalIgnoreCase))
        {
            // Cancellation is checked again after a failed read so a cancelled request stops here
            // instead of continuing with a null envelope.
            cancel();
            return null;
        }
    }

    /// <summary>
    /// Builds the semantics block of a response, describing how each active filter was applied; a
    /// filter section is null when that filter was not requested.
    /// </summary>
    internal static object Semantics(
        Arguments args,
        int unavailableBounds,
        int unavailableBodyNames) => new
        {
            selector = "and",
            read_space = args.ReadSpace,
            spatial = args.QueryBounds is null
                ? null
                : new
                {
                    coordinate_system = args.QueryBounds.Min.Length == 3
                        ? "WCS_XYZ"
                        : "WCS_XY",
                    predicate = $"candidate_envelope_{args.QueryBounds.Mode}",
                    exact_geometry_intersection = false,
                    unavailable_bounds_policy = "excluded",
                    unavailable_bounds_count_on_page = unavailableBounds,
                    ordinary_bounds_kind = "reported_native_extents",
                    bounds_kind =
                        "entity_specific_candidate_envelope",
                    minsert_bounds_kind =
                        "conservative_minsert_spacing_envelope",
                    minsert_bounds_scope =
                        "reported_native_extents_expanded_by_absolute_grid_travel_and_maximum_of_owner_or_definition_space_scale",
                    minsert_within_semantics =
                        "sufficient_conservative_envelope_containment_may_exclude_other_geometrically_inside_arrays"
                },
            text = args.QueryText is null
                ? null
                : new
                {
                    fields = "literal_TEXT_plain_MTEXT_MLeader_or_dimension_override",
                    non_text_entities = "excluded",
                    match = args.QueryText.Match,
                    case_sensitive = args.QueryText.CaseSensitive,
                    regex = false,
                    native_fields = false,
                    xrefs = false
                },
            body_name = args.BodyName is null
                ? null
                : new
                {
                    scope = "top_level_model_solid_part_name_history_name_or_group_description",
                    match = "ordinal_ignore_case_equals",
                    page_solids_excluded_unavailable_name = unavailableBodyNames
                },
            block = args.QueryBlock is null
                ? null
                : new
                {
                    definition = "canonical_named_definition_for_dynamic_insertions_else_direct_definition",
                    inserted_user_fields_visible = false
                }
        };

    /// <summary>
    /// Builds the result row for one entity from its summary, keyed ordinally, with coordinates
    /// always given in WCS.
    /// </summary>
    internal static Dictionary<string, object?> Compact(
        Entity entity,
        EntitySummary summary,
        string[] sections,
        System.Threading.CancellationToken cancel)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["ref"] = summary.@ref,
            ["type"] = summary.type,
            ["runtime_type"] = summary.runtime_type,
            ["layer"] = summary.layer,
            ["space"] = summary.space,
            ["detail_support"] = summary.detail_support,
            ["coordinate_system"] = "WCS",
            ["owner_ref"] = new EntityRef(
                summary.@ref.bridge_instance_id,
                summary.@ref.document_id,
                Validation.NormalizeHandle(entity.OwnerId.Handle.ToString()))
        };
        // Optional naming fields are added only when present, so absent names are omitted instead
        // of written as null.
        if (summary.body_name is not null)
        {
            result["body_name"] = summary.body_name;
        }
        if (summary.body_name_source is not null)
        {
            result["body_name_source"] = summary.body_name_source;
        }
        if (summary.part_name is not null)
        {
            result["part_name"] = summary.part_name;
        }
        if (summary.native_tree_name is not null)
        {
            result["native_tree_name"] = summary.native_tree_name;
        }
        if (summary.body_name_group is not null)
        {
            result["body_name_group"] = summary.body_name_group;
        }
        if (summary.body_name_group_ambiguous)
        {
            result["body_name_group_ambiguous"] = true;
        }

        // "appearance" adds stored properties, while "editing" or "geometry" adds a geometry
        // entry.
        var appearanceOnly = sections.Contains("appearance", StringComparer.Ordinal);
        var editingDetail = sections.Contains("editing", StringComparer.Ordinal);
        if (editingDetail || sections.Contains("geometry", StringComparer.Ordinal))
        {
            // With "editing", the plain geometry shortcut is skipped and the full adapter detail
            // is always built with the editing flag set.
            var geometry = editingDetail ? null : PlainGeometry(entity, cancel);
            if (geometry is not null)
            {
                result["geometry"] = geometry;
            }
            else
        {
            // Reached for editing detail or for entity types PlainGeometry does not handle;
            // adapter warnings are copied only when there are any.
            var detail = EntityAdapter.Detail(
                entity,
                summary,
                cancel,
                editingDetail,
                false);
            result["geometry"] = detail.geometry;
            if (detail.warnings.Length > 0)
            {
                result["warnings"] = detail.warnings;
            }
        }
        }

        if (appearanceOnly)
        {
            result["properties"] = EntityAdapter.StoredProperties(entity);
        }

        return result;
    }

    /// <summary>
    /// Returns a plain geometry object for exact MInsertBlock, DBText and MText entities, and null
    /// for every other type so the caller falls back to the adapter.
    /// </summary>
    private static object? PlainGeometry(
        Entity entity,
        System.Threading.CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        double[] Point(Point3d value)
        {
            return new[] { Number(value.X), Number(value.Y), Number(value.Z) };
        }

        double[] Vector(Vector3d value)
        {
            return new[] { Number(value.X), Number(value.Y), Number(value.Z) };
        }

        // Every number passed through here must be finite; a NaN or infinite stored value stops
        // the read with OBJECT_READ_FAILED.
        static double Number(double value)
        {
            if (!double.IsFinite(value))
            {
                throw new DomainException(
                    "OBJECT_READ_FAILED",
                    "Stored geometry contains a nonfinite reported value.");
            }
            return value;
        }

        if (entity.GetType() == typeof(MInsertBlock) &&
            entity is MInsertBlock array)
        {
            object? nativeBounds = null;
            string? warning = null;
            try
            {
                // A failed array bounds read is reported as a warning with null bounds instead of
                // failing the row, except database errors whose status names a lock, which
                // propagate.
                var extents = CadMInsertBounds407.Read(array, cancel.ThrowIfCancellationRequested);
                nativeBounds = new
                {
                    min = Point(extents.MinPoint),
                    max = Point(extents.MaxPoint)
                };
            }
            catch (DbException ex) when (
                !ex.ErrorStatus.ToString().Contains(
                    "Lock",
                    StringComparison.OrdinalIgnoreCase))
            {
                warning = "NATIVE_ARRAY_BOUNDS_UNAVAILABLE: " + ex.ErrorStatus;
            }
            catch (DomainException ex)
            {
                warning = ex.Error.code + ": " + ex.Message;
            }
            return new
            {
                block_ref = Validation.NormalizeHandle(
                    array.BlockTableRecord.Handle.ToString()),
                position = Point(array.Position),
                normal = Vector(array.Normal),
                rotation = Number(array.Rotation),
                scales = new[] { Number(array.ScaleFactors.X), Number(array.ScaleFactors.Y), Number(array.ScaleFactors.Z) },
                rows = (ushort)array.Rows,
                columns = (ushort)array.Columns,
                row_spacing = Number(array.RowSpacing),
                column_spacing = Number(array.ColumnSpacing),
                insert_count = (long)(ushort)array.Rows * (ushort)array.Columns,
                insert_bounds = nativeBounds,
                insert_bounds_method = nativeBounds is null
                    ? null
                    : "conservative_minsert_spacing_envelope",
                insert_bounds_warning = warning
            };
        }

        // The exact type match keeps subclasses of DBText out of this plain text shape.
        if (entity.GetType() == typeof(DBText) &&
            entity is DBText text)
        {
            return new
            {
                text = text.TextString,
                position = Point(text.Position),
                alignment_point = Point(text.AlignmentPoint),
                height = Number(text.Height),
                width_factor = Number(text.WidthFactor),
                rotation = Number(text.Rotation),
                normal = Vector(text.Normal),
                horizontal_mode = text.HorizontalMode.ToString(),
                vertical_mode = text.VerticalMode.ToString(),
                text_style = text.TextStyleName
            };
        }

        if (entity.GetType() == typeof(MText) &&
            entity is MText multiText)
        {
            // Both raw contents with formatting codes and their plain-text form are returned,
            // matching what the text filter compares.
            return new
            {
                contents = multiText.Contents,
                plain_text = MTextContent.PlainText(multiText.Contents),
                location = Point(multiText.Location),
                normal = Vector(multiText.Normal),
                direction = Vector(multiText.Direction),
                text_height = Number(multiText.TextHeight),
                width = Number(multiText.Width),
                attachment = multiText.Attachment.ToString(),
                text_style = multiText.TextStyleName
            };
        }

        // Null signals the caller to build geometry through EntityAdapter instead.
        return null;
    }
}
