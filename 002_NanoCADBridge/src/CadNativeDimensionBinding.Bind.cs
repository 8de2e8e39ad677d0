using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed partial class CadNativeDimensionBinding357
{
    /// <summary>
    /// Binds an opened entity to its exact managed type. An entity the host already opened as its
    /// exact type is used as is and owns no extra wrapper.
    /// </summary>
    internal static CadNativeDimensionBinding357 Bind(Entity entity) => new(entity);

    /// <summary>A detached copy of the bound dimension, for previews and clones.</summary>
    internal static Entity Clone(Entity entity)
    {
        using var binding = Bind(entity);
        return (Entity)binding.Value.Clone();
    }

    /// <summary>A large-radius (jogged) dimension opened as its exact native type.</summary>
    static bool NativeLargeRadius(Dimension dimension) => dimension.GetType() == typeof(RadialDimensionLarge);
}

internal sealed partial class CadNativeDimAssocBinding434
{
    /// <summary>
    /// Binds an opened object to the dimension association it is; any other object (or none)
    /// gives null.
    /// </summary>
    internal static CadNativeDimAssocBinding434? TryBind(DBObject? value) =>
        value is DimAssoc association ? new(value, association, false) : null;

    /// <summary>
    /// What the opened object is natively, for diagnostics: its managed and runtime class, whether
    /// it is exactly a dimension association, and its erase state.
    /// </summary>
    internal static object Observe(DBObject value)
    {
        using var rx = value.GetRXClass();
        return new
        {
            class_name = value.GetType().FullName,
            runtime_name = rx?.Name,
            dxf_name = rx?.DxfName,
            exact_dimassoc = value.GetType() == typeof(DimAssoc),
            erased = value.IsErased,
        };
    }

    /// <summary>A borrowed wrapper is released once; the opened original stays reachable until then.</summary>
    public void Dispose()
    {
        var release = borrowed && !ReferenceEquals(Value, original);
        borrowed = false;
        try { if (release) Value.Dispose(); }
        finally { GC.KeepAlive(original); }
    }
}
