/*
 * Turns one JSON operation item into a typed drawing view lifecycle edit, and keeps any such edit
 * alone in its batch. Handles lets a caller send the three operation names here. Parse reads
 * "operation", checks the item's allowed property names with Shape, and builds a
 * SetDrawingViewSources345, RenameDrawingView345 or AddDrawingViewChild345 record. Target and
 * Number read the shared view-target and numeric fields. Each rejection is thrown from
 * StructureWriteValidation.Invalid with a JSON path naming the bad field, such as
 * "$.operations[0].targets[1].view_token".
 */
using System;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class DrawingViewLifecycleValidation345 {
    public static bool Handles(string operation) =>
        operation is "set_drawing_view_sources" or "rename_drawing_view" or "add_drawing_view_child";
    /// <summary>
    /// Reads the four view-target fields of one item. Both handles go through
    /// Validation.NormalizeHandle. The token is kept in upper case, so "ab12…" and "AB12…" give the
    /// same target.
    /// </summary>
    private static DrawingViewLifecycleTarget345 Target(JsonElement item, string path) {
        string fingerprint=StructureWriteValidation.Text(item,"view_token",path,64,false);
        // The text read allows up to 64 characters, so this check makes the length exactly 64 and
        // every character a hex digit.
        if(fingerprint.Length!=64||fingerprint.Any(c=>!Uri.IsHexDigit(c)))
            throw StructureWriteValidation.Invalid(path+".view_token","Use the current get_drawing_views view_token.","INVALID_ARGUMENT");
        return new DrawingViewLifecycleTarget345(new DrawingViewTarget(Validation.NormalizeHandle(StructureWriteValidation.Text(item,"layout_handle",path,16,false)),Validation.NormalizeHandle(StructureWriteValidation.Text(item,"handle",path,16,false)),StructureWriteValidation.Text(item,"expected_name",path,4096,false)),fingerprint.ToUpperInvariant());
    }
    /// <summary>
    /// With positive set, zero and negative values are also rejected. This is the rule for the
    /// scale denominator; coordinates accept any finite value.
    /// </summary>
    private static double Number(JsonElement value,string path,bool positive=false) {
        if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out double number)||!double.IsFinite(number)||(positive&&number<=0))
            throw StructureWriteValidation.Invalid(path,positive?"Expected a finite positive native scale denominator.":"Expected a finite WCS coordinate in millimeters.","INVALID_ARGUMENT");
        // -0.0 compares equal to 0, so a negative zero is returned as plain 0 and never reaches
        // the edit.
        return number==0?0:number;
    }

    public static StructureEdit Parse(JsonElement item,string path) {
        string operation=StructureWriteValidation.Text(item,"operation",path,32,false);
        if(operation=="set_drawing_view_sources") {
            StructureWriteValidation.Shape(item,path,"operation","targets","source_handles");
            JsonElement targets=StructureWriteValidation.Required(item,"targets",path);
            if(targets.ValueKind!=JsonValueKind.Array||targets.GetArrayLength()==0)
                throw StructureWriteValidation.Invalid(path+".targets","Select an explicit nonempty group of current native views.","INVALID_ARGUMENT");
            var parsed=new System.Collections.Generic.List<DrawingViewLifecycleTarget345>();
            foreach(JsonElement target in targets.EnumerateArray()) {
                // The index comes from parsed.Count before the Add, so paths run targets[0],
                // targets[1], and so on in array order.
                string itemPath=path+".targets["+parsed.Count+"]";
                StructureWriteValidation.Shape(target,itemPath,"layout_handle","handle","expected_name","view_token");
                parsed.Add(Target(target,itemPath));
            }
            // Duplicates are found by ordinal comparison of the normalized handles, so two
            // spellings that normalize alike count as one view.
            if(parsed.Select(target=>target.Target.Handle).Distinct(System.StringComparer.Ordinal).Count()!=parsed.Count)
                throw StructureWriteValidation.Invalid(path+".targets","Each view is selected once.","INVALID_ARGUMENT");
            JsonElement source=StructureWriteValidation.Required(item,"source_handles",path);
            if(source.ValueKind!=JsonValueKind.Array||source.GetArrayLength()==0)
                throw StructureWriteValidation.Invalid(path+".source_handles","Supply nonempty current top-level Model solid handles.","INVALID_ARGUMENT");
            var sources=new System.Collections.Generic.List<string>();
            foreach(JsonElement raw in source.EnumerateArray()) {
                if(raw.ValueKind!=JsonValueKind.String)
                    throw StructureWriteValidation.Invalid(path+".source_handles","Expected native handles.","INVALID_ARGUMENT");
                string handle;
                // An InvalidOperationException from GetString is reported as an error on the field
                // rather than escaping Parse.
                try { handle=raw.GetString()!; } catch(InvalidOperationException) { throw StructureWriteValidation.Invalid(path+".source_handles","Invalid Unicode native handle.","INVALID_ARGUMENT"); }
                sources.Add(Validation.NormalizeHandle(handle));
            }
            if(sources.Distinct(System.StringComparer.Ordinal).Count()!=sources.Count)
                throw StructureWriteValidation.Invalid(path+".source_handles","Each source is selected once.","INVALID_ARGUMENT");
            // Both lists are sorted ordinally, so the same views and sources in any request order
            // give equal arrays.
            return new SetDrawingViewSources345(
                parsed.OrderBy(target=>target.Target.Handle,System.StringComparer.Ordinal).ToArray(),
                sources.OrderBy(handle=>handle,System.StringComparer.Ordinal).ToArray());
        }
        if(operation=="rename_drawing_view") {
            StructureWriteValidation.Shape(item,path,"operation","layout_handle","handle","expected_name","view_token","name");
            return new RenameDrawingView345(
                Target(item,path),
                StructureWriteValidation.Text(item,"name",path,4096,false));
        }
        if(operation=="add_drawing_view_child") {
            StructureWriteValidation.Shape(item,path,"operation","layout_handle","handle","expected_name","view_token","name","direction","origin","model_scale","align_on_parent");
            // align_on_parent may be left out, which gives false. A string such as "true" is
            // rejected, not converted.
            bool alignOnParent=false;
            if(item.TryGetProperty("align_on_parent",out JsonElement align)) {
                if(align.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw StructureWriteValidation.Invalid(path+".align_on_parent","Expected a boolean.","INVALID_ARGUMENT");
                alignOnParent=align.GetBoolean();
            }
            string direction=StructureWriteValidation.Text(item,"direction",path,24,false);
            // Only these eight exact lower-case names pass. For example, "Top" fails.
            if(direction is not ("top" or "bottom" or "left" or "right" or "iso_top_left" or "iso_top_right" or "iso_bottom_left" or "iso_bottom_right"))
                throw StructureWriteValidation.Invalid(path+".direction","Choose a supported native child direction.","INVALID_ARGUMENT");
            JsonElement origin=StructureWriteValidation.Required(item,"origin",path);
            // Exactly two elements are required. Each must then pass Number as a finite
            // coordinate, so [1, "2"] fails at origin[1].
            if(origin.ValueKind!=JsonValueKind.Array||origin.GetArrayLength()!=2)
                throw StructureWriteValidation.Invalid(path+".origin","Expected WCS [x,y] in the parent's owning space.","INVALID_ARGUMENT");
            return new AddDrawingViewChild345(
                Target(item,path),
                StructureWriteValidation.Text(item,"name",path,4096,false),
                direction,
                new Point2(Number(origin[0],path+".origin[0]"),Number(origin[1],path+".origin[1]")),
                Number(StructureWriteValidation.Required(item,"model_scale",path),path+".model_scale",true),
                alignOnParent);
        }
        // Any other operation text ends here. This includes names that Handles accepts only when
        // their spelling matches exactly.
        throw StructureWriteValidation.Invalid(path+".operation","Unknown native view lifecycle operation.","INVALID_ARGUMENT");
    }
    public static void Batch(System.Collections.Generic.IReadOnlyList<StructureEdit> edits) {
        // A batch with no lifecycle edit always passes. A batch holding one must have Count 1. For
        // example, a rename plus any second edit throws INVALID_OPERATION_ORDER.
        if(edits.Any(edit=>edit is SetDrawingViewSources345 or RenameDrawingView345 or AddDrawingViewChild345)&&edits.Count!=1)
            throw StructureWriteValidation.Invalid("$.operations","Each native view lifecycle request is one sole operation; source targets form its explicit group.","INVALID_OPERATION_ORDER");
    }
}
