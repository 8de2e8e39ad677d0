/*
 * Tags a 3D solid with a name by placing it alone in a DWG group whose extension dictionary
 * carries a marker Xrecord, and reads that tag back. Find walks the solid's persistent reactors to
 * locate such a group and reports malformed or duplicate tags as invalid. Write creates or renames
 * the group inside the caller's transaction. It then rereads the group through Find and fails
 * unless the result is exactly the group and description it wrote.
 */
using NanoCAD.Contracts;
using Teigha.Colors;
using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static class DwgBodyNameGroup
{
  private const string Marker="NANOCAD_MCP_BODY_NAME";
  internal sealed record Label(ObjectId Id,string Key,string Description)
  {
    internal ModelBodyNameGroup Reference(EntityRef body)
    {
      // The body reference is copied with its handle replaced by the normalized handle of this
      // label's group Id.
      var observed=body with{handle=Validation.NormalizeHandle(Id.Handle.ToString())};
      return new(Key,observed){description=Description};
    }
  }
  internal static (Label? Label, bool Invalid) Find(Entity solid,Transaction tx,Action? cancel=null)
  {
    Label? result=null;
    using var reactors=solid.GetPersistentReactorIds();
    foreach(ObjectId reactor in reactors)
    {
      cancel?.Invoke();
      // Reactors that are not groups are skipped. So are groups that are not plain Group objects,
      // are not owned by the named group dictionary, or lack the marker. Only a marked group that
      // fails a later check makes the whole result invalid.
      if(reactor.IsNull||!reactor.IsValid||reactor.IsErased||reactor.IsEffectivelyErased||!string.Equals(reactor.ObjectClass.DxfName,"GROUP",StringComparison.OrdinalIgnoreCase))continue;
      if(tx.GetObject(reactor,OpenMode.ForRead) is not Group group||group.GetType()!=typeof(Group)||group.OwnerId!=solid.Database.GroupDictionaryId)continue;
      if(group.ExtensionDictionary.IsNull)continue;
      var extension=(DBDictionary)tx.GetObject(group.ExtensionDictionary,OpenMode.ForRead);
      if(!extension.Contains(Marker))continue;
      var groups=(DBDictionary)tx.GetObject(solid.Database.GroupDictionaryId,OpenMode.ForRead);
      if(!groups.Contains(reactor)||extension.OwnerId!=reactor)return(null,true);
      if(tx.GetObject(extension.GetAt(Marker),OpenMode.ForRead) is not Xrecord record||record.OwnerId!=extension.ObjectId)return(null,true);
      using var buffer=record.Data;
      var values=buffer?.AsArray();
      // The marker must hold exactly one value: type code 70, as a short equal to 1, which is the
      // same buffer Write stores.
      if(values is null||values.Length!=1||values[0].TypeCode!=70||values[0].Value is not short flag||flag!=1)return(null,true);
      var ids=group.GetAllEntityIds();
      // A second marked group, or a group holding anything besides this solid, invalidates the
      // tag.
      if(result is not null||ids.Length!=1||ids[0]!=solid.ObjectId)return(null,true);
      result=new(reactor,groups.NameAt(reactor),group.Description??"");
    }
    return (result,false);
  }
  internal static Label Write(Solid3d solid,Label? before,string description,Transaction tx,Action cancel)
  {
    var groups=(DBDictionary)tx.GetObject(solid.Database.GroupDictionaryId,OpenMode.ForWrite);
    // A candidate key counts as taken only when a different group owns it, so an existing label
    // can keep its own key.
    var key=BodyNameGroupKey.Available(description,solid.Handle.ToString(),candidate=>groups.Contains(candidate)&&groups.GetAt(candidate)!=before?.Id);
    Group group;
    if(before is null)
    {
      group=new(description,true);
      groups.SetAt(key,group);tx.AddNewlyCreatedDBObject(group,true);
      group.Append(solid.ObjectId);
      group.CreateExtensionDictionary();
      var dictionary=(DBDictionary)tx.GetObject(group.ExtensionDictionary,OpenMode.ForWrite);
      using var buffer=new ResultBuffer(new TypedValue(70,(short)1));
      var record=new Xrecord{Data=buffer};
      dictionary.SetAt(Marker,record);tx.AddNewlyCreatedDBObject(record,true);
    }
    else
    {
      group=(Group)tx.GetObject(before.Id,OpenMode.ForWrite);
      // Renaming happens only when the key differs by more than letter case.
      if(!string.Equals(key,before.Key,StringComparison.OrdinalIgnoreCase))groups.SetName(before.Key,key);
      group.Description=description;
    }
    // The returned label comes from this reread, so its Key is the name actually stored in the
    // dictionary.
    var after=Find(solid,tx,cancel);
    if(after.Invalid||after.Label?.Id!=group.ObjectId||after.Label.Description!=description)throw new DomainException("MODEL_UPDATE_FAILED","The DWG group did not retain the exact body and description.");
    return after.Label;
  }
}
