/*
 * Validates the arguments of a drawing-views read, then hands the remaining arguments to
 * ModelVariablesValidation.Parse and overlays the view-specific options on its result. Top-level
 * properties are copied into a dictionary, rejecting duplicates. Each recognised option is removed
 * as it is validated. Later checks therefore see only keys not yet consumed, and the order of the
 * steps decides which conflicts can still be detected. Finally layout_handle is renamed to handle
 * before forwarding.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
public static class DrawingViewsValidation
{
    public static Arguments Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "Expected object.");
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var p in input.EnumerateObject()) if (!values.TryAdd(p.Name, p.Value)) throw new DomainException("INVALID_ARGUMENT", "Duplicate argument: "+p.Name);
        string? bodyHandle = null;
        if (values.Remove("source_body_handle", out var bodyElement))
        {
            // A body request allows only these four keys beside it. For example,
            // {source_body_handle, layout_handle, sheet_placement} fails here because
            // sheet_placement has not been removed yet.
            if (bodyElement.ValueKind != JsonValueKind.String || values.Keys.Any(key => key is not ("layout_handle" or "bridge_instance_id" or "document_id" or "expected_revision")))
                throw new DomainException("INVALID_ARGUMENT", "Supply one source_body_handle and one paper layout without placement or projected geometry options.");
            bodyHandle = Validation.NormalizeHandle(bodyElement.GetString());
        }
        var placement = values.Remove("sheet_placement", out var placementElement) ? SheetPlacementRequest.Parse(placementElement) : null;
        // This runs before geometry_view_handle and source_identity_view_handle are removed, so
        // their presence is still visible in the dictionary.
        if (placement is not null && (values.ContainsKey("source_identity_view_handle") || values.ContainsKey("geometry_view_handle")))
            throw new DomainException("INVALID_ARGUMENT", "Request sheet placement as a separate read from projection detail or source identity.");
        string? geometryViewHandle = null;
        if (values.Remove("geometry_view_handle", out var view)) { if (view.ValueKind != JsonValueKind.String) throw new DomainException("INVALID_ARGUMENT", "geometry_view_handle must be a view handle from this layout."); geometryViewHandle = Validation.NormalizeHandle(view.GetString()); }
        string? sourceView = null;
        if (values.Remove("source_identity_view_handle", out var sourceValue))
        {
            if (sourceValue.ValueKind != JsonValueKind.String) throw new DomainException("INVALID_ARGUMENT", "source_identity_view_handle must be one current view handle from the selected layout.");
            sourceView = Validation.NormalizeHandle(sourceValue.GetString());
        }
        int? marker = null;
        if (values.Remove("geometry_source_marker", out var markerValue))
        {
            // The marker needs geometryViewHandle parsed above and a non-negative Int32. The
            // pagination and include_geometry_sources keys are checked while still present,
            // because they are only removed further down.
            if (geometryViewHandle is null || markerValue.ValueKind != JsonValueKind.Number || !markerValue.TryGetInt32(out var parsedMarker) || parsedMarker < 0
                || values.ContainsKey("geometry_start_index") || values.ContainsKey("geometry_page_size") || values.ContainsKey("include_geometry_sources"))
                throw new DomainException("INVALID_ARGUMENT", "geometry_source_marker requires one view and a nonnegative marker, without geometry pagination or include_geometry_sources.");
            marker = parsedMarker;
        }
        // Without the keys, start defaults to 0 and size to 100 even when no view is selected. A
        // supplied key without a view fails in PageOption.
        int start=PageOption("geometry_start_index", 0, 0, Int32.MaxValue, ref values, geometryViewHandle), size=PageOption("geometry_page_size", 100, 1, Int32.MaxValue, ref values, geometryViewHandle);
        MarkerDimensionPage? dimensionPage = null;
        if (values.Remove("marker_dimensions", out var dimensionValue))
        {
            // The marker must already be parsed and no source-identity view may be selected. The
            // value must be an object whose only keys are start_index (at least 0) and page_size
            // (at least 1).
            if (marker is null || sourceView is not null || dimensionValue.ValueKind != JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "marker_dimensions requires a selected view and geometry_source_marker in its own marker read.");
            var seenDimensions = new HashSet<string>(StringComparer.Ordinal); int dimensionStart = 0, dimensionSize = 100;
            foreach (var property in dimensionValue.EnumerateObject())
            {
                if (!seenDimensions.Add(property.Name) || property.Name is not ("start_index" or "page_size") || property.Value.ValueKind != JsonValueKind.Number
                    || !property.Value.TryGetInt32(out var number) || number < (property.Name == "start_index" ? 0 : 1)) throw new DomainException("INVALID_ARGUMENT", "Invalid marker_dimensions page option: "+property.Name);
                if (property.Name == "start_index") dimensionStart = number; else dimensionSize = number;
            }
            // Unspecified options keep their defaults, so an empty object gives start 0 and size
            // 100.
            dimensionPage = new MarkerDimensionPage(dimensionStart, dimensionSize);
        }
        var include = false;
        if (values.Remove("include_geometry_sources", out var value)) { if (geometryViewHandle is null || value.ValueKind is not(JsonValueKind.True or JsonValueKind.False)) throw new DomainException("INVALID_ARGUMENT", "include_geometry_sources requires a selected geometry_view_handle and a boolean value."); include = value.GetBoolean(); }
        // A caller-supplied "handle" is rejected so that the Add below cannot collide with an
        // existing key and throw.
        if (!values.Remove("layout_handle", out var layout) || values.ContainsKey("handle")) throw new DomainException("INVALID_ARGUMENT", "Explicit layout_handle from get_structure layouts is required.");
        values.Add("handle", layout);
        // Whatever keys remain, such as bridge_instance_id or expected_revision, reach
        // ModelVariablesValidation.Parse together with the renamed handle. The with expression
        // then sets every view option parsed here, including defaults and nulls.
        return ModelVariablesValidation.Parse(Wire.Element(values)) with { GeometryViewHandle=geometryViewHandle, GeometryStartIndex=start, GeometryPageSize=size, DrawingViewSourceIdentityHandle=sourceView, IncludeGeometrySources=include, GeometrySourceMarker=marker, MarkerDimensions=dimensionPage, SheetPlacement=placement, DrawingViewSourceBody=bodyHandle };
    }

    /// <summary>
    /// Removes one pagination key and returns the fallback when it is absent. When present, a
    /// selected geometry view and an integer in [minimum, maximum] are required. For example, a
    /// geometry_page_size of 0 fails against minimum 1.
    /// </summary>
    private static int PageOption(string name, int fallback, int minimum, int maximum, ref Dictionary<string, JsonElement> values, string? geometryViewHandle)
    {
        if (!values.Remove(name, out var value)) return fallback;
        if (geometryViewHandle is null || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) || number<minimum || number>maximum) throw new DomainException("INVALID_ARGUMENT", name+" requires a selected geometry_view_handle and an integer in its published page range.");
        return number;
    }
}
