/*
 * Wraps native dimension objects in disposable bindings. CadNativeDimensionBinding357 holds a
 * dimension entity and an optional borrowed wrapper that it disposes. It keeps the original entity
 * reachable until that disposal ends.
 */
namespace NanoCADBridge; using System; using Teigha.DatabaseServices; using Teigha.Runtime; using NanoCAD.Contracts;
internal sealed partial class CadNativeDimAssocBinding434:IDisposable{readonly DBObject original;readonly nint pointer;bool borrowed;CadNativeDimAssocBinding434(DBObject original,DimAssoc value,bool borrowed){this.original=original;Value=value;this.borrowed=borrowed;pointer=original.UnmanagedObject;}internal DimAssoc Value{get;}
/// <summary>
/// Reject suppresses finalization of the given wrapper before throwing, so that wrapper's finalizer
/// does not run later.
/// </summary>
static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool condition,string message){if(!condition)throw new DomainException("DIMENSION_ASSOCIATION_NATIVE_BINDING_UNAVAILABLE",message);}[System.Diagnostics.CodeAnalysis.DoesNotReturn]static void Reject(Teigha.Runtime.DisposableWrapper? value,string message){if(value!=null)System.GC.SuppressFinalize(value);throw new DomainException("DIMENSION_ASSOCIATION_NATIVE_BINDING_UNAVAILABLE",message);}sealed record NativeClass(bool Exact,nint Pointer,object? Observation);
}
internal sealed partial class CadNativeDimensionBinding357:IDisposable{DisposableWrapper? borrowed;readonly Entity original;CadNativeDimensionBinding357(Entity value,DisposableWrapper? wrapper=null,Entity? source=null){Value=value;borrowed=wrapper;original=source??value;}
/// <summary>
/// IsBorrowed stays true until Dispose clears the wrapper. Supported accepts only Dimension
/// instances whose type the geometry reader supports or that pass NativeLargeRadius.
/// </summary>
internal Entity Value{get;}internal bool IsBorrowed=>borrowed!=null;internal static bool Supported(Entity entity)=>entity is Dimension d&&(DimensionGeometryReader.Supported(entity.GetType())||NativeLargeRadius(d));
/// <summary>
/// The RX class object is disposed after reading. If no RX class is returned, runtime_name and
/// dxf_name are null.
/// </summary>
internal static object NativeDetails(Dimension source){using var rx=source.GetRXClass();return new{class_name=source.GetType().FullName,runtime_name=rx?.Name,dxf_name=rx?.DxfName,basis="exact_opened_native_dimension; no_subtype_inferred_from_dimension_text"};}
/// <summary>
/// Clearing the field before disposing means a repeated Dispose does nothing. KeepAlive holds the
/// original reachable until the wrapper's disposal finishes, even if it throws.
/// </summary>
public void Dispose(){var wrapper=borrowed;borrowed=null;try{wrapper?.Dispose();}finally{GC.KeepAlive(original);}}}
