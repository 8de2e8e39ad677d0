/*
 * Reads named records from a CAD database inside the caller's transaction and returns them as
 * paged results: layers, linetypes, text and dimension styles, blocks, layouts, viewports, groups,
 * table styles and multileader styles. Read maps the section name to its owning symbol table or
 * dictionary. It then either reads one requested handle, or enumerates the section's handles into
 * a snapshot and pages through it by document id and revision. ReadRecord reopens each handle and
 * checks that it belongs to the section before section-specific readers build its properties.
 * Small helpers reject non-finite numbers and oversized text with domain errors, and cancellation
 * is checked during enumeration and at each record read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using NanoCAD.Contracts;
using Db = Teigha.DatabaseServices;
using Geo = Teigha.Geometry;

namespace NanoCADBridge;

internal sealed partial class StructureReader
{
    private readonly string _instance;
    /// <summary>
    /// Paging state lives in this instance and is shared by every Read call; handles act as their
    /// own snapshot keys.
    /// </summary>
    private readonly SnapshotPages<string> _pages = new SnapshotPages<string>(handle => handle, null);

    public StructureReader(string instance)
    {
        _instance = instance;
    }

    /// <summary>
    /// The handle string is normalized by Validation, so references built from an ObjectId share
    /// one handle format.
    /// </summary>
    private EntityRef Ref(Db.ObjectId id, string doc)
    {
        return new EntityRef(_instance, doc, Validation.NormalizeHandle(id.Handle.ToString()));
    }

    /// <summary>
    /// Names and paths up to 16384 characters pass; one more character raises ENTITY_TOO_LARGE.
    /// </summary>
    private static string Text(string text)
    {
        if (text.Length > 16384)
            throw new DomainException("ENTITY_TOO_LARGE", "Structural text exceeds 16384 characters.", false, null);
        return text;
    }

    /// <summary>
    /// NaN or either infinity fails the whole record rather than reaching the serialized output.
    /// </summary>
    private static double Number(double value)
    {
        if (!double.IsFinite(value))
            throw new DomainException("OBJECT_READ_FAILED", "Non-finite structural geometry.", false, null);
        return value;
    }

    private static double[] Point(Geo.Point3d p)
    {
        return new[] { Number(p.X), Number(p.Y), Number(p.Z) };
    }

    private static double[] Vector(Geo.Vector3d v)
    {
        return new[] { Number(v.X), Number(v.Y), Number(v.Z) };
    }

    /// <summary>
    /// Flattens row by row, so the element at row 2, column 3 lands at index 2*4+3 = 11.
    /// </summary>
    private static double[] Matrix(Geo.Matrix3d m)
    {
        double[] values = new double[16];
        for (int row = 0; row < 4; row++)
        {
            for (int column = 0; column < 4; column++)
                values[row * 4 + column] = Number(m[row, column]);
        }
        return values;
    }

    /// <summary>
    /// The first matching test picks the method, and unknown methods fall back to the enum name.
    /// Only ACI colors carry an index and only true colors carry rgb; the other field stays null.
    /// </summary>
    private static object Color(Teigha.Colors.Color color)
    {
        string method = color.IsByLayer ? "by_layer"
            : color.IsByBlock ? "by_block"
            : color.IsByAci ? "aci"
            : color.IsByColor ? "true_color"
            : color.ColorMethod.ToString();
        int? index = color.IsByAci ? (int)color.ColorIndex : null;
        return new
        {
            method,
            index,
            rgb = color.IsByColor ? new int[] { color.Red, color.Green, color.Blue } : null
        };
    }

    /// <summary>
    /// PathName is read and length-checked only for external or overlay references; other blocks
    /// report null.
    /// </summary>
    private BlockInfo BasicBlock(Db.BlockTableRecord block, string doc)
    {
        return new BlockInfo(
            Ref(block.ObjectId, doc),
            Text(block.Name),
            block.IsLayout,
            block.IsAnonymous,
            block.IsDynamicBlock,
            block.IsFromExternalReference,
            block.IsFromOverlayReference,
            block.IsDependent,
            Point(block.Origin),
            block.Units.ToString(),
            block.IsFromExternalReference || block.IsFromOverlayReference ? Text(block.PathName) : null);
    }

    /// <summary>
    /// Ordinary blocks return BlockInfo unchanged. Reference blocks are serialized and cloned into
    /// an ordinal-keyed dictionary so an external_reference field can be added beside the standard
    /// fields.
    /// </summary>
    private object Block(Db.BlockTableRecord block, string doc, Db.Database db, Db.Transaction tr, Action cancel)
    {
        BlockInfo info = BasicBlock(block, doc);
        if (!block.IsFromExternalReference && !block.IsFromOverlayReference)
            return info;

        Dictionary<string, object> fields = Wire.Element(info)
            .EnumerateObject()
            .ToDictionary(p => p.Name, p => (object)p.Value.Clone(), StringComparer.Ordinal);
        fields.Add("external_reference", CadExternalReferences385.ReadDefinition(block, "xref", Ref(block.ObjectId, doc), db, tr, cancel));
        return fields;
    }

    public StructurePage Read(Arguments args, DocumentState state, Db.Transaction tr, CancellationToken cancellation)
    {
        string section = args.Section;
        Db.Database db = state.Document.Database;
        // Three sections share the layout dictionary; viewport sections reach their records
        // through each layout's block record rather than through dictionary entries.
        Db.ObjectId ownerId = section switch
        {
            "groups" => db.GroupDictionaryId,
            "table_styles" => db.TableStyleDictionaryId,
            "mleader_styles" => db.MLeaderStyleDictionaryId,
            "layouts" or "viewports" or "viewport_clipping" => db.LayoutDictionaryId,
            "layers" => db.LayerTableId,
            "linetypes" => db.LinetypeTableId,
            "text_styles" => db.TextStyleTableId,
            "dimension_styles" => db.DimStyleTableId,
            "blocks" => db.BlockTableId,
            _ => throw new DomainException("INVALID_ARGUMENT", "Unknown structure section.", false, null),
        };
        Db.DBObject owner = tr.GetObject(ownerId, Db.OpenMode.ForRead);
        // A null here means the owner is a symbol table, and both Handles and ReadRecord branch on
        // that.
        Db.DBDictionary dictionary = owner as Db.DBDictionary;
        bool viewports = section == "viewports" || section == "viewport_clipping";

        // A single-record request skips snapshot paging and reports a complete page holding one
        // record.
        if (args.StructureRecordHandle != null)
            return new StructurePage(section, new[] { ReadRecord(args.StructureRecordHandle) }, 1, 1, true, null);

        string filter = args.FilterKey("get_structure");
        // Only a first page enumerates handles, and ToArray runs that walk fully up front. A
        // continuation passes no handle list and relies on the cursor together with the document
        // id, revision and filter key.
        SnapshotPage<StructureRecord> page = args.Cursor == null
            ? _pages.First<StructureRecord>(state.Id, state.Revision, null, filter, Handles().ToArray(), args.PageSize, ReadRecord)
            : _pages.Next<StructureRecord>(args.Cursor, state.Id, state.Revision, null, filter, args.PageSize, ReadRecord);
        return new StructurePage(section, page.items, page.total_count, page.returned_count, page.complete, page.next_cursor);

        void ThrowIfCancelled()
        {
            cancellation.ThrowIfCancellationRequested();
        }

        // Yields raw handle strings lazily; erased objects are skipped at every level.
        IEnumerable<string> Handles()
        {
            if (dictionary == null)
            {
                foreach (Db.ObjectId tableId in (Db.SymbolTable)owner)
                {
                    ThrowIfCancelled();
                    if (!tableId.IsErased)
                        yield return tableId.Handle.ToString();
                }
            }
            else
            {
                foreach (Db.DBDictionaryEntry entry in dictionary)
                {
                    ThrowIfCancelled();
                    if (entry.Value.IsErased)
                        continue;
                    if (viewports)
                    {
                        var layoutEntry = (Db.Layout)tr.GetObject(entry.Value, Db.OpenMode.ForRead);
                        // Model space is skipped only for viewport_clipping; plain viewports
                        // include every layout's block record.
                        if (section != "viewport_clipping" || !layoutEntry.ModelType)
                        {
                            var space = (Db.BlockTableRecord)tr.GetObject(layoutEntry.BlockTableRecordId, Db.OpenMode.ForRead);
                            foreach (Db.ObjectId member in space)
                            {
                                ThrowIfCancelled();
                                if (!member.IsErased && member.ObjectClass.IsDerivedFrom(Teigha.Runtime.RXObject.GetClass(typeof(Db.Viewport))))
                                    yield return member.Handle.ToString();
                            }
                        }
                    }
                    else if (section != "groups" || tr.GetObject(entry.Value, Db.OpenMode.ForRead) is Db.Group)
                    {
                        // In the groups section only entries that open as Db.Group reach here;
                        // other dictionary sections yield every unerased entry.
                        yield return entry.Value.Handle.ToString();
                    }
                }
            }
        }

        // Serves both single-handle and paged reads, so it re-checks scope instead of trusting
        // that the handle came from Handles.
        StructureRecord ReadRecord(string handle)
        {
            ThrowIfCancelled();
            // The string is parsed as hexadecimal and reinterpreted as a signed value; for example
            // "1F" becomes 31.
            var parsed = new Db.Handle((long)ulong.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            // A handle that is unknown, null, invalid or erased becomes OBJECT_NOT_FOUND, which is
            // distinct from OUT_OF_SCOPE.
            if (!db.TryGetObjectId(parsed, out Db.ObjectId id) || id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased)
                throw new DomainException("OBJECT_NOT_FOUND", "Structural record is unavailable.", false, null);

            Db.DBObject record = tr.GetObject(id, Db.OpenMode.ForRead);
            // One exception instance is built up front and thrown by whichever scope check fails.
            var outOfScope = new DomainException("OUT_OF_SCOPE", "The requested record does not belong to this structure section.", false, null);

            if (viewports)
            {
                // The chain must close: the viewport's owner is a layout block whose layout sits
                // in the layout dictionary and points back to that same block. Clipping
                // additionally rejects the model layout.
                if (record is not Db.Viewport viewport
                    || tr.GetObject(record.OwnerId, Db.OpenMode.ForRead) is not Db.BlockTableRecord viewportSpace
                    || !viewportSpace.IsLayout
                    || tr.GetObject(viewportSpace.LayoutId, Db.OpenMode.ForRead) is not Db.Layout viewportLayout
                    || viewportLayout.OwnerId != ownerId
                    || viewportLayout.BlockTableRecordId != viewportSpace.ObjectId
                    || (section == "viewport_clipping" && viewportLayout.ModelType))
                    throw outOfScope;

                // Viewports have no own name, so one is composed, such as "Layout1:2" for viewport
                // number 2.
                string viewportName = viewportLayout.LayoutName + ":" + viewport.Number.ToString(CultureInfo.InvariantCulture);
                object viewportProperties;
                if (section != "viewport_clipping")
                    viewportProperties = LayoutMetadataReader.ReadViewport(viewport, viewportLayout, tr, db, EntityOf, ThrowIfCancelled, ThrowIfCancelled);
                else
                    viewportProperties = CadViewportClipping358.Read(viewport, viewportLayout, EntityOf(id), db, tr, ThrowIfCancelled);
                return Build(viewportName, viewportProperties);
            }

            // Outside the viewport sections, records must be owned directly by the section's table
            // or dictionary.
            if (record.OwnerId != ownerId)
                throw outOfScope;

            if (section == "layouts" && record is Db.Layout layoutRecord)
                return Build(layoutRecord.LayoutName, LayoutMetadataReader.ReadLayout(layoutRecord, tr, db, EntityOf, ThrowIfCancelled, ThrowIfCancelled));

            if (dictionary != null)
            {
                // Dictionary records take their name from the dictionary key, not from a property
                // of the object.
                string name = dictionary.NameAt(id);
                if (section == "groups")
                {
                    if (record is not Db.Group group)
                        throw outOfScope;
                    return Build(name, CadDrawingGroups431.Read(group, name, db, tr, ThrowIfCancelled));
                }
                if (section != "table_styles" && section != "mleader_styles")
                    throw outOfScope;

                // Names containing '|' are treated as not local.
                bool local = !name.Contains('|');
                // The type check is exact, so subclasses of either style type are excluded.
                bool exact = section == "table_styles"
                    ? record.GetType() == typeof(Db.TableStyle)
                    : record.GetType() == typeof(Db.MLeaderStyle);

                // Multileader styles are read whenever the type matches exactly, whether or not
                // the name is local.
                if (exact && record is Db.MLeaderStyle mleaderStyle)
                    return Build(name, CadMLeaderStyleWriter337.ReadProperties(mleaderStyle, name, db, tr, ThrowIfCancelled));

                // A failed table style read still returns a record, carrying properties_error
                // instead of properties, so one bad style does not abort the page.
                if (exact && local && record is Db.TableStyle tableStyle)
                {
                    (TableStyleRead337 tableProperties, string error) = CadTableStyleWriter337.TryReadProperties(tableStyle, db, tr, ThrowIfCancelled);
                    if (tableProperties == null)
                    {
                        return Build(name, new
                        {
                            native_type = record.GetType().Name,
                            is_local = local,
                            properties_supported = true,
                            is_current = id == db.Tablestyle,
                            properties_error = error
                        });
                    }
                    return Build(name, new
                    {
                        native_type = record.GetType().Name,
                        is_local = local,
                        properties_supported = true,
                        is_current = id == db.Tablestyle,
                        properties = tableProperties
                    });
                }

                // This fallback covers non-local or inexact records; properties_supported reports
                // whether details would have been read.
                return Build(name, new
                {
                    native_type = record.GetType().Name,
                    is_local = local,
                    properties_supported = exact && local
                });
            }

            if (record is Db.LayerTableRecord layer)
            {
                // The Color object is disposed after Build, which is why Color copies its values
                // into a new object first.
                using (Teigha.Colors.Color layerColor = layer.Color)
                {
                    return Build(layer.Name, new
                    {
                        is_off = layer.IsOff,
                        is_frozen = layer.IsFrozen,
                        is_locked = layer.IsLocked,
                        is_dependent = layer.IsDependent,
                        is_current = id == db.Clayer,
                        is_plottable = layer.IsPlottable,
                        color = Color(layerColor),
                        linetype = EntityOf(layer.LinetypeObjectId),
                        lineweight = (int)layer.LineWeight,
                        transparency = CadAppearanceProperties.ReadTransparency(layer.Transparency),
                        description = CadAppearanceProperties.ReadDescription(layer)
                    });
                }
            }
            if (record is Db.LinetypeTableRecord linetype)
                return Build(linetype.Name, LinetypeMetadataReader.Read(linetype, tr, db, EntityOf, ThrowIfCancelled, ThrowIfCancelled));
            if (record is Db.TextStyleTableRecord textStyle)
                return Build(textStyle.Name, CurrentStyleProperties(TextStyleMetadataReader.Read(textStyle, ThrowIfCancelled), id == db.Textstyle));
            if (record is Db.DimStyleTableRecord dimStyle)
                return Build(dimStyle.Name, CurrentStyleProperties(DimensionStyleMetadataReader.Read(dimStyle, tr, db, EntityOf, ThrowIfCancelled, ThrowIfCancelled), id == db.Dimstyle));
            if (record is Db.BlockTableRecord blockRecord)
                return Build(blockRecord.Name, Block(blockRecord, state.Id, db, tr, ThrowIfCancelled));
            // Any other record type in a symbol table is reported as out of scope.
            throw outOfScope;

            // The record name passes through Text, so an oversized name fails the record.
            StructureRecord Build(string recordName, object recordProperties)
            {
                return new StructureRecord(Ref(id, state.Id), section, Text(recordName), recordProperties);
            }
        }

        // Passed as a delegate so external readers build references with this document's id.
        EntityRef EntityOf(Db.ObjectId item)
        {
            return Ref(item, state.Id);
        }
    }

    /// <summary>
    /// Round-trips the properties through JSON so is_current can be set; an existing is_current key
    /// is replaced.
    /// </summary>
    private static JsonElement CurrentStyleProperties(object properties, bool current)
    {
        JsonNode node = JsonNode.Parse(Wire.Element(properties).GetRawText());
        node["is_current"] = current;
        return Wire.Element(node);
    }
}
