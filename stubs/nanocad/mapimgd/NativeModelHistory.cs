// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// The work behind the stand-in of the project's native model-history module
// (stubs/nanocad/nCad/native/NativeModelHistory421.c): nCad.exe loads that module at start and hands it
// these functions (Bind); each looks its ids up among the stand-in's documents and reads or changes the
// stand-in's own objects. Strings are UTF-16, results HRESULT-style (0 ok, negative a failure).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.DocumentVariables;
using Tdb = Teigha.DatabaseServices;

namespace Multicad.Mc3D
{
    public static unsafe partial class NativeModelHistoryHost
    {
        const int Ok = 0, InvalidArg = unchecked((int)0x80070057), Fail = unchecked((int)0x80004005), NotFound = unchecked((int)0x80070490);

        /// <summary>Hands the module its functions in the order of its table (NativeModelHistory421.c).</summary>
        public static void Bind(nint library)
        {
            var bind = (delegate* unmanaged[Cdecl]<nint*, int, int>)NativeLibrary.GetExport(library, "NanoCADStandIn_Bind");
            var table = new nint[]
            {
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, int*, int>)&TargetedRebuild,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, int, int>)&SetHoleExtent,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, double, int>)&ApplyMeasuredThroughDepth,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, char*, uint*, int*, int>)&ReadHoleControlState,
                (nint)(delegate* unmanaged[Cdecl]<uint>)&AbiVersion,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, int, char*, int, double*, int>)&ReadShellThickness,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, int*, char*, int, double*, char*, int, double*, int>)&ReadHolePlacement,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, int, char*, int, double*, int*, long*, int*, int*, int>)&ReadPatternDirection,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, char*, char*, char*, int, double*, int*, long*, int*, int*, int*, int*, int*, int>)&ReadSketchFrameReferences,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, char*, char*, int*, int*, int*, int*, int*, int>)&ReassignPreservingFrame,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, char*, char*, int*, int*, int*, int*, int>)&ReassignUsingTargetFrame,
                (nint)(delegate* unmanaged[Cdecl]<uint>)&AbiVersion,
                (nint)(delegate* unmanaged[Cdecl]<char*, ulong, uint*, int>)&ReadBodyTransparency,
                (nint)(delegate* unmanaged[Cdecl]<char*, ulong, uint, int>)&RestoreBodyTransparency,
                (nint)(delegate* unmanaged[Cdecl]<uint>)&AbiVersion,
                (nint)(delegate* unmanaged[Cdecl]<nint, ulong, ulong, delegate* unmanaged[Cdecl]<nint, int>, nint, Report*, int>)&SolidReplacement,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, ulong, char*, char*, char*, int, int*, int>)&ReadOwnedAlienDataAssociation,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, ulong, char*, char*, int, double*, int*, int>)&ReadDrawingViewLocalCutData,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, char*, ulong, char*, char*, char*, int, double*, int*, int>)&ReadOwnedDrawingViewLocalCutData,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, int, double*, double*, long*, int>)&ReadProjectedDimensionAnchors,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, int, double*, double*, long*, int>)&ReadProjectedDiameterAnchors,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, int, double*, double*, double*, long*, int>)&ReadProjectedCircularArcAnchors,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, int*, int*, int*, double*, long*, double*, int*, char*, int, int*, int>)&ReadProjectedDimensionAssociation,
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, int, long*, int>)&ReadOriginalProjectionMarker,
            };
            fixed (nint* t = table) bind(t, table.Length);
        }

        static string S(char* text) => text == null ? null : new string(text);
        static McObjectId Id(char* text) => Guid.TryParseExact(S(text) ?? "", "B", out var g) ? new McObjectId(g) : McObjectId.Null;
        /// <summary>The part named by its id text, when it belongs to the document named by its id text.</summary>
        static Mc3dSolid Part(char* document, char* body) => Part(document, body, Id(body).GetObject() as Mc3dSolid);
        /// <summary>A history item of the part, by its id text.</summary>
        static T Item<T>(Mc3dSolid part, char* feature) where T : HistoryItem
        { var item = Id(feature).GetObject() as T; return part != null && item != null && item.HostSolidID == part.ID && part.items.Contains(item.ID) ? item : null; }
        /// <summary>Writes text into a UTF-16 buffer of the given capacity (terminated); false when it does not fit.</summary>
        static bool Put(char* buffer, int capacity, string text)
        {
            if (buffer == null || capacity <= text.Length) return false;
            for (int i = 0; i < text.Length; i++) buffer[i] = text[i]; buffer[text.Length] = '\0'; return true;
        }

        /// <summary>The feature named by its id text, in a part of the document named by its id text.</summary>
        static T Feature<T>(char* document, char* feature) where T : HistoryItem
        { var item = Id(feature).GetObject() as T; return item?.Solid is { } part && Part(document, (char*)0, part) != null ? item : null; }
        static Mc3dSolid Part(char* document, char* body, Mc3dSolid known)
        { var doc = Id(document); return known != null && !doc.IsNull && (known.DocumentID == doc || known.Document?.TopDoc.ID == doc) ? known : null; }
        /// <summary>The live driving variable bound to a value of an item, or null.</summary>
        static DocumentVariable Driver(HistoryItem item, string property) => McIdTable.Entries.Values.Select(e => e.Object).OfType<DocumentVariable>()
            .FirstOrDefault(v => !v.Erased && v.Host == item.ID && v.HostProperty == property);
        static string Text(DocumentVariable v) => v?.ID.ToString() ?? "";

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static uint AbiVersion() => 1;

        /// <summary>Targeted rebuild: the part's body is evaluated again from its history.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int TargetedRebuild(char* document, char* body, int* accepted)
        {
            *accepted = 0;
            var part = Part(document, body); if (part == null) return InvalidArg;
            try { *accepted = part.RebuildPart() ? 1 : 0; return Ok; } catch { return Fail; }
        }

        /// <summary>Hole extent: through all (1) or blind to its depth (0).</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int SetHoleExtent(char* document, char* body, char* feature, int through)
        {
            try
            {
                var hole = Item<HoleFeature>(Part(document, body), feature); if (hole == null || through is not (0 or 1)) return InvalidArg;
                hole.IsFullDepth = through == 1; hole.Changed(); return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>A through-all hole keeps its extent and stores the measured depth of its bore.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ApplyMeasuredThroughDepth(char* document, char* body, char* feature, double depth)
        {
            try
            {
                var hole = Item<HoleFeature>(Part(document, body), feature); if (hole == null || !hole.IsFullDepth || !double.IsFinite(depth) || depth <= 0) return InvalidArg;
                hole.Depth = depth; hole.Changed(); return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>
        /// The value category of a variable that drives a value of the hole (0 length, 1 angle, 3 count) and the
        /// hole's extent (0 blind, 1 through all).
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadHoleControlState(char* document, char* body, char* feature, char* variable, uint* category, int* extent)
        {
            *category = 0; *extent = 0;
            try
            {
                var hole = Item<HoleFeature>(Part(document, body), feature); var v = Id(variable).GetObject() as DocumentVariable;
                if (hole == null || v == null || v.Erased || v.Host != hole.ID || v.HostProperty == null) return NotFound;
                var type = hole.GetType().GetProperty(v.HostProperty)?.PropertyType; if (type == null) return NotFound;
                *category = v.Angular ? 1u : type == typeof(int) ? 3u : 0u; *extent = hole.IsFullDepth ? 1 : 0; return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>Shell thickness: slot 0 the thickness, slot 1 the second thickness, with the variable that drives it.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadShellThickness(char* document, char* feature, int channel, char* variable, int capacity, double* value)
        {
            *value = double.NaN; Put(variable, capacity, "");
            try
            {
                var shell = Feature<ThicknessFeature>(document, feature); if (shell == null || channel is not (0 or 1)) return InvalidArg;
                var property = channel == 0 ? "Distance" : "Distance2";
                if (!Put(variable, capacity, Text(Driver(shell, property)))) return InvalidArg;
                *value = channel == 0 ? shell.Distance : shell.Distance2; return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>Hole placement: its definition code and its two offsets with the variables that drive them.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadHolePlacement(char* document, char* feature, int* definition, char* first, int firstCapacity, double* firstValue, char* second, int secondCapacity, double* secondValue)
        {
            *definition = 0; *firstValue = *secondValue = double.NaN; Put(first, firstCapacity, ""); Put(second, secondCapacity, "");
            try
            {
                var hole = Feature<HoleFeature>(document, feature); var placement = hole?.placement; if (placement == null) return InvalidArg;
                *definition = placement.DefType switch
                {
                    IppDefinitionType.TwoEdges => 1, IppDefinitionType.TwoVertices => 2, IppDefinitionType.Concentric => 3, IppDefinitionType.Radial => 4,
                    IppDefinitionType.FixedAxis or IppDefinitionType.FixedCoordinate => 5, _ => 0,
                };
                if (!Put(first, firstCapacity, Text(Driver(hole, "Param1"))) || !Put(second, secondCapacity, Text(Driver(hole, "Param2")))) return InvalidArg;
                *firstValue = placement.Param1; *secondValue = placement.Param2; return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>
        /// A pattern direction: the object it is taken from (a rectangular pattern's X or Y direction, a circular
        /// pattern's axis) with its parameter, marker and data; the stand-in's patterns space by step (51), unreversed.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadPatternDirection(char* document, char* body, char* feature, int dimension, char* source, int capacity, double* parameter, int* marker, long* data, int* mode, int* reversed)
        {
            *parameter = double.NaN; *marker = 0; *data = 0; *mode = 0; *reversed = 0; Put(source, capacity, "");
            try
            {
                var pattern = Item<ArrayFeature>(Part(document, body), feature); if (pattern == null) return InvalidArg;
                var direction = pattern is CircularPatternFeature ? (dimension == 0 ? pattern.Path : null) : dimension is 0 or 1 && dimension < pattern.definition.Count ? pattern.definition[dimension] : null;
                if (direction == null || direction.IsNull) return NotFound;
                if (!Put(source, capacity, direction.ID.ToString())) return InvalidArg;
                *parameter = direction.Param; *marker = direction.GSMarker; *data = direction.Data; *mode = 51; return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>The open drawing saved at the path (full path, any case).</summary>
        static Tdb.Database Drawing(char* path)
        {
            var text = S(path); if (string.IsNullOrEmpty(text)) return null;
            return McDocument.Tops.Select(d => d.Database).FirstOrDefault(db => !string.IsNullOrEmpty(db.Filename) && string.Equals(System.IO.Path.GetFullPath(db.Filename), text, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>Raw transparency: the method in the high byte, the alpha in the low byte.</summary>
        static uint Raw(Teigha.Colors.Transparency t) => ((uint)t.TransparencyMethod << 24) | t.Alpha;

        /// <summary>The raw transparency of the drawing's top-level solid with the handle.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadBodyTransparency(char* path, ulong handle, uint* raw)
        {
            *raw = 0;
            try
            {
                var db = Drawing(path); var id = db == null ? Tdb.ObjectId.Null : HostLink.FindHandle(db, (long)handle);
                if (HostLink.Open(id) is not Tdb.Solid3d solid) return NotFound;
                *raw = Raw(solid.Transparency); return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>Sets the raw transparency on the drawing's top-level solid with the handle.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int RestoreBodyTransparency(char* path, ulong handle, uint raw)
        {
            try
            {
                var db = Drawing(path); var id = db == null ? Tdb.ObjectId.Null : HostLink.FindHandle(db, (long)handle);
                var method = (Teigha.Colors.TransparencyMethod)(raw >> 24);
                if (HostLink.Open(id) is not Tdb.Solid3d || method is not (Teigha.Colors.TransparencyMethod.ByLayer or Teigha.Colors.TransparencyMethod.ByBlock or Teigha.Colors.TransparencyMethod.ByAlpha)) return InvalidArg;
                using var tr = db.TransactionManager.StartTransaction();
                ((Tdb.Solid3d)tr.GetObject(id, Tdb.OpenMode.ForWrite)).Transparency = method == Teigha.Colors.TransparencyMethod.ByAlpha ? new Teigha.Colors.Transparency((byte)(raw & 0xFF)) : new Teigha.Colors.Transparency(method);
                tr.Commit(); return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>The report of a solid replacement, field for field as the bridge reads it (200 bytes).</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        struct Report
        {
            public uint Size, Version, Phase, FailurePhase, ContextChecked, NativeTransactionCount, CloneCreated, CloneQuarantined, BeginWriteCalled, BeginWriteReturned,
                HandoverStarted, HandoverReturned, CleanupEntered, CleanupReturned, CleanupSucceeded, PostHandoverObserved;
            public int SourceOpenStatus, TargetOpenStatus, PropertiesStatus, BeginWriteStatus, HandoverStatus, OperationStatus, DonorCleanupStatus, TargetCleanupStatus, SourceCleanupStatus;
            public uint DonorCleanupKind, TargetCleanupKind, SourceCleanupKind, DonorCleanupCompleted, TargetCleanupCompleted, SourceCleanupCompleted;
            public ulong TargetInput, SourceInput, ModelOwner, TargetCurrentId, TargetCurrentOwner, DonorCurrentId, DonorCurrentOwner, SourceCurrentId, SourceCurrentOwner;
        }

        /// <summary>
        /// Replaces the target solid's body by a clone of the source's: the clone (the donor) is handed over to the
        /// target's identity, the source stays. The caller's callback runs just before the hand-over; the report
        /// tells each step (phase 12 when all ran) and the identities and owners observed afterwards.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int SolidReplacement(nint database, ulong target, ulong source, delegate* unmanaged[Cdecl]<nint, int> beginWrite, nint state, Report* report)
        {
            if (report == null || report->Size != (uint)sizeof(Report)) return InvalidArg;
            var r = report; r->Version = 1; r->TargetInput = target; r->SourceInput = source;
            int Failed(uint phase, int status) { r->FailurePhase = phase; r->OperationStatus = status; return status; }
            try
            {
                var db = McDocument.Tops.Select(d => d.Database).FirstOrDefault(d => ((Teigha.Runtime.DisposableWrapper)d).UnmanagedObject == database);
                if (db == null || target == 0 || source == 0 || target == source) return Failed(1, InvalidArg);
                var model = HostLink.ModelSpaceId(db); r->ModelOwner = (ulong)model.Handle.Value;
                Tdb.ObjectId targetId = HostLink.FindHandle(db, (long)target), sourceId = HostLink.FindHandle(db, (long)source);
                var before = HostLink.Open(targetId) as Tdb.Solid3d; var from = HostLink.Open(sourceId) as Tdb.Solid3d;
                r->TargetOpenStatus = before == null ? NotFound : Ok; r->SourceOpenStatus = from == null ? NotFound : Ok;
                if (before == null || from == null || before.OwnerId != model || from.OwnerId != model || from.body == null) return Failed(2, NotFound);
                r->ContextChecked = 1; r->Phase = 3;
                var clone = from.body.Copy(); r->CloneCreated = 1; r->PropertiesStatus = Ok; r->Phase = 5;
                r->BeginWriteCalled = 1; var status = beginWrite(state); r->BeginWriteReturned = 1; r->BeginWriteStatus = status; r->Phase = 7;
                if (status != 0) { r->CloneQuarantined = 1; return Failed(7, status); }
                r->HandoverStarted = 1; r->Phase = 8;
                using (var tr = db.TransactionManager.StartTransaction()) { ((Tdb.Solid3d)tr.GetObject(targetId, Tdb.OpenMode.ForWrite)).body = clone; tr.Commit(); }
                r->HandoverReturned = 1; r->HandoverStatus = 0x29; r->Phase = 9;
                // after the hand-over the donor holds the target's identity; the former target object is no more
                var donor = HostLink.Open(targetId) as Tdb.Solid3d; var kept = HostLink.Open(sourceId) as Tdb.Solid3d;
                r->PostHandoverObserved = 1; r->Phase = 10;
                r->DonorCurrentId = donor?.body == clone ? target : 0; r->DonorCurrentOwner = donor == null ? 0 : (ulong)donor.OwnerId.Handle.Value;
                r->SourceCurrentId = kept == null ? 0 : source; r->SourceCurrentOwner = kept == null ? 0 : (ulong)kept.OwnerId.Handle.Value;
                r->TargetCurrentId = 0; r->TargetCurrentOwner = 0;
                // cleanup: the donor and the source are closed (kind 2), the former target is deleted (kind 1, nothing left to close)
                r->CleanupEntered = 1; r->DonorCleanupKind = 2; r->SourceCleanupKind = 2; r->TargetCleanupKind = 1;
                r->DonorCleanupStatus = Ok; r->SourceCleanupStatus = Ok; r->TargetCleanupStatus = int.MinValue;
                r->DonorCleanupCompleted = r->SourceCleanupCompleted = r->TargetCleanupCompleted = 1;
                r->CleanupReturned = 1; r->CleanupSucceeded = 1; r->Phase = 12; r->OperationStatus = Ok; return Ok;
            }
            catch { return Failed(r->Phase, Fail); }
        }

        /// <summary>
        /// A part sketch's frame references: its origin and axis references (the third is not kept by the
        /// stand-in, so it reads empty), each with parameter, marker and data, and how the axis is taken.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadSketchFrameReferences(char* document, char* body, char* sketch, char* point, char* axis, char* axis2, int capacity,
            double* parameters, int* markers, long* data, int* empty, int* complexPresent, int* axisIsX, int* invertAxis, int* unsupportedIndex)
        {
            *axisIsX = *invertAxis = 0; *unsupportedIndex = -1; var names = new[] { (nint)point, (nint)axis, (nint)axis2 };
            for (int i = 0; i < 3; i++) { parameters[i] = double.NaN; markers[i] = 0; data[i] = 0; empty[i] = 1; complexPresent[i] = 0; Put((char*)names[i], capacity, ""); }
            try
            {
                var item = Item<PlanarSketch>(Part(document, body), sketch); if (item == null) return InvalidArg;
                for (int i = 0; i < 3; i++)
                {
                    var reference = i < item.definition.Count ? item.definition[i] : null; if (reference == null || reference.IsNull) continue;
                    if (!Put((char*)names[i], capacity, reference.ID.ToString())) { *unsupportedIndex = i; return InvalidArg; }
                    empty[i] = 0; parameters[i] = reference.Param; markers[i] = reference.GSMarker; data[i] = reference.Data;
                }
                *axisIsX = item.frameAxisIsX ? 1 : 0; *invertAxis = item.frameReverse ? 1 : 0; return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>The sketch of the part, on the expected support, and the target support's plane; phase 0 when they are not.</summary>
        static (PlanarSketch Sketch, Plane3dLike Target) Support(char* document, char* body, char* sketch, char* expected, char* target)
        {
            var item = Item<PlanarSketch>(Part(document, body), sketch); var support = Id(target);
            if (item == null || support.IsNull || item.PlanarEntityID != Id(expected)) return default;
            var plane = Service.GetFEVGeometry(support)?.Plane ?? (support.GetObject() as HistoryItem)?.Plane; return plane == null ? default : (item, new Plane3dLike(plane, support));
        }
        readonly record struct Plane3dLike(Multicad.Geometry.Plane3d Plane, McObjectId Id);
        static bool Same(Multicad.Geometry.Plane3d a, Multicad.Geometry.Plane3d b) => a.Origin.DistanceTo(b.Origin) < 1e-9 && (a.DirU - b.DirU).Length < 1e-9 && (a.DirV - b.DirV).Length < 1e-9;

        /// <summary>
        /// Moves a part sketch from its (lost) support to the target support keeping its frame where it is, then
        /// updates the sketch and the model; phase 7 when the kept frame is read back unchanged on the new support,
        /// phases 8 to 11 around the two updates, phase 12 when the sketch is still on the new support afterwards.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReassignPreservingFrame(char* document, char* body, char* sketch, char* expected, char* target, int* phase, int* supportResult, int* frameResult, int* sketchUpdateResult, int* updateAllResult)
        {
            *phase = 0; *supportResult = *frameResult = *sketchUpdateResult = *updateAllResult = Fail;
            try
            {
                var (item, support) = Support(document, body, sketch, expected, target); if (item == null) return InvalidArg;
                var plane = item.Plane; var frame = new Multicad.Geometry.Plane3d(plane.Origin, plane.DirU, plane.DirV); *phase = 1;
                *phase = 2; item.PlanarEntityID = support.Id; *supportResult = item.PlanarEntityID == support.Id ? Ok : Fail; *phase = 3;
                if (*supportResult != Ok) return Fail;
                *phase = 4; item.Plane = frame; *frameResult = Ok; *phase = 5;
                *phase = 6; if (!Same(item.Plane, frame) || item.PlanarEntityID != support.Id) return Fail; *phase = 7;
                *phase = 8; item.Changed(); *sketchUpdateResult = Ok; *phase = 9;
                *phase = 10; McObjectManager.UpdateAll(); *updateAllResult = Ok; *phase = 11;
                if (item.PlanarEntityID != support.Id) return Fail; *phase = 12; return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>Moves a part sketch onto the target support taking the target's frame (its former frame references are dropped), then updates.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReassignUsingTargetFrame(char* document, char* body, char* sketch, char* expected, char* target, int* phase, int* supportResult, int* sketchUpdateResult, int* updateAllResult)
        {
            *phase = 0; *supportResult = *sketchUpdateResult = *updateAllResult = Fail;
            try
            {
                var (item, support) = Support(document, body, sketch, expected, target); if (item == null) return InvalidArg; *phase = 1;
                *phase = 2; item.definition.Clear(); item.PlanarObjectID = McObjectId.Null; item.frameAxisIsX = true; item.frameReverse = false; var was = item.Plane;
                *supportResult = item.SetPlane(support.Id) && item.PlanarEntityID == support.Id ? Ok : Fail; *phase = 3; if (*supportResult != Ok) return Fail;
                item.Carry(was, item.Plane); // the sketch's shapes keep their local coordinates in the target's frame
                *phase = 6; if (!Same(item.Plane, support.Plane)) return Fail; *phase = 7;
                *phase = 8; item.Changed(); *sketchUpdateResult = Ok; *phase = 9;
                *phase = 10; McObjectManager.UpdateAll(); *updateAllResult = Ok; *phase = 11;
                if (item.PlanarEntityID != support.Id) return Fail; *phase = 12; return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>
        /// The owner of a data object: nine 39-character slots (drawing, top document, owner document, the root found
        /// by its handle in the drawing, the data, the data's parent, and the documents the data and the root live in);
        /// phase 9 when all were found.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadOwnedAlienDataAssociation(char* drawing, char* ownerDocument, char* topDocument, ulong physicalRootHandle, char* expectedRoot, char* expectedData, char* ids, int idCapacity, int* phase)
        {
            const int width = 39, slots = 9; *phase = 0;
            if (ids == null || idCapacity != width * slots) return InvalidArg;
            for (int i = 0; i < idCapacity; i++) ids[i] = '\0';
            try
            {
                var sheet = Id(drawing).GetObject() as McDocument; if (sheet == null) return NotFound; *phase = 1;
                var top = Id(topDocument).GetObject() as McDocument; if (top == null || sheet.TopDoc != top) return NotFound; *phase = 2;
                var owner = Id(ownerDocument).GetObject() as McDocument; if (owner == null || owner.TopDoc != top) return NotFound; *phase = 3;
                var root = McObjectId.FromHandle((long)physicalRootHandle, sheet.ID); if (root.IsNull) return NotFound; *phase = 4;
                if (root != Id(expectedRoot)) return InvalidArg; *phase = 5;
                var data = Id(expectedData); if (data.GetObject() is not McDbObject item) return NotFound; *phase = 6;
                var parent = data.ParentId.IsNull ? data.HostFeatureOrParentId : data.ParentId; if (parent.IsNull) return NotFound; *phase = 7;
                var rootDocument = (root.GetObject() as McDbObject)?.DocumentID ?? McObjectId.Null;
                var values = new[] { sheet.ID, top.ID, item.DocumentID, root, data, parent, item.DocumentID, rootDocument, rootDocument.GetObject() is McDocument d ? d.TopDoc.ID : McObjectId.Null };
                *phase = 8;
                for (int i = 0; i < slots; i++) if (!values[i].IsNull) Put(ids + i * width, width, values[i].ToString());
                *phase = 9; return Ok;
            }
            catch { return Fail; }
        }
    }
}
