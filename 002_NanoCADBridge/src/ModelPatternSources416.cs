/*
 * Checks and gathers the source features and dependency edges of pattern features in a Multicad
 * part. Resolve validates requested source identities against the part's contents and native
 * ordered history. Dependencies and LegacySource read a pattern's direct dependencies, and
 * Controls pairs rectangular-pattern parameter ids with requested values. Failed checks throw
 * DomainException through Need, the cancel callback runs between steps, and each id collection
 * read is passed to ModelInventoryBudget.Ids.
 */
using System; using System.Collections.Generic; using System.Linq; using Multicad; using Multicad.DatabaseServices; using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static partial class ModelPatternSources416
{ internal const string Scope="explicit_original_same_part_dependency_edges_and_native_source_item_count; native_copies_not_original_history_ids; no_per_item_copy_mapping";
 /// <summary>
 /// The DoesNotReturnIf attribute lets nullable analysis treat the condition as true after the
 /// call, so later dereferences of checked values need no further null guards.
 /// </summary>
 private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok,string code,string message){ if(!ok)throw new DomainException(code,message); }
 /// <summary>
 /// The insertion point is the predecessor when no pattern exists yet, otherwise the existing
 /// pattern. For example, with order [A,B,C] and predecessor C, sources at positions 0–2 pass. With
 /// the pattern at C, only positions 0–1 pass, because C is the pattern itself and is rejected.
 /// Identities match content ids case-insensitively, and SingleOrDefault throws if two ids match
 /// one identity. An empty or repeated request ends in INVALID_ARGUMENT.
 /// </summary>
 internal static Multicad.McObjectId[] Resolve(string[] requested,Multicad.Mc3D.Mc3dSolid body,Multicad.McObjectId[] contents,Multicad.McObjectId predecessor,Multicad.McObjectId pattern,Action cancel){ var document=body.DbEntity.Document; Need(document!=null&&!document.ID.IsNull,"DOCUMENT_CONTEXT_MISMATCH","The selected part's actual native owner is unavailable."); cancel?.Invoke(); var ordered=body.GetPartContents(true); Need(ordered!=null&&ordered.Distinct().Count()==ordered.Count&&contents.All(ordered.Contains),"MODEL_ORDER_UNAVAILABLE","The actual native ordered part composition is unavailable or inconsistent."); ModelInventoryBudget.Ids(ordered,cancel); int position=pattern.IsNull?ordered.IndexOf(predecessor):ordered.IndexOf(pattern); Need(position>=0,"MODEL_ORDER_UNAVAILABLE","The native insertion point is absent from ordered part composition."); var selected=new List<Multicad.McObjectId>(); foreach(string identity in requested){cancel?.Invoke(); var id=contents.SingleOrDefault(value=>value.ToString().Equals(identity,StringComparison.OrdinalIgnoreCase)); var item=id.IsNull?null:id.GetObjectOfType<Multicad.Mc3D.FeatureEntity>(); Need(item!=null&&item.ID==id&&id!=pattern&&item.HostSolidID==body.ID&&item.DbEntity.Document?.ID==document.ID&&item.Status.ToString()=="Ok"&&!item.IsSuppressed&&!item.IsBeyondEndOfPart,"OUT_OF_SCOPE","Every pattern source must be an exact healthy active forming feature of this part and its actual owner."); int source=ordered.IndexOf(id); Need(source>=0&&(pattern.IsNull?source<=position:source<position),"MODEL_ORDER_UNAVAILABLE","Each original pattern source must precede its insertion point in actual native ordered history."); var dependency=item.GetAllDependsOn(false); Need(dependency!=null,"DEPENDENCY_INVENTORY_UNAVAILABLE","A pattern source's native dependency closure is unavailable."); ModelInventoryBudget.Ids(dependency,cancel); Need(!dependency.Contains(id)&&(pattern.IsNull||!dependency.Contains(pattern)),"DEPENDENCY_CYCLE","An original pattern source depends on itself or the selected pattern."); selected.Add(id);} Need(selected.Count>0&&selected.Distinct().Count()==selected.Count,"INVALID_ARGUMENT","Choose distinct original native pattern features."); return selected.ToArray();}
 /// <summary>
 /// Returns a new array of the pattern's direct dependency ids, and a null inventory throws.
 /// </summary>
 internal static Multicad.McObjectId[] Dependencies(Multicad.Mc3D.ArrayFeature pattern,Action cancel){cancel?.Invoke(); var edges=pattern.GetDependsOn(false,false); Need(edges!=null,"DEPENDENCY_INVENTORY_UNAVAILABLE","The native pattern dependency inventory is unavailable."); ModelInventoryBudget.Ids(edges,cancel); return edges.ToArray();}
 /// <summary>
 /// The tuple order is X count, Y count, X step, then Y step, and the integer counts widen to
 /// double.
 /// </summary>
 internal static (McObjectId,double)[] Controls(Multicad.Mc3D.RectangularPatternFeature pattern,int countX,int countY,double stepX,double stepY)=>[(pattern.SizeXParamVarID,countX),(pattern.SizeYParamVarID,countY),(pattern.DistancesXParamVarID,stepX),(pattern.DistancesYParamVarID,stepY)];
 /// <summary>
 /// Yields a source id only when the pattern reports one source item, exactly one distinct
 /// same-solid content feature is among its dependencies, and that feature is the object ordered
 /// just before the pattern. Every other case returns null.
 /// </summary>
 internal static string LegacySource(Multicad.Mc3D.RectangularPatternFeature pattern,Multicad.McObjectId[] contents,Action cancel){ var dependencies=pattern.GetDependsOn(false,false); if(dependencies==null)return null; var sources=dependencies.Where(id =>{cancel?.Invoke();return contents.Contains(id)&&id.GetObjectOfType<Multicad.Mc3D.FeatureEntity>() is {} n&&n.HostSolidID==pattern.HostSolidID;}).Distinct().ToArray(); return pattern.SourceItemsCount==1&&sources.Length==1&&sources[0]==pattern.OrderObjBefore?sources[0].ToString():null;}
}
