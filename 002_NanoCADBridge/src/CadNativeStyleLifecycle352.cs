/*
 * Resolves, applies and re-checks a rename or set-current operation on a native table style or
 * multileader style. Resolve confirms the style's identity, its expected name and a hash token. It
 * then snapshots the dictionary inventory, the database's current selections and every table or
 * multileader that uses the style. Apply runs Verify against that snapshot, makes one native
 * change, and verifies again allowing only the intended difference. VerifyCommitted repeats that
 * post-change check in a new transaction, and Describe reports the token and offered operations,
 * or a failure reason.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Exception = System.Exception;

namespace NanoCADBridge;

internal static class CadNativeStyleLifecycle352
{
    /// <summary>
    /// Throws a DomainException with the given code whenever the condition is false; the attribute
    /// lets the compiler treat the condition as true after the call.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message,string code="NATIVE_STYLE_STATE_CHANGED") { if(!value) throw new DomainException(code,message); }
    /// <summary>
    /// An id counts as usable only when it is non-null, valid, and neither erased nor effectively
    /// erased.
    /// </summary>
    private static bool Live(ObjectId id)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased;
    /// <summary>
    /// A null id maps to null rather than a handle string, so snapshot rows carry a JSON null for
    /// missing links.
    /// </summary>
    private static string? Id(ObjectId id)=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Compares raw JSON text, so property order and number formatting matter as well as values.
    /// </summary>
    private static bool Exact(JsonElement a,JsonElement b)=>a.GetRawText()==b.GetRawText();
    /// <summary>
    /// Any NaN or infinite coordinate fails the whole capture with INVALID_GEOMETRY rather than
    /// being written into a snapshot.
    /// </summary>
    private static double N(double value)=>double.IsFinite(value)?value:throw new DomainException("INVALID_GEOMETRY","Native identity consumer anchor is nonfinite.");
    private static double[] P(Teigha.Geometry.Point3d value)=>[N(value.X),N(value.Y),N(value.Z)]; private static double[] V(Teigha.Geometry.Vector3d value)=>[N(value.X),N(value.Y),N(value.Z)];
    /// <summary>
    /// Only TableStyle and MLeaderStyle have names here; any other object is rejected as
    /// OUT_OF_SCOPE.
    /// </summary>
    private static string Name(DBObject style)=>style is TableStyle t?t.Name:style is MLeaderStyle l?l.Name:throw new DomainException("OUT_OF_SCOPE","Expected an exact native annotation style.");
    /// <summary>
    /// Anything that is not a TableStyle maps to the multileader dictionary; the type itself is
    /// enforced by Name and Identity.
    /// </summary>
    private static ObjectId Dictionary(DBObject style,Database db)=>style is TableStyle?db.TableStyleDictionaryId:db.MLeaderStyleDictionaryId;
    /// <summary>
    /// Because Defaults is a record, comparing two snapshots with == checks all five current ids at
    /// once.
    /// </summary>
    private static Defaults Current(Database db)=>new(db.Tablestyle,db.MLeaderstyle,db.Textstyle,db.Dimstyle,db.Clayer);
    /// <summary>
    /// The token is the uppercase hex SHA-256 of the serialized name, defaults and metadata. A
    /// rename therefore changes the token, while Verify compares only defaults and metadata.
    /// </summary>
    private static Values Capture(DBObject style,Transaction tr,Action cancel)
    {
        cancel();
        JsonElement defaults=style is TableStyle t?Wire.Element(CadTableStyleWriter337.Properties(t,cancel)):CadMLeaderStyleWriter337.Values((MLeaderStyle)style,cancel),metadata=CadNativeStyleIdentityMetadata352.Metadata(style,style.Database,tr,cancel);
        var logical=Wire.Element(new{name=Name(style),defaults,metadata});new ModelInventoryBudget(cancel).Add(logical);
        return new(defaults,metadata,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(logical,Wire.Json))));
    }
    private static DBObject Identity(ObjectId id,ObjectId dictionaryId,Database db,Transaction tr,Action cancel)
    {
        cancel();Need(Live(id)&&Live(dictionaryId),"Native style/dictionary is unavailable.","STYLE_UNAVAILABLE");var o=tr.GetObject(id,OpenMode.ForRead);
        // GetType equality rejects subclasses. The style must also be owned by the given
        // dictionary, belong to the same unmanaged database, and carry an ordinary name.
        Need((dictionaryId==db.TableStyleDictionaryId?o.GetType()==typeof(TableStyle):o.GetType()==typeof(MLeaderStyle))&&o.OwnerId==dictionaryId&&o.Database?.UnmanagedObject==db.UnmanagedObject&&BlockWriteValidation.OrdinaryName(Name(o)),"Select an exact ordinary local style in the actual native dictionary.","OUT_OF_SCOPE");
        // A final cross-check that the root, the owning dictionary and the name agree; it is
        // reported as STYLE_UNAVAILABLE, not OUT_OF_SCOPE.
        Need(CadNativeStyleDependencies349.OwningDictionary(o,Name(o),dictionaryId,dictionaryId,db,tr,cancel),"Native root/dictionary/name identity is inconsistent.","STYLE_UNAVAILABLE");return o;
    }
    private static JsonElement Inventory(ObjectId dictionaryId,Transaction tr,Action cancel)
    {
        // Lists every member of the style dictionary, not just the target, so Verify can detect
        // changes to unrelated entries.
        var dictionary=(DBDictionary)tr.GetObject(dictionaryId,OpenMode.ForRead);var rows=new List<object>();var budget=new ModelInventoryBudget(cancel);
        // Each row holds handle, key, owner handle and runtime type name. A single unavailable
        // member fails the snapshot.
        foreach(DBDictionaryEntry entry in dictionary){cancel();Need(Live(entry.Value),"A native dictionary member is unavailable.","STYLE_UNAVAILABLE");var o=tr.GetObject(entry.Value,OpenMode.ForRead);var row=new{handle=Id(entry.Value),name=entry.Key,owner=Id(o.OwnerId),type=o.GetType().FullName};budget.Add(row);rows.Add(row);}
        // Ordinal sorting on serialized text makes the result independent of dictionary
        // enumeration order, so two snapshots compare equal under Exact.
        return Wire.Element(rows.OrderBy(value=>JsonSerializer.Serialize(value,Wire.Json),StringComparer.Ordinal));
    }
    private static JsonElement RenamedInventory(Resolved before)
    {
        // Predicts the post-rename inventory by rewriting only the target row's name in the
        // retained snapshot.
        var rows=JsonNode.Parse(before.Inventory.GetRawText())!.AsArray();var changes=0;foreach(var row in rows)if(row!["handle"]!.GetValue<string>()==Id(before.Target)){row["name"]=before.Edit.Name;changes++;}
        // Exactly one row must carry the target handle; zero or duplicate matches mean the
        // snapshot cannot model the rename.
        Need(changes==1,"The retained style dictionary snapshot has inconsistent target membership.");
        // Rows are re-sorted ordinally by raw text, mirroring Inventory, so the prediction can be
        // compared text-for-text with a fresh inventory.
        return Wire.Element(rows.Select(entry=>JsonSerializer.Deserialize<JsonElement>(entry.ToJsonString(Wire.Json))).OrderBy(entry=>entry.GetRawText(),StringComparer.Ordinal));
    }
    private static Consumer[] Consumers(ObjectId target,bool table,Database db,Transaction tr,Action cancel)
    {
        // Scans every live block table record and each live entity in it for tables or
        // multileaders whose style link equals the target.
        var result=new List<Consumer>();var budget=new ModelInventoryBudget(cancel);var root=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
        foreach(ObjectId recordId in root){cancel();if(!Live(recordId))continue;var record=(BlockTableRecord)tr.GetObject(recordId,OpenMode.ForRead);
            foreach(ObjectId entityId in record){cancel();if(!Live(entityId))continue;var o=tr.GetObject(entityId,OpenMode.ForRead);var match=table?o is Table tbl&&tbl.TableStyle==target:o is MLeader leader&&leader.MLeaderStyle==target;if(!match)continue;
                // Every matching consumer must pass the ordinary-ownership check; one custom or
                // external consumer fails the whole operation.
                var entity=o as Entity;Need(entity!=null&&CadNativeStyleDependencies349.OrdinaryConsumer(entity,table?typeof(Table):typeof(MLeader),db,tr,cancel),"A used consumer has custom/external/inconsistent ownership; its owning adapter is required.","UNSUPPORTED_NATIVE_STYLE_CONSUMER");
                // Content the capture cannot represent is marked opaque instead of failing, and
                // entities with fields start opaque. cancel runs again after the catch so
                // cancellation still wins over the fallback.
                JsonElement? content=null;var opaque=o.HasFields;if(o is Table native){try{content=Wire.Element(CadTableEditingReader.Capture(native,cancel,false,true,true,true));}catch(DomainException error)when(error.Error.code=="UNSUPPORTED_TABLE_CONTENT"){cancel();opaque=true;}}
                else{try{var capture=CadMLeaderStyleWriter337.ConsumerState((MLeader)o,tr,cancel);content=Wire.Element(new{preserved=capture.Preserved,effective=capture.Effective,layout_preview=capture.PreviewLayout});}catch(DomainException error)when(error.Error.code=="UNSUPPORTED_MLEADER_STYLE"||error.Error.code=="UNSUPPORTED_OWNED_METADATA"&&(error.Error.message.StartsWith("Field-bearing owned metadata",StringComparison.Ordinal)||error.Error.message.StartsWith("Native owned data needs",StringComparison.Ordinal)||error.Error.message.StartsWith("A native metadata value needs",StringComparison.Ordinal))){cancel();opaque=true;}}
                // Topology counts are checked for tables only. The shape records position,
                // direction, normal and row/column counts for tables, and normal, content type and
                // annotation scaling for multileaders.
                var n=(Entity)o;var metadata=CadNativeStyleIdentityMetadata352.Metadata(n,db,tr,cancel);if(n is Table t){Need(t.Rows.Count>=0&&t.Columns.Count>=0,"Native Table topology counts are invalid.","INVALID_GEOMETRY");}var shape=n is Table shaped?(object)new{position=P(shaped.Position),direction=V(shaped.Direction),normal=V(shaped.Normal),rows=shaped.Rows.Count,columns=shaped.Columns.Count}:new{normal=V(((MLeader)n).Normal),content_type=((MLeader)n).ContentType.ToString(),annotation_scale=((MLeader)n).EnableAnnotationScale};
                // The coverage string records whether the content was fully observed or partly
                // opaque, so a change in coverage also breaks Exact equality.
                var value=Wire.Element(new{target=Id(target),metadata,properties=EntityAdapter.StoredProperties(n),shape,content,coverage=opaque?"root_ID_owner_style_display_readable_owned_data_typed_geometry_where_available_opaque_field_content_layout_unobserved":"typed_native_content_and_full_observed_layout"});
                budget.Add(new{handle=Id(entityId),value});result.Add(new(entityId,value,opaque));}
        }return result.ToArray();
    }
    private static void Dependencies(DBObject style,Consumer[] consumers,ObjectId dictionary,Database db,Transaction tr,Action cancel)
    {
        // Every persistent reactor on the style must be either the owning dictionary, confirmed by
        // the dependency helper, or one of the consumers just found; any other reactor fails.
        var expected=consumers.Select(item=>item.Id).ToHashSet();using var reactors=style.GetPersistentReactorIds();foreach(ObjectId id in reactors){cancel();if(id!=dictionary||!CadNativeStyleDependencies349.OwningDictionary(style,Name(style),id,dictionary,db,tr,cancel))Need(expected.Contains(id),"A style reactor is outside the actual dictionary and inspected retained native consumers.","UNSUPPORTED_NATIVE_STYLE_DEPENDENCY");}
    }
    internal static Resolved Resolve(NativeStyleLifecycle352 edit,Database db,Transaction tr,Action cancel)
    {
        // The dictionary is chosen from the operation kind, and the handle must resolve to a style
        // in it whose name equals expected_name.
        var table=NativeStyleLifecycleValidation352.Table(edit);var dictionaryId=table?db.TableStyleDictionaryId:db.MLeaderStyleDictionaryId;var id=CadStructureWriter.Find(db,edit.Handle);var style=Identity(id,dictionaryId,db,tr,cancel);Need(Name(style)==edit.ExpectedName,"Native style name differs from expected_name.","STYLE_NAME_MISMATCH");
        // A token mismatch rejects edits built from a stale read of the style.
        var before=Capture(style,tr,cancel);Need(before.Token==edit.StyleToken,"Native style changed; refresh lifecycle.style_token.","STYLE_STATE_CHANGED");var current=Current(db);
        // For set-current, expected_current_handle must equal the current selection of that kind
        // and be owned by the same dictionary. For a rename, the destination name must not already
        // exist in the dictionary.
        if(NativeStyleLifecycleValidation352.Current(edit)){var expectedCurrent=CadStructureWriter.Find(db,edit.ExpectedCurrentHandle);Need(expectedCurrent==(table?current.Table:current.Leader),"Current native selection differs from expected_current_handle.","CURRENT_STYLE_MISMATCH");var currentObject=tr.GetObject(expectedCurrent,OpenMode.ForRead);Need(currentObject.OwnerId==dictionaryId&&currentObject.Database?.UnmanagedObject==db.UnmanagedObject,"The previous current style is outside this actual owning dictionary.","CURRENT_STYLE_MISMATCH");}
        else Need(!((DBDictionary)tr.GetObject(dictionaryId,OpenMode.ForRead)).Contains(edit.Name),"Destination native style name already exists.","STYLE_EXISTS");
        // Consumers are collected before the reactor check because reactors are matched against
        // them. The whole snapshot is then charged to one budget.
        var consumers=Consumers(id,table,db,tr,cancel);Dependencies(style,consumers,dictionaryId,db,tr,cancel);var resolved=new Resolved(edit,id,dictionaryId,before,Inventory(dictionaryId,tr,cancel),current,consumers);new ModelInventoryBudget(cancel).Add(new{before,inventory=resolved.Inventory,consumers=consumers.Select(value=>new{handle=Id(value.Id),value=value.Value}).ToArray()});return resolved;
    }
    internal static void Verify(Resolved before,Database db,Transaction tr,Action cancel,string code="STYLE_STATE_CHANGED",bool after=false)
    {
        // The name must be the new name only after a rename; before any change, and after
        // set-current, it must still be expected_name.
        var table=NativeStyleLifecycleValidation352.Table(before.Edit);var current=NativeStyleLifecycleValidation352.Current(before.Edit);var style=Identity(before.Target,before.Dictionary,db,tr,cancel);Need(Name(style)==(after&&!current?before.Edit.Name:before.Edit.ExpectedName),"Retained native style name/dictionary identity differs.",code);
        // Defaults and metadata must stay identical in every mode. The inventory must match the
        // predicted renamed inventory after a rename, and the original inventory otherwise.
        var now=Capture(style,tr,cancel);Need(Exact(before.Before.Defaults,now.Defaults)&&Exact(before.Before.Metadata,now.Metadata),"Native identity/default selection changed stored style defaults/templates/owned metadata.",code);Need(Exact(after&&!current?RenamedInventory(before):before.Inventory,Inventory(before.Dictionary,tr,cancel)),"Native style dictionary changed unrelated identities/names/owners.",code);
        // After set-current only one slot moves. For example, setting a table style current
        // replaces Table with the target and keeps Leader, Text, Dimension and Layer at their
        // snapshot values.
        var expectedCurrent=after&&current?before.Current with{Table=table?before.Target:before.Current.Table,Leader=table?before.Current.Leader:before.Target}:before.Current;
        var actualCurrent=Current(db);Need(actualCurrent==expectedCurrent,"Native identity/default selection changed an unexpected current record.",code);
        // Consumer membership must keep the same count, and each retained consumer must be found
        // again with identical JSON.
        var consumers=Consumers(before.Target,table,db,tr,cancel).ToDictionary(value=>value.Id);Need(consumers.Count==before.Consumers.Length,"Native style consumer membership changed.",code);
        foreach(Consumer value in before.Consumers){cancel();Need(consumers.TryGetValue(value.Id,out Consumer? actual)&&Exact(value.Value,actual.Value),"Native name/default selection changed retained consumer contents/layout/appearance/metadata.",code);}
        Dependencies(style,consumers.Values.ToArray(),before.Dictionary,db,tr,cancel);
    }
    internal static StructureChange Apply(StructureWriteArguments args,int index,Resolved source,Database db,Transaction tr,WriteJob job,List<string>? warnings)
    {
        // The pre-change check uses the default STYLE_STATE_CHANGED code, so drift since Resolve
        // is reported separately from a bad result.
        Verify(source,db,tr,job.CheckCancellation);
        var table=NativeStyleLifecycleValidation352.Table(source.Edit);
        warnings?.Add("NATIVE_STYLE_IDENTITY_OBSERVATION: Native identity/default selection retains observed stored defaults, root/owner/style links, readable owned metadata and typed layout where available. Opaque native/field-derived internals and individual automatic dynamic-column heights/equal-valued override masks are unobserved; no content setter or regeneration was requested.");
        if(NativeStyleLifecycleValidation352.Current(source.Edit))
        {
            // Set-current assigns the database's current table or multileader style to the target
            // id.
            if(table)db.Tablestyle=source.Target;else db.MLeaderstyle=source.Target;
        }
        else
        {
            // Table styles are renamed through the dictionary's SetName, while multileader styles
            // are renamed through the style's own Name property.
            if(table)((DBDictionary)tr.GetObject(source.Dictionary,OpenMode.ForWrite)).SetName(source.Edit.ExpectedName,source.Edit.Name);
            else ((MLeaderStyle)tr.GetObject(source.Target,OpenMode.ForWrite)).Name=source.Edit.Name;
        }
        // The post-change check expects only the intended rename or current-selection change and
        // reports NATIVE_STYLE_LIFECYCLE_MISMATCH.
        job.CheckCancellation();Verify(source,db,tr,job.CheckCancellation,"NATIVE_STYLE_LIFECYCLE_MISMATCH",true);
        // The reported name is read back from the target after the change.
        return new StructureChange(index,source.Edit.Operation,new(args.BridgeId,args.DocumentId,source.Edit.Handle),NativeStyleLifecycleValidation352.RecordKind(source.Edit),Name(tr.GetObject(source.Target,OpenMode.ForRead)),false);
    }
    /// <summary>
    /// Opens its own transaction and re-runs the post-change check for every resolved target; the
    /// transaction is disposed when the method ends.
    /// </summary>
    internal static void VerifyCommitted(IReadOnlyDictionary<int,Resolved> targets,Database db,Action cancel)
    {using Transaction tr=db.TransactionManager.StartTransaction();foreach(var value in targets.Values){cancel();Verify(value,db,tr,cancel,"NATIVE_STYLE_LIFECYCLE_MISMATCH",true);}}
    /// <summary>
    /// Cancellation is rethrown. Domain errors become a failed read carrying their code and
    /// message, with messages over 1024 characters replaced by a fixed note. Other exceptions
    /// report only their type name.
    /// </summary>
    internal static NativeStyleLifecycleRead352 Describe(DBObject style,Database db,Transaction tr,Action cancel)
    {
        const string coverage="same_native_style_ID_dictionary_current_defaults_observed_owned_data_and_consumers_typed_layout_where_available_opaque_field_internals_unobserved";
        // On success it returns both operations for the style's kind, the current token, and the
        // current selection handle of that kind.
        try{var dictionaryId=Dictionary(style,db);Identity(style.ObjectId,dictionaryId,db,tr,cancel);var captured=Capture(style,tr,cancel);bool table=style is TableStyle;return new(true,table?["rename_table_style","set_current_table_style"]:["rename_mleader_style","set_current_mleader_style"],captured.Token,Id(table?db.Tablestyle:db.MLeaderstyle),coverage);}
        catch(OperationCanceledException){throw;}
        catch(DomainException error){return new(false,Array.Empty<string>(),null,null,coverage,error.Error.code+": "+(error.Error.message.Length<=1024?error.Error.message:"Native lifecycle snapshot unavailable; diagnostic exceeds the compact reason allowance."));}
        catch(Exception error){return new(false,Array.Empty<string>(),null,null,coverage,"Native lifecycle snapshot unavailable: "+error.GetType().Name);}
    }
    /// <summary>
    /// Token is the SHA-256 hex string produced by Capture.
    /// </summary>
    internal sealed record Values(JsonElement Defaults,JsonElement Metadata,string Token);
    /// <summary>
    /// Positional record equality compares all five ids, which the current-selection checks rely
    /// on.
    /// </summary>
    internal sealed record Defaults(ObjectId Table,ObjectId Leader,ObjectId Text,ObjectId Dimension,ObjectId Layer);
    /// <summary>
    /// Opaque marks consumers whose content or layout could not be fully captured.
    /// </summary>
    internal sealed record Consumer(ObjectId Id,JsonElement Value,bool Opaque);
    /// <summary>
    /// The snapshot from Resolve that every later Verify call compares against; Dictionary is the
    /// style's owning dictionary id.
    /// </summary>
    internal sealed record Resolved(NativeStyleLifecycle352 Edit,ObjectId Target,ObjectId Dictionary,Values Before,JsonElement Inventory,Defaults Current,Consumer[] Consumers);
}
