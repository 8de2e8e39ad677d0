/*
 * Walks the block records reachable from a starting space and records each placed external DWG,
 * raster image and underlay occurrence with its definition, stored path, active source and load
 * state. Placed builds an Inventory, and ObserveMapping then follows IdMapping results to note
 * where each recorded occurrence landed in a destination database. Path helpers resolve stored
 * paths against the drawing's folder. Raster inventories are compared as multisets keyed by
 * resolved active path and pixel size, and the record's counts drive a derived orientation
 * warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using CadDR = Multicad.DatabaseServices.DrawingManagement;
using Exception = System.Exception;

namespace NanoCADBridge;

/// <summary>Read-only identity/provenance report for placed DWG and raster inputs.</summary>
internal sealed partial record DrawingReferenceStatus(
    int dwg_definitions,
    int raster_definitions,
    int underlay_definitions,
    int unavailable_or_unloaded,
    int relative_path_unconfirmed,
    int raster_insertions,
    int loaded_raster_insertions,
    int? current_source_insertions,
    int? current_source_raster_insertions,
    int? current_source_unavailable,
    int current_insertions_missing_in_clone,
    int detached_raster_loads,
    int restored_raster_links,
    string source_basis,
    string frame_completeness,
    string external_file_basis,
    string warning,
    string[] issues,
    object[] resource_sample)
{
    /// <summary>
    /// Whether this is set decides which of the two orientation warnings below applies.
    /// </summary>
    public object? external_png_render { get; init; }

    /// <summary>
    /// Example: loaded_raster_insertions 2 with no external render gives the mirroring advice. With
    /// a render set and dwg_definitions 1 it gives the external DWG note. Any other combination
    /// gives null.
    /// </summary>
    public string? raster_orientation_warning =>
        loaded_raster_insertions > 0 && external_png_render is null
            ? "The detached renderer can mirror raster pixels vertically. For tracing a linked true-color PNG, request raster_pixels=external_png and verify the returned file provenance. For another source verify the external image against the occurrence's raster_pixel_frame from inspect_objects."
            : external_png_render is not null && dwg_definitions > 0
                ? "Raster orientation inside an external DWG was not inspected."
                : null;

    /// <summary>
    /// Definition is ObjectId.Null with empty Stored when the occurrence's definition is missing or
    /// belongs to another database. Width and Height stay 0 unless a loaded raster supplied them.
    /// </summary>
    internal sealed record Resource(
        string Kind,
        ObjectId Definition,
        string Stored,
        string? Active,
        bool Loaded,
        double Width = 0,
        double Height = 0);

    internal sealed class Inventory
    {
        /// <summary>
        /// Keyed by the placed occurrence, not the definition, so two insertions of one image make
        /// two entries.
        /// </summary>
        internal readonly Dictionary<ObjectId, Resource> Items = new();
        /// <summary>
        /// Maps a source occurrence id to its cloned id in the mapping's destination database.
        /// </summary>
        internal readonly Dictionary<ObjectId, ObjectId> Destination = new();
        /// <summary>
        /// Sources once seen mapping to two different targets; they stay excluded from Destination
        /// for every later call.
        /// </summary>
        private readonly HashSet<ObjectId> ambiguous = new();

        /// <summary>
        /// Only ids already in Items are considered, so Placed must fill the inventory before this
        /// is called; it may be called with several maps.
        /// </summary>
        internal void ObserveMapping(IdMapping map)
        {
            foreach (var source in Items.Keys)
            {
                if (ambiguous.Contains(source) || !map.Contains(source)) continue;
                var pair = map.Lookup(source);
                // Skips pairs that are not a clone of this exact key, have no target, or land in a
                // database other than the map's destination.
                if (!pair.IsCloned || pair.Key != source || pair.Value.IsNull ||
                    !ReferenceEquals(pair.Value.Database, map.DestinationDatabase)) continue;
                // Example: A to X is stored, A to X again changes nothing, then A to Y marks A
                // ambiguous and removes its entry.
                if (Destination.TryGetValue(source, out var existing) && existing != pair.Value)
                {
                    ambiguous.Add(source);
                    Destination.Remove(source);
                }
                else
                {
                    Destination[source] = pair.Value;
                }
            }
        }
    }

    /// <summary>
    /// Ids from a foreign database count as unbound, just like null, invalid or erased ones.
    /// </summary>
    private static bool Owned(ObjectId id, Database db) =>
        !id.IsNull && id.IsValid && !id.IsErased && id.Database == db;

    /// <summary>
    /// Depth-first walk with an explicit stack: ordinary nested block definitions are pushed and
    /// walked, while external ones are recorded and not entered. The visited set stops repeated
    /// walks of a block inserted many times and of model space pushed by several viewports.
    /// </summary>
    internal static Inventory Placed(
        Database db,
        Transaction tx,
        ObjectId initialSpace,
        System.Threading.CancellationToken cancel,
        bool externalPng = false)
    {
        var items = new Inventory();
        // Classes are fetched once so each entry's kind is tested through IsDerivedFrom before any
        // entity is opened.
        var blockInsert = RXObject.GetClass(typeof(BlockReference));
        var rasterC = RXObject.GetClass(typeof(RasterImage));
        var wipeout = RXObject.GetClass(typeof(Wipeout));
        var underlayC = RXObject.GetClass(typeof(UnderlayReference));
        var viewport = RXObject.GetClass(typeof(Viewport));
        var visited = new HashSet<ObjectId>();
        var pending = new Stack<ObjectId>();
        pending.Push(initialSpace);

        while (pending.TryPop(out var spaceId))
        {
            cancel.ThrowIfCancellationRequested();
            if (!visited.Add(spaceId)) continue;
            var space = (BlockTableRecord)tx.GetObject(spaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                cancel.ThrowIfCancellationRequested();
                if (!Owned(id, db)) continue;
                var cls = id.ObjectClass;
                if (cls.IsDerivedFrom(blockInsert))
                {
                    var br = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
                    var defId = br.BlockTableRecord;
                    if (!Owned(defId, db))
                    {
                        // An insertion whose definition is not owned is recorded and nothing
                        // further is walked for it.
                        items.Items[id] = new Resource("unbound_block", ObjectId.Null, "", null, false);
                        continue;
                    }
                    var def = (BlockTableRecord)tx.GetObject(defId, OpenMode.ForRead);
                    if (def.IsFromExternalReference || def.IsFromOverlayReference)
                    {
                        // Loaded here means only that an active source was found; no separate load
                        // flag is read.
                        var active = CadExternalReferences385.ActiveSource(def);
                        items.Items[id] = new Resource("dwg", defId, def.PathName, active,
                            active is not null);
                    }
                    else pending.Push(defId);
                }
                else if (cls.IsDerivedFrom(rasterC) && !cls.IsDerivedFrom(wipeout))
                {
                    // Wipeout derives from RasterImage in this API, which is why the test above
                    // excludes it.
                    var occurrence = (RasterImage)tx.GetObject(id, OpenMode.ForRead);
                    // The clip check runs only when external PNG rendering was requested.
                    if (externalPng) ExternalPngRenderInputs.CheckClip(occurrence);
                    var defId = occurrence.ImageDefId;
                    // A missing or foreign definition still yields a raster entry, but an unloaded
                    // one, so Ready rejects it.
                    items.Items[id] = Owned(defId, db) &&
                        tx.GetObject(defId, OpenMode.ForRead) is RasterImageDef image
                        ? Raster(defId, image)
                        : new Resource("raster", ObjectId.Null, "", null, false);
                }
                else if (cls.IsDerivedFrom(underlayC))
                {
                    var occurrence = (UnderlayReference)tx.GetObject(id, OpenMode.ForRead);
                    var defId = occurrence.DefinitionId;
                    items.Items[id] = Owned(defId, db) &&
                        tx.GetObject(defId, OpenMode.ForRead) is UnderlayDefinition def
                        ? new Resource("underlay", defId, def.SourceFileName,
                            CadExternalReferences385.ActiveSource(def), def.Loaded)
                        : new Resource("underlay", ObjectId.Null, "", null, false);
                }
                else if (cls.IsDerivedFrom(viewport))
                {
                    // A switched-on viewport other than the paper-space one shows model space;
                    // traverse model space too.
                    if (tx.GetObject(id, OpenMode.ForRead) is Viewport vp && vp.On &&
                        vp.Number != 1)
                    {
                        // Model space is pushed again for each qualifying viewport; visited makes
                        // later pushes no-ops.
                        var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
                        pending.Push(blocks[BlockTableRecord.ModelSpace]);
                    }
                }
            }
        }
        return items;
    }

    private static Resource Raster(ObjectId id, RasterImageDef image)
    {
        bool loaded = image.IsLoaded;
        // An unloaded image reports 0 by 0, which Ready treats as not ready for a raster.
        Vector2d size = loaded ? image.Size : new Vector2d();
        return new Resource("raster", id, image.SourceFileName, CadExternalReferences385.ActiveSource(image),
            loaded, size.X, size.Y);
    }

    /// <summary>Exact reverse of AutoCAD's DWG-relative <c>./</c> stored path rule; not a filesystem guess.</summary>
    private static string? PathAt(string? stored, string? drawingPath)
    {
        // Example: stored "./img/a.png" with drawing "C:\p\d.dwg" gives "C:\p\img\a.png". A rooted
        // but not fully qualified path, or a drawing path that is null or not fully qualified,
        // yields null, as does any malformed path caught below.
        if (string.IsNullOrWhiteSpace(stored)) return null;
        try
        {
            if (Path.IsPathFullyQualified(stored)) return Path.GetFullPath(stored);
            if (Path.IsPathRooted(stored) || drawingPath is null ||
                !Path.IsPathFullyQualified(drawingPath)) return null;
            return Path.GetFullPath(stored, Path.GetDirectoryName(drawingPath)!);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ordinal and case-insensitive; null never matches anything, not even null.
    /// </summary>
    private static bool SameFile(string? a, string? b) =>
        a is not null && b is not null && StringComparer.OrdinalIgnoreCase.Equals(a, b);

    /// <summary>Stable exact-source/size identity. It excludes owner handles because those
    /// are the expected clone delta; stored authoring text can be intentionally translated while
    /// an external file supplier remaps the actually loaded target.</summary>
    internal static (string path, double width, double height) SourceKey(Resource r) =>
        (PathAt(r.Active, null)!.ToUpperInvariant(), r.Width, r.Height);

    /// <summary>
    /// With a null drawing path, PathAt accepts only a fully qualified active source; rasters also
    /// need a positive width and height.
    /// </summary>
    private static bool Ready(Resource r) =>
        r.Loaded && (r.Kind != "raster" || (r.Width > 0 && r.Height > 0)) &&
        PathAt(r.Active, null) is not null;

    /// <summary>
    /// Keeps the last 257 characters plus "..." so the result is at most 260 long.
    /// </summary>
    internal static string Shorten(string value) => value.Length <= 260 ? value : "..." + value[^257..];

    /// <summary>
    /// Same truncation at 120 characters: "..." plus the last 117.
    /// </summary>
    internal static string ShortStoredPath(Resource r) =>
        string.IsNullOrEmpty(r.Stored) ? "(unbound definition)"
        : r.Stored.Length <= 120 ? r.Stored : "..." + r.Stored[^117..];

    /// <summary>True only when every placed raster's active file/size matches the detached
    /// external-reference clone (equal counts make this exact, not merely a subset).</summary>
    private static bool SameExternalRasterInventory(Inventory? live, Inventory detached)
    {
        // The detached clone must hold at least one raster and all must be ready; with no live
        // inventory that alone decides the result.
        var refs = detached.Items.Values.Where(r => r.Kind == "raster").ToArray();
        if (refs.Length == 0 || refs.Any(r => !Ready(r))) return false;
        if (live is null) return true;
        // Counts detached occurrences per key, then consumes one count for each live raster.
        // Example: detached has a.png 100x50 twice and live has it once, so one count remains and
        // the result is false. If live has it three times, the third lookup finds 0 and fails.
        var need = new Dictionary<(string path, double w, double h), int>();
        foreach (var r in refs)
        {
            var key = SourceKey(r);
            need[key] = need.GetValueOrDefault(key) + 1;
        }
        foreach (var r in live.Items.Values.Where(r => r.Kind == "raster"))
        {
            if (!Ready(r) || !need.TryGetValue(SourceKey(r), out var left) || left <= 0) return false;
            need[SourceKey(r)] = left - 1;
        }
        return need.Values.All(n => n == 0);
    }

    /// <summary>Collapse repeated raster occurrences by normalized stored source, but keep
    /// contradictory exact sizes unknown rather than attributing a primitive to the wrong file.</summary>
    private static Dictionary<string, (double w, double h)?> CurrentRasterFiles(Inventory? source, string? drawingPath)
    {
        // Keys compare case-insensitively, matching SameFile.
        var result = new Dictionary<string, (double w, double h)?>(StringComparer.OrdinalIgnoreCase);
        if (source is null) return result;
        foreach (var r in source.Items.Values.Where(r => r.Kind == "raster"))
        {
            // Keyed by the stored path resolved against the drawing, not by the active source.
            var key = PathAt(r.Stored, drawingPath);
            if (key is null) continue;
            // A size is known only when the occurrence is ready and its active source resolves to
            // the same file as its stored path.
            var size = Ready(r) && SameFile(key, PathAt(r.Active, null)) ? ((double w, double h)?)(r.Width, r.Height) : null;
            // Example: a.png seen at 100x50 and then at 200x100 becomes null. Once a key is null,
            // any later size differs from it, so it stays null.
            if (result.TryGetValue(key, out var old) && old != size) size = null;
            result[key] = size;
        }
        return result;
    }
}
