/*
 * Turns one revolved solid into an editable revolution model and plans, writes and checks edits to
 * drawing variables. ResolveRevolutionEdit finds the solid's one revolve feature, its one base
 * sketch and the model-space curves projected into it plus the axis, then applies any distance or
 * placement overrides. Variable edits run in a fixed order: PrepareVariables snapshots and
 * validates into a VariablePlan, WriteVariables applies it, and VerifyVariables re-reads and
 * compares against that plan. Every check goes through Need, so the first failed rule throws a
 * DomainException with a stable code and stops the operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;
internal static partial class DrawingProfileWriter {static (RevolvedBody, Dictionary<string, Source>) ResolveRevolutionEdit(Mc3dSolid body,DocumentState state,Transaction tx,Action cancel,
	IReadOnlyDictionary<McObjectId,double> distances,IReadOnlyDictionary<McObjectId,ModelPlacement> placementChanges){var history=ModelInventoryBudget.History(body,cancel);var revolves=history.Select(id=>id.GetObjectOfType<Multicad.Mc3D.RevolveFeature>()).Where(f=>f!=null).ToArray();Need(revolves.Length==1,"OUT_OF_SCOPE","Select one base revolution.");var r=revolves[0];var profile=r.ProfileID.GetObjectOfType<SketchProfile>()?.GetDependsOn(false,false);Need(profile!=null,"HISTORY_UNAVAILABLE","Base profile unavailable.");var sketches=profile.Where(id=>id.GetObjectOfType<PlanarSketch>()!=null).ToArray();Need(sketches.Length==1,"OUT_OF_SCOPE","Unique base sketch required.");var wanted=history.Select(id=>id.GetObjectOfType<ProjectionSketchEnt>()).Where(p=>p!=null&&p.HostSketchID==sketches[0]).Select(p=>p.SrcObjectID).Append(r.Axis.ID).ToHashSet();var sources=new Dictionary<string,Source>(StringComparer.OrdinalIgnoreCase);var fallback=((BlockTableRecord)tx.GetObject(Model(state,tx),OpenMode.ForRead))
 .Cast<ObjectId>().ToArray().Where(id=>!id.IsErased&&wanted.Contains(McObjectId.FromHandle(id.Handle.Value,McDocument.ActiveDocument.ID))).Select(id=>tx.GetObject(id,OpenMode.ForRead)).OfType<Entity>().FirstOrDefault(e=>e is Arc||e is Circle);var plane=DrawingWorkplaneNative.FromSketch(sketches[0].GetObjectOfType<PlanarSketch>(),fallback);foreach(ObjectId id in (BlockTableRecord)tx.GetObject(Model(state,tx),OpenMode.ForRead)){cancel();if(id.IsErased)continue;McObjectId key=McObjectId.FromHandle(id.Handle.Value,McDocument.ActiveDocument.ID);if(!wanted.Contains(key))continue;var s=SourceOf(id,state,tx,false,plane,null);sources.Add(s.Curve.Id,s);}Need(sources.Count==wanted.Count,"OBJECT_IDENTITY_MISMATCH","Every retained base source and axis must resolve uniquely.");var model=ReadRevolved(body,sources,state,tx,cancel);
	// A distance override may only target a retained tail feature with no placement, and a
	// placement override only one that has a placement. Features absent from the dictionaries pass
	// through unchanged. Before these overrides, source resolution must match the wanted set
	// exactly: a duplicate curve id makes sources.Add throw, and a missing one fails the count
	// check.
	if(distances!=null){Need(distances.Keys.All(id=>model.Tail.Any(f=>f.Feature==id&&f.Placement==null)),"OUT_OF_SCOPE",
		"Every changed distance must match retained revolution processing.");model=model with{Tail=model.Tail.Select(f=>distances.TryGetValue(f.Feature,out double d)?f with{Definition=f.Definition with{Distance=d}}:f).ToArray()};}
	// Example: if placementChanges holds a feature whose Placement is null, the All check fails
	// with OUT_OF_SCOPE before anything is replaced.
	if(placementChanges!=null){Need(placementChanges.Keys.All(id=>model.Tail.Any(f=>f.Feature==id&&f.Placement!=null)),"OUT_OF_SCOPE",
		"Every changed placement must match retained revolution history.");model=model with{Tail=model.Tail.Select(f=>placementChanges.TryGetValue(f.Feature,out var p)?f with{Placement=p}:f).ToArray()};}
	// Returns the edited model together with the sources keyed case-insensitively by curve id,
	// which ExpectedRevolved needs to rebuild the body.
	return (model,sources);}
	/// <summary>
	/// Runs the full resolution only for its checks and discards the result, so it either returns
	/// or throws the first failed rule's DomainException.
	/// </summary>
	internal static void ValidateRevolutionChain(Mc3dSolid body,DocumentState state,Transaction tx,Action cancel,IReadOnlyDictionary<McObjectId,double> distances=null)
		=>ResolveRevolutionEdit(body,state,tx,cancel,distances,null);
	/// <summary>
	/// Resolves the edited model, swaps in the requested revolution angle and returns the metrics
	/// ExpectedRevolved computes for it, without touching the drawing.
	/// </summary>
	internal static ModelFeatureOracle.Metrics PreviewRevolutionAngle(Mc3dSolid body,DocumentState state,Transaction tx,double angle,Action cancel,
		IReadOnlyDictionary<McObjectId,double> distances=null,IReadOnlyDictionary<McObjectId,ModelPlacement> placementChanges=null){
		var resolved=ResolveRevolutionEdit(body,state,tx,cancel,distances,placementChanges);var (model,sources)=resolved;
		return ExpectedRevolved(model with{Angle=angle},sources,cancel);}
	/// <summary>
	/// The string form of an id is the key used in every variable dictionary here, and all those
	/// lookups ignore case.
	/// </summary>
	static string Key(McObjectId id)=>id.ToString();
	/// <summary>
	/// Each variable must have a known value and downstream inventory. The last flag is true when
	/// any network relation binds the variable, which marks it as consumed by a dimension.
	/// </summary>
	static ModelExpressionVariable[] Arithmetic(DrawingVariableState[] variables,Network network)
		=>variables.Select(v=>{Need(v.Value!=null&&v.Downstream!=null,"VARIABLES_UNAVAILABLE","Variable values and direct dependency inventories must be known.");
		return new ModelExpressionVariable(Key(v.Id),v.Name,v.Expression,v.Value,v.Downstream.Select(Key).ToArray(),network.Relations.Any(r=>r.Variable==v.Id));}).ToArray();
	
	/// <summary>
	/// Builds a VariablePlan from the current variables. It fills planned names, expressions and
	/// values, and it records the ids the edit affects, after checking each affected variable
	/// against the constraint network.
	/// </summary>
	static VariablePlan PrepareVariables(DrawingProfileEdit edit,Binding binding,DocumentState state,Action cancel){
		// Variable writes are only planned against a constraint network that was already read.
		Need(binding.Network.Available,"CONSTRAINTS_UNAVAILABLE","Read an existing ACAD network before variable writes.");
		var before=DrawingVariablesAccess.Read(binding.Sheet,cancel);var arithmetic=Arithmetic(before,binding.Network);NanoCAD.Contracts.DrawingVariablePlanning.VerifyConsumers(arithmetic,cancel);
		// The loop below and VerifyVariables compare these object and constraint inventories, so
		// neither may be null.
		Need(before.All(v=>v.Objects!=null&&v.Constraints!=null),"VARIABLES_UNAVAILABLE","Direct2D/3D consumer inventories must be observable before a variable write.");
		// ToDictionary throws if two variables share a key.
		var names=before.ToDictionary(v=>Key(v.Id),v=>v.Name,StringComparer.OrdinalIgnoreCase);var expressions=before.ToDictionary(v=>Key(v.Id),v=>v.Expression,StringComparer.OrdinalIgnoreCase);var values=before.ToDictionary(v=>Key(v.Id),v=>v.Value.Value,StringComparer.OrdinalIgnoreCase);var affected=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Creation plans no target and no affected variables. It only requires a name that is
		// unused regardless of case.
		if(edit.Action=="create_drawing_variable"){Need(!before.Any(v=>v.Name.Equals(edit.Name,StringComparison.OrdinalIgnoreCase)),"NAME_CONFLICT","Variable name already exists.");ValidateAssoc(edit,before,McObjectId.Null,state);return new VariablePlan(before,McObjectId.Null,names,expressions,values,affected);}
		// Preparing the target's current expression yields the ids it affects. The plan keeps this
		// set.
		var targetMatches=before.Where(v=>Key(v.Id).Equals(edit.VariableId,StringComparison.OrdinalIgnoreCase)).ToArray();Need(targetMatches.Length==1,"OBJECT_NOT_FOUND","Native variable is absent; read fresh IDs after reopen.");var target=targetMatches[0];var prepared=NanoCAD.Contracts.ModelExpressionPlanning.Prepare(arithmetic,Key(target.Id),target.Expression,true,cancel,true);foreach(var id in prepared.AffectedIds)affected.Add(id);
		// Renaming requires an exact name match with the expected name. The new name is checked
		// against every variable, the target included, so a change only in letter case is
		// rejected. Every stored expression is then rewritten to the new name. Setting an
		// expression previews the new one, takes the preview's expected values and also validates
		// the variables it references.
		if(edit.Action=="name_drawing_parameter"){Need(target.Name==edit.ExpectedName,"PRECONDITION_FAILED","Variable name changed.");Need(!before.Any(v=>v.Name.Equals(edit.Name,StringComparison.OrdinalIgnoreCase)),"NAME_CONFLICT","Variable name already exists.");names[Key(target.Id)]=edit.Name;foreach(var v in before){cancel();expressions[Key(v.Id)]=NanoCAD.Contracts.ModelArithmetic.ParseStored(v.Expression,cancel).RenameReference(target.Name,edit.Name);}}else{Need(target.Expression==edit.ExpectedExpression&&DrawingProfileGeometry.Near(target.Value.Value,edit.ExpectedValue.Value),"EXPECTED_DIMENSION_MISMATCH","Variable value or expression changed.");var preview=NanoCAD.Contracts.ModelExpressionPlanning.Prepare(arithmetic,Key(target.Id),edit.Expression,true,cancel,false);expressions[Key(target.Id)]=edit.Expression;foreach(var kv in preview.ExpectedValues)values[kv.Key]=kv.Value;foreach(var id in preview.ReferencedIds)affected.Add(id);}
		// A variable in scope has no direct 3D object consumers, and its constraint ids equal
		// exactly the network relations bound to it.
		foreach(var id in affected){var v=before.Single(by=>Key(by.Id).Equals(id,StringComparison.OrdinalIgnoreCase));Need(v.Objects!=null&&v.Objects.Length==0,"OUT_OF_SCOPE","Only ACAD User/dimension variables without direct3D consumers are supported. Bodies must consume projected sources.");		var bindings=binding.Network.Relations.Where(r=>r.Variable==v.Id).ToArray();Need(v.Constraints.ToHashSet().SetEquals(bindings.Select(r=>r.Id)),"OUT_OF_SCOPE","Variable has dimensional consumers outside the observed WCSXY network.");
		// User variables must be unhosted, unbound and not angular. Dimension variables need
		// exactly one binding of a supported kind, with the angular flag matching an angle
		// binding, and planned angles within 0.1 to 179.9.
		if(ModelVariableMetadata.IsUser(v.Type))Need(v.Host.IsNull&&bindings.Length==0&&!v.Angular,"OUT_OF_SCOPE","User variable must be a document-owned nonangular scalar.");
		else{Need(bindings.Length==1&&bindings[0].Spec?.Kind is"radius"or"length"or"diameter"or"distance"or"distance_x"or"distance_y"or"angle","INCOMPLETE_CONSTRAINT_SELECTION","Include the complete components of all affected/referenced supported dimensions.");Need(v.Angular==(bindings[0].Spec.Kind=="angle"),"CONSTRAINT_VALUE_UNAVAILABLE","Angular variable metadata differs from its bound dimensional type.");if(v.Angular){Need(values[id]>=.1&&values[id]<=179.9,"OUT_OF_SCOPE","Angular formulas must remain0.1..179.9 degrees.");}Need(NanoCAD.Contracts.DrawingVariablePlanning.IsDimensionType(v.Type),"OUT_OF_SCOPE","Unsupported native drawing variable type.");}}
		// Referenced ids added by an expression edit were needed only for validation. The plan
		// reports just the prepared affected ids.
		affected=prepared.AffectedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// ValidateAssoc gets the real target id here, while creation passes McObjectId.Null.
		ValidateAssoc(edit,before,target.Id,state);return new VariablePlan(before,target.Id,names,expressions,values,affected);
	}
	/// <summary>
	/// Creation must yield a non-null native id. Only an expression edit re-solves all constraints,
	/// using the workplane of the first selected binding, and the manager is disposed afterwards.
	/// </summary>
	static McObjectId WriteVariables(DrawingProfileEdit edit,Binding binding,VariablePlan plan,DocumentState state){McObjectId created=WriteAssocVariables(edit,plan,state);if(edit.Action=="create_drawing_variable"){Need(!created.IsNull,"VARIABLE_UPDATE_FAILED","Native User variable identity unavailable after creation.");}if(edit.Action=="set_drawing_expression"){using var m=Manager(binding.Sheet,binding.Selected.Values.First().Workplane);Need(m!=null&&m.ApplyAllConstraints(),"CONSTRAINT_SOLVE_FAILED","Native drawing expression solve rejected.");}return created;}
	/// <summary>
	/// The variables read after the write must be exactly the earlier ones plus the created one, if
	/// any. "Reference" is stripped from type lists so that it can be compared on its own.
	/// </summary>
	static DrawingVariableChange[] VerifyVariables(DrawingProfileEdit edit,Binding binding,VariablePlan plan,McObjectId created,Action cancel){var after=DrawingVariablesAccess.Read(binding.Sheet,cancel);var byId=after.ToDictionary(v=>Key(v.Id),StringComparer.OrdinalIgnoreCase);Need(byId.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(plan.Before.Select(v=>Key(v.Id)).Concat(created.IsNull?Array.Empty<string>():new[]{Key(created)})),"VARIABLE_UPDATE_FAILED","Variable inventory changed unexpectedly.");foreach(var before in plan.Before){var id=Key(before.Id);var current=byId[id];var target=before.Id==plan.Target;var beforeTypes=before.Type.Split(',',StringSplitOptions.TrimEntries).Where(t=>t!="Reference").ToHashSet(StringComparer.Ordinal);var currentTypes=current.Type.Split(',',StringSplitOptions.TrimEntries).Where(t=>t!="Reference").ToHashSet(StringComparer.Ordinal);var hadReferences=NanoCAD.Contracts.ModelArithmetic.ParseStored(plan.Expressions[id],cancel).References.Length>0;
		// Types must stay identical, except for an expression-edit target. That target may gain or
		// lose "Reference" only as the planned expression gains or loses references, e.g. "User"
		// becoming "User, Reference" after an expression that names another variable.
		Need(before.Type==current.Type||(target&&edit.Action=="set_drawing_expression"&&beforeTypes.SetEquals(currentTypes)&& current.Type.Split(',',StringSplitOptions.TrimEntries).Contains("Reference")==hadReferences),"VARIABLE_UPDATE_FAILED","Native variable type changed unexpectedly.");Need(current.Host==before.Host&&current.Angular==before.Angular&& current.Objects!=null&&before.Objects!=null&&current.Objects.ToHashSet().SetEquals(before.Objects),"VARIABLE_UPDATE_FAILED","Variable ownership, units or direct3D consumers changed.");Need(current.Constraints!=null&&before.Constraints!=null&&current.Constraints.ToHashSet().SetEquals(before.Constraints),"VARIABLE_UPDATE_FAILED","Direct dimensional consumer bindings changed.");Need(current.Name==plan.Names[id]&&NanoCAD.Contracts.ModelArithmetic.ParseStored(current.Expression,cancel).Canonical==NanoCAD.Contracts.ModelArithmetic.ParseStored(plan.Expressions[id],cancel).Canonical&&current.Value!=null&&DrawingProfileGeometry.Near(current.Value.Value,plan.Values[id]),"VARIABLE_UPDATE_FAILED","Variable name, expression or native value differs from plan.");}
		// A created variable must match the requested name and value, be an unhosted, non-angular
		// user scalar with no references, and have no object or constraint consumers.
		if(!created.IsNull){var c=byId[Key(created)];Need(c.Name==edit.Name&&ModelVariableMetadata.IsUser(c.Type)&&c.Host.IsNull&&!c.Angular&&c.Value!=null&&DrawingProfileGeometry.Near(c.Value.Value,edit.Value.Value)&& NanoCAD.Contracts.ModelArithmetic.ParseStored(c.Expression,cancel).References.Length==0&&c.Objects!=null&&c.Objects.Length==0&&c.Constraints!=null&&c.Constraints.Length==0,"VARIABLE_UPDATE_FAILED","Created variable differs from requested document scalar.");}
	// Consumer rules are checked again on the state after the write.
	NanoCAD.Contracts.DrawingVariablePlanning.VerifyConsumers(Arithmetic(after,binding.Network),cancel);
	// Reports the created and affected variables, labelling angular values as degrees.
	return after.Where(v=>v.Id==created||plan.Affected.Contains(Key(v.Id))).Select(v=>new DrawingVariableChange(Key(v.Id),v.Name,v.Expression,v.Value.Value,v.Angular?"degrees":"native_variable_units")).ToArray();}
	/// <summary>
	/// The attribute lets the nullability analysis treat the condition as true after the call
	/// returns.
	/// </summary>
	static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,string code,string message){if(!ok)throw new DomainException(code,message);}
	/// <summary>
	/// True when any requested operation is a DrawingProfileEdit.
	/// </summary>
	internal static bool Handles(ModifyArguments args)=>args.Operations.Any(e=>e is DrawingProfileEdit);
	/// <summary>
	/// Looks up the model-space block record id through the document's block table.
	/// </summary>
	static ObjectId Model(DocumentState state,Transaction tx)=>((BlockTable)tx.GetObject(state.Document.Database.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
	/// <summary>
	/// Rejects an entity whose layer is locked, off, frozen or dependent.
	/// </summary>
	static void Layer(Entity entity,Transaction tx){var l=(LayerTableRecord)tx.GetObject(entity.LayerId,OpenMode.ForRead);Need(!l.IsLocked&&!l.IsOff&&!l.IsFrozen&&!l.IsDependent,"LAYER_UNAVAILABLE","Selected source or consuming body layer is unavailable.");}
}
