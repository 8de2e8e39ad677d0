/*
 * Replaces each placed raster's definition with a temporary, vertically flipped copy of its
 * external PNG, so a bitmap renderer can capture it, and then restores the original bindings. Draw
 * takes the raster placements from the inventory and groups them by definition. It calls Prepare
 * once per definition to validate, hash and re-encode the linked file, then binds every placement
 * to a new RasterImageDef that points at the copy. It runs the caller's update callback and
 * rebinds the originals in a finally block. Prepared textures are cached by full path across
 * calls, and their counts feed Evidence. Dispose deletes the rendered copies, so the instance must
 * outlive any render that reads them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Teigha.DatabaseServices;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge
{
    /// <summary>Hash-aware texture replacement for the external PNG capture side.</summary>
    internal sealed class ExternalPngRenderInputs : IDisposable
    {
        /// <summary>
        /// Hashes the whole file and returns uppercase hex, the same form as the module hash
        /// constants it is compared with.
        /// </summary>
        internal static string FileSha256(string path)
        {
            using var file = File.OpenRead(path);
            using var sha256 = SHA256.Create();
            return Convert.ToHexString(sha256.ComputeHash(file));
        }

        /// <summary>
        /// Builds the error raised for every capture refusal in this class, always passing false
        /// and null as the last two arguments.
        /// </summary>
        private static NanoCAD.Contracts.DomainException Unavailable(string detail)
        {
            return new NanoCAD.Contracts.DomainException("CAPTURE_RASTER_PIXELS_UNAVAILABLE",
                detail, false, null);
        }

        /// <summary>
        /// Only a polygonal boundary with clipping switched on is checked; a rectangular or
        /// disabled clip returns at once, and a polygon that CadRasterImageClip391.Closed rejects
        /// stops the capture.
        /// </summary>
        internal static void CheckClip(RasterImage image)
        {
            if ((image.DisplayOptions & ImageDisplayOptions.Clip) == 0
                || image.ClipBoundaryType != ClipBoundaryType.Poly)
                return;
            using var clip = image.GetClipBoundary();
            if (!CadRasterImageClip391.Closed(clip))
                throw Unavailable(
                    $"Raster {image.Handle} has an open native clip polygon. Inspect placement.clip_editing.boundary_world and reapply set_raster_image_clip with the intended corners. Ordinary drawing capture remains available.");
        }

        /// <summary>
        /// Both conditions must hold: the caller selected the bitmap module, and the installed
        /// renderer and database assemblies match the pinned hashes.
        /// </summary>
        internal static void CheckRenderer(bool moduleSelected)
        {
            if (!moduleSelected || !KnownBitmapModule.Value)
                throw Unavailable("The external PNG scan-line convention has not been verified for this bitmap renderer.");
        }

        private const string BitmapModuleHash =
            "59A05275457590F5EBBF605CC6704B7BAB4D3A9705D6D3EBF6B7877CCBD30D00";

        private const string DatabaseModuleHash =
            "A4DEDB95071846C51BA1A17D7C04CDA05E8A96D49B6D7A36D1A08FB977D52E9B";

        /// <summary>
        /// Computed once, on first use; the renderer module is looked up beside the assembly that
        /// defines Database, and because of the &amp;&amp; the database assembly is hashed only
        /// when the renderer hash matches.
        /// </summary>
        private static readonly Lazy<bool> KnownBitmapModule = new(() =>
            FileSha256(Path.Combine(Path.GetDirectoryName(typeof(Database).Assembly.Location)!, "WinOpenGL_cc.txv"))
                == BitmapModuleHash
            && FileSha256(typeof(Database).Assembly.Location) == DatabaseModuleHash);

        /// <summary>
        /// Occurrences is the only mutable member and counts the placements bound to this texture
        /// across all Draw calls.
        /// </summary>
        private sealed record Texture(string Path, string Sha256, int Width, int Height)
        { internal int Occurrences { get; set; } }

        /// <summary>
        /// Rendered copies created by Prepare, for Dispose to delete.
        /// </summary>
        private readonly List<string> files = new();
        /// <summary>
        /// Keyed by full source path, compared case-insensitively, so definitions that link the
        /// same file share one prepared texture.
        /// </summary>
        private readonly Dictionary<string, Texture> textures = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds at most eight sample entries, one per definition, for the evidence report.
        /// </summary>
        private readonly List<object> resources = new();
        /// <summary>
        /// occurrences counts rebound placements and definitions counts prepared definition groups,
        /// both summed over every Draw call.
        /// </summary>
        private int occurrences, definitions;

        internal object Evidence
        {
            get
            {
                // Hashes a JSON array sorted by path with paths uppercased, so the digest ignores
                // dictionary order and path casing; for example, keys c:\b.png and C:\A.PNG
                // serialize as C:\A.PNG then C:\B.PNG.
                byte[] textureProof = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                    textures.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(pair => new
                        {
                            path = pair.Key.ToUpperInvariant(),
                            sha256 = pair.Value.Sha256,
                            pair.Value.Width,
                            pair.Value.Height,
                            pair.Value.Occurrences
                        })));
                return new
                {
                    definition_count = definitions,
                    occurrence_count = occurrences,
                    resources,
                    resources_truncated = resources.Count < definitions,
                    texture_proof_sha256 = Convert.ToHexString(textureProof),
                    normalization = "external_file_at_render_time",
                    renderer_path = "winopengl_external_png",
                    external_reference_traversal = "not_traversed"
                };
            }
        }

        internal void Draw(Database side, Transaction tx, DrawingReferenceStatus.Inventory inventory,
            Action update, CancellationToken cancel)
        {
            // Each placement rebound so far, with its original definition id, for the finally
            // block to undo.
            var temporary = new List<(RasterImage Image, ObjectId Original)>();
            try
            {
                // Grouping by shared definition means each definition is prepared and bound once,
                // however many placements use it.
                foreach (var group in inventory.Items.Where(p => p.Value.Kind == "raster")
                    .GroupBy(p => p.Value.Definition))
                {
                    cancel.ThrowIfCancellationRequested();
                    var resource = group.First().Value;
                    var texture = Prepare(resource, cancel);
                    // Counted only after Prepare succeeds, so a rejected file does not raise the
                    // definition count.
                    definitions++;
                    if (resources.Count < 8)
                        resources.Add(new
                        {
                            definition = resource.Definition.Handle.ToString(),
                            path = resource.Active,
                            texture.Sha256,
                            texture.Width,
                            texture.Height
                        });
                    // The new definition is stored under a random key and sourced from the
                    // rendered copy; after loading it must report the inventory's width and
                    // height, or the capture stops.
                    var dictionaryId = RasterImageDef.CreateImageDictionary(side);
                    var dictionary = (DBDictionary)tx.GetObject(dictionaryId, OpenMode.ForWrite);
                    using var definition = new RasterImageDef();
                    var textureId = dictionary.SetAt(Guid.NewGuid().ToString("N"), definition);
                    tx.AddNewlyCreatedDBObject(definition, true);
                    definition.SourceFileName = texture.Path;
                    definition.Load();
                    if (!definition.IsLoaded || definition.Size.X != resource.Width
                        || definition.Size.Y != resource.Height)
                        throw Unavailable("The native bitmap loader did not retain the normalized image dimensions.");
                    foreach (var placement in group)
                    {
                        cancel.ThrowIfCancellationRequested();
                        var image = (RasterImage)tx.GetObject(placement.Key, OpenMode.ForWrite);
                        // The placement must still belong to this database and still point at the
                        // grouped definition; the read-back after assignment confirms the new
                        // binding took.
                        if (image.Database != side || image.ImageDefId != group.Key)
                            throw Unavailable("A detached raster binding changed.");
                        // Recorded before the assignment, so a failure during or after rebinding
                        // still restores this placement.
                        temporary.Add((image, group.Key));
                        image.ImageDefId = textureId;
                        if (image.ImageDefId != textureId)
                            throw Unavailable("The detached raster did not bind its texture.");
                        occurrences++;
                        texture.Occurrences++;
                    }
                }
                cancel.ThrowIfCancellationRequested();
                // The callback runs while every placement points at its prepared texture; bindings
                // are restored after it returns or throws.
                update();
            }
            finally
            {
                // Restore the original definitions even when a later binding fails.
                foreach (var (image, original) in temporary) image.ImageDefId = original;
            }
        }

        private Texture Prepare(DrawingReferenceStatus.Resource resource, CancellationToken cancel)
        {
            // Using the full path as the cache key means different spellings of one file hit the
            // same entry; a cache hit still requires matching dimensions.
            string path = Path.GetFullPath(resource.Active);
            if (textures.TryGetValue(path, out var existing))
            {
                if (resource.Width != existing.Width || resource.Height != existing.Height)
                    throw Unavailable("Shared raster definitions disagree on the external PNG dimensions.");
                return existing;
            }
            // Only a .png extension is accepted, and it is checked before the file is opened.
            if (!string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
                throw Unavailable("The placed raster is outside the external PNG capture mode.");
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            ExternalRasterPng.Validate(file, resource.Width, resource.Height, cancel);
            using var source = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var digestBuffer = new byte[64 * 1024];
            int digestRead;
            // The digest covers the whole file (Validate rewinds it to the start), hashed in 64 KiB chunks so
            // cancellation is checked between chunks.
            while ((digestRead = file.Read(digestBuffer, 0, digestBuffer.Length)) != 0)
            {
                cancel.ThrowIfCancellationRequested();
                source.AppendData(digestBuffer, 0, digestRead);
            }
            string sourceSha256 = Convert.ToHexString(source.GetHashAndReset());
            // Rewound again because hashing left the stream at its end.
            file.Position = 0;
            // The image must decode as a PNG Bitmap in 24-bit RGB or 32-bit ARGB at exactly the
            // inventory's size, and must carry neither property id 274 nor 34675.
            using var image = System.Drawing.Image.FromStream(file, false, true);
            if (image.RawFormat.Guid != ImageFormat.Png.Guid || image is not Bitmap pixel
                || pixel.Width != resource.Width || pixel.Height != resource.Height
                || (pixel.PixelFormat != PixelFormat.Format24bppRgb
                    && pixel.PixelFormat != PixelFormat.Format32bppArgb)
                || image.PropertyIdList.Contains(274)
                || image.PropertyIdList.Contains(34675))
                throw Unavailable("The linked file must match the placed raster dimensions and decode as a true-color PNG with ordinary pixel orientation.");
            cancel.ThrowIfCancellationRequested();
            // Copies go under a secure drawing-inputs directory below Discovery.Root, each with a
            // random name, and CreateNew refuses to overwrite an existing file.
            string secureRoot = LocalSecurity.SecureDirectory(Path.Combine(Discovery.Root, "drawing-inputs"));
            string render = Path.Combine(secureRoot, Guid.NewGuid().ToString("N") + ".png");
            // The intermediate encoding is deleted as soon as it is closed.
            string encodingPath = Path.Combine(secureRoot, Guid.NewGuid().ToString("N") + ".encoding");
            using var encoded = new FileStream(encodingPath, FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);
            // Flip vertically once before encoding.
            pixel.RotateFlip(RotateFlipType.RotateNoneFlipY);
            // The flipped pixels are encoded into the scratch file, which PreserveColorMetadata
            // then receives together with the source file and the output stream.
            pixel.Save(encoded, ImageFormat.Png);
            cancel.ThrowIfCancellationRequested();
            using (var output = new FileStream(render, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Recorded before writing, so Dispose removes the copy even if writing fails.
                files.Add(render);
                ExternalRasterPng.PreserveColorMetadata(file, encoded, output, cancel);
            }
            // The texture keeps the source file's digest, not the digest of the rendered copy,
            // along with the decoded size.
            var texture = new Texture(render, sourceSha256, pixel.Width, pixel.Height);
            textures.Add(path, texture);
            return texture;
        }

        public void Dispose()
        {
            // Deletes only the rendered copies; scratch encodings vanish when closed, and source
            // files are never touched.
            foreach (string path in files) File.Delete(path);
        }
    }
}
