/*
 * Checks that native layout regeneration of a Table changed its MText carrier records only in
 * allowed ways. It compares the owned-record metadata taken before and after against the Table
 * snapshots and the formula fields selected in each phase. Verify indexes both record lists by
 * handle, derives each phase's field-only containers with Containers, checks every carrier's cell
 * role with Role, and then compares carriers handle by handle. Every rejection is a
 * DomainException with code NATIVE_TABLE_MISMATCH, and some carry bounded diagnostics from
 * CadTableFormulaMTextDiagnostics363. WithoutCarriers strips carrier records from metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class CadTableFormulaMTextMetadata362
{
    private static void Need(bool value,string message)
    { if(!value) throw new DomainException("NATIVE_TABLE_MISMATCH",message,false); }

    /// <summary>
    /// Compares raw JSON text, so values that mean the same but differ in spacing or property order
    /// count as different.
    /// </summary>
    private static bool Exact(JsonElement left,JsonElement right) => left.GetRawText()==right.GetRawText();

    private static string Id(JsonElement item) => item.GetProperty("common").GetProperty("handle").GetString()!;

    /// <summary>
    /// Indexes owned records by ordinal handle. A repeated handle throws, so one record cannot hide
    /// another.
    /// </summary>
    private static Dictionary<string,JsonElement> Records(JsonElement metadata)
    {
        var records=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
        foreach(var item in metadata.GetProperty("owned").EnumerateArray()) Need(records.TryAdd(Id(item),item),"Native Table storage metadata repeats an actual object identity.");
        return records;
    }

    private static bool Empty(JsonElement common)
        => common.GetProperty("xdata").ValueKind==JsonValueKind.Null && common.GetProperty("reactors").GetArrayLength()==0;

    /// <summary>
    /// Finds dictionaries that hold only selected fields, either directly or through other such
    /// dictionaries, by repeating passes until one adds nothing. A dictionary qualifies when it has
    /// at least one entry, no XData and no extension dictionary, and passes
    /// ReactorsMatchOwningDictionary. Every entry must also be owned by it on both sides and be a
    /// selected field or an already-found container. For dictionary A holding dictionary B holding
    /// selected field F, a pass that visits A before B adds only B. The next pass adds A, and a
    /// third pass ends the loop.
    /// </summary>
    private static HashSet<string> Containers(
        Dictionary<string,JsonElement> records,
        HashSet<string> fields,
        Action cancel)
    {
        var containers=new HashSet<string>(StringComparer.Ordinal);
        bool changed;
        do
        {
            changed=false;
            foreach(var pair in records)
            {
                var (id,record)=pair;
                cancel();
                // Already-found containers are skipped, so each pass can only grow the set. The
                // loop therefore ends after at most one pass per record plus one.
                if(containers.Contains(id)||!record.TryGetProperty("entries",out var entries)
                    ||entries.GetArrayLength()==0
                    ||record.GetProperty("common").GetProperty("xdata").ValueKind
                        !=JsonValueKind.Null
                    ||record.GetProperty("common").GetProperty("extension_handle").ValueKind
                        !=JsonValueKind.Null
                    ||!NanoCAD.Contracts.NativeTableSelectedFieldStorage364
                        .ReactorsMatchOwningDictionary(record,records,cancel))continue;
                bool contained=true;
                foreach(var entry in entries.EnumerateArray())
                {
                    cancel();
                    var entryId=entry.GetProperty("handle").GetString()!;
                    if(entry.GetProperty("owned").GetBoolean()
                        &&entry.GetProperty("owner_handle").GetString()==id
                        &&records.TryGetValue(entryId,out var owned)
                        &&owned.GetProperty("common").GetProperty("owner_handle").GetString()==id
                        &&(fields.Contains(entryId)||containers.Contains(entryId)))continue;
                    contained=false;break;
                }
                if(contained)
                {
                    containers.Add(id);changed=true;
                }
            }
        }while(changed);
        return containers;
    }

    /// <summary>
    /// A carrier may have no extension dictionary, or one that is a field-only container of the
    /// same phase.
    /// </summary>
    private static bool Extension(JsonElement extension,HashSet<string> selectedContainers)
        => extension.ValueKind==JsonValueKind.Null||selectedContainers.Contains(extension.GetString()!);

    /// <summary>
    /// Checks a carrier against its phase's snapshot. It must be an MText, its table handle must
    /// match the normalized part of the snapshot identity before the first colon, and its block
    /// handle must be its owner.
    /// </summary>
    private static void Role(JsonElement record,CadTableEditingReader.Snapshot snapshot,Action cancel)
    {
        var common=record.GetProperty("common");
        var role=record.GetProperty("table_cell_mtext_owner");
        Need(common.GetProperty("runtime_type").GetString()=="Teigha.DatabaseServices.MText"
            &&role.GetProperty("table_handle").GetString()==Validation.NormalizeHandle(snapshot.Identity.Split(':')[0])
            &&role.GetProperty("block_handle").GetString()==common.GetProperty("owner_handle").GetString(),
            "Native MText carrier does not match its actual Table/layout owner.");
        var field=role.GetProperty("field_handle");
        var cells=new HashSet<(int,int)>();
        // Each binding must name an in-range, not yet seen cell whose snapshot formula field is
        // the carrier's field. Values is read row-major, so with 3 columns, row 1 column 2 reads
        // index 5. checked makes an overflowing index throw.
        foreach(var item in role.GetProperty("cell_bindings").EnumerateArray())
        {
            cancel();
            int row=item.GetProperty("row").GetInt32();
            int column=item.GetProperty("column").GetInt32();
            Need(field.ValueKind==JsonValueKind.String&&row>=0&&column>=0&&row<snapshot.Rows&&column<snapshot.Columns
                &&cells.Add((row,column)),
                "Native MText carrier repeats or misplaces an actual cell Field binding.");
            var formula=snapshot.Values[checked(row*snapshot.Columns+column)]?.native_formula_field;
            Need(formula!=null&&formula.handle==field.GetString()&&item.GetProperty("field_handle").GetString()==formula.handle,
                "Native MText default Field is outside its actual cell formula snapshot.");
        }
        // A carrier without a field must have no bindings. One with a field must bind as many
        // cells as the snapshot has with that field, which, together with the duplicate check
        // above, means every such cell.
        Need(field.ValueKind==JsonValueKind.Null
                ?cells.Count==0
                :cells.Count>0&&cells.Count==snapshot.Values.Count(value=>value?.native_formula_field?.handle==field.GetString()),
            "Native MText carrier does not expose every matching Table Field slot.");
    }

    /// <summary>
    /// Containers are derived per phase from that phase's selected fields before any comparison
    /// uses them. Role runs on every carrier first, so later steps can assume the bindings fit
    /// their snapshot.
    /// </summary>
    internal static void Verify(JsonElement before,JsonElement after,CadTableEditingReader.Snapshot old,CadTableEditingReader.Snapshot current,
        string[] selectedBefore,string[] selectedAfter,Action cancel)
    {
        var beforeRecords=Records(before);var afterRecords=Records(after);
        var beforeFields=selectedBefore.ToHashSet(StringComparer.Ordinal);
        var afterFields=selectedAfter.ToHashSet(StringComparer.Ordinal);
        var containers=Containers(beforeRecords,beforeFields,cancel);
        var contentContainers=Containers(afterRecords,afterFields,cancel);
        foreach(var item in beforeRecords.Values.Where(value=>value.TryGetProperty("table_cell_mtext_owner",out _))) Role(item,old,cancel);
        foreach(var item in afterRecords.Values.Where(value=>value.TryGetProperty("table_cell_mtext_owner",out _))) Role(item,current,cancel);
        // Builds carrier diagnostics for one phase and recomputes the four failure flags from the
        // record itself.
        JsonElement Describe(JsonElement record,Dictionary<string,JsonElement> inventory,HashSet<string> fields,HashSet<string> sets,string phase)
        {
            var common=record.GetProperty("common");
            var field=record.GetProperty("table_cell_mtext_owner").GetProperty("field_handle");
            return CadTableFormulaMTextDiagnostics363.Carrier(record,inventory,fields,sets,phase,
                common.GetProperty("xdata").ValueKind==JsonValueKind.Null,
                common.GetProperty("reactors").GetArrayLength()==0,
                Extension(common.GetProperty("extension_handle"),sets),
                field.ValueKind==JsonValueKind.Null||fields.Contains(field.GetString()!),
                old,current,cancel);
        }
        // Visits each handle from either phase once.
        foreach(var id in beforeRecords.Keys.Concat(afterRecords.Keys).Distinct(StringComparer.Ordinal))
        {
            cancel();
            bool oldCarrier=beforeRecords.TryGetValue(id,out var oldRecord)&&oldRecord.TryGetProperty("table_cell_mtext_owner",out _);
            bool newCarrier=afterRecords.TryGetValue(id,out var newRecord)&&newRecord.TryGetProperty("table_cell_mtext_owner",out _);
            if(!oldCarrier&&!newCarrier)continue;
            // A handle present in both phases must be a carrier in both or in neither. A carrier
            // seen in only one phase was therefore created or removed, not converted.
            Need(!beforeRecords.ContainsKey(id)||oldCarrier,"Native metadata changed an unrelated record into a Table MText carrier.");
            Need(!afterRecords.ContainsKey(id)||newCarrier,"Native metadata changed a Table MText carrier into an unrelated record.");
            // A created or removed carrier is accepted only if it has no XData, no reactors, an
            // allowed extension, and either no field or a field selected in its own phase.
            // Otherwise the error carries diagnostics labelled lost or introduced.
            if(oldCarrier!=newCarrier)
            {
                var carrier=oldCarrier?oldRecord:newRecord;var common=carrier.GetProperty("common");var role=carrier.GetProperty("table_cell_mtext_owner");var field=role.GetProperty("field_handle");
                bool xdataAbsent=common.GetProperty("xdata").ValueKind==JsonValueKind.Null;
                bool reactorsEmpty=common.GetProperty("reactors").GetArrayLength()==0;
                bool extensionAllowed=Extension(common.GetProperty("extension_handle"),oldCarrier?containers:contentContainers);
                bool fieldAllowed=field.ValueKind==JsonValueKind.Null||(oldCarrier?beforeFields:afterFields).Contains(field.GetString()!);
                if(!xdataAbsent||!reactorsEmpty||!extensionAllowed||!fieldAllowed)
                    throw new DomainException("NATIVE_TABLE_MISMATCH",
                        "Native layout regeneration introduced/lost an MText carrier with retained unrelated metadata or an unselected Field.",
                        false,
                        CadTableFormulaMTextDiagnostics363.Carrier(carrier,oldCarrier?beforeRecords:afterRecords,oldCarrier?beforeFields:afterFields,oldCarrier?containers:contentContainers,oldCarrier?"lost":"introduced",xdataAbsent,reactorsEmpty,extensionAllowed,fieldAllowed,old,current,cancel));
                continue;
            }
            var oldCommon=oldRecord.GetProperty("common");var currentCommon=newRecord.GetProperty("common");
            // For a retained carrier, every common property except extension_handle must match
            // exactly. The equal property count checked afterwards rules out added properties.
            foreach(var item in oldCommon.EnumerateObject())
            {
                cancel();
                if(item.Name!="extension_handle")Need(currentCommon.TryGetProperty(item.Name,out var value)&&Exact(item.Value,value),"Native Table layout changed MText carrier identity/owner/XData or an unrelated reactor.");
            }
            Need(oldCommon.EnumerateObject().Count()==currentCommon.EnumerateObject().Count(),"Native MText carrier metadata observation shape changed.");
            var oldExtension=oldCommon.GetProperty("extension_handle");var currentExtension=currentCommon.GetProperty("extension_handle");
            // An extension change is allowed only when the old value is allowed in the before
            // phase and the new one in the after phase.
            if(!Exact(oldExtension,currentExtension)&&(!Extension(oldExtension,containers)||!Extension(currentExtension,contentContainers)))
                throw new DomainException("NATIVE_TABLE_MISMATCH","A retained Table layout MText changed its extension dictionary. Exclusive ownership by the selected formula fields could not be established.",false,new{container_handle=id,before=Describe(oldRecord,beforeRecords,beforeFields,containers,"retained_before_extension_change"),after=Describe(newRecord,afterRecords,afterFields,contentContainers,"retained_after_extension_change")});
            var oldRole=oldRecord.GetProperty("table_cell_mtext_owner");var currentRole=newRecord.GetProperty("table_cell_mtext_owner");
            // Role properties must match, except the field and its bindings, which Role has
            // already checked against each snapshot.
            foreach(var item in oldRole.EnumerateObject())
            {
                cancel();
                if(item.Name is not ("field_handle" or "cell_bindings"))
                    Need(currentRole.TryGetProperty(item.Name,out var value)&&Exact(item.Value,value),"Native MText carrier's actual Table/layout storage role changed.");
            }
            var oldField=oldRole.GetProperty("field_handle");var currentField=currentRole.GetProperty("field_handle");
            // A changed field is accepted only if each side is null or a selected field of its own
            // phase.
            Need(Exact(oldField,currentField)
                ||((oldField.ValueKind==JsonValueKind.Null||beforeFields.Contains(oldField.GetString()!))
                    &&(currentField.ValueKind==JsonValueKind.Null||afterFields.Contains(currentField.GetString()!))),
                "Native Table layout rebound an unselected MText Field.");
        }
    }

    /// <summary>
    /// Works on a parsed copy, so the given element is not altered. Items are removed from the end
    /// backwards, so each RemoveAt leaves the indexes still to be visited in place.
    /// </summary>
    internal static JsonElement WithoutCarriers(JsonElement metadata)
    {        var node=JsonNode.Parse(metadata.GetRawText())!.AsObject();var owned=node["owned"]!.AsArray();
        for(int i=owned.Count-1;i>=0;i--) if(owned[i]!.AsObject().ContainsKey("table_cell_mtext_owner")) owned.RemoveAt(i);
        return Wire.Element(node);
    }
}
