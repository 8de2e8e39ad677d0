/*
 * Checks that a variable removal changed the drawing only as its plan allowed, and builds
 * order-independent JSON snapshots of designs and variables. VerifyRemoval re-reads the sheet's
 * variables and compares them with the plan's pre-removal rows. Without, SourceDesign,
 * ProfileDesign and Variables strip geometry fields or sort edge lists and rows, so two snapshots
 * compare equal regardless of order. Dependents collects a sweep feature's downstream ids and
 * requires each to belong to this part's body, contents or view followers.
 */
using Multicad;
using Multicad.AplicationServices;
using Multicad.Mc3D;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCADBridge;

internal static partial class DrawingProfileWriter
{
    private static string[] VerifyRemoval(DrawingProfileWriter.Binding binding, DrawingProfileWriter.RemovalPlan plan, Action cancel)
    {
        var now=DrawingVariablesAccess.Read(binding.Sheet,cancel);
        var expected=plan.Variables.ToDictionary(v=>v.Id);var current=now.ToDictionary(v=>v.Id);
        // Removable ids are the variables bound to planned relations, plus the User variable when
        // one is set.
        var removable=plan.Relations.Where(r=>!r.Variable.IsNull).Select(r=>r.Variable).Concat(plan.User.IsNull?Array.Empty<McObjectId>():new[]{plan.User}).ToHashSet();
        var removed=expected.Keys.Where(v=>!current.ContainsKey(v)).ToHashSet();
        var constraints=plan.Relations.Select(r=>r.Id).ToHashSet();
        // Example: expected {A,B,U}, removable {B,U}, User U, current {A} gives removed {B,U} and
        // passes. Current {A,B} fails because U survives. A new id C also fails.
        var bounded=current.Keys.All(expected.ContainsKey)&&removed.IsSubsetOf(removable)&&(plan.User.IsNull||removed.Contains(plan.User));
        DrawingProfileWriter.Need(bounded,"VARIABLE_DELETE_FAILED","Unexpected variable allocation/removal, or requested User remains.");
        foreach(var v in now){var e=expected[v.Id];var retainedRemovableDimension=removable.Contains(v.Id);
            // The current value must be a double within Near tolerance of the planned value, which
            // must be non-null here.
            var retained=v.Name==e.Name&&v.Expression==e.Expression&&v.Value is double value&&DrawingProfileGeometry.Near(value,e.Value!.Value)&&v.Host==e.Host;
            DrawingProfileWriter.Need(retained,"VARIABLE_DELETE_FAILED","Retained variable name/expression/value/owner changed.");
            // Only a surviving removable dimension may turn into a user-type variable or lose its
            // angular flag; every other variable must keep both.
            DrawingProfileWriter.Need(v.Type==e.Type||retainedRemovableDimension&&ModelVariableMetadata.IsUser(v.Type),"VARIABLE_DELETE_FAILED","Retained variable type changed outside the removed dimension.");
            DrawingProfileWriter.Need(v.Angular==e.Angular||retainedRemovableDimension&&!v.Angular,"VARIABLE_DELETE_FAILED","Unrelated variable units changed.");
            // Null link lists fail. Downstream links must equal the planned ones minus removed
            // ids, and constraints the planned ones minus removed relation ids; objects must match
            // exactly.
            bool unrelatedLinksRetained=v.Downstream is not null&&v.Objects is not null&&v.Constraints is not null
                &&v.Downstream.ToHashSet().SetEquals(e.Downstream!.Where(id=>!removed.Contains(id)))
                &&v.Objects.ToHashSet().SetEquals(e.Objects!)
                &&v.Constraints.ToHashSet().SetEquals(e.Constraints!.Where(id=>!constraints.Contains(id)));
            DrawingProfileWriter.Need(unrelatedLinksRetained,"VARIABLE_DELETE_FAILED","Unrelated consumer links changed or deleted links remain.");}
        // Ordinal sorting keeps the returned keys deterministic.
        return removed.Select(Key).OrderBy(v=>v,StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Edits a reparsed copy, so the caller's element is not changed; the value must be a JSON
    /// object.
    /// </summary>
    private static JsonElement Without(JsonElement value, params string[] fields)
    {
        var copy=JsonNode.Parse(value.GetRawText())!.AsObject();
        foreach(var f in fields) copy.Remove(f);
        return Wire.Element(copy);
    }

    /// <summary>
    /// Every row in the array must be an object.
    /// </summary>
    private static JsonElement SourceDesign(JsonElement value)
    {
        var copy=JsonNode.Parse(value.GetRawText())!.AsArray();
        foreach(JsonNode? row in copy) row!.AsObject().Remove("geometry");
        return Wire.Element(copy);
    }

    private static JsonElement ProfileDesign(JsonElement value,Action cancel)
    {
        var copy=JsonNode.Parse(ModelProfileRebindState349.ProfileDesign(value,false,cancel).GetRawText())!.AsObject();
        // Both geometry fields are dropped, and sources are replaced by their geometry-free form.
        copy.Remove("geometry");copy.Remove("profile_geometry");copy["sources"]=JsonNode.Parse(SourceDesign(value.GetProperty("sources")).GetRawText());
        return Wire.Element(copy);
    }

    private static JsonElement Variables(JsonElement values)
    {
        var rows=new List<JsonElement>();
        foreach(JsonElement value in values.EnumerateArray())
        {
            var copy=JsonNode.Parse(value.GetRawText())!.AsObject();
            // Edge entries must be strings and are sorted case-insensitively, so listing order
            // does not affect comparison.
            foreach(var name in new[]{"downstream_variables","downstream_objects"}) if(copy[name] is JsonArray edges)copy[name]=JsonSerializer.SerializeToNode(edges.Select(edge=>edge!.GetValue<string>()).OrderBy(edge=>edge,StringComparer.OrdinalIgnoreCase).ToArray(),Wire.Json);
            rows.Add(Wire.Element(copy));
        }
        // Rows are sorted by mc_id, ignoring case.
        return Wire.Element(rows.OrderBy(row=>row.GetProperty("mc_id").GetString(),StringComparer.OrdinalIgnoreCase).ToArray());
    }

    private static string[] Dependents(HistoryItem feature,Mc3dSolid body,McObjectId[] contents,ModelViewFollowers.Snapshot views,bool all,Action cancel)
    {
        // When all is true, GetAllDependent(false) is used instead of GetDependent; a null result
        // is rejected rather than treated as empty.
        var dependent=all?feature.GetAllDependent(false):feature.GetDependent();
        DrawingProfileWriter.Need(dependent is not null,"DEPENDENCY_INVENTORY_UNAVAILABLE","A retained sweep downstream inventory is unavailable; no empty-consumer claim is made.");
        ModelInventoryBudget.Ids(dependent!,cancel);
        // cancel runs before each id is checked.
        foreach(var id in dependent!) { cancel();DrawingProfileWriter.Need(id==body.ID||contents.Contains(id)||ModelViewFollowers.OwnsDependent(views,id),"DEPENDENCY_OWNERSHIP_MISMATCH","A retained sweep has a downstream owner outside this part's proved native graph."); }
        return dependent!.Select(Key).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray();
    }

}
