/*
 * Builds a flat node list for inspect_block, starting from either a non-layout block definition or
 * a non-MInsert BlockReference owned directly by a layout. A reference root is walked down the
 * requested occurrence path, multiplying block transforms, and the selected entity becomes the
 * first node. A definition root lists its direct members instead. Local helpers share the nodes,
 * warnings and complete flag: Room enforces max_nodes, Members walks one definition, and Node
 * records one entity and recurses into nested plain references until max_depth, an external
 * reference or a cycle. The result is then passed through the definition readers and a dynamic
 * block observation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using NanoCAD.Contracts;
using Db = Teigha.DatabaseServices;
using Geo = Teigha.Geometry;

namespace NanoCADBridge;

internal sealed partial class StructureReader
{
    /// <summary>
    /// inspect_block: a block definition (its direct members in the definition frame) or a
    /// top-level Model/Paper BlockReference (the occurrence, its attributes and its definition
    /// members, nested references expanded up to max_depth). Nodes are flat; nesting is carried by
    /// occurrence_path.
    /// </summary>
    public BlockInspection Inspect(Arguments args, DocumentState state, Db.Transaction tr, Db.ObjectId modelId, CancellationToken cancellation)
    {
        // Cancel only checks the token; it is passed to the downstream readers and called at each
        // loop step.
        void Cancel() => cancellation.ThrowIfCancellationRequested();
        string doc = state.Id;
        Db.Database db = state.Document.Database;
        // A missing handle fails before any lookup; Find then resolves the hex handle or throws
        // OBJECT_NOT_FOUND.
        Db.ObjectId rootId = Find(args.BlockHandle ?? throw new DomainException("INVALID_ARGUMENT", "handle is required.", false, null));
        var nodes = new List<BlockNode>();
        var warnings = new List<string>();
        bool complete = true;
        Db.BlockReference? rootReference = null;
        Db.DBObject root = tr.GetObject(rootId, Db.OpenMode.ForRead);
        bool paper = false;

        // Layout records are rejected here, so Model and Paper space are never inspected as
        // definitions.
        if (root is Db.BlockTableRecord definition)
        {
            if (definition.IsLayout)
                throw new DomainException("OUT_OF_SCOPE", "Model and Paper layout blocks are not block definitions; use query_objects.", false, null);
            // A definition root accepts a path of at most one element; that element is not
            // compared with the handle here.
            if (args.OccurrencePath is { Length: > 1 })
                throw new DomainException("INVALID_ARGUMENT", "occurrence_path below a definition root is not supported; select an actual insertion.", false, null);
            var identity = Geo.Matrix3d.Identity;
            var path = new[] { Handle(rootId) };
            // Definition members are reported in the definition frame, so the transform is
            // identity and depth starts at 0.
            Members(definition, path, identity, 0);
        }
        else if (root is Db.BlockReference reference && reference is not Db.MInsertBlock)
        {
            // Only references owned directly by a layout are accepted; a reference inside another
            // definition fails with OUT_OF_SCOPE.
            var owner = tr.GetObject(reference.OwnerId, Db.OpenMode.ForRead) as Db.BlockTableRecord;
            if (owner is null || !owner.IsLayout)
                throw new DomainException("OUT_OF_SCOPE", "Select a top-level BlockReference in Model or Paper space, or a block definition.", false, null);
            // paper is true for any layout other than the given model space record; it only
            // affects the summary of the top-level node.
            paper = reference.OwnerId != modelId;
            rootReference = reference;
            // Without an occurrence path, only the root reference itself is inspected.
            string[] requested = args.OccurrencePath ?? new[] { Handle(rootId) };
            if (requested.Length == 0 || !string.Equals(Validation.NormalizeHandle(requested[0]), Handle(rootId), StringComparison.Ordinal))
                throw new DomainException("INVALID_ARGUMENT", "occurrence_path must begin at handle.", false, null);
            // The selected occurrence is reached through the actual nested references, accumulating
            // each stored transform on the way.
            Db.Entity selected = reference;
            var parentToWcs = Geo.Matrix3d.Identity;
            var path = new List<string> { Handle(rootId) };
            // Each further handle must be a direct member of the current reference's definition;
            // for example path [A, B] checks that B is owned by A's definition and leaves
            // parentToWcs equal to A's BlockTransform.
            for (int i = 1; i < requested.Length; i++)
            {
                Cancel();
                if (selected is not Db.BlockReference parentReference)
                    throw new DomainException("INVALID_ARGUMENT", "occurrence_path continues below an entity that is not a block reference.", false, null);
                var parentDefinition = (Db.BlockTableRecord)tr.GetObject(parentReference.BlockTableRecord, Db.OpenMode.ForRead);
                Db.ObjectId childId = Find(requested[i]);
                if (tr.GetObject(childId, Db.OpenMode.ForRead) is not Db.Entity child || child.OwnerId != parentDefinition.ObjectId)
                    throw new DomainException("OBJECT_NOT_FOUND", "occurrence_path names an entity that is not a direct member of the parent definition.", false, null);
                // Each parent transform is multiplied on the right, so after steps through A and B
                // it is A.BlockTransform * B.BlockTransform, mapping the deepest definition frame
                // to WCS.
                parentToWcs = parentToWcs * parentReference.BlockTransform;
                selected = child;
                path.Add(Handle(childId));
            }
            // The selected entity is top-level, in WCS, only when the path names the root alone; a
            // deeper selection is reported in its parent definition frame.
            Node(selected, path.ToArray(), parentToWcs, 0, path.Count == 1);
        }
        else
        {
            throw new DomainException("OUT_OF_SCOPE", "handle must name a block definition or a top-level BlockReference.", false, null);
        }

        // The four definition readers all receive the root ID, whether it names a definition or a
        // reference.
        var inspection = new BlockInspection(Ref(rootId, doc), nodes.ToArray(), complete, warnings.ToArray(),
            CadBlockDefinitionGeometry388.TryRead(rootId, _instance, doc, db, tr, Cancel),
            CadBlockDefinitionText391.TryRead(rootId, _instance, doc, db, tr, Cancel),
            CadBlockDefinitionMembers392.TryRead(rootId, _instance, doc, db, tr, Cancel),
            CadNestedAttributeEditor393.TryRead(rootId, _instance, doc, db, tr, Cancel));
        return CadDynamicBlockObservation.Block(inspection, rootReference!, tr, _instance, doc, Cancel);

        Db.ObjectId Find(string handle)
        {
            // Handles are parsed as hexadecimal; a parse failure, an unknown handle, and an erased
            // or invalid ID all raise the same OBJECT_NOT_FOUND.
            if (!ulong.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong value)
                || !db.TryGetObjectId(new Db.Handle((long)value), out Db.ObjectId id)
                || id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased)
                throw new DomainException("OBJECT_NOT_FOUND", "Block definition or insertion is unavailable.", false, null);
            return id;
        }

        string Handle(Db.ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());

        // Room refuses once nodes reach max_nodes; the warning is added only when complete was
        // still true, and complete then stays false.
        bool Room()
        {
            if (nodes.Count < args.MaxNodes) return true;
            if (complete) warnings.Add("max_nodes reached; the node list is incomplete.");
            complete = false;
            return false;
        }

        // Direct members of one definition, in the frame given by parentToWcs.
        void Members(Db.BlockTableRecord owner, string[] ownerPath, Geo.Matrix3d parentToWcs, int depth)
        {
            foreach (Db.ObjectId memberId in owner)
            {
                Cancel();
                // Erased members and members past the node limit are skipped, but the loop keeps
                // running, so Cancel is still checked for each member.
                if (memberId.IsErased || !Room()) continue;
                if (tr.GetObject(memberId, Db.OpenMode.ForRead) is not Db.Entity member) continue;
                Node(member, ownerPath.Append(Handle(memberId)).ToArray(), parentToWcs, depth, false);
            }
        }

        void Node(Db.Entity entity, string[] path, Geo.Matrix3d parentToWcs, int depth, bool topLevel)
        {
            // Room is checked again here because Node is also called directly for the selected
            // occurrence, outside Members.
            if (!Room()) return;
            EntitySummary summary = EntityAdapter.Summary(entity, modelId, _instance, doc, topLevel && paper);
            string frame = topLevel ? "WCS" : "parent_definition";
            // Only the exact BlockReference type is expanded; subclasses such as MInsertBlock fall
            // through to the general entity branch.
            if (entity is Db.BlockReference nested && entity.GetType() == typeof(Db.BlockReference))
            {
                var nestedDefinition = (Db.BlockTableRecord)tr.GetObject(nested.BlockTableRecord, Db.OpenMode.ForRead);
                bool external = nestedDefinition.IsFromExternalReference || nestedDefinition.IsFromOverlayReference;
                // A cycle is a nested reference to the root definition, or to the definition of
                // any reference earlier on the path; the last path element is this reference
                // itself and is excluded.
                bool cycle = nested.BlockTableRecord == rootId || path.Take(path.Length - 1).Any(h => tr.GetObject(Find(h), Db.OpenMode.ForRead) is Db.BlockReference r && r.BlockTableRecord == nested.BlockTableRecord);
                // The order of checks sets the reported expansion: external first, then cycle,
                // then depth; for example depth 2 with max_depth 2 gives depth_limit.
                bool expand = !external && !cycle && depth < args.MaxDepth;
                string expansion = external ? "external_reference" : cycle ? "cycle" : expand ? "expanded" : "depth_limit";
                // toWcs maps the nested definition frame to WCS and becomes the frame for its
                // members one level deeper.
                var toWcs = parentToWcs * nested.BlockTransform;
                var attributes = new List<AttributeInfo>();
                // Erased items and items that are not attribute references are skipped; attributes
                // use parentToWcs, the same frame as the reference itself.
                foreach (Db.ObjectId attributeId in nested.AttributeCollection)
                {
                    Cancel();
                    if (!attributeId.IsErased && tr.GetObject(attributeId, Db.OpenMode.ForRead) is Db.AttributeReference attribute)
                        attributes.Add(Attribute(attribute, attribute.IsConstant, frame, parentToWcs));
                }
                var scale = nested.ScaleFactors;
                var insert = new InsertInfo(BasicBlock(nestedDefinition, doc), Point(nested.Position), Vector(nested.Normal),
                    new[] { Number(scale.X), Number(scale.Y), Number(scale.Z) }, Number(nested.Rotation), Matrix(nested.BlockTransform),
                    Matrix(toWcs), attributes.ToArray(), nested.IsDynamicBlock, expansion, EntityAdapter.StoredProperties(nested));
                nodes.Add(new BlockNode(path, summary, Matrix(parentToWcs), null, insert, null));
                // A depth-limited reference adds a warning while complete is still true, but it
                // does not set complete to false.
                if (expand) Members(nestedDefinition, path, toWcs, depth + 1);
                else if (expansion == "depth_limit" && complete) warnings.Add("max_depth reached; deeper nested members are not listed.");
                return;
            }
            // Attribute definitions are reported with their attribute fields instead of an entity
            // detail.
            if (entity is Db.AttributeDefinition attributeDefinition)
            {
                nodes.Add(new BlockNode(path, summary, Matrix(parentToWcs), null, null, Attribute(attributeDefinition, attributeDefinition.Constant, frame, parentToWcs)));
                return;
            }
            EntityDetail? detail = null;
            // A DomainException from the detail reader marks the inspection incomplete and adds a
            // warning prefixed with the slash-joined path; the node is still added, with a null
            // detail.
            try
            {
                detail = EntityAdapter.Detail(entity, summary, cancellation);
            }
            catch (DomainException error)
            {
                complete = false;
                warnings.Add(string.Join('/', path) + ": " + error.Message);
            }
            nodes.Add(new BlockNode(path, summary, Matrix(parentToWcs), detail, null, null));
        }

        AttributeInfo Attribute(Db.DBText text, bool constant, string frame, Geo.Matrix3d toWcs)
        {
            // Only attribute references and attribute definitions reach this helper; anything that
            // is not a reference is cast to a definition.
            string tag = text is Db.AttributeReference reference ? reference.Tag : ((Db.AttributeDefinition)text).Tag;
            bool invisible = text is Db.AttributeReference r ? r.Invisible : ((Db.AttributeDefinition)text).Invisible;
            // text_format gathers the style reference and name, width factor, oblique angle,
            // alignment modes and alignment point.
            var format = new
            {
                text_style_ref = Ref(text.TextStyleId, doc),
                text_style_name = Text(((Db.TextStyleTableRecord)tr.GetObject(text.TextStyleId, Db.OpenMode.ForRead)).Name),
                width_factor = Number(text.WidthFactor),
                oblique = Number(text.Oblique),
                horizontal_mode = text.HorizontalMode.ToString(),
                vertical_mode = text.VerticalMode.ToString(),
                alignment_point = Point(text.AlignmentPoint)
            };
            return new AttributeInfo(Ref(text.ObjectId, doc), Text(tag), Text(text.TextString), Point(text.Position),
                Number(text.Height), Number(text.Rotation), invisible, constant, frame, Matrix(toWcs),
                new LayerDto(text.Layer, text.LayerId.Handle.ToString()), EntityAdapter.StoredProperties(text), format,
                NativeAttributeMText377.Read(text, id => Ref(id, doc), Cancel));
        }
    }
}
