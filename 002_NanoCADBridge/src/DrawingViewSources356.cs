/*
 * Captures the 3D model sources that a drawing view or section projects, as string ids plus native
 * complex projection chains, and checks them against a requested top-level set. The three
 * non-private Capture methods all call the private Capture. It counts ids against a
 * ModelInventoryBudget, converts and disposes native complex ids, and returns an Observed record.
 * Exact compares an Observed with a request and, on mismatch, throws a DomainException that
 * carries the Diagnostic payload. The cancel callback is called between steps throughout.
 */
namespace NanoCADBridge;
using Multicad;using Multicad.Mc3D;using System;using System.Collections.Generic;using System.Runtime.ExceptionServices;using System.Linq;using System.Text.Json;using System.Security.Cryptography;using NanoCAD.Contracts;internal static class DrawingViewSources356
{
  /// <summary>
  /// Sliced ids are read only for section-based views; otherwise they stay null, and Exact then
  /// skips the sliced check.
  /// </summary>
  internal static Observed Capture(DrawingView view,Action cancel){cancel();
    var top=view.GetTop3dEntitiesInView();string[]? sliced=view.IsBasedOnSection?CadDrawingViewEditState.Ids(view.GetSliced3dEntsIds(),
      "Native sliced projection sources"):null;
    return Capture(top,sliced,view.DbEntity.DocumentID.ToString(),view.GetAll3dEntitiesInView,cancel);}
  /// <summary>
  /// Uses the caller's direct ids in place of the view's top entities and never collects sliced
  /// ids.
  /// </summary>
  internal static Observed CaptureSelector(DrawingView view,ICollection<McObjectId> direct,Action cancel)=>Capture(
    direct,null,view.DbEntity.DocumentID.ToString(),view.GetAll3dEntitiesInView,cancel);
  internal static Observed Capture(Section section,Action cancel){cancel();
    return Capture(section.GetTop3dEntitiesForSectioning(),null,section.DbEntity.DocumentID.ToString(),
      section.GetAll3dEntitiesForSectioning,cancel);}
  private static Observed Capture(IEnumerable<McObjectId> topIds,string[]?sliced,string owner,
    Func<List<McObjectComplexId>>getter,Action cancel)
  {cancel();var budget=new ModelInventoryBudget(cancel);
    var top=CadDrawingViewEditState.Ids(topIds,"Native simple projection sources");budget.Add(top);if(sliced!=null)budget.Add(sliced);
    var rows=new List<Complex>();string?reason=null;List<McObjectComplexId>? native=null;
    // Only not-implemented and not-supported getters are turned into reason codes, leaving native
    // null; any other exception propagates.
    try{cancel();native=getter();}
    catch(NotImplementedException){cancel();reason="native_complex_projection_getter_not_implemented";}
    catch(NotSupportedException){cancel();reason="native_complex_projection_getter_not_supported";}
    if(native==null&&reason==null)reason="native_complex_projection_inventory_null";
    // Errors raised while building rows are held here so that every native object is still
    // disposed before anything is thrown.
    Exception? primary=null;var cleanupFailures=new List<Exception>();
    try{
      if(native!=null)foreach(var complex in native){cancel();
        CadDrawingViewEditState.Need(complex!=null&&!complex.IsNull,"A native complex projection source is null.",
          "DRAWING_VIEW_STATE_UNAVAILABLE");
        var chain=complex.Objects;CadDrawingViewEditState.Need(chain is{Count:>0}&&
          chain.All(value=>!value.IsNull),"A native projection source chain is unavailable/invalid.",
          "DRAWING_VIEW_STATE_UNAVAILABLE");
        var row=new Complex(chain.Select(value=>value.ToString()).ToArray(),complex.TopId.ToString(),
          complex.LeafId.ToString(),complex.TargetId.ToString(),complex.IsSimple,complex.IsXref,complex.IsSubent);
        budget.Add(row);rows.Add(row);
      }
    }catch(Exception error){primary=error;}
    // Comparing by reference means an object listed twice is disposed once.
    if(native!=null)foreach(var value in native.Distinct(ReferenceEqualityComparer.Instance))
      if(value is IDisposable disposable)try{disposable.Dispose();}
        catch(Exception error){cleanupFailures.Add(error);}
    // A lone row error is rethrown with its original stack; otherwise all errors are wrapped, with
    // the row error placed first.
    if(primary!=null&&cleanupFailures.Count==0)ExceptionDispatchInfo.Capture(primary).Throw();
    if(primary!=null)cleanupFailures.Insert(0,primary);
    if(cleanupFailures.Count>0)throw new AggregateException("Native projection-source capture/cleanup failed.",cleanupFailures);
    // Sorting by serialized JSON makes the row order independent of native enumeration order.
    // Complex sources become null rather than empty when the getter failed.
    var complexRows=rows.OrderBy(row=>JsonSerializer.Serialize(row,Wire.Json),StringComparer.Ordinal).ToArray();
    var result=new Observed(top,native==null?null:complexRows,reason,sliced,owner);budget.Add(result);return result;
  }
  internal static void Exact(Observed actual,IEnumerable<McObjectId>requested,Action cancel){
    // SequenceEqual compares top ids in order, so the same ids in a different order count as a
    // mismatch.
    var wanted=CadDrawingViewEditState.Ids(requested,"Requested top-level Model sources");bool exact=wanted.SequenceEqual(actual.top_source_ids,
      StringComparer.Ordinal);
    // Every complex row must be a simple, non-xref, non-subentity chain of one id whose top, leaf
    // and target ids are all the same requested id, with no id repeated. For example, requested
    // [A,B] passes with rows A→A→A and B→B→B, but a row with chain [A,X] fails.
    if(actual.complex_sources is{}rows)exact&=rows.Length==wanted.Length&&rows.All(row=>row.simple&&!row.xref&&
      !row.subentity&&row.object_ids.Length==1&&row.object_ids[0]==row.top_id&&row.top_id==row.leaf_id&&
      row.top_id==row.target_id&&wanted.Contains(row.top_id,StringComparer.Ordinal))&&rows.Select(row=>row.top_id)
      .Distinct(StringComparer.Ordinal).Count()==wanted.Length;
    // Sliced ids need only be a subset of the request.
    if(actual.sliced_source_ids is{}sliced)exact&=sliced.All(id=>wanted.Contains(id,StringComparer.Ordinal));
    if(!exact)throw new DomainException("MODEL_UPDATE_FAILED",
      "Resident native view did not retain the exact requested top-level Model source identities.",false,
      Diagnostic(wanted,actual,cancel));
  }
  internal static object Diagnostic(string[] requested,Observed actual,Action cancel)
  {object Detail(object value,int count){cancel();
      var bytes=JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json);
      // A payload over 2048 bytes keeps its count and SHA-256 but drops the value and records why.
      return new{count,sha256=Convert.ToHexString(SHA256.HashData(bytes)),
        value=bytes.Length<=2048?value:null,slice_omitted_reason=bytes.Length<=2048?null:
          "full_inventory_exceeds_diagnostic_byte_slice"};}
    return new{comparison="exact_top_level_Model_source_set; complex insertion/subentity chains are not silently flattened",
      requested=Detail(requested,requested.Length),top_level_observed=Detail(actual.top_source_ids,
        actual.top_source_ids.Length),complex_observed=actual.complex_sources==null?null:Detail(actual.complex_sources,
        actual.complex_sources.Length),complex_state_unavailable_reason=actual.complex_unavailable_reason,
      sliced_observed=actual.sliced_source_ids==null?null:Detail(actual.sliced_source_ids,
        actual.sliced_source_ids.Length),native_owner_document_id=actual.native_owner_document_id};}
  internal sealed record Complex(string[]object_ids,string top_id,string leaf_id,string target_id,bool simple,
    bool xref,bool subentity);
  internal sealed record Observed(string[]top_source_ids,Complex[]? complex_sources,string? complex_unavailable_reason,
    string[]?sliced_source_ids,string native_owner_document_id);
}
