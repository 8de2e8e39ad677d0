/*
 * Renders a detached side database and reports the external references the frame depended on. It
 * first takes the placed-reference inventory, loads unloaded raster definitions whose stored file
 * exists, and takes the inventory again if anything loaded. It then draws either through the
 * external PNG inputs, which requires every raster to be ready before drawing and back on its own
 * definition afterwards, or through the plain update callback. From the final inventory it counts
 * definitions, unavailable and relative references, and raster readiness. When a live inventory is
 * given, it also checks that each live reference has a placed clone and that each ready raster
 * matches a live file of the same pixel size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teigha.DatabaseServices;
using Exception = System.Exception;

namespace NanoCADBridge;

internal sealed partial record DrawingReferenceStatus
{
    /// <summary>
    /// Takes the placed-reference inventory of the detached side database, loads detached raster
    /// definitions whose stored file resolves, runs the renderer update (through the external PNG
    /// inputs when requested) and reports the references the rendered frame depended on, compared
    /// with the live drawing's inventory when the side database is its clone.
    /// </summary>
    internal static DrawingReferenceStatus Render(
        Database side,
        Transaction tx,
        ObjectId space,
        Inventory? current,
        string? sourceName,
        Action update,
        ExternalPngRenderInputs? png,
        System.Threading.CancellationToken cancel)
    {
        // Collects readable problems; only the first 16 appear in the result.
        var issues = new List<string>();
        // The inventory taken before any load; it is reused when nothing loads.
        var first = Placed(side, tx, space, cancel, png is not null);
        int loads = 0;
        // A clone can carry raster definitions that are not loaded yet; a definition whose stored
        // path resolves to an existing file is loaded once before drawing.
        foreach (var definition in first.Items.Values.Where(r => r.Kind == "raster" && !r.Definition.IsNull && !r.Loaded)
                     .Select(r => r.Definition).Distinct())
        {
            // Each raster definition is loaded once, however many placed occurrences share it.
            cancel.ThrowIfCancellationRequested();
            var image = (RasterImageDef)tx.GetObject(definition, OpenMode.ForRead);
            // A stored path is resolved against the source name, falling back to the side
            // database's own file name.
            var file = PathAt(image.SourceFileName, sourceName ?? side.Filename);
            // Unresolvable or missing files are skipped without an issue here; the definition is
            // counted later as unavailable if it is still not ready.
            if (file is null || !File.Exists(file)) continue;
            try
            {
                // The definition is opened for write only just before Load.
                image.UpgradeOpen();
                image.Load();
                // loads counts only definitions that report loaded afterwards, and that count
                // decides whether to take the inventory again.
                if (image.IsLoaded) loads++;
            }
            catch (Exception ex) when (ex is Teigha.Runtime.Exception or IOException)
            {
                // Only Teigha and IO exceptions become issues; any other exception ends the
                // render.
                issues.Add(Shorten("Raster definition " + definition.Handle + " could not be loaded in the detached drawing: " + ex.Message));
            }
        }
        // A second inventory after loading, so the Loaded flags and pixel sizes describe what will
        // actually be drawn.
        var detached = loads > 0 ? Placed(side, tx, space, cancel, png is not null) : first;
        int restored = 0;
        if (png is not null)
        {
            // External PNG textures replace only ready rasters; an unready one stops the capture
            // rather than drawing a placeholder.
            if (detached.Items.Values.Any(r => r.Kind == "raster" && !Ready(r)))
                throw new NanoCAD.Contracts.DomainException("CAPTURE_RASTER_PIXELS_UNAVAILABLE",
                    "A placed raster is not loaded from an existing file in the detached drawing.", false, null);
            // The PNG path runs the renderer update itself through the callback it receives.
            png.Draw(side, tx, detached, update, cancel);
            // Every rebound occurrence must be back on its original definition after drawing.
            foreach (var pair in detached.Items.Where(p => p.Value.Kind == "raster"))
            {
                cancel.ThrowIfCancellationRequested();
                // Each placed raster occurrence is reopened to confirm its definition id equals
                // the one recorded before drawing; restored counts these confirmed occurrences.
                var image = (RasterImage)tx.GetObject(pair.Key, OpenMode.ForRead);
                if (image.ImageDefId != pair.Value.Definition)
                    throw new NanoCAD.Contracts.DomainException("CAPTURE_RASTER_PIXELS_UNAVAILABLE",
                        "A detached raster did not return to its original definition.", false, null);
                restored++;
            }
        }
        else update();
        // Cancellation is checked once more after drawing, before the report is built.
        cancel.ThrowIfCancellationRequested();

        // resources holds every placed occurrence; the counts below split between per-occurrence
        // counts (resources) and per-definition counts.
        var resources = detached.Items.Values.ToArray();
        // Definitions are counted once; occurrences without a definition count on their own.
        var definitions = detached.Items.GroupBy(p => p.Value.Definition.IsNull ? p.Key : p.Value.Definition)
            .Select(g => g.First().Value).ToArray();
        // A definition shared by several occurrences counts as unavailable only once.
        int unavailable = definitions.Count(r => !Ready(r));
        // A stored path counts as relative only when it is not fully qualified and, once resolved,
        // is not the same file as the active path according to SameFile.
        int relative = definitions.Count(r => !string.IsNullOrWhiteSpace(r.Stored) && !Path.IsPathFullyQualified(r.Stored)
            && !SameFile(PathAt(r.Stored, sourceName ?? side.Filename), PathAt(r.Active, null)));
        foreach (var r in definitions.Where(r => !Ready(r)))
            issues.Add(Shorten((r.Kind == "raster" ? "Raster" : r.Kind == "dwg" ? "DWG reference" : r.Kind == "underlay" ? "Underlay" : "Block insertion")
                + " " + ShortStoredPath(r) + " is unavailable or unloaded in the rendered frame."));
        // Live references with no placed clone in the rendered frame.
        int missing = 0;
        if (current is not null)
        {
            foreach (var pair in current.Items)
            {
                cancel.ThrowIfCancellationRequested();
                // A live reference counts as missing when the live inventory maps it to no clone,
                // or when that clone is not among the detached placed items.
                if (!current.Destination.TryGetValue(pair.Key, out var clone) || !detached.Items.ContainsKey(clone))
                {
                    missing++;
                    issues.Add(Shorten("Live reference " + pair.Key.Handle + " (" + ShortStoredPath(pair.Value) + ") has no placed clone in the rendered frame."));
                }
            }
            // Each detached raster must load the live drawing's file at the same pixel size.
            var files = CurrentRasterFiles(current, sourceName);
            // Ready detached rasters are matched to live files by resolved stored path; a live
            // entry whose size is null skips the pixel-size check.
            foreach (var r in resources.Where(r => r.Kind == "raster" && Ready(r)))
            {
                var key = PathAt(r.Stored, sourceName ?? side.Filename);
                if (key is null || !files.TryGetValue(key, out var size))
                    issues.Add(Shorten("Detached raster " + ShortStoredPath(r) + " has no matching live source occurrence."));
                else if (size is { } known && (known.w != r.Width || known.h != r.Height))
                    issues.Add(Shorten("Detached raster " + ShortStoredPath(r) + " loaded a different pixel size than the live drawing's file."));
            }
        }
        // Feeds the raster_source field only when at least one raster is placed.
        bool sameRasters = SameExternalRasterInventory(current, detached);
        int rasters = resources.Count(r => r.Kind == "raster");
        // The wording changes only on whether any issue was recorded.
        string warning = issues.Count == 0
            ? "The rendered frame shows placed DWG, raster and underlay inputs as loaded by the native side database; external files are read at render time and are not copied into the result."
            : "Some placed references were unavailable, unloaded or differ from the live drawing; the rendered frame may omit or misplace their content. See issues.";
        // The status is "complete" only with no unavailable definitions and no missing live
        // references; external_png_render is set from the PNG inputs, or null without them.
        return new DrawingReferenceStatus(
            definitions.Count(r => r.Kind == "dwg"),
            definitions.Count(r => r.Kind == "raster" && !r.Definition.IsNull),
            definitions.Count(r => r.Kind == "underlay" && !r.Definition.IsNull),
            unavailable,
            relative,
            rasters,
            resources.Count(r => r.Kind == "raster" && Ready(r)),
            current?.Items.Count,
            current?.Items.Values.Count(r => r.Kind == "raster"),
            current?.Items.Values.Count(r => !Ready(r)),
            missing,
            loads,
            restored,
            current is null ? "saved_dwg_side_database" : "detached_clone_of_live_drawing",
            unavailable == 0 && missing == 0 ? "complete" : "references_incomplete",
            rasters == 0 ? "no_placed_rasters" : sameRasters ? "same_active_raster_files_as_live" : "active_files_at_render_time",
            warning,
            issues.Take(16).ToArray(),
            definitions.Take(8).Select(r => (object)new
            {
                // One summary per definition, at most 8, with long paths shortened.
                kind = r.Kind,
                definition = r.Definition.IsNull ? null : r.Definition.Handle.ToString(),
                stored = ShortStoredPath(r),
                active = r.Active is null ? null : Shorten(r.Active),
                loaded = r.Loaded,
                width = r.Width,
                height = r.Height
            }).ToArray())
        { external_png_render = png?.Evidence };
    }
}
