/*
 * Captures the full retained state of one native part before a source-driven Circle radius edit,
 * for a part whose Circle profiles are swept along drawing Line paths. CaptureRetainedSweeps first
 * checks the part's current representation. It then walks the part's history contents in
 * case-insensitive key order: sketches and their projected Circles first, then profiles and their
 * ExtrudeAlongPath sweeps, then the owner's forming features, drawing sources and paths, history
 * nodes and MCS taper variables. Any model outside the supported shape stops the capture through
 * Need with a coded error. The maps sourcesById, projectionsBySource, profileToSource and
 * consumerIds connect the passes, so the sketch pass must run before the profile pass, and both
 * before feature linking.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text.Json;using System.Text.Json.Nodes;using NanoCAD.Contracts;using Multicad;using Multicad.DatabaseServices;using Multicad.DatabaseServices.StandardObjects;using Multicad.Geometry;using Multicad.Mc3D;using Teigha.DatabaseServices;using Teigha.Geometry;using Teigha.BoundaryRepresentation;using Teigha.Runtime;using Exception=Teigha.Runtime.Exception;using NotSupportedException=System.NotSupportedException;using WP=NanoCAD.Contracts.DrawingWorkplane;
namespace NanoCADBridge{internal static partial class DrawingProfileWriter{
/// <summary>A drawing source is named by its current normalized handle in this document.</summary>
private static string Name(ObjectId id,Transaction tx,DocumentState state){Need(id.Database==state.Document.Database,"DOCUMENT_CONTEXT_MISMATCH","A retained drawing source belongs to another document.");
 return Validation.NormalizeHandle(tx.GetObject(id,OpenMode.ForRead).Handle.ToString());}
/// <summary>
/// cancel is invoked between items in every loop. representation must be the part's current
/// Solid3d, and selected must hold the one Circle whose radius or diameter driver is being edited.
/// </summary>
private static RetainedSweepBody CaptureRetainedSweeps(Mc3dSolid body,ObjectId representation,Dictionary<string,Source> selected,DocumentState state,Transaction tx,Action cancel){
 // Any other selection count or curve kind stops here with OUT_OF_SCOPE, before any model state is
 // read.
 Need(selected.Count==1&&selected.Values.Single().Curve.Kind=="circle","OUT_OF_SCOPE",
  "Shared retained sweep editing currently selects one existing Circle source radius/diameter driver.");var edited=selected.Values.Single();
 var drawing=ModelProfileDiscovery348.DrawingDocument(state);var owner=ModelProfileDiscovery348.OwnerDocument(body,state);var resolved=tx.GetObject(representation,OpenMode.ForRead) as Solid3d;
 // The exact type comparison rejects subclasses of Solid3d. The representation must also be owned
 // by model space and equal the id the history guard reports as current, so a stale or swapped
 // representation is refused.
 Need(resolved!=null&&resolved.GetType()==typeof(Solid3d)&&!resolved.IsNull&&resolved.OwnerId==Model(state,tx)&&ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel)==representation,
  "OBJECT_IDENTITY_MISMATCH","Use the unique nonempty current representation of the native part.");Layer(resolved,tx);
 // contents is materialised once and reused by every later pass. The projected sources are read
 // and health-checked before any projection is inspected.
 var contents=ModelInventoryBudget.History(body,cancel).ToArray();var sources=ProjectedHistorySources.Read(body,contents,state,tx,cancel);ProjectedHistorySources.Healthy(contents,sources);
 var projections=contents.Where(id=>id.GetObjectOfType<ProjectionSketchEnt>()is not null).ToArray();Need(projections.Length>0,"INCOMPLETE_PROFILE_SELECTION","The selected Circle has no actual projection into this part.");
 // All projections of the part must live in one host sketch, shared, and only its elements are
 // bound to sources below. Projections hosted by S1 and S1 give one host and pass, while S1 and S2
 // give two hosts and fail.
 var hosts=projections.Select(id=>id.GetObjectOfType<ProjectionSketchEnt>()!.HostSketchID).Distinct().ToArray();Need(hosts.Length==1,"OUT_OF_SCOPE",
  "This source edit requires its projections to share one actual retained sketch.");var shared=hosts[0];var followers=ModelViewFollowers.Resolve(body,contents,cancel,true);
 // use receives every shape, feature link, source record and the final manifest. The lists gather
 // sketch graphs, profile graphs and constraint snapshots for the manifest and the result.
 var use=new ModelInventoryBudget(cancel);var shapes=new List<DrawingRetainedShape366>();var sketchGraphs=new List<object>();var localGraphs=new List<object>();
 // Both maps are keyed by the Circle's native source id, and the profile pass reads both of them
 // to bind profiles.
 var localConstraints=new List<JsonElement>();var sourcesById=new Dictionary<McObjectId,Source>();var projectionsBySource=new Dictionary<McObjectId,McObjectId>();
 // Each sketch element or profile is kept as a retained shape, marked when the edited Circle drives it.
 void add(string key,JsonElement geometry,bool driven){var shape=new DrawingRetainedShape366(key,geometry,driven);use.Add(shape);shapes.Add(shape);}
 // Sorting by key makes shape order independent of history enumeration order. Contents that are
 // not sketches are skipped here and handled by later passes.
 foreach(var contentId in contents.OrderBy(Key,StringComparer.OrdinalIgnoreCase)){cancel();if(contentId.GetObjectOfType<PlanarSketch>()is not PlanarSketch sketch)continue;
  var state362=ModelSketchLifecycleReader362.Capture(body,sketch,state,tx,cancel);localConstraints.Add(state362.Constraints);
  // Derived geometry, profiles and the constraint observation are stripped from the stored sketch.
  // The sources and the geometry frame are then added back in their design form.
  var stored=Without(state362.Stored,"geometry","profiles","constraint_observation");
  var sketchNode=JsonNode.Parse(stored.GetRawText())!.AsObject();sketchNode["sources"]=JsonNode.Parse(SourceDesign(state362.Stored.GetProperty("sources")).GetRawText());
  sketchNode["geometry_frame"]=JsonNode.Parse(state362.Geometry.GetProperty("frame").GetRawText());sketchGraphs.Add(Wire.Element(sketchNode));
  foreach(var geometry in state362.Geometry.GetProperty("elements").EnumerateArray()){cancel();var elementId=geometry.GetProperty("element_id").GetString()!;
   // SingleOrDefault yields a null id when no projection has the element's key, and throws when
   // two do.
   var geom=geometry.GetProperty("geometry");var projection=state362.Projections.Ids.SingleOrDefault(p=>Key(p).Equals(elementId,StringComparison.OrdinalIgnoreCase));
   // api marks elements projected from the edited Circle in any sketch, but only elements of the
   // shared sketch are validated and rewritten.
   bool api=!projection.IsNull&&projection.GetObjectOfType<ProjectionSketchEnt>()!.SrcObjectID==edited.Native;if(contentId==shared){
    Need(!projection.IsNull,"OUT_OF_SCOPE","Every Circle of the selected shared sketch must have its actual retained source projection.");
    var native=projection.GetObjectOfType<ProjectionSketchEnt>()!.SrcObjectID;var row=state362.Projections.Sources.Single(s=>s.id.Equals(Key(native),StringComparison.OrdinalIgnoreCase));
    // The element must be a full circular arc. A start of 0 and an end of 2π give a span of 2π and
    // pass, while a half arc spanning π fails.
    var src=SourceOf(CadStructureWriter.Find(state.Document.Database,row.handle),state,tx,false,state362.Plane);Need(src.Native==native&&src.Curve.Kind=="circle"&&(geom.GetProperty("kind").GetString()=="circular_arc")&&DrawingProfileGeometry.Near(Math.Abs(geom.GetProperty("end_angle").GetDouble()-geom.GetProperty("start_angle").GetDouble()),Math.PI*2),
     "OUT_OF_SCOPE","This shared-sketch adapter requires independently selected complete projected Circle profiles.");
    // The stored center is converted into the sketch plane's local frame so it can be compared
    // with the source Circle center.
    var plane=state362.Plane;var center=WP.Local(plane,new Point3(geom.GetProperty("center")[0].GetDouble(),geom.GetProperty("center")[1].GetDouble(),geom.GetProperty("center")[2].GetDouble()));
    // The absolute dot product must be within 1e-8 of 1, so an opposite normal still passes. A
    // sketch normal of (0,0,1) against (0,0,-1) gives |-1| = 1.
    var normal=WP.Normal(state362.Plane);var pn=geom.GetProperty("normal");Need(Math.Abs(Math.Abs(normal.X*pn[0].GetDouble()+normal.Y*pn[1].GetDouble()+normal.Z*pn[2].GetDouble())-1)<=1e-8,
     "PROFILE_PLANE_MISMATCH","An actual projected Circle is not in the shared sketch's physical plane.");
    Need(DrawingProfileGeometry.Same(center,src.Curve.Center)&&DrawingProfileGeometry.Near(geom.GetProperty("radius").GetDouble(),src.Curve.Radius),
     "PROFILE_GEOMETRY_MISMATCH","An actual projected Circle does not match its exact retained source geometry.");
    // TryAdd fails when a second projection in the shared sketch comes from the same source. This
    // rejects coincident copies instead of overwriting the first binding.
    Need(sourcesById.TryAdd(native,src)&&projectionsBySource.TryAdd(native,projection),"OUT_OF_SCOPE","Coincident/duplicate source projections require a separate region ownership adapter.");
    // The arc is replaced by a plain circle record that keeps only center, normal and radius, so
    // its angles do not enter the retained shape.
    geom=Wire.Element(new{type="circle",center=geom.GetProperty("center"),normal=geom.GetProperty("normal"),radius=geom.GetProperty("radius")});}
   add($"sketch:{Key(contentId)}:{elementId}",geom,api);}}
 // The edited source must be among the shared sketch's projected sources; otherwise it drives
 // nothing in this part.
 Need(sourcesById.ContainsKey(edited.Native),"PROFILE_SOURCE_UNAVAILABLE","The actual shared sketch lacks the selected source binding.");
 var sheet=McDocumentsManager.GetActiveSheet();Need(sheet!=null,"DOCUMENT_CONTEXT_MISMATCH","The current drawing source sheet is unavailable.");
 // Each curve id is parsed as a hexadecimal handle, so 1A becomes 26. When it opens as a Circle,
 // the name becomes its current normalized handle; otherwise the stored name is kept. ToDictionary
 // throws if two sources share a curve id.
 var selectedNames=sourcesById.Values.Select(s=>s with{Name=state.Document.Database.TryGetObjectId(new Handle(Convert.ToInt64(s.Curve.Id,16)),out var id)&&string.Equals(tx.GetObject(id,OpenMode.ForRead).GetType().Name,"Circle",StringComparison.Ordinal)?Name(id,tx,state):s.Name}).ToDictionary(s=>s.Curve.Id,StringComparer.OrdinalIgnoreCase);
 var network=ReadNetwork(sheet,selectedNames,state,tx,cancel);Need(network.Available,"CONSTRAINTS_UNAVAILABLE","Read the actual existing ACAD source constraint network before a retained sweep edit.");
 // Only Radius or Diameter relations that name the edited Circle on either side and carry a
 // variable are candidates.
 var relations=network.Relations.Where(r=>new[]{"Radius","Diameter"}.Contains(r.Kind)&&(edited.Curve.Id.Equals(r.A,StringComparison.OrdinalIgnoreCase)||edited.Curve.Id.Equals(r.B,StringComparison.OrdinalIgnoreCase))&&r.Variable!=null).ToArray();
 // Exactly one driver must exist, so a Circle with none or with two such constraints stops here.
 Need(relations.Length==1&&relations[0].Variable is{IsNull:false},"OUT_OF_SCOPE","The selected Circle needs one actual existing native radius/diameter driver; no projected internal solver is substituted.");var driver=relations[0];
 // Every relation is copied with Available set to false for the manifest; only the single driver
 // takes part in the edit.
 var relationStates=network.Relations.Select(r=>r with{Available=false}).ToArray();var variables=DrawingVariablesAccess.Read(sheet,cancel);
 // Variables are sorted by key and annotated with the constraints the network lists for their id,
 // or null when it lists none.
 var sourceVars=variables.Select(v=>v with{Constraints=network.VariableConstraints.TryGetValue(v.Id,out var c)?c:null}).OrderBy(v=>Key(v.Id),StringComparer.OrdinalIgnoreCase).ToArray();
 // The driver's variable must match exactly one sheet variable by key, which refuses both a
 // missing and a duplicated identity.
 Need(variables.Count(v=>Key(v.Id).Equals(driver.Variable!.ToString(),StringComparison.OrdinalIgnoreCase))==1,"CONSTRAINT_VALUE_UNAVAILABLE","The source driver has no unique actual ACAD variable identity.");
 // retained collects one consumer per shared Circle profile. consumerIds and profileToSource stop
 // a sweep or profile from being claimed twice.
 var retained=new List<DrawingRetainedSweepConsumer366>();var consumerIds=new HashSet<McObjectId>();var profileToSource=new Dictionary<McObjectId,McObjectId>();
 foreach(var profileId in contents.OrderBy(Key,StringComparer.OrdinalIgnoreCase)){cancel();if(profileId.GetObjectOfType<SketchProfile>()is not SketchProfile profile)continue;
  // Every profile is recorded in the local graph whatever sketch it belongs to. Only profiles of
  // the shared sketch are bound to sources below.
  var upstream=ModelProfileLifecycleState340.Capture(profile,body,state,tx,cancel,true,owner);localGraphs.Add(new{mc_id=Key(profileId),
   design=ProfileDesign(upstream.Stored,cancel),layer=new{name=profile.DbEntity.Layer,visibility=profile.DbEntity.Visibility},
   metadata=ModelSketchLifecycleReader362.Metadata(profileId,profile.DbEntity,owner,state,tx,cancel)});
  // A profile without a single contour spec stops the capture, even when it lies outside the
  // shared sketch.
  if(upstream.Contour is not {} spec)throw new DomainException("OUT_OF_SCOPE","This source-driven Circle edit requires an actual single-contour native profile.");
  bool api=false;JsonElement graph=Wire.Element(spec);if(profile.ParentSketchID==shared){
   // The boundary must be non-empty and made only of circles and arcs. The expected Circle is
   // built from its first curve.
   var boundary=ModelProfileLifecycleState340.Boundary(upstream.ProfileGeometry,upstream.Plane,cancel);
   Need(boundary.Length!=0&&boundary.All(curve=>curve.Kind is "circle" or "arc"),"OUT_OF_SCOPE","Each shared-sketch native profile must select one actual Circle area without holes.");
   // Exactly one source must be equivalent to the expected Circle. Two sources with the same
   // center and radius would both match and fail.
   var expected=new ModelProfileSpec("circle",boundary[0].Center,boundary[0].Radius);var pairs=sourcesById.Where(p=>NanoCAD.Contracts.DrawingCircularSketch.Equivalent(p.Value.Curve,expected)).ToArray();
   Need(pairs.Length==1,"PROFILE_GEOMETRY_MISMATCH","The selected native profile contour lacks one unique actual source/projection Circle binding.");var pair=pairs[0];
   // The sweep is reached through the profile's dependent feature id and then checked from both
   // sides. It must point back at the profile, appear in this part's history and share the body as
   // host with the profile and its sketch.
   var cid=profile.Dependent3dFeatureID;var sweep=cid.GetObjectOfType<ExtrudeAlongPathFeature>();
   Need(sweep is not null&&((McObject)sweep).ID==profile.Dependent3dFeatureID&&contents.Contains(((McObject)sweep).ID)&&sweep.ProfileID==((McObject)profile).ID&&((HistoryItem)sweep).HostSolidID==((McObject)body).ID&&((HistoryItem)profile).HostSolidID==((McObject)body).ID&&((HistoryItem)upstream.Sketch).HostSolidID==((McObject)body).ID,
    "PROFILE_OWNERSHIP_MISMATCH","Each selected Circle profile must retain its exact typed sweep owner in this part.");Need(consumerIds.Add(((McObject)sweep).ID)&&profileToSource.TryAdd(((McObject)profile).ID,pair.Key),"PROFILE_OWNERSHIP_MISMATCH","A shared profile or typed sweep has duplicate ownership.");
   // The paths and the sweep's direct dependencies are read so the profile and every path can be
   // confirmed as real dependencies.
   var paths=sweep.GetPath();var dependencies=((Multicad.DatabaseServices.McEntity)sweep).GetDependsOn(false,false);
   Need(paths is not null&&paths.Count>0&&paths.All(p=>p is not null&&!p.ID.IsNull)&&dependencies is not null&&dependencies.Contains(((McObject)profile).ID)&&paths.All(p=>dependencies.Contains(p.ID)),"DEPENDENCY_OWNERSHIP_MISMATCH","A retained sweep lacks complete ordered path/profile dependencies.");
   // The taper variable id is kept so the MCS inventory check further down can confirm that this
   // sweep hosts it.
   var taperId=sweep.TaperAngleParamVarID;Need(!taperId.IsNull,"MODEL_DRIVER_CHANGED","The retained typed sweep has no native taper-driver identity.");
   // api is true only for the profile bound to the edited Circle. The consumer stores the source,
   // projection, profile, sweep, path and taper keys, with the source radius beside the profile
   // radius.
   api=pair.Key==edited.Native;retained.Add(new DrawingRetainedSweepConsumer366(Key(pair.Key),pair.Value.Curve.Id,Key(projectionsBySource[pair.Key]),Key(((McObject)profile).ID),Key(((McObject)sweep).ID),paths.Select(p=>Key(p.ID)).ToArray(),Key(taperId),sweep.PartOperation.ToString(),pair.Value.Curve.Radius,expected.Radius,api));
   graph=Wire.Element(new{type="circle",center=expected.Center,radius=expected.Radius});}
  add($"profile:{Key(profileId)}",graph,api);}
 // Each source needs its own profile. With sources A and B, P1→A and P2→B pass. P1→A and P2→A give
 // two entries but one distinct source and fail, and a missing profile gives too few entries.
 Need(profileToSource.Values.Distinct().Count()==sourcesById.Count&&profileToSource.Count==sourcesById.Count,"PROFILE_OWNERSHIP_MISMATCH","The shared sketch requires one distinct retained Circle profile/sweep per actual source; no whole-sketch selection is substituted.");
 // Every forming feature of the owner must be present there; one that consumes a retained Circle
 // profile must be that profile's own retained sweep.
 void link(HistoryItem? feature,McObjectId featureId,McObjectId profileId){cancel();
  Need(feature is not null&&((McObject)feature).ID==featureId&&feature.DbEntity.Document?.ID==owner.ID,"PROFILE_DISCOVERY_UNAVAILABLE","Complete actual forming-feature/profile bindings are unavailable.");
  // A profile outside profileToSource may have any consumer, but a retained Circle profile may
  // only be consumed by a sweep accepted in the profile pass.
  Need(!profileToSource.ContainsKey(profileId)||consumerIds.Contains(featureId),"PROFILE_OWNERSHIP_MISMATCH","A retained Circle profile has another actual consumer.");
  use.Add(new{feature=Key(featureId),profile=Key(profileId)});}
 // A feature that cannot be opened passes a null profile id, so link still rejects it.
 foreach(var featureId in ModelProfileDiscovery348.Ids<ExtrudeFeature>(owner,cancel)){cancel();var product=featureId.GetObjectOfType<ExtrudeFeature>();link(product,featureId,product?.ProfileID??McObjectId.Null);}
 foreach(var featureId in ModelProfileDiscovery348.Ids<RevolveFeature>(owner,cancel)){cancel();var product=featureId.GetObjectOfType<RevolveFeature>();link(product,featureId,product?.ProfileID??McObjectId.Null);}
 foreach(var featureId in ModelProfileDiscovery348.Ids<ExtrudeAlongPathFeature>(owner,cancel)){cancel();var product=featureId.GetObjectOfType<ExtrudeAlongPathFeature>();link(product,featureId,product?.ProfileID??McObjectId.Null);}
 // A loft is linked once for its ProfileID and once per section, so a retained Circle profile used
 // as any section is refused.
 foreach(var featureId in ModelProfileDiscovery348.Ids<LoftFeature>(owner,cancel)){cancel();var loft=featureId.GetObjectOfType<LoftFeature>();link(loft,featureId,loft?.ProfileID??McObjectId.Null);
  Need(loft is not null,"PROFILE_DISCOVERY_UNAVAILABLE","A native loft section inventory is unavailable.");
  for(int index=0;index<loft!.SectionsCount;index++){var section=loft.GetSection(index);Need(section is not null,"PROFILE_DISCOVERY_UNAVAILABLE","A native loft section is unavailable.");link(loft,featureId,((McObject)section!).ID);}}
 // Each projected source must match exactly one history content by key, because Single throws
 // otherwise.
 var sourceStates=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);foreach(var source in sources)addSource(source.handle,contents.Single(id=>Key(id).Equals(source.id,StringComparison.OrdinalIgnoreCase)));
 // Each drawing source and path is recorded once by handle, with its native id and stored properties.
 void addSource(string handle,McObjectId nativeId){cancel();var entity=tx.GetObject(CadStructureWriter.Find(state.Document.Database,handle),OpenMode.ForRead) as Entity;
  Need(entity is not null,"PROFILE_SOURCE_UNAVAILABLE","A retained drawing source is unavailable.");
  var value=new{handle,mc_id=Key(nativeId),layer=entity!.Layer,properties=EntityAdapter.StoredProperties(entity)};use.Add(value);sourceStates[handle]=value;}
 // Paths of every sweep are collected by key, so a Line shared by several sweeps is recorded once.
 var pathObjects=new Dictionary<string,McObjectId>(StringComparer.OrdinalIgnoreCase);foreach(var raw in contents){cancel();
  var sweep=raw.GetObjectOfType<ExtrudeAlongPathFeature>();if(sweep is not null){var path=sweep.GetPath();Need(path is not null&&path.Count>0&&path.All(p=>p is not null&&!p.ID.IsNull),"NATIVE_PATH_STATE_UNAVAILABLE","A retained typed sweep lacks a complete current path binding inventory.");foreach(var p in path)pathObjects[Key(p.ID)]=p.ID;}}
 // Each path must round-trip. Its handle resolves to a database id, and that handle combined with
 // the drawing document id must give back the same native id. The object must be exactly a Line.
 foreach(var contentId in pathObjects.Values){cancel();var geom=contentId.GetObjectOfType<DbGeometry>();ObjectId native=ObjectId.Null;Need(!contentId.IsNull&&geom is not null&&((McObject)geom).ID==contentId&&contentId.Handle!=0&&state.Document.Database.TryGetObjectId(new Handle(contentId.Handle),out native)&&McObjectId.FromHandle(native.Handle.Value,((McObject)drawing).ID)==contentId&&tx.GetObject(native,OpenMode.ForRead).GetType()==typeof(Line),
  "OUT_OF_SCOPE","This retained-sweep source edit requires actual resident drawing Line paths; generated path storage needs its owning adapter.");addSource(native.Handle.ToString(),contentId);}
 // These arguments name the representation's handle as the single target, and are reused for both
 // the history read and the variables read.
 var read=new Arguments("",state.Id,state.Revision,100,null,null,null,new[]{representation.Handle.ToString()},null,null,4,int.MaxValue,null,false,null,false,null,null,false,"model",false,0,100,false,null,null,null,null,false,null,null,null,null,null,false,null,null);
 // Only the first returned item is used, and an incomplete source/support graph stops the capture.
 var item=Wire.Element(ModelHistoryReader.Read(read,state,tx,Model(state,tx),"",System.Threading.CancellationToken.None,cancel)).GetProperty("items")[0];Need(item.GetProperty("complete").GetBoolean(),"HISTORY_UNAVAILABLE","The part's current native source/support graph is incomplete.");
 // Dependencies within each node and the nodes themselves are sorted case-insensitively, so the
 // manifest does not depend on the reader's order.
 var dependencyNodes=item.GetProperty("nodes").EnumerateArray().Select(value=>{
  var node=JsonNode.Parse(value.GetRawText())!.AsObject();node["dependencies"]=JsonSerializer.SerializeToNode(value.GetProperty("dependencies").EnumerateArray().Select(edge=>edge.GetString()!).OrderBy(edge=>edge,StringComparer.OrdinalIgnoreCase).ToArray(),Wire.Json);
  return Wire.Element(node);}).OrderBy(node=>node.GetProperty("mc_id").GetString(),StringComparer.OrdinalIgnoreCase).ToArray();
 var historyStates=new List<object>();var associationStates=new List<object>();
 foreach(var raw in contents.OrderBy(Key,StringComparer.OrdinalIgnoreCase)){cancel();if(raw.GetObjectOfType<HistoryItem>()is not HistoryItem item2)continue;
  // Each history item must be hosted by this body, have Ok status, and be neither suppressed nor
  // past the end of part.
  Need(((McObject)item2).ID==raw&&item2.HostSolidID==((McObject)body).ID&&item2.Status.ToString()=="Ok"&&!item2.IsSuppressed&&!item2.IsBeyondEndOfPart,
   "MODEL_STATE_UNAVAILABLE","Retained native history has an unhealthy, inactive or foreign owner.");
  // Apart from the body itself, only sketches, profiles, projections, extrudes, sweeps and drawing
  // views are accepted as history items.
  Need(raw==((McObject)body).ID||raw.GetObjectOfType<PlanarSketch>()is not null||raw.GetObjectOfType<SketchProfile>()is not null||raw.GetObjectOfType<ProjectionSketchEnt>()is not null||raw.GetObjectOfType<ExtrudeFeature>()is not null||raw.GetObjectOfType<ExtrudeAlongPathFeature>()is not null||raw.GetObjectOfType<DrawingView>()is not null,
   "OUT_OF_SCOPE","This shared Circle-source adapter retains extrusion/sweep construction and associative views; another downstream feature needs its typed source-edit adapter.");
  historyStates.Add(new{mc_id=Key(raw),layer=new{name=item2.DbEntity.Layer,visibility=item2.DbEntity.Visibility},metadata=ModelSketchLifecycleReader362.Metadata(raw,item2.DbEntity,owner,state,tx,cancel)});
  // Observed dependents and observed profiles both come from Dependents, called with the flag set
  // each way.
  var sweep=raw.GetObjectOfType<ExtrudeAlongPathFeature>();if(sweep!=null)associationStates.Add(new{mc_id=Key(raw),observed_dependents=Dependents(sweep,body,contents,followers,false,cancel),observed_profiles=Dependents(sweep,body,contents,followers,true,cancel)});}
 var variableInventory=NanoCAD.Contracts.Wire.Element(ModelVariablesReader.Read(read,state,tx,Model(state,tx),"",System.Threading.CancellationToken.None,cancel));
 // The variable inventory must report the same owner document that the manifest records.
 Need(variableInventory.GetProperty("mc_document_id").GetString()==Key(owner.ID),"DOCUMENT_CONTEXT_MISMATCH","Retained MCS variables have another actual owner.");
 // Each retained sweep's taper variable must appear exactly once, be hosted by that sweep, and
 // have a readable value.
 foreach(var consumer in retained){var matches=variableInventory.GetProperty("variables").EnumerateArray().Where(v=>string.Equals(v.GetProperty("mc_id").GetString(),consumer.taper_variable_id,StringComparison.OrdinalIgnoreCase)).ToArray();
  Need(matches.Length==1,"MODEL_DRIVER_CHANGED","The retained taper variable has no unique actual MCS inventory identity.");
  Need(string.Equals(matches[0].GetProperty("host_object_id").GetString(),consumer.feature_id,StringComparison.OrdinalIgnoreCase)&&matches[0].GetProperty("value_available").GetBoolean(),"MODEL_DRIVER_CHANGED","The sweep taper variable lacks its actual current owning feature/value.");}
 // The manifest joins every identity, graph and state captured above into one JSON element, which
 // is also handed to use.
 var manifest=Wire.Element(new{body=Key(body.ID),owner=Key(owner.ID),drawing=Key(drawing.ID),provenance=Key(body.LastPartItemID),history=dependencyNodes,
  profileConstruction=ModelProfileDiscovery348.ConstructionIds(owner,cancel).Select(Key).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(),variables=Variables(variableInventory.GetProperty("variables")),relations=relationStates,sourceVariables=sourceVars,
  sheet=Key(sheet.ID),driver=Key(driver.Id),variable=Key(driver.Variable),projections=sketchGraphs,profiles=localGraphs,historyGraph=historyStates,associationGraph=associationStates,sourceStates=sourceStates.OrderBy(p=>p.Key,StringComparer.OrdinalIgnoreCase).Select(p=>p.Value).ToArray(),
  source=EntityAdapter.StoredProperties(resolved),geometry=ModelProfileElementsState358.Metadata(resolved,tx,cancel,true,false)});use.Add(manifest);
 // Warnings start from the sketch constraint observations and grow where native state could not be
 // read.
 var warnings=ModelSketchConstraintObservation353.Warnings(localConstraints).ToList();
 // A sheet variable lacking downstream, object or constraint data adds a warning instead of
 // failing the capture.
 if(variables.Any(v=>v.Downstream is null||v.Objects is null||v.Constraints is null))warnings.Add("ACAD_SOURCE_PRIVATE_CONSUMERS_UNOBSERVED: Actual source dimension/variable IDs, expressions, available consumer graph and typed native projections/profiles/sweeps are checked; unavailable private ACAD action consumers are not an empty or complete inventory claim.");
 var sweepMetadata=ModelProfileElementsState358.Metadata(resolved,tx,cancel,true,false);
 // A warning is added when any owned metadata record carries an association-manager observation.
 if(sweepMetadata.GetProperty("owned").EnumerateArray().Any(record=>record.TryGetProperty("assoc_manager_observation",out _)))warnings.Add("RETAINED_SWEEP_ASSOC_PRIVATE_STATE_UNOBSERVED: Actual resident native storage owners, readable metadata, typed profiles/paths/feature drivers and source ACAD relations are checked; private association-manager internals are not claimed observed or completely preserved.");
 // The Brep must be non-null and pass CheckEntity, and it is disposed after the check. A Teigha
 // runtime exception or NotSupportedException during validation becomes a warning instead of
 // stopping the capture.
 try{using(var brep=new Brep(resolved))Need(!brep.IsNull&&brep.CheckEntity(),"INVALID_GEOMETRY","Native B-rep validation reports an invalid retained part.");}
 catch(Exception){warnings.Add("NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");}
 catch(NotSupportedException){warnings.Add("NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");}
 // The result carries the edited identities, the source's original radius and the shared sketch.
 // It also holds the manifest, shapes, sweep consumers ordered by feature id, the feature order
 // inventory, followers, constraints and warnings.
 return new(body.ID,shared,Key(owner.ID),Key(edited.Native),Key(driver.Id),Key(driver.Variable),edited.Curve.Radius,projections,sourcesById.Values.Select(s=>s.Curve.Id).ToArray(),
  manifest,shapes.ToArray(),retained.OrderBy(c=>c.feature_id,StringComparer.OrdinalIgnoreCase).ToArray(),ModelFeatureReorderState345.Inventory(state,tx,cancel),
  followers,localConstraints.ToArray(),warnings.ToArray());}}}
