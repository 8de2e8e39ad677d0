/*
 * Adds a body name to the summaries of model-space 3D solids, choosing among the MultiCAD part
 * name, the MultiCAD tree name and a DWG group description. Observe builds a native reader once
 * per instance, reads the three native values through it, and hands them to Inspect, which applies
 * the precedence and records the source. The native reader is used only when both MultiCAD
 * assemblies are already loaded; otherwise every native value is null. Read failures other than
 * cancellation, out-of-memory and access violations become null instead of propagating.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Runtime.CompilerServices;

namespace NanoCADBridge;

internal sealed partial class CadModelBodyNames
{
    /// <summary>
    /// Built on the first Observe call and reused afterwards, so the assembly scan runs once per
    /// instance.
    /// </summary>
    private Func<Teigha.DatabaseServices.Entity,(string,string,bool?)> _read;

    internal EntitySummary Observe(Teigha.DatabaseServices.Entity entity, EntitySummary summary,
        Teigha.DatabaseServices.Transaction tx, Action cancel)
    {
        // Non-solids and solids outside "model" space return the summary unchanged.
        if (entity is not Teigha.DatabaseServices.Solid3d || summary.space != "model") return summary;
        _read ??= Reader();
        var (part, native, alien) = _read(entity);
        var detail = Inspect(entity, tx, summary.@ref, part, native, alien, cancel);
        return summary with
        {
            body_name = detail.Name,
            body_name_source = detail.Source,
            part_name = detail.Part,
            native_tree_name = detail.Native,
            body_name_group = detail.Group,
            body_name_group_ambiguous = detail.AmbiguousGroup,
        };
    }

    internal static Observation Inspect(Teigha.DatabaseServices.Entity entity, Teigha.DatabaseServices.Transaction tx,
        EntityRef reference, string part, string native, bool? alien, Action cancel)
    {
        var name = native;
        var source = native is null ? null : "native_tree";
        ModelBodyNameGroup group = null;
        var ambiguous = false;
        // The DWG group lookup is skipped only when the solid is known not to be alien, so a null
        // flag (no native reader) still tries it.
        if (alien != false)
        {
            try
            {
                var (label, tied) = DwgBodyNameGroup.Find(entity, tx, cancel);
                ambiguous = tied;
                // A tie clears the tree name; a label found in the same lookup still overrides it
                // below.
                if (ambiguous) { name = null; source = "ambiguous_dwg_group"; }
                if (label is not null)
                {
                    group = label.Reference(reference);
                    name = label.Description;
                    source = "dwg_group_description";
                }
            }
            catch (Teigha.Runtime.Exception)
            {
                // A Teigha failure drops even the tree name, leaving no name and no source.
                name = null; source = null;
            }
        }
        // The part name wins over all else: with part "Bracket", tree "Body1" and a group label,
        // the result is "Bracket" from native_part_name, while the group and the ambiguity flag
        // are kept.
        if (!string.IsNullOrWhiteSpace(part)) { name = part; source = "native_part_name"; }
        return new Observation(name, source, part, native, group, ambiguous);
    }

    private static Func<Teigha.DatabaseServices.Entity,(string,string,bool?)> Reader()
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Assembly names are compared ignoring case.
        return loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes")
            ? ReadNativeName
            : _ => (null, null, null);
    }

    /// <summary>
    /// Not inlined, so the MultiCAD-typed body stays in its own method, reached only after the
    /// assembly check.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (string part, string native, bool? alien) ReadNativeName(
        Teigha.DatabaseServices.Entity entity)
    {
        try
        {
            var active = Multicad.DatabaseServices.McDocument.ActiveDocument;
            // Without an active document all three native values are null.
            var solid = active is null ? null : Resolve(entity, active);
            return solid is null
                ? (null, null, null)
                : (ReadPartName(solid), ReadTreeName(solid), IsAlienSolid(solid));
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException
            and not AccessViolationException)
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// The MultiCAD part behind one physical solid of the given document: its handle must resolve
    /// in that document to a part whose own identity is the resolved id; otherwise null.
    /// </summary>
    internal static Multicad.Mc3D.Mc3dSolid Resolve(Teigha.DatabaseServices.Entity entity,
        Multicad.DatabaseServices.McDocument document)
    {
        if (entity.ObjectId.IsNull || document.ID.IsNull) return null;
        var id = McObjectId.FromHandle(entity.Handle.Value, document.ID);
        var solid = id.IsNull ? null : id.GetObjectOfType<Multicad.Mc3D.Mc3dSolid>();
        // A found object counts only if its own ID equals the handle-derived id.
        return solid is not null && solid.ID == id ? solid : null;
    }

    /// <summary>
    /// True only when the reported type is exactly Mc3dAlienSolid.
    /// </summary>
    internal static bool IsAlienSolid(Multicad.Mc3D.Mc3dSolid solid)
        => solid.ID.QueryObjectType() == typeof(Multicad.Mc3D.Mc3dAlienSolid);

    internal static string ReadPartName(Multicad.Mc3D.Mc3dSolid solid)
    {
        try { return solid.PartName; }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException
            and not AccessViolationException) { return null; }
    }

    internal static string ReadTreeName(Multicad.Mc3D.Mc3dSolid solid)
    {
        try { return solid.Name; }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException
            and not AccessViolationException) { return null; }
    }

    internal sealed record Observation(string Name, string Source, string Part, string Native,
        ModelBodyNameGroup Group, bool AmbiguousGroup);
}
