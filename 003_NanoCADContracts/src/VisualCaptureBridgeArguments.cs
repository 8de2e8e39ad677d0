/*
 * Validates a JSON capture request and turns it into an immutable argument record for a visual
 * capture bridge. Parse reads each property once, checks its type and format, then applies
 * cross-field rules before building the record. The "source" choice decides whether the capture is
 * native (a saved or current drawing) or a window capture. That choice controls which combinations
 * of inline output, bounds and camera token are accepted. RequiresViewport is derived afterwards
 * from the parsed flags rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record VisualCaptureBridgeArguments
{
    public const string SavedDrawing = "saved_drawing";
    public const string CurrentDrawing = "current_drawing";
    public const string WindowSource = "windows_graphics_capture";

    /// <summary>
    /// The constructor always sets SelectedSource to the window source. Parse replaces it through
    /// the initializer when the request named a drawing source.
    /// </summary>
    public VisualCaptureBridgeArguments(string BridgeId, string CaptureId, int MaxEdge, bool InlineImage = false)
    { this.BridgeId = BridgeId; this.CaptureId = CaptureId; this.MaxEdge = MaxEdge; this.InlineImage = InlineImage; SelectedSource = WindowSource; }

    public string BridgeId { get; init; }
    public string CaptureId { get; init; }
    public int MaxEdge { get; init; }
    public bool InlineImage { get; init; }
    public string SelectedSource { get; init; }
    public bool NativeGraphics { get; init; }
    public bool ExternalPng { get; init; }
    public bool ViewportOnly { get; init; }
    public CaptureWorldBounds? Bounds { get; init; }
    public string? CameraToken { get; init; }
    /// <summary>
    /// True when a native drawing capture, a viewport-only request or any world bounds are present.
    /// For example, a window capture with bounds still requires a viewport.
    /// </summary>
    public bool RequiresViewport => NativeGraphics || ViewportOnly || Bounds is not null;

    public static VisualCaptureBridgeArguments Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "Capture request must be an object.");
        string? bridge = null, capture = null, camera = null; int maxEdge = 0; bool inline = false, viewportOnly = false, native = false, externalPng = false;
        // The seen set uses ordinal comparison, so names differing only in case count as separate
        // keys. Any such key other than the exact lowercase names falls through to the
        // unknown-argument error.
        CaptureWorldBounds? bounds = null; var seen = new HashSet<string>(StringComparer.Ordinal); string source = WindowSource;
        foreach (var p in input.EnumerateObject())
        {
            // A repeated property name is rejected outright rather than letting the later value
            // win.
            if (!seen.Add(p.Name)) throw new DomainException("INVALID_ARGUMENT", "Duplicate capture argument.");
            switch (p.Name)
            {
                // Only the three constant strings are accepted. Either drawing source sets native,
                // and the window source clears it again.
                case "source": if (p.Value.ValueKind != JsonValueKind.String || p.Value.GetString() is not (SavedDrawing or CurrentDrawing or WindowSource)) throw new DomainException("INVALID_ARGUMENT", "Unknown capture source."); source = p.Value.GetString()!; native = source != WindowSource; break;
                case "raster_pixels": if (p.Value.ValueKind != JsonValueKind.String || p.Value.GetString() != "external_png") throw new DomainException("INVALID_ARGUMENT", "Unknown raster pixel basis."); externalPng = true; break;
                // The ID must be a hyphenated GUID and not all zeros. It is stored re-formatted by
                // ToString("D"), so its letter case may differ from the input.
                case "bridge_instance_id": if (p.Value.ValueKind != JsonValueKind.String || !Guid.TryParseExact(p.Value.GetString(), "D", out var b) || b == Guid.Empty) throw new DomainException("INVALID_ARGUMENT", "Capture requires an exact bridge instance ID."); bridge = b.ToString("D"); break;
                // The capture ID uses the 32-digit "N" format without hyphens and is likewise
                // normalized through ToString.
                case "capture_id": if (p.Value.ValueKind != JsonValueKind.String || !Guid.TryParseExact(p.Value.GetString(), "N", out var c) || c == Guid.Empty) throw new DomainException("INVALID_ARGUMENT", "Capture requires a new opaque file token."); capture = c.ToString("N"); break;
                case "inline_image": if (p.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new DomainException("INVALID_ARGUMENT", "inline_image must be boolean."); inline = p.Value.GetBoolean(); break;
                case "viewport_only": if (p.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new DomainException("INVALID_ARGUMENT", "viewport_only must be boolean."); viewportOnly = p.Value.GetBoolean(); break;
                case "bounds": bounds = CaptureWorldBounds.Parse(p.Value); break;
                // Exactly 64 characters drawn from 0-9 and uppercase A-F; a lowercase hex letter
                // fails the check.
                case "expected_camera_token": if (p.Value.ValueKind != JsonValueKind.String || p.Value.GetString() is not { Length: 64 } token || token.Any(static c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F')))) throw new DomainException("INVALID_ARGUMENT", "expected_camera_token must be an uppercase SHA-256 token."); camera = token; break;
                // TryGetInt32 rejects fractional or out-of-int values. The accepted range is 256
                // to 2048 inclusive.
                case "max_edge": if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetInt32(out maxEdge) || maxEdge is < 256 or > 2048) throw new DomainException("INVALID_ARGUMENT", "Capture max_edge must be256–2048."); break;
                default: throw new DomainException("INVALID_ARGUMENT", "Unknown capture argument.");
            }
        }
        // Zero can only mean max_edge was absent, because any supplied value below 256 has already
        // thrown.
        if (bridge is null || capture is null || maxEdge == 0) throw new DomainException("INVALID_ARGUMENT", "Capture bridge, token and max_edge are required.");
        // A native capture must be inline, must carry a camera token and must have no bounds. For
        // example, saved_drawing with inline_image true, a token and no bounds passes.
        if (native && (!inline || bounds is not null || camera is null)) throw new DomainException("INVALID_ARGUMENT", "Native graphics capture requires a current camera and an inline whole-view result.");
        // For a window capture, bounds and camera token must appear together or not at all. Bounds
        // without a token fails here.
        if (!native && (bounds is null) != (camera is null)) throw new DomainException("INVALID_ARGUMENT", "A region capture must include bounds and its observed camera token.");
        // raster_pixels is only meaningful together with a drawing source.
        if (externalPng && !native) throw new DomainException("INVALID_ARGUMENT", "External raster pixels require a drawing-backed capture.");
        return new(bridge, capture, maxEdge, inline) { ViewportOnly = viewportOnly, Bounds = bounds, CameraToken = camera, NativeGraphics = native, SelectedSource = source, ExternalPng = externalPng };
    }
}
