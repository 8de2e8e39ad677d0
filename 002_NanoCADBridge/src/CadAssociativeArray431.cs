/*
 * Creates and edits native associative rectangular arrays in Model space and reads them back as
 * observations. Read turns a live array root into an observation whose array_token is a SHA-256
 * hash of its parameters and the root's stored properties. Execute runs the pipeline inside one
 * transaction: Resolve validates and picks the targets, then Create or Set mutates, the action
 * network is evaluated, Read checks the result, Verify compares it with the request, and the
 * transaction commits. A flag set just before native mutation decides whether a failure is
 * reported as not started or as an unknown outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NanoCADBridge;

/// <summary>Managed AssocArrayRectangularParameters route.</summary>
internal static class CadAssociativeArray431 {        internal const string Warning = "NATIVE_ASSOCIATIVE_ARRAY: This is a retained native rectangular action network. Creation acquires the selected source group; sources may move into native ownership and must subsequently be addressed through the returned actual source IDs. Numeric edits replace the requested fields' previous expressions with literals; unrequested fields and item overrides remain native-owned. Driver-expression text is unavailable through the installed managed getters. Undo/rollback is not guaranteed; inspect unknown rather than repeating it.";
        /// <summary>
        /// Guard helper: when the condition is false it throws a DomainException with the given
        /// code, which Execute later maps into the error result.
        /// </summary>
        private static void Need(bool value,string message,string code="OUT_OF_SCOPE") { if(!value) throw new NanoCAD.Contracts.DomainException(code,message); }
        /// <summary>
        /// An id counts as live only when it is non-null, valid, and neither erased nor effectively
        /// erased.
        /// </summary>
        private static bool Live(Teigha.DatabaseServices.ObjectId id)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased;
        /// <summary>
        /// Handles are normalized so that source handles, root handles and EntityRefs compare
        /// consistently as ordinal strings.
        /// </summary>
        private static string Id(Teigha.DatabaseServices.ObjectId id)=>NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString());
        private static double[] Vector(Teigha.Geometry.Vector3d value)=>new[]{value.X,value.Y,value.Z};
        /// <summary>
        /// True when any operation in the batch is a 431 create or set, or is claimed by the 441
        /// validator.
        /// </summary>
        internal static bool Handles(NanoCAD.Contracts.ModifyArguments args)=>args.Operations.Any(edit=>edit is NanoCAD.Contracts.CreateAssociativeRectangularArray431||edit is NanoCAD.Contracts.SetAssociativeRectangularArray431||NanoCAD.Contracts.AssociativeArrayValidation441.Handles(edit));

        /// <summary>
        /// Returns null for anything that is not a live associative array, so callers can treat a
        /// null result as not an array root.
        /// </summary>
        internal static object? Read(Teigha.DatabaseServices.Entity entity,Teigha.DatabaseServices.Transaction tr,System.Action cancel){
            cancel();
            // Cancellation is checked first so a cancelled job stops before any native lookup.
            if(!Live(entity.ObjectId)||!Teigha.DatabaseServices.AssocArray.IsAssociativeArray(entity.ObjectId))return null;
            var array=Teigha.DatabaseServices.AssocArray.GetAssociativeArray(entity.ObjectId);
            // The action must point back at this exact entity; otherwise the observation would
            // describe another root.
            Need(array!=null&&array.EntityId==entity.ObjectId,"Native array action cannot be bound to this root.","NATIVE_ARRAY_UNAVAILABLE");
            using var parameters=array!.GetParameters();
            // Arrays with non-rectangular parameters are read by CadAssociativeArray441.
            if(parameters is not Teigha.DatabaseServices.AssocArrayRectangularParameters rect)return CadAssociativeArray441.Read(entity,array,parameters,tr,cancel);
            // Only an insertion (BlockReference) root can supply the position, scale and rotation
            // used in the observation.
            Need(entity is Teigha.DatabaseServices.BlockReference,"Native array insertion placement is unavailable.","NATIVE_ARRAY_UNAVAILABLE");
            var insertion=(Teigha.DatabaseServices.BlockReference)entity;
            // Each source handle is charged to the contour budget, so a very large source set
            // fails instead of building an unbounded list.
            using var sources=array.SourceEntities;var roots=new List<string>();var budget=new CadContourBudget344(cancel,8388608L);
            foreach(Teigha.DatabaseServices.ObjectId id in sources){
                cancel();var source=Live(id)? tr.GetObject(id,Teigha.DatabaseServices.OpenMode.ForRead)as Teigha.DatabaseServices.Entity:null;
                Need(source!=null&&source.Database==entity.Database,"Native array contains an unavailable source entity.","NATIVE_ARRAY_UNAVAILABLE");
                var handle=Id(id);budget.Add(handle);roots.Add(handle);
            }
            // At least one source is required, and duplicate handles are rejected. For example,
            // sources A, B, A give 2 distinct of 3 and fail.
            Need(roots.Count>0&&roots.Distinct(StringComparer.Ordinal).Count()==roots.Count,"Native array has empty or duplicate source identities.","NATIVE_ARRAY_UNAVAILABLE");
            // A Y axis is kept only if every component is finite and at least one is nonzero. For
            // example, (0,0,0) yields null and adds the explanatory note to the observation.
            var yAxis=Vector(rect.YAxisDirection);var hasYAxis=yAxis.All(double.IsFinite)&&yAxis.Any(value=>value!=0);
            var observation=new NanoCAD.Contracts.AssociativeRectangularArrayObservation431("","rectangular",Id(entity.ObjectId),roots.ToArray(),rect.ColumnCount,rect.RowCount,rect.LevelCount,rect.ColumnSpacing,rect.RowSpacing,rect.LevelSpacing,rect.RowElevation,rect.AxesAngle,Vector(rect.XAxisDirection),hasYAxis?yAxis:null,Vector(rect.BaseNormal),new[]{insertion.Position.X,insertion.Position.Y,insertion.Position.Z},new[]{insertion.ScaleFactors.X,insertion.ScaleFactors.Y,insertion.ScaleFactors.Z},insertion.Rotation,"unavailable: installed managed Get* expression/evaluator arguments are passed by value; do not infer expressions from numeric values","degrees",hasYAxis?null:"Installed managed YAxisDirection getter returned a zero/nonfinite optional-out vector; this is not an observed axis. Use actual XAxisDirection, BaseNormal and AxesAngle in degrees together with the rendered array.");
            // Counts must be at least 1, and every numeric field, including the optional Y axis
            // when present, must be finite before the observation is returned.
            Need(observation.columns>0&&observation.rows>0&&observation.levels>0&&new[]{observation.column_spacing,observation.row_spacing,observation.level_spacing,observation.row_elevation,observation.axes_angle}.Concat(observation.x_axis_direction).Concat(observation.y_axis_direction??Array.Empty<double>()).Concat(observation.base_normal).Concat(observation.position_wcs).Concat(observation.scale_factors).Append(observation.rotation).All(double.IsFinite),"Native array parameters are nonfinite or counts are invalid.","NATIVE_ARRAY_UNAVAILABLE");
            // Stored properties are hashed together with the parameters, so a change to either
            // produces a different array_token.
            var material=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{observation,storedProperties=EntityAdapter.StoredProperties(entity)},NanoCAD.Contracts.Wire.Json);
            // The budget check runs on the finished observation, and the token is the uppercase
            // hex of the SHA-256 of the serialized material.
            CadContourBudget344.Check(observation,cancel);return observation with{array_token=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(material))};
        }

        /// <summary>
        /// Performs validation and target lookup only, without mutation; Preflight and Execute both
        /// go through it.
        /// </summary>
        private static Selection Resolve(NanoCAD.Contracts.ModifyArguments args,DocumentState state,Teigha.DatabaseServices.Transaction tr,System.Action cancel){
            // The batch and the write space are checked before the space ObjectId is resolved.
            NanoCAD.Contracts.AssociativeArrayValidation431.Batch(args.Operations);NanoCAD.Contracts.WriteSpace.Check(args);
            var db=state.Document.Database;var space=CadWriteSpace.Resolve(db,tr,args.TargetSpace);
            // Loads a target by handle and enforces the shared rules: it must be owned by the
            // resolved space, sit on a layer that is neither locked nor dependent, carry no fields
            // and not be annotative.
            Teigha.DatabaseServices.Entity Entity(string handle){
                cancel();var id=CadStructureWriter.Find(db,handle);var entity=tr.GetObject(id,Teigha.DatabaseServices.OpenMode.ForRead)as Teigha.DatabaseServices.Entity;
                Need(entity!=null&&entity.OwnerId==space&&entity.Database==db,"Array targets/sources must belong to the current selected ordinary space.","OUT_OF_SCOPE");
                var layer=(Teigha.DatabaseServices.LayerTableRecord)tr.GetObject(entity!.LayerId,Teigha.DatabaseServices.OpenMode.ForRead);
                Need(!layer.IsLocked&&!layer.IsDependent,"Array source/root must have a local unlocked layer.","LAYER_UNAVAILABLE");
                Need(!entity.HasFields&&entity.Annotative!=Teigha.DatabaseServices.AnnotativeStates.True,"Field-bearing/annotative content needs its owning adapter.","UNSUPPORTED_ARRAY_SOURCE");
                return entity;
            }
            // Only "model" is accepted, even if the write-space check allowed other spaces.
            Need(args.TargetSpace=="model","The initial native associative-array route uses ordinary Model space.","OUT_OF_SCOPE");
            // Single() throws unless the batch holds exactly one operation.
            var edit=args.Operations.Single();
            if(edit is NanoCAD.Contracts.CreateAssociativeRectangularArray431 create){
                var sources=new List<Teigha.DatabaseServices.ObjectId>();
                foreach(string handle in create.Handles){
                    var entity=Entity(handle);
                    // The exact runtime type is compared, so subclasses of these curve types are
                    // rejected.
                    Need(entity.GetType()==typeof(Teigha.DatabaseServices.Line)||entity.GetType()==typeof(Teigha.DatabaseServices.Circle)||entity.GetType()==typeof(Teigha.DatabaseServices.Arc)||entity.GetType()==typeof(Teigha.DatabaseServices.Polyline)||entity.GetType()==typeof(Teigha.DatabaseServices.Ellipse)||entity.GetType()==typeof(Teigha.DatabaseServices.Spline),"Create the native rectangular array from independent ordinary2D Line/Circle/Arc/Polyline/Ellipse/Spline sources.","UNSUPPORTED_ARRAY_SOURCE");
                    // Each source must also pass the geometry check and the independence check
                    // before its id is collected.
                    CadModifier.CheckGeometry(entity,cancel,false);CadIndependentCurve.Require(entity,db,tr,cancel);sources.Add(entity.ObjectId);
                }
                return new Selection(create,space,sources.ToArray(),null,null);
            }
            // Any operation that is not a create is cast to the set type here.
            var update=(NanoCAD.Contracts.SetAssociativeRectangularArray431)edit;
            var root=Entity(update.Handles.Single());
            // The caller's array_token must match a fresh Read. Any parameter, source or
            // stored-property change since the caller's own read gives ARRAY_STATE_CHANGED.
            var before=Read(root,tr,cancel)as NanoCAD.Contracts.AssociativeRectangularArrayObservation431;Need(before!=null,"Select one actual native rectangular AssocArray root, not MInsert or independent copies.","UNSUPPORTED_ARRAY_TYPE");Need(before!.array_token==update.ArrayToken,"Native array parameters/source ownership changed; refresh its array_token.","ARRAY_STATE_CHANGED");
            return new Selection(update,space,Array.Empty<Teigha.DatabaseServices.ObjectId>(),root,before);
        }

        /// <summary>
        /// Requests containing any AssociativeArrayValidation441 operation are preflighted entirely by CadAssociativeArray441;
        /// otherwise Resolve runs all validation without mutating anything.
        /// </summary>
        internal static void Preflight(NanoCAD.Contracts.ModifyArguments args,DocumentState state,Teigha.DatabaseServices.Transaction tr,System.Action? cancel=null){if(args.Operations.Any(NanoCAD.Contracts.AssociativeArrayValidation441.Handles))CadAssociativeArray441.Preflight(args,state,tr,cancel??(()=>{}));else Resolve(args,state,tr,cancel??(()=>{}));}

        /// <summary>
        /// Builds the array from the resolved sources. The begin callback runs just before the
        /// native factory, so everything before it counts as not started.
        /// </summary>
        private static Teigha.DatabaseServices.Entity Create(Selection plan,NanoCAD.Contracts.CreateAssociativeRectangularArray431 edit,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,System.Action cancel,System.Action begin){
            // The array origin is the requested base point with Z forced to 0.
            using var ids=new Teigha.DatabaseServices.ObjectIdCollection(plan.Sources);using var origin=new Teigha.DatabaseServices.VertexRef(new Teigha.Geometry.Point3d(edit.BasePoint.X,edit.BasePoint.Y,0));
            // A single level and a 90-degree axes angle on the XY plane are the values Verify
            // later checks for a create.
            using var parameters=new Teigha.DatabaseServices.AssocArrayRectangularParameters(edit.ColumnSpacing,edit.RowSpacing,1,edit.Columns,edit.Rows,1,0,90){BaseNormal=Teigha.Geometry.Vector3d.ZAxis,XAxisDirection=Teigha.Geometry.Vector3d.XAxis,YAxisDirection=Teigha.Geometry.Vector3d.YAxis};
            // Every source is opened for write before the factory runs, because sources may move
            // into native ownership.
            foreach(Teigha.DatabaseServices.ObjectId id in plan.Sources){cancel();_=tr.GetObject(id,Teigha.DatabaseServices.OpenMode.ForWrite);}
            // Cancellation is checked again and begin() marks the mutation as started before
            // CreateArray is called.
            cancel();begin();var array=Teigha.DatabaseServices.AssocArray.CreateArray(ids,origin,parameters);Need(array is not null&&Live(array.EntityId),"Native factory did not return a live associative-array root.","NATIVE_ARRAY_CREATION_FAILED");
            // The new root must land in the same space and database that Resolve checked.
            var root=tr.GetObject(array!.EntityId,Teigha.DatabaseServices.OpenMode.ForWrite)as Teigha.DatabaseServices.Entity;Need(root is not null&&root.OwnerId==plan.Space&&root.Database==db,"Native array root has an unexpected owner.","NATIVE_ARRAY_CREATION_FAILED");
            Need(root is Teigha.DatabaseServices.BlockReference,"Native array factory did not return an insertion root.","NATIVE_ARRAY_CREATION_FAILED");
            ((Teigha.DatabaseServices.BlockReference)root!).Position=new Teigha.Geometry.Point3d(edit.BasePoint.X,edit.BasePoint.Y,0);
            return root!;
        }
        /// <summary>
        /// Applies only the fields present in the request; null fields keep their native values and
        /// expressions.
        /// </summary>
        private static void Set(Teigha.DatabaseServices.Entity root,NanoCAD.Contracts.SetAssociativeRectangularArray431 edit,System.Action begin){
            // The root was opened for read by Resolve, so it is upgraded to write before
            // parameters change.
            root.UpgradeOpen();using var parameters=Teigha.DatabaseServices.AssocArray.GetAssociativeArray(root.ObjectId).GetParameters();
            Need(parameters is Teigha.DatabaseServices.AssocArrayRectangularParameters,"The current native array is no longer rectangular.","ARRAY_STATE_CHANGED");
            var rectangular=(Teigha.DatabaseServices.AssocArrayRectangularParameters)parameters;begin();
            // begin() has already run, so a failure in any of these assignments is reported as an
            // unknown outcome.
            if(edit.Columns is{}c)rectangular.ColumnCount=c;if(edit.Rows is{}r)rectangular.RowCount=r;
            if(edit.ColumnSpacing is{}dx)rectangular.ColumnSpacing=dx;if(edit.RowSpacing is{}dy)rectangular.RowSpacing=dy;
            if(edit.AxesAngleDegrees is{}angle)rectangular.AxesAngle=angle;
            if(edit.PositionWcs is{}p)((Teigha.DatabaseServices.BlockReference)root).Position=new Teigha.Geometry.Point3d(p.X,p.Y,p.Z);
        }

        /// <summary>
        /// Checks the readback against the request. Requested doubles allow a 1e-9 difference; for
        /// example, a requested spacing of 10 accepts 10.0000000005.
        /// </summary>
        private static void Verify(Selection plan,NanoCAD.Contracts.AssociativeRectangularArrayObservation431 actual){
            // For a create, the source count, counts, spacings, single level, 90-degree angle and
            // exact seed position must all match.
            if(plan.Edit is NanoCAD.Contracts.CreateAssociativeRectangularArray431 c)
                Need(actual.source_handles.Length==plan.Sources.Length&&actual.columns==c.Columns&&actual.rows==c.Rows&&Math.Abs(actual.column_spacing-c.ColumnSpacing)<=.000000001&&Math.Abs(actual.row_spacing-c.RowSpacing)<=.000000001&&actual.levels==1&&Math.Abs(actual.axes_angle-90)<=.000000001&&actual.position_wcs.SequenceEqual(new[]{c.BasePoint.X,c.BasePoint.Y,0}),"Native array differs from the requested count, spacing, orthogonal axes or seed placement.","NATIVE_ARRAY_MISMATCH");
            else{var u=(NanoCAD.Contracts.SetAssociativeRectangularArray431)plan.Edit;var b=plan.Before!;Need(actual.array_handle==b.array_handle&&actual.source_handles.SequenceEqual(b.source_handles)&&actual.columns==(u.Columns??b.columns)&&actual.rows==(u.Rows??b.rows)&&Math.Abs(actual.column_spacing-(u.ColumnSpacing??b.column_spacing))<=.000000001&&Math.Abs(actual.row_spacing-(u.RowSpacing??b.row_spacing))<=.000000001&&actual.levels==b.levels&&actual.level_spacing==b.level_spacing&&actual.row_elevation==b.row_elevation&&Math.Abs(actual.axes_angle-(u.AxesAngleDegrees??b.axes_angle))<=.000000001&&actual.x_axis_direction.SequenceEqual(b.x_axis_direction)&&((u.AxesAngleDegrees is not null)||actual.y_axis_direction==null||b.y_axis_direction==null||actual.y_axis_direction.SequenceEqual(b.y_axis_direction))&&actual.base_normal.SequenceEqual(b.base_normal)&&actual.position_wcs.SequenceEqual(u.PositionWcs is null?b.position_wcs:new[]{u.PositionWcs.X,u.PositionWcs.Y,u.PositionWcs.Z})&&actual.scale_factors.SequenceEqual(b.scale_factors)&&actual.rotation==b.rotation,"Native array edit changed unrequested parameters or source identities.","NATIVE_ARRAY_MISMATCH");}
        }

        /// <summary>
        /// Delegates to CadAssociativeArray441 when any operation belongs to it; otherwise it runs
        /// the 431 pipeline in its own transaction.
        /// </summary>
        internal static NanoCAD.Contracts.Result Execute(NanoCAD.Contracts.ModifyArguments args,DocumentState state,NanoCAD.Ipc.WriteJob job,NanoCAD.Contracts.ReadContext context,NanoCAD.Ipc.JsonLog log){
            if(args.Operations.Any(NanoCAD.Contracts.AssociativeArrayValidation441.Handles))return CadAssociativeArray441.Execute(args,state,job,context,log);
            // stage records the last step reached for error details, and started turns into
            // WRITE_OUTCOME_UNKNOWN on failure.
            Teigha.DatabaseServices.Transaction? tr=null;Exception? cleanup=null;bool started=false;string stage="preparation";
            try{
                var db=state.Document.Database;tr=db.TransactionManager.StartTransaction();
                // Validation reuses the same transaction that later commits, so the objects read
                // here are the ones that get mutated.
                var plan=Resolve(args,state,tr,job.CheckCancellation);job.CheckCancellation();
                // A create produces a new root; a set reuses the root that Resolve loaded and
                // checked against the token.
                Teigha.DatabaseServices.Entity root=plan.Edit is NanoCAD.Contracts.CreateAssociativeRectangularArray431 create?Create(plan,create,db,tr,job.CheckCancellation,()=>{job.CheckCancellation();stage="native_array_mutation";started=true;}):plan.Root!;
                if(plan.Edit is NanoCAD.Contracts.SetAssociativeRectangularArray431 set)Set(root,set,()=>{job.CheckCancellation();stage="native_array_mutation";started=true;});
                // The top-level network is evaluated so the readback reflects the edited
                // parameters; its boolean result only chooses which warning text is used.
                stage="native_array_evaluation";job.CheckCancellation();var evaluated=Teigha.DatabaseServices.AssocManager.EvaluateTopLevelNetwork(db,null,0);
                // The array is read again after evaluation and must still be a rectangular array
                // matching the plan.
                var after=Read(root,tr,job.CheckCancellation)as NanoCAD.Contracts.AssociativeRectangularArrayObservation431;Need(after!=null,"Native associative array disappeared after evaluation.","NATIVE_ARRAY_MISMATCH");Verify(plan,after!);
                NanoCAD.Contracts.EntityRef Ref(string h)=>new(args.BridgeId,args.DocumentId,h);NanoCAD.Contracts.EntityRef RefId(Teigha.DatabaseServices.ObjectId id)=>Ref(Id(id));
                // Sources that were erased while the array took ownership of them are reported
                // separately as erased refs.
                var rootRef=Ref(Id(root.ObjectId));var roots=args.Operations.Single().Handles.Select(Ref).ToArray();var erased=plan.Sources.Where(id=>id.IsErased||id.IsEffectivelyErased).Select(RefId).ToArray();
                // For a create, the public roots are the requested sources minus any that were
                // erased; for a set, the only public root is the array root.
                var public_roots=plan.Edit is NanoCAD.Contracts.CreateAssociativeRectangularArray431?roots.Where(value=>!erased.Any(gone=>gone.handle==value.handle)).ToArray() : new[]{rootRef};
                // The create list holds the new root only for a create. The change record carries
                // the source handles actually read back, which may differ from the requested
                // handles.
                var aggregate=new NanoCAD.Contracts.AssociativeArrayWriteResult431(args.OperationId,"committed",false,public_roots,erased,plan.Edit is NanoCAD.Contracts.CreateAssociativeRectangularArray431?new[]{rootRef}:Array.Empty<NanoCAD.Contracts.EntityRef>(),Array.Empty<NanoCAD.Contracts.CopyMapping>(),"not_guaranteed",new NanoCAD.Contracts.AssociativeArrayChange431[]{new(plan.Edit.Operation,rootRef,plan.Edit is NanoCAD.Contracts.CreateAssociativeRectangularArray431?roots:Array.Empty<NanoCAD.Contracts.EntityRef>(),after!.source_handles.Select(Ref).ToArray(),true,after)});
                var result=NanoCAD.Contracts.Result.Ok(job.OriginalRequestId,aggregate,context,"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",Warning,evaluated?"NATIVE_ARRAY_EVALUATED: Public action network evaluation returned true; inspect the rendered group at the useful checkpoint.":"NATIVE_ARRAY_EVALUATION_PENDING: Public evaluation returned false; parameter readback is available but rendered item regeneration requires inspection.");
                // The serialized result must fit the fixed size budget before commit, so an
                // oversized reply fails while the transaction is still uncommitted.
                NanoCAD.Contracts.NativeCurveRead342.CheckSerializedBudget(result,236*1024,job.CheckCancellation);
                // The commit is bracketed by BeginCommit and RecordCommit so the job knows a
                // commit was attempted and what it returned.
                stage="native_commit";job.BeginCommit();tr.Commit();job.RecordCommit(result);
            }catch(Exception failure){cleanup=failure;}
            // When disposal reports a recorded commit, that committed result is returned even if a
            // later cleanup step failed.
            var committed=NativeTransactionCompletion.DisposeAndGetCommit(tr,job,"POST_COMMIT_CLEANUP_FAILED: Native array commit recorded; refresh current ownership and rendering.",out var cleanupFailure);if(committed!=null)return committed;
            // Before mutation starts, the domain code, CANCELLED or NATIVE_ARRAY_FAILED is
            // reported as not_started. After it starts, or if cleanup failed, the result is
            // WRITE_OUTCOME_UNKNOWN.
            var error=cleanup as NanoCAD.Contracts.DomainException;string code=error?.Error.code??(cleanup is OperationCanceledException?"CANCELLED":"NATIVE_ARRAY_FAILED");bool unknown=started||cleanupFailure!=null;
            return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Native array mutation/evaluation started or cleanup failed; inspect current root/source ownership and preserve the exact request. Do not submit another operation_id.":cleanup?.Message??"Native array did not start.",unknown?"unknown":"not_started",context,new{code,step=stage,status=(cleanup as Teigha.Runtime.Exception)?.ErrorStatus.ToString(),cleanup=cleanupFailure?.GetType().Name}) with{warnings=new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",Warning}};
        }
/// <summary>
/// The plan passed from Resolve: a create fills Sources and leaves Root and Before null, while a
/// set leaves Sources empty and carries the root and its token-checked observation.
/// </summary>
private sealed record Selection(NanoCAD.Contracts.EditSpec Edit,Teigha.DatabaseServices.ObjectId Space,Teigha.DatabaseServices.ObjectId[] Sources,Teigha.DatabaseServices.Entity? Root,NanoCAD.Contracts.AssociativeRectangularArrayObservation431? Before);
}
