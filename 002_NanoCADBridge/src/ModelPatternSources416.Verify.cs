using System; using System.Linq; using Multicad; using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static partial class ModelPatternSources416
{
 /// <summary>
 /// Checks what Scope claims: the pattern still follows its predecessor, its native source-item
 /// count equals the original sources, and every original is an explicit dependency of the
 /// pattern. With the part contents given, the pattern's same-part feature dependencies other than
 /// its order predecessor must be exactly the originals. Returns the originals in the order they
 /// were requested.
 /// </summary>
 internal static McObjectId[] Verify(Multicad.Mc3D.ArrayFeature pattern,Multicad.Mc3D.Mc3dSolid body,McObjectId[] sources,McObjectId predecessor,Action cancel,McObjectId[]? contents=null)
 {
  Need(pattern.HostSolidID==body.ID&&pattern.OrderObjBefore==predecessor,"MODEL_ORDER_UNAVAILABLE","The native pattern lost its selected part or its verified history predecessor.");
  Need(pattern.SourceItemsCount==sources.Length,"PATTERN_SOURCE_BINDING_MISMATCH","The native pattern source-item count differs from its original features.");
  var dependencies=Dependencies(pattern,cancel);
  Need(sources.All(id=>{cancel?.Invoke();return dependencies.Contains(id);}),"PATTERN_SOURCE_BINDING_MISMATCH","An original pattern feature is not an explicit native dependency of the pattern.");
  if(contents!=null)
  {
   var local=dependencies.Where(id=>{cancel?.Invoke();return id!=predecessor&&contents.Contains(id)&&id.GetObjectOfType<Multicad.Mc3D.FeatureEntity>() is {} item&&item.HostSolidID==body.ID;}).ToHashSet();
   Need(local.SetEquals(sources.Where(id=>id!=predecessor)),"PATTERN_SOURCE_BINDING_MISMATCH","The native pattern depends on a same-part feature outside its original sources.");
  }
  return sources.ToArray();
 }
}
