/*
 * Reads, previews and writes native MInsertBlock rectangular arrays inside a database transaction.
 * Resolve checks an insert or set edit and, for a set, captures a snapshot of the array root, its
 * shared definition and its count/spacing parameters. It then compares a SHA-256 token of that
 * snapshot with the caller's token. Preview builds a detached MInsertBlock and checks its block
 * transform against the retained or requested placement. Apply appends that preview or updates the
 * existing array, then re-checks token, parameters and unchanged JSON. Read reports parameters,
 * token and extents, turning failures into error strings instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

/// <summary>
/// Native MInsertBlock is an attribute-free rectangular array only.
/// </summary>
internal static class CadBlockArray384
{
    /// <summary>
    /// Throws a DomainException carrying the given code when the value is false;
    /// DoesNotReturnIf(false) lets flow analysis treat the condition as true after a passing call.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message, string code = "UNSUPPORTED_BLOCK_ARRAY") { if (!value) throw new DomainException(code, message); }
    /// <summary>
    /// Null ids map to null so they serialize as JSON null; other ids become normalized handle
    /// text.
    /// </summary>
    private static string Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Compares raw JSON text, so equality depends on identical property order and number
    /// formatting from the same serialization path.
    /// </summary>
    private static bool Same(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();
    private static double[] Point(Point3d p) => [p.X, p.Y, p.Z];
    private static double[] Vector(Vector3d p) => [p.X, p.Y, p.Z];
    /// <summary>
    /// Rows and Columns go through ushort, so a stored short of -1 reads back as 65535 rather than
    /// a negative count.
    /// </summary>
    internal static NativeBlockArrayParameters384 Parameters(MInsertBlock array) => new((int)(ushort)array.Rows, (int)(ushort)array.Columns, array.RowSpacing, array.ColumnSpacing);
    private static void Set(MInsertBlock array, NativeBlockArrayParameters384 parameters)
    {
        // Validation throws before any setter runs, so rejected parameters leave the array
        // untouched.
        NativeBlockArrayValidation384.Validate(parameters);
        array.Rows = (short)parameters.Rows; array.Columns = (short)parameters.Columns;
        array.RowSpacing = parameters.RowSpacing; array.ColumnSpacing = parameters.ColumnSpacing;
    }
    private static void CheckParameters(MInsertBlock array, NativeBlockArrayParameters384 expected)
    {
        var actual = Parameters(array);
        // Counts must match exactly while spacings only need to be close within the
        // BlockMoveGeometry tolerance.
        Need(actual.Rows == expected.Rows && actual.Columns == expected.Columns && BlockMoveGeometry.Close(actual.RowSpacing, expected.RowSpacing) && BlockMoveGeometry.Close(actual.ColumnSpacing, expected.ColumnSpacing), "Native MInsert count/spacing setters did not retain the requested values.", "NATIVE_ARRAY_MISMATCH");
    }
    /// <summary>
    /// Captures identity, owner, type, fields flag, extension dictionary, XData and persistent
    /// reactor ids. Reactor ids and XData are charged to a 237568-byte budget as they are read, and
    /// the finished element is checked against the same limit.
    /// </summary>
    private static JsonElement Metadata(DBObject root, Transaction tr, Action cancel)
    {
        cancel();
        // Both the XData buffer and the reactor id collection are disposed when the method
        // returns.
        using var data = root.XData; using var reactors = root.GetPersistentReactorIds();
        var budget = new SerializedCapacity357(237568L, cancel); var ids = new List<string>();
        foreach (ObjectId id in reactors) { cancel(); var text = Id(id); budget.Add(text); ids.Add(text); }
        var result = Wire.Element(new { object_id = Id(root.ObjectId), owner_id = Id(root.OwnerId), type_name = root.GetType().FullName, has_fields = root.HasFields, extension_dictionary_id = Id(root.ExtensionDictionary), extension_data = data == null ? null : NativeOwnedMetadata.Buffer(data, cancel, budget.Add, "buffer"), persistent_reactor_ids = ids.ToArray(), native_metadata = NativeOwnedMetadata.Capture(root, tr, cancel) });
        SerializedCapacity357.Check(result, 237568L, cancel); return result;
    }
    /// <summary>
    /// Serializes the shared block definition and every live member entity so that before/after
    /// results can be compared as raw JSON to detect any definition change.
    /// </summary>
    private static JsonElement Source(CadBlockWriter.Resolved definition, Transaction tr, Action cancel)
    {
        definition.Graph?.Verify(tr, cancel);
        var budget = new SerializedCapacity357(237568L, cancel); var block = (BlockTableRecord)tr.GetObject(definition.Definition, OpenMode.ForRead);
        var members = new List<object>();
        foreach (ObjectId id in block)
        {
            // Erased members are skipped so they never contribute to the snapshot or its token.
            cancel(); if (id.IsErased || id.IsEffectivelyErased) continue;
            // Any live member that is not an Entity rejects the whole definition.
            Need(tr.GetObject(id, OpenMode.ForRead) is Entity, "Shared array definition has an unavailable entity.");
            var entity =(Entity)tr.GetObject(id, OpenMode.ForRead);
            var value = new { metadata = Metadata(entity, tr, cancel), source = CadBlockMover.PreservedProperties(entity), detail = EntityAdapter.Detail(entity, EntityAdapter.Summary(entity, ObjectId.Null, Guid.Empty.ToString(), Guid.Empty.ToString(), false), default, false, true, true) };
            budget.Add(value); members.Add(value);
        }
        var result = Wire.Element(new { block_metadata = Metadata(block, tr, cancel), name = block.Name, origin = Point(block.Origin), units = (int)block.Units, block_scaling = (int)block.BlockScaling, explodable = block.Explodable, entities = members.ToArray(),
            blocks = definition.Graph?.States.Select(s => new { id = Id(s.Id), value = s.Value }).ToArray() });
        SerializedCapacity357.Check(result, 237568L, cancel); return result;
    }
    /// <summary>
    /// Enforces every precondition for editing: exact MInsertBlock type (not a subclass), same
    /// native database, a live id owned by the requested space, a Millimeters drawing, no fields,
    /// reactors, annotative or dynamic state, no attributes, and valid current parameters.
    /// </summary>
    private static void RootScope(MInsertBlock array, Database db, Transaction tr, ObjectId space, Action cancel)
    {
        cancel();
        // Comparing UnmanagedObject checks that both wrappers refer to the same native database.
        Need(array.GetType() == typeof(MInsertBlock) && array.Database != null && array.Database.UnmanagedObject == db.UnmanagedObject &&
            !array.ObjectId.IsNull && array.ObjectId.IsValid && !array.ObjectId.IsErased && !array.ObjectId.IsEffectivelyErased && array.OwnerId == space,
            "Select an exact live local top-level native MInsertBlock in the requested space.");
        CadBlockSpace.RequireSpace(db, tr, space);
        Need(db.Insunits == UnitsValue.Millimeters, "Native array size editing requires a Millimeters drawing; no implicit scaling is performed.", "UNSUPPORTED_UNITS");
        Need(!array.HasFields && !CadDrawingGroups431.HasNonOrganizationalReactors(array, tr, cancel) && array.Annotative != AnnotativeStates.True && !array.IsDynamicBlock, "Associated, Field-bearing, annotative or dynamic array roots require their owning route.");
        Need(!array.AttributeCollection.Cast<ObjectId>().Any(), "This native block-array adapter retains attribute-free occurrences; per-instance attribute semantics are outside this scope.");
        CadBlockMover.CheckRoot(array);
        NativeBlockArrayValidation384.Validate(Parameters(array));
    }
    /// <summary>
    /// Rows, columns and spacings are left out here, so a count/spacing-only edit should leave this
    /// element unchanged; Apply relies on that.
    /// </summary>
    private static JsonElement Root(MInsertBlock array, Transaction tr, Action cancel) => Wire.Element(new { metadata = Metadata(array, tr, cancel), block_id = Id(array.BlockTableRecord), position = Point(array.Position), rotation = array.Rotation, scale = new[] { array.ScaleFactors.X, array.ScaleFactors.Y, array.ScaleFactors.Z }, normal = Vector(array.Normal), preserved = CadBlockMover.PreservedProperties(array) });
    internal sealed record Snapshot(JsonElement Root, JsonElement Definition, NativeBlockArrayParameters384 Parameters);
    /// <summary>
    /// Hex SHA-256 of the snapshot serialized with Wire.Json gives a 64-character token; any change
    /// to root, definition or parameters changes it.
    /// </summary>
    private static string Token(Snapshot value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));
    private static CadBlockWriter.Resolved Definition(MInsertBlock array, Database db, Transaction tr, ObjectId space, Func<ObjectId, LayerWriteState> layer, Action cancel)
    {
        var selected = CadBlockMover.Resolve(array, db, tr, space, cancel);
        // Arrays whose resolved block carries attributes are rejected rather than given
        // per-occurrence attribute copies.
        Need(selected.Attributes.Length == 0, "Native arrays retain their existing attribute-free shared definitions; per-occurrence attribute copies are not fabricated.");
        return selected.Definition;
    }
    internal sealed record Resolved(StructureEdit Edit, ObjectId Target, CadBlockWriter.Resolved Definition, Snapshot Before, JsonElement Source);
    internal static Resolved Resolve(StructureEdit edit, Database db, Transaction tr, ObjectId space, Func<ObjectId, LayerWriteState> layer, Action cancel)
    {
        // An insert has no existing target, so the result carries a null Target and null Before
        // snapshot, and only the source definition is captured.
        if (edit is InsertBlockArray384 insert)
        {
            NativeBlockArrayValidation384.Validate(insert.Parameters);
            // The definition is resolved through the ordinary block insert path with an empty
            // ordinal attribute map, then rejected if it defines attributes.
            var definition = CadBlockWriter.Resolve(new InsertBlockEdit(insert.DefinitionHandle, insert.Position, insert.Layer, insert.Rotation, insert.Scale, new(StringComparer.Ordinal)), db, tr, space, layer, cancel);
            Need(definition.AttributeIds.Length == 0, "Native array insertion requires an attribute-free supported static definition.", "UNSUPPORTED_BLOCK_ARRAY");
            return new(insert, ObjectId.Null, definition, null, Source(definition, tr, cancel));
        }
        var set = (SetBlockArray384)edit;
        var id = CadStructureWriter.Find(db, set.Handle);
        Need(tr.GetObject(id, OpenMode.ForRead) is MInsertBlock, "The selected handle is not a native MInsertBlock.");
        var array = (MInsertBlock)tr.GetObject(id, OpenMode.ForRead); RootScope(array, db, tr, space, cancel);
        var definition2 = Definition(array, db, tr, space, layer, cancel); var source = Source(definition2, tr, cancel);
        var before = new Snapshot(Root(array, tr, cancel), source, Parameters(array));
        // The whole snapshot must fit the same 237568-byte limit as its parts.
        SerializedCapacity357.Check(before, 237568L, cancel);
        // A token that differs from the caller's means the array or its definition changed after
        // it was inspected.
        Need(Token(before) == set.ArrayToken, "Array or shared definition changed since the read; refresh inspect_objects.", "STALE_ARRAY_TOKEN");
        // Checks the parameters the set would produce, without writing them yet.
        NativeBlockArrayValidation384.Validate(set.Properties.Apply(before.Parameters));
        return new(set, id, definition2, before, source);
    }
    internal static MInsertBlock Preview(Resolved selected, Transaction tr, List<DBObject> owned, Action cancel)
    {
        cancel();
        var place = selected.Definition.Placement;
        var parameters = selected.Edit is InsertBlockArray384 insert ? insert.Parameters : ((SetBlockArray384)selected.Edit).Properties.Apply(selected.Before.Parameters);
        // The constructor takes columns before rows and column spacing before row spacing; the
        // position's Z is forced to 0.
        var preview = new MInsertBlock(new Point3d(place.Position.X, place.Position.Y, 0), selected.Definition.Definition, (short)parameters.Columns, (short)parameters.Rows, parameters.ColumnSpacing, parameters.RowSpacing);
        // Added to the owned list before any check that can throw, so the caller's list holds the
        // detached object either way.
        owned.Add(preview);
        Need(preview.ObjectId.IsNull, "Native array preview must be detached.", "API_EXCEPTION");
        Matrix3d expected;
        if (selected.Edit is SetBlockArray384)
        {
            var current = (MInsertBlock)tr.GetObject(selected.Target, OpenMode.ForRead);
            // Display properties are copied first, then placement. Parameters are reapplied
            // afterwards, and the current block transform becomes the expected one.
            preview.SetPropertiesFrom(current);
            preview.Normal = current.Normal; preview.Position = current.Position; preview.Rotation = current.Rotation; preview.ScaleFactors = current.ScaleFactors;
            Set(preview, parameters);
            expected = current.BlockTransform;
        }
        else
        {
            // A new array uses the Z axis normal, the requested rotation and uniform scale, and
            // ByLayer color (256), linetype and lineweight on the insertion layer.
            preview.Normal = Vector3d.ZAxis; preview.Rotation = place.Rotation;
            preview.ScaleFactors = new Scale3d(place.Scale); preview.LayerId = selected.Definition.InsertionLayer;
            preview.ColorIndex = 256; preview.LinetypeId = selected.Definition.ByLayerLinetype; preview.LineWeight = LineWeight.ByLayer;
            expected = new Matrix3d(place.Matrix());
        }
        CheckParameters(preview, parameters); cancel();
        var actual = preview.BlockTransform;
        // Each of the 16 transform entries must match within tolerance, or the preview is
        // rejected.
        for (var i=0;i<4;i++) for (var j=0;j<4;j++) Need(BlockMoveGeometry.Close(actual[i, j], expected[i, j]), "Native array placement differs from the retained or requested block placement.", "NATIVE_ARRAY_MISMATCH");
        return preview;
    }
    /// <summary>
    /// Describes the change without touching the database, using fixed handle text; Apply reports
    /// the real handle.
    /// </summary>
    internal static StructureChange Project(StructureWriteArguments args, int index, Resolved selected) => new(index, selected.Edit.Operation,new EntityRef(args.BridgeId,args.DocumentId,"FFFFFFFFFFFFFFFF"),"block_array",selected.Definition.Name,selected.Edit is InsertBlockArray384);
    internal static StructureChange Apply(StructureWriteArguments args, int index, Resolved selected, MInsertBlock preview, Database db, Transaction tr, WriteJob job)
    {
        job.CheckCancellation();
        // Fails if the write space no longer resolves to the model record chosen during Resolve.
        Need(CadBlockSpace.RequireWriteSpace(db, tr, args.EffectiveTargetSpace, job.CheckCancellation) == selected.Definition.Model, "Native array target space changed before apply.", "OUT_OF_SCOPE");
        ObjectId id; MInsertBlock array;
        if (selected.Edit is InsertBlockArray384 insert)
        {
            array = preview; var record = (BlockTableRecord)tr.GetObject(selected.Definition.Model, OpenMode.ForWrite);
            // The checked preview itself becomes the database object, so it must be appended and
            // then registered with the transaction.
            id = record.AppendEntity(array); tr.AddNewlyCreatedDBObject(array, true);
            Need(array.ObjectId == id && array.OwnerId == selected.Definition.Model && array.BlockTableRecord == selected.Definition.Definition, "Native array insertion changed its identity, owner or shared definition.", "NATIVE_ARRAY_MISMATCH");
            CheckParameters(array, insert.Parameters);
        }
        else
        {
            var set = (SetBlockArray384)selected.Edit; id = selected.Target; array = (MInsertBlock)tr.GetObject(id, OpenMode.ForWrite);
            RootScope(array, db, tr, selected.Definition.Model, job.CheckCancellation);
            // The token is recomputed under the write open to catch changes made between Resolve
            // and Apply.
            Need(Token(new(Root(array, tr, job.CheckCancellation), Source(selected.Definition, tr, job.CheckCancellation), Parameters(array))) == set.ArrayToken, "Native array changed before its requested setters.", "STALE_ARRAY_TOKEN");
            var parameters = set.Properties.Apply(selected.Before.Parameters); Set(array, parameters); CheckParameters(array, parameters);
            // After the setters the root JSON must equal the Before root, proving that only count
            // and spacing changed.
            Need(Same(selected.Before.Root, Root(array, tr, job.CheckCancellation)), "Native array edit changed unrequested placement, identity, display or owned data.", "NATIVE_ARRAY_MISMATCH");
        }
        // Runs for both branches: the shared definition's JSON must be unchanged by the write.
        Need(Same(selected.Source, Source(selected.Definition, tr, job.CheckCancellation)), "Native array write changed the retained shared definition or source members.", "BLOCK_DEFINITION_CHANGED");
        return new(index,selected.Edit.Operation,new(args.BridgeId,args.DocumentId,Id(id)),"block_array",selected.Definition.Name,selected.Edit is InsertBlockArray384);
    }
    internal static object Read(MInsertBlock array, EntityRef context, Transaction tr, Action cancel)
    {
        cancel(); var parameters = Parameters(array); string token=null, ptError=null; object extents=null; string extErr=null;
        // R sits outside the try blocks, so an unavailable owner or definition id throws out of
        // Read instead of becoming an error string.
        EntityRef R(ObjectId id){Need(!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased,"Native array owner/definition identity is unavailable.","OBJECT_READ_FAILED");return new(context.bridge_instance_id,context.document_id,Id(id));}
        // The token is set only when every scope, definition and capacity check passes; otherwise
        // the domain code and message, or the native error status, go into pt_error.
        try { var db=array.Database;Need(db!=null,"Native array has no current database.");RootScope(array,db,tr,array.OwnerId,cancel);var definition=Definition(array,db,tr,array.OwnerId,id=>{var l=(LayerTableRecord)tr.GetObject(id,OpenMode.ForRead);return new LayerWriteState(l.Name,id==db.Clayer,l.IsDependent,l.IsOff,l.IsFrozen,l.IsLocked);},cancel);var before=new Snapshot(Root(array,tr,cancel),Source(definition,tr,cancel),parameters);SerializedCapacity357.Check(before,237568L,cancel);token=Token(before);}
        catch(DomainException e){cancel();ptError=e.Error.code+": "+e.Message;}catch(Teigha.Runtime.Exception e){cancel();ptError="NATIVE_ARRAY_EDITING_UNAVAILABLE: "+e.ErrorStatus.ToString();}
        // Extents are read independently, so a token failure does not suppress bounds, and
        // non-finite coordinates are rejected.
        try { cancel(); var box = CadMInsertBounds407.Read(array, cancel);
            Need(Point(box.MinPoint).Concat(Point(box.MaxPoint)).All(double.IsFinite),"Native array bounds are nonfinite.","OBJECT_READ_FAILED");
            extents=new{min=Point(box.MinPoint),max=Point(box.MaxPoint)};} catch(Teigha.Runtime.Exception e){cancel();extErr="NATIVE_ARRAY_BOUNDS_UNAVAILABLE: "+e.ErrorStatus.ToString();}catch(DomainException e){cancel();extErr=e.Error.code+": "+e.Message;}
        // instance_count is widened to long: 65535 rows times 65535 columns is 4294836225, beyond
        // the int range. The extents contract label is null whenever no extents were read.
        var result = new { kind="native_minsert_parameters", array_type="MInsertBlock", owner_id=R(array.OwnerId), block_id=R(array.BlockTableRecord), position=Point(array.Position), rotation=array.Rotation, scale=new[]{array.ScaleFactors.X,array.ScaleFactors.Y,array.ScaleFactors.Z}, normal=Vector(array.Normal), rows=parameters.Rows, columns=parameters.Columns, row_spacing=parameters.RowSpacing, column_spacing=parameters.ColumnSpacing, instance_count=(long)parameters.Rows*parameters.Columns, array_token=token, pt_error=ptError, instance_extents=extents, instance_extents_contract=extents==null?null:"conservative_minsert_spacing_envelope", extents_error=extErr };
        cancel(); return result;
    }
}
