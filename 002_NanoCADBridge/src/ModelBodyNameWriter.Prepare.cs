/*
 * Turns each body name edit into a Target before any name is changed. It first checks that the
 * active MultiCAD document exists and that the Teigha working database is this drawing's database.
 * It then takes the edits in order and, for each one, opens the handle, resolves its MultiCAD part
 * and reads the current name. The first edit that fails a check throws, so a caller gets either
 * every target or none.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class ModelBodyNameWriter
{
    /// <summary>
    /// Plans one naming per body edit: the handle must be a live exact Solid3d directly in Model
    /// space whose MultiCAD part is parametric (not a direct DWG body) and resolves back to itself;
    /// an expected name, when given, must equal the body's current effective name ("" for none).
    /// </summary>
    private static Target[] Prepare(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var db = state.Document.Database;
        var model = SymbolUtilityServices.GetBlockModelSpaceId(db);
        var active = McDocument.ActiveDocument;
        // The MultiCAD lookups below go through the active document, so it must belong to this
        // drawing.
        if (active is null || Teigha.DatabaseServices.HostApplicationServices.WorkingDatabase != db)
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "The MultiCAD document must be the requested drawing.");
        var targets = new List<Target>();
        // Operations of other kinds are skipped, and the cancel callback runs before each edit.
        foreach (var edit in args.Operations.OfType<ModelBodyNameEdit>())
        {
            cancel();
            // Single throws unless the edit carries exactly one handle.
            var handle = edit.Handles.Single();
            var id = CadStructureWriter.Find(db, handle);
            // The exact-type test rejects subclasses of Solid3d, and OwnerId must be Model Space
            // itself, so solids nested in blocks fail.
            if (tx.GetObject(id, OpenMode.ForRead) is not Solid3d solid || solid.GetType() != typeof(Solid3d) || solid.OwnerId != model || solid.IsErased)
                throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Select a top-level Model Space solid body.");
            var root = CadModelBodyNames.Resolve(solid, active);
            if (root is null)
                throw new DomainException("OBJECT_IDENTITY_MISMATCH", "The selected solid has no native MultiCAD part.");
            if (CadModelBodyNames.IsAlienSolid(root))
                throw new DomainException("BODY_NAME_PERSISTENCE_UNAVAILABLE", "A direct nonparametric DWG solid has no persistent part name; its group was not edited.");
            var part = CadModelBodyNames.ReadPartName(root);
            // The observed name is built from the part and tree names, so expected_name is
            // compared with the effective name.
            var observed = CadModelBodyNames.Inspect(solid, tx, new EntityRef(args.BridgeId, args.DocumentId, handle),
                part, CadModelBodyNames.ReadTreeName(root), false, cancel);
            // A null current name compares as "", so an expected_name of "" matches a body with no
            // name.
            if (edit.ExpectedName is not null && (observed.Name ?? "") != edit.ExpectedName)
                throw new DomainException("PRECONDITION_FAILED", "The body's current name differs from expected_name; read it again.", false,
                    new { handle, current_name = observed.Name });
            // Keeps the resolved root, its ID and document ID, and the name seen now alongside the
            // edit.
            targets.Add(new Target(edit, id, root, root.ID, root.DbEntity.Document.ID, part, observed.Name));
        }
        return targets.ToArray();
    }
}
