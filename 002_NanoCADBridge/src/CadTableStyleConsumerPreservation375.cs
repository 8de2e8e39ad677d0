/*
 * Checks that a Table using a TableStyle kept its identity, topology, root metadata and stored
 * cell contents after a style change, and turns each mismatch into a DomainException with a
 * bounded diff. VerifyLegacyMetadata and VerifySingle compare before and after snapshots. On
 * failure both go through Diagnostics, which runs CadTableStyleCloneDiagnostics367.Capture over
 * the two states and caps the details at 8192 bytes. VerifySingle also collects warnings from the
 * layout check and from CadTableStyleIndexedConsumers367, and returns them without duplicates.
 */
using System;using System.Linq;using System.Text.Json;using System.Text.Json.Nodes;using NanoCAD.Contracts;using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static class CadTableStyleConsumerPreservation375{
    /// <summary>
    /// Equality by serialized JSON text, so both property order and the Wire.Json settings affect
    /// the result.
    /// </summary>
    private static bool Same(object a,object b)=>
        JsonSerializer.Serialize(a,Wire.Json)==JsonSerializer.Serialize(b,Wire.Json);
    /// <summary>
    /// Copy of the metadata without the owned array, so the root comparison ignores owned entries.
    /// </summary>
    private static JsonElement Root(JsonElement metadata){
        var root=JsonNode.Parse(metadata.GetRawText())!.AsObject();
        root.Remove("owned");
        return Wire.Element(root);
    }
    /// <summary>
    /// Removes cached_contents from owned items that carry table_cell_mtext_owner. This touches
    /// only the diagnostic copies, so those cached values do not show up as differences in the
    /// report.
    /// </summary>
    private static JsonElement DiagnosticMetadata(JsonElement metadata,Action cancel){
        var root=JsonNode.Parse(metadata.GetRawText())!.AsObject();
        foreach(var item in root["owned"]!.AsArray()){
            cancel();
            var properties=item!.AsObject();
            if(properties.ContainsKey("table_cell_mtext_owner"))properties.Remove("cached_contents");
        }
        return Wire.Element(root);
    }
    /// <summary>
    /// True when the error details are a JSON object holding both table_handle and phase, the shape
    /// that Diagnostics produces.
    /// </summary>
    internal static bool HasContext(DomainException error) =>
        error.Error.details!=null &&
        Wire.Element(error.Error.details) is var details &&
        details.ValueKind==JsonValueKind.Object &&
        details.TryGetProperty("table_handle",out _) &&
        details.TryGetProperty("phase",out _);
    /// <summary>
    /// Keeps the original code, message and retryable flag and replaces only the details. The
    /// original details are always hashed but inlined only up to 1024 bytes.
    /// </summary>
    internal static DomainException Diagnostics(DomainException error,string handle,string phase,object before,
        object after,Action cancel){
        var beforeState=Wire.Element(before);
        var afterState=Wire.Element(after);
        // The phase becomes the report's stage, and both semantics labels are swapped for
        // consumer-state wording.
        var report=CadTableStyleCloneDiagnostics367.Capture("set_table_style_properties",handle,beforeState,afterState,cancel,
            phase,"retained_consumer_state_and_observed_defaults","actual_completed_native_consumer_state");
        var bounded=new{table_handle=handle,phase,error=error.Error.message,
            error_details_sha256=error.Error.details==null?null:Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(error.Error.details,Wire.Json))),
            error_details=error.Error.details!=null&&JsonSerializer.SerializeToUtf8Bytes(error.Error.details,Wire.Json).Length<=1024?error.Error.details:null,
            actual_diff=report,scope="completed_native_reads_only; root_identity_and_unselected_Field_ownership_not_normalized"};
        // If the full payload exceeds 8192 bytes, it falls back to the handle, the phase and the
        // two state hashes with diagnostics_truncated set.
        return JsonSerializer.SerializeToUtf8Bytes(bounded,Wire.Json).Length<=8192?new DomainException(
            error.Error.code,error.Error.message,error.Error.retryable,bounded):new DomainException(
            error.Error.code,error.Error.message,error.Error.retryable,new{
            table_handle=handle,phase,before_sha256=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(beforeState,Wire.Json))),actual_sha256=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(afterState,Wire.Json))),diagnostics_truncated=true,
            diagnostics_byte_limit=8192});
    }
    internal static void VerifyLegacyMetadata(CadTableStyleWriter337.Consumer before,
        CadTableEditingReader.Snapshot after,JsonElement metadata,CadTableContentsReader364.Snapshot contents,
        Action cancel){
        // The handle is the identity text before its first colon, or the whole identity when it
        // has no colon.
        var handle=before.Before.Identity.Split(':')[0];
        var expected=new{before.Before.Identity,before.Before.Rows,before.Before.Columns,root=Root(before.Metadata)};
        var actual=new{after.Identity,after.Rows,after.Columns,root=Root(metadata)};
        // The check covers identity, row and column counts and root metadata at once; any
        // difference fails with the single_root_after_native_layout phase.
        if(!Same(expected,actual))throw Diagnostics(new DomainException(
            "NATIVE_TABLE_STYLE_MISMATCH","Native style inheritance changed Table root identity, topology or root metadata.",
            false,null),handle,"single_root_after_native_layout",expected,actual,cancel);
        try{
        // Internal embedded geometry ObjectIds are allocated by the real save/undo/
        // opening lifecycle even with identical user edits. Verify the single root's
        // complete user-owned graph semantically instead of comparing those allocator
        // integers. Exterior MText ownership remains exact.
        CadTableFormulaField358.Verify(
            before.Contents.Metadata,contents.Metadata,before.Before,after,Array.Empty<(int,int)>(),
            Array.Empty<(int,int)>(),cancel);
        }catch(DomainException ex){
            // Formula and Field failures are rewrapped with the owned metadata of both sides,
            // minus cached MText contents, as the diff inputs.
            throw Diagnostics(ex,handle,"single_owned_graph_after_native_layout",DiagnosticMetadata(before.Contents.Metadata,cancel),
                DiagnosticMetadata(contents.Metadata,cancel),cancel);
        }
    }
    internal static string[] VerifySingle(CadTableStyleWriter337.Consumer consumer,
        CadTableEditingReader.Snapshot after,CadTableContentsReader364.Snapshot contents,
        CadTableStyleWriter337.Stored beforeStyle,CadTableStyleWriter337.Stored afterStyle,
        TableStyleProperties337 edit,Action cancel){
        var before=consumer.Before;
        var handle=before.Identity.Split(':')[0];
        // VerifyTopology returning true means the layout reflowed; this adds a warning rather than
        // failing.
        var warnings=new System.Collections.Generic.List<string>();if(
            CadTableNativeLayout356.VerifyTopology(before,after,cancel))
            warnings.Add("TABLE_NATIVE_LAYOUT_REFLOWED: Native scalar/style layout changed "
                +"observed row heights or column widths. Read current geometry.row_heights/column_widths "
                +"and inspect readability/spacing; topology, stored raw values/types/units/formulas, "
                +"merge/protection, explicit appearance, identity/owner and requested style remain "
                +"checked. Explicit resize requests retain their own size verification.");
        // Scalar/style inheritance can invalidate a cached formula while preserving
        // its raw stored definition. Compare the raw content axes exactly except for
        // this host-maintained evaluation cache and Table CellStyle.Scale, and never
        // create or remove stored content through resolved inheritance.
        for(var index=0;index<before.Values.Length;index++){
            // after.Values is read at the same positions as before.Values, so cells are paired by
            // index.
            cancel();var expected=before.Values[index];var actual=after.Values[index];
            if(expected is null && actual is null)continue;
            // Content present on one side only is an error whatever its value.
            if(expected is null || actual is null)throw Diagnostics(new DomainException("NATIVE_TABLE_STYLE_MISMATCH",
                "Native style inheritance created or removed stored cell content.",false,null),handle,
                "single_native_content_count",new{index,before=expected},new{index,after=actual},cancel);
            // Initial Scale is display-only until AutoScale enforces the cell
            // extents, and same-name propagation under AutoScale intentionally
            // recomputes child scales. Preserve every other stored axis exactly.
            var comparable=CadTableFormulaEditor343.NormalizeEvaluation(expected,actual);
            // The two conditions are complementary. If either side lacks auto_scale or the
            // expected overrides have the 8 bit set, scale comes from expected and must match.
            // When both sides auto-scale with that bit clear, actual's scale is copied, so any
            // scale change passes; for example, overrides 8 keeps the check strict even under
            // AutoScale.
            if(!expected.auto_scale || !actual.auto_scale || (expected.overrides&8)!=0)
                comparable=comparable with { scale=expected.scale };
            if(expected.auto_scale && actual.auto_scale && (expected.overrides&8)==0)
                comparable=comparable with { scale=actual.scale };
            // comparable already has evaluation normalized and the scale rule applied, so every
            // other axis must match actual exactly.
            if(!Same(comparable,actual))throw Diagnostics(new DomainException("NATIVE_TABLE_STYLE_MISMATCH",
                "Native style inheritance changed retained raw values/types/units/formulas/Field definitions "
                    +"or explicit content layout.",false,null),handle,"single_native_stored_content",
                new{before.Cells[index].row,before.Cells[index].column,expected=comparable},
                new{after.Cells[index].row,after.Cells[index].column,actual},cancel);
        }
        // The indexed-consumer check gets a narrowed Consumer built from the id, contents and row
        // roles, and its warnings are merged with the layout warning.
        warnings.AddRange(CadTableStyleIndexedConsumers367.VerifySingle(
            new CadTableStyleIndexedConsumers367.Consumer(consumer.Id,consumer.Contents,consumer.RowRoles),
            contents,beforeStyle,afterStyle,edit,cancel));
        // Duplicate warnings are removed with ordinal string comparison.
        return warnings.Distinct(StringComparer.Ordinal).ToArray();
    }
}
