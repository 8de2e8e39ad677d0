using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Binds opened native Section and SectionSettings objects to their exact managed types, in the
/// manner of CadNativeDimensionBinding357. An object the host already opened as its exact type is
/// used as is and owns no extra wrapper.
/// </summary>
internal static class SectionNativeBinding357
{
    internal sealed class Binding<T> : IDisposable where T : DBObject
    {
        readonly DBObject original;
        internal Binding(T value, DBObject original) { Value = value; this.original = original; }
        internal T Value { get; }
        /// <summary>Nothing is borrowed; the opened original stays reachable until release.</summary>
        public void Dispose() => GC.KeepAlive(original);
    }

    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message)
    {
        if (!condition) throw new DomainException("SECTION_NATIVE_BINDING_UNAVAILABLE", message, false, null);
    }

    /// <summary>Only the exact native Section type counts; subclasses are not sections here.</summary>
    internal static bool IsSection(DBObject value, Action cancel)
    {
        cancel();
        return value is not null && value.GetType() == typeof(Section);
    }

    internal static Binding<Section> Section(DBObject value, Database database, Action cancel)
        => Bind<Section>(value, database, cancel, "The object is not an exact live native Section of this drawing.");

    internal static Binding<SectionSettings> Settings(DBObject value, Database database, Action cancel)
        => Bind<SectionSettings>(value, database, cancel, "The object is not exact live native Section settings of this drawing.");

    /// <summary>The object must be of the exact type, live, and belong to the given database.</summary>
    static Binding<T> Bind<T>(DBObject value, Database database, Action cancel, string message) where T : DBObject
    {
        cancel();
        Need(value is T exact && value.GetType() == typeof(T) && !value.IsErased
            && value.Database?.UnmanagedObject == database.UnmanagedObject, message);
        return new((T)value, value);
    }
}
