/*
 * Parses one JSON request item for a chained multi-view drawing into an immutable
 * CreateDrawingViewsEdit, throwing a StructureWriteValidation error that carries the JSON path on
 * the first rule that fails. Parse checks a single item; ValidateBatch and ValidateTargetSpace
 * then check the parsed edit list as a whole. The projection method sets one sign that decides on
 * which side of Front the Top, Bottom, Left and Right views must sit. The isometric quadrants do
 * not depend on that sign.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Strict validation helpers for chained multi-view drawing creation.</summary>
public static class DrawingViewCreateValidation
{
    /// <summary>
    /// Unknown keys are rejected first, before any field is read, so a misspelled key fails rather
    /// than being ignored.
    /// </summary>
    public static CreateDrawingViewsEdit Parse(JsonElement item, string path)
    {
        StructureWriteValidation.Shape(item, path, ["operation", "source_handle", "source_handles", "source_scope", "name_prefix", "front_origin", "top_origin", "scale", "projected_views", "projection_plane", "layout_handle", "projection_method"]);
        string projectionMethod = item.TryGetProperty("projection_method", out JsonElement method) ? StructureWriteValidation.Text(item,"projection_method",path,16,false) : "third_angle";
        if (projectionMethod is not ("first_angle" or "third_angle")) throw StructureWriteValidation.Invalid(path + ".projection_method", "Choose first_angle or third_angle.", "INVALID_ARGUMENT");
        // Third-angle puts Top above Front (+1) and first-angle puts it below (-1); the later
        // placement checks multiply offsets by this sign.
        int topSign = projectionMethod == "first_angle" ? -1 : 1;
        bool hasHandle = item.TryGetProperty("source_handle", out _);
        bool hasHandles = item.TryGetProperty("source_handles", out JsonElement handles);
        bool hasScope = item.TryGetProperty("source_scope", out _);
        // Exactly one source form is allowed; supplying none or two of them is rejected.
        if ((hasHandle?1:0)+(hasHandles?1:0)+(hasScope?1:0)!=1) throw StructureWriteValidation.Invalid(path,"Choose exactly one of source_handle, source_handles or source_scope.","INVALID_ARGUMENT");
        // When a handle set or a scope is chosen, the single source is an empty string, not null.
        string? source = hasHandle ? Validation.NormalizeHandle(StructureWriteValidation.Text(item,"source_handle",path,16,false)) : "";
        string[]? sourceSet = null; string? sourceScope = null;
        if (hasHandles)
        {
            if (handles.ValueKind!=JsonValueKind.Array || handles.GetArrayLength()==0) throw StructureWriteValidation.Invalid(path+".source_handles","Provide a nonempty set of body handles.","INVALID_ARGUMENT");
            if (handles.EnumerateArray().Any(static v=>v.ValueKind!=JsonValueKind.String)) throw StructureWriteValidation.Invalid(path+".source_handles","Each body handle must be a string.","INVALID_ARGUMENT");
            // Sorting by ordinal order makes the same set of handles produce the same array in any
            // input order; the distinctness check runs after normalizing, so two inputs that
            // normalize to one handle are rejected.
            sourceSet = handles.EnumerateArray().Select(static v=>Validation.NormalizeHandle(v.GetString())).OrderBy(static v=>v,StringComparer.Ordinal).ToArray();
            if (sourceSet.Distinct(StringComparer.Ordinal).Count()!=sourceSet.Length) throw StructureWriteValidation.Invalid(path+".source_handles","Body handles must be distinct.","INVALID_ARGUMENT");
        }
        // Every coordinate and the scale pass through here; negative zero is returned as 0. A
        // failure reports the item path rather than the field path.
        double Number(JsonElement value,double min,double max){ if (value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out double n)||!double.IsFinite(n)||n<min||n>max) throw StructureWriteValidation.Invalid(path,"Numeric value exceeds the supported range.","INVALID_ARGUMENT"); return n==0?0:n; }
        Point2 Point(JsonElement value,string key)
        {
            if (value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=2) throw StructureWriteValidation.Invalid(path+"."+key,"Expected [x,y] in WCS XY millimeters.","INVALID_ARGUMENT");
            return new(Number(value[0],-1_000_000,1_000_000),Number(value[1],-1_000_000,1_000_000));
        }
        if (hasScope)
        {
            sourceScope = StructureWriteValidation.Text(item,"source_scope",path,32,false);
            if (sourceScope!="all_model_solids") throw StructureWriteValidation.Invalid(path+".source_scope","Use all_model_solids for all top-level solid bodies in Model Space.","INVALID_ARGUMENT");
        }
        // The prefix must have no leading or trailing whitespace and must not contain the sequence
        // "%<".
        string prefix=StructureWriteValidation.Text(item,"name_prefix",path,64,false); if (prefix!=prefix.Trim()||prefix.Contains("%<",StringComparison.Ordinal)) throw StructureWriteValidation.Invalid(path,"Use a trimmed literal name prefix.","INVALID_ARGUMENT");
        Point2 front=Point(StructureWriteValidation.Required(item,"front_origin",path),"front_origin");
        Point2? top=item.TryGetProperty("top_origin",out JsonElement topValue)?Point(topValue,"top_origin"):null;
        // Top must share Front's X exactly and sit at least 0.001 mm away on the method's side;
        // third-angle with Front (0,0) accepts Top (0,20) and rejects Top (0,0.0005) or (0,-20).
        if (top is not null && (front.X!=top.X || topSign*(top.Y-front.Y)<0.001)) throw StructureWriteValidation.Invalid(path+".top_origin","Align Top with Front on X and place it on the selected projection method's side with at least 0.001 mm separation.","INVALID_ARGUMENT");
        SketchPlaneSpec? plane=null;
        if (item.TryGetProperty("projection_plane",out JsonElement planeValue))
        {
            string planePath=path+".projection_plane";
            Point3 Triple(string field)
            {
                JsonElement item=StructureWriteValidation.Required(planeValue,field,planePath);
                if (item.ValueKind!=JsonValueKind.Array||item.GetArrayLength()!=3) throw StructureWriteValidation.Invalid(planePath+"."+field,"Expected a WCS XYZ triple.","INVALID_ARGUMENT");
                return new(Number(item[0],-1_000_000,1_000_000),Number(item[1],-1_000_000,1_000_000),Number(item[2],-1_000_000,1_000_000));
            }
            StructureWriteValidation.Shape(planeValue,planePath,["origin","x_axis","y_axis"]);
            plane=new(Triple("origin"),Triple("x_axis"),Triple("y_axis"));
            // Axes are used as given: each must have unit length and their dot product must be
            // zero, all within 1e-10. For example, (2,0,0) is refused rather than scaled to unit
            // length.
            if (Math.Abs(Dot(plane.XAxis,plane.XAxis)-1)>1e-10||Math.Abs(Dot(plane.YAxis,plane.YAxis)-1)>1e-10||Math.Abs(Dot(plane.XAxis,plane.YAxis))>1e-10)
                throw StructureWriteValidation.Invalid(planePath,"Projection axes must be perpendicular unit vectors; no implicit normalization.","INVALID_GEOMETRY");
        }
        var projected=new List<ProjectedDrawingView>();
        if (item.TryGetProperty("projected_views",out JsonElement projectedValue))
        {
            // Seven is the number of directions the switch below accepts, so a longer array would
            // fail the uniqueness check anyway.
            if (projectedValue.ValueKind!=JsonValueKind.Array||projectedValue.GetArrayLength()>7) throw StructureWriteValidation.Invalid(path+".projected_views","Expected at most seven unique projected directions.","INVALID_ARGUMENT");
            var seen=new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonElement view in projectedValue.EnumerateArray())
            {
                // projected.Count equals the element's array index, because each accepted view is
                // appended before the next one and any rejected view throws.
                string viewPath=path+".projected_views["+projected.Count+"]"; StructureWriteValidation.Shape(view,viewPath,["direction","origin"]);
                string? direction=StructureWriteValidation.Text(view,"direction",viewPath,32,false); Point2 origin=Point(StructureWriteValidation.Required(view,"origin",viewPath),"projected_views.origin");
                double dx=origin.X-front.X,dy=origin.Y-front.Y;
                // Bottom, Left and Right must be aligned exactly on Front's axis and are mirrored
                // by topSign; with Front at (0,0), Right at (100,0) passes for third-angle but
                // first-angle needs (-100,0). Isometric views only need to lie in their quadrant.
                bool validPlacement=direction switch
                {
                    "bottom" => dx==0 && topSign*dy<=-0.001,
                    "left" => topSign*dx<=-0.001 && dy==0,
                    "right" => topSign*dx>=0.001 && dy==0,
                    "iso_top_left" => dx<=-0.001 && dy>=0.001,
                    "iso_top_right" => dx>=0.001 && dy>=0.001,
                    "iso_bottom_left" => dx<=-0.001 && dy<=-0.001,
                    "iso_bottom_right" => dx>=0.001 && dy<=-0.001,
                    _ => false
                };
                // An unsupported direction counts as an invalid placement, and a repeated
                // direction fails the HashSet add.
                if (!validPlacement || !seen.Add(direction!)) throw StructureWriteValidation.Invalid(viewPath,"Use a unique supported direction with an origin aligned to Front or in its matching isometric quadrant (0.001 mm minimum separation).","INVALID_ARGUMENT");
                projected.Add(new(direction!,origin));
            }
        }
        // The scale must lie between 0.001 and 1000. Views are sorted by direction name, so the
        // order of the output does not depend on the input order. LayoutHandle is null when the
        // key is absent.
        return new CreateDrawingViewsEdit(source,prefix,front,top,Number(StructureWriteValidation.Required(item,"scale",path),0.001,1000),projected.OrderBy(static v=>v.Direction,StringComparer.Ordinal).ToArray(),plane,sourceSet,sourceScope,item.TryGetProperty("layout_handle",out JsonElement layoutValue)?Validation.NormalizeHandle(StructureWriteValidation.Text(item,"layout_handle",path,16,false)):null);
    static double Dot(Point3 a,Point3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
    }

    /// <summary>
    /// A layout handle must be present exactly when the target space is "paper". A Model request
    /// that carries a handle fails, and so does a paper request without one.
    /// </summary>
    public static void ValidateTargetSpace(IReadOnlyList<StructureEdit> edits, string targetSpace)
    {
        foreach (CreateDrawingViewsEdit edit in edits.OfType<CreateDrawingViewsEdit>())
        {
            if ((edit.LayoutHandle is not null) != (targetSpace == "paper"))
                throw StructureWriteValidation.Invalid("$.target_space","Native Paper view creation requires target_space paper and an explicit active layout_handle. Omit layout_handle for the existing Model route.","INVALID_ARGUMENT");
        }
    }

    /// <summary>
    /// If any edit creates drawing views, the batch must contain exactly that one edit; mixing it
    /// with other operations raises INVALID_OPERATION_ORDER.
    /// </summary>
    public static void ValidateBatch(IReadOnlyList<StructureEdit> edits)
    {
        if (edits.Any(static x => x is CreateDrawingViewsEdit) && (edits.Count != 1 || edits[0] is not CreateDrawingViewsEdit))
            throw StructureWriteValidation.Invalid("$.operations", "Drawing-view creation must be the sole operation in its request.", "INVALID_OPERATION_ORDER");
    }
}
