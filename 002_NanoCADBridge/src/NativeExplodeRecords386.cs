namespace NanoCADBridge;

/// <summary>Owned metadata of one explode source or definition member, compared before and after.</summary>
internal sealed record NativeExplodeProperties386(string? extension_dictionary, bool has_fields, string annotative, object? xdata, string?[] reactor_handles, object owned);

/// <summary>Header flags and live member handles of one block definition reached by an explode source.</summary>
internal sealed record NativeExplodeDefinition386(string handle, string owner_handle, string runtime_type, string name, double[] origin, int units,
    bool explodable, bool is_anonymous, bool is_dynamic, bool is_layout, bool is_dependent, bool is_xref, bool is_overlay, string[] member_handles);

/// <summary>Identity, display properties and detail geometry of one explode source or definition member.</summary>
internal sealed record NativeExplodeEntity386(string handle, string owner_handle, string runtime_type, string layer_handle, string linetype_handle, object properties, object? geometry);
