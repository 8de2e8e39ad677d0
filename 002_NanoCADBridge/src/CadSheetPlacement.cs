/*
 * Answers a placement query on a paper layout in one of three modes, chosen in Read. The first
 * checks one dimension label's text envelopes against a drawing view's projected lines and arcs.
 * The second fits the target view and every view aligned to it as a group through
 * SheetGroupPlacement. The third checks translating the single target view and asks
 * SheetPlacementSolver for a clear shift. In the last two modes, Read first builds an axis-aligned
 * footprint for every visible top-level entity, then hands the target and the other footprints to
 * ReadGroup when a group is requested. Fixed-object lists are paged by start index and size and
 * cut to a serialized byte budget.
 */
namespace NanoCADBridge;

using System.Text.Json;
using Multicad;
using Multicad.Mc3D;
using Multicad.Geometry;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

// Read-only sheet risk plus one Paper-layout placement proposal. Ordinary
// updating orthographic drawing views receive a common translation only; no
// entity, association, view property, size, scale, or layer value is changed.
internal static partial class CadSheetPlacement {
 /// <summary>
 /// Returns one entry for each group dimension that has no measured text and one for each text mark
 /// that conflicts. When positions is non-null it holds the proposed member origins, and each mark
 /// is shifted by its owner's offset from its current origin. Each conflicting label gets a shift
 /// from SheetPlacementSolver.Nearest. Boxes already given a suggestion become obstacles for later
 /// labels, so dimension order decides which label takes a free spot first.
 /// </summary>
 static List<object> GroupLabels(List<GroupDimension> dimensions,List<GroupView> views,SheetGroupMember[] members,Point2[]? positions,SheetBox[] obstacles,SheetBox? area,double clearance,Action check){
  // One translation moves children with their alignment parents. Each owned
  // text label then reflows independently, so it receives its own bounded
  // search; an unchanged group already de-overlapped its ownership envelope.
  // Anything overlapping another owner or fixed object is reported here and
  // remains exactly where nanoCAD put it.
  SheetBox Local(SheetBox box,int owner)=>positions==null?box:
   box.Shift(positions[owner].X-members[owner].Origin.X,positions[owner].Y-members[owner].Origin.Y);
  // Select passes the element index, which matches the index used for members and positions, so
  // each view box is shifted by its own member's offset.
  Func<GroupView,int,(string Handle, SheetBox Box)> view=(v,i)=>(v.Footprint.Handle,
   Local(v.Footprint.Box!.Value,i));
  // Every group view's footprint, including the view that owns the label being checked, is an
  // obstacle for text.
  var obstacleLabels=views.Select(view).ToList();
  (string Handle, SheetBox Box)[] labels=dimensions.SelectMany(d=>
   (d.Footprint.Parts?.Marks ?? new List<Mark>()).Where(m=>m.Kind=="text").Select(m=>(d.Footprint.Handle,Local(m.Bounds,d.Owner)))).ToArray();
  (string Handle, SheetBox Box)[] arrows=dimensions.SelectMany(d=>
   (d.Footprint.Parts?.Marks ?? new List<Mark>()).Where(m=>m.Kind=="arrow_candidate").Select(m=>(d.Footprint.Handle,Local(m.Bounds,d.Owner)))).ToArray();
  var results=new List<object>();
  // A dimension whose explode failed or produced no text mark cannot be checked, so it is reported
  // instead of passing unchecked.
  foreach(var bound in dimensions.Where(d=>d.Footprint.Parts==null || !d.Footprint.Parts.Marks.Any(m=>m.Kind=="text")))
   results.Add(new{handle=bound.Footprint.Handle,reason="dimension_text_envelope_unavailable"});
  // Boxes of labels that already received a suggested shift, so later suggestions avoid them.
  var moved=new List<SheetBox>();
  foreach(var label in labels){ check();
   // Filtering by handle removes the label's own arrows and its other text marks, so a dimension
   // with several text pieces is not tested against itself.
   var nearby=obstacleLabels.Concat(arrows.Where(a=>a.Handle!=label.Handle)).Concat(labels.Where(l=>l.Handle!=label.Handle)).ToArray();
   // Owners are de-duplicated ordinally, so a dimension with several conflicting marks is listed
   // once.
   string[] owners=nearby.Where(o=>label.Box.Conflicts(o.Box,clearance)).Select(o=>o.Handle).Distinct(StringComparer.Ordinal).ToArray();
   bool fixedObject=obstacles.Any(b=>label.Box.Conflicts(b,clearance));
   if(owners.Length!=0 || fixedObject){
    Point2? position=null;
    // Without a usable area no search runs, and the entry is reported with a null suggestion.
    if(area is {HasArea:true} limits){
     // Turns the area into the range of shifts that keep the label inside it; with an area from 0
     // to 420 and a label from 10 to 40, x shifts run from -10 to 380.
     var allowed=new SheetBox(limits.Left-label.Box.Left,limits.Bottom-label.Box.Bottom,
      limits.Right-label.Box.Right,limits.Top-label.Box.Top);
     // The search starts from a zero shift, so a position close to the label's current one is
     // preferred.
     position=SheetPlacementSolver.Nearest(label.Box,nearby.Select(o=>o.Box).Concat(obstacles).Concat(moved).ToArray(),
      allowed,new Point2(0,0),clearance,check);
     if(position!=null) moved.Add(label.Box.Shift(position.X,position.Y));
    }
    // The solver returns a shift, so the suggested position is the dimension's text position,
    // carried by its owner's group translation, plus that shift.
    var dimension=dimensions.First(d=>d.Footprint.Handle==label.Handle);var text=Local(new SheetBox(dimension.Text.X,dimension.Text.Y,dimension.Text.X,dimension.Text.Y),dimension.Owner);
    results.Add(new{handle=label.Handle,reason="dimension_text_envelope_overlap",overlapping_handles=owners,
     fixed_object_overlap=obstacles.Any(b=>label.Box.Conflicts(b,clearance)),text_bounds=label.Box.Coordinates(),
     suggested_text_position=position==null?null:new[]{text.Left+position.X,text.Bottom+position.Y},
     suggested_operation="set_dimension_text_position"});
   }
  }
  return results;
 }
 /// <summary>
 /// Collects the target view and, through ChildViews, every view transitively aligned to it, giving
 /// each child a side. Projected dimensions anchored to exactly one member become owned
 /// annotations, and everything else becomes a fixed obstacle. SheetGroupPlacement.Fit runs only
 /// when no reason has been recorded. The result lists sorted reasons, per-member origins, one
 /// property operation per member when anything moves, label conflicts and a paged fixed-object
 /// list.
 /// </summary>
 static object ReadGroup(SheetPlacementRequest request,Layout layout,BlockTableRecord block,Transaction tx,
  List<(Entity Entity,McObjectId Id,DrawingView View)> views,Footprint? selected,
  List<Footprint> objects,SheetBox? area,SheetBox extent,Point2 preferred,
  Action check,int room,string instance,string documentId){
  // Reasons form a set, so a repeated problem appears once; any reason suppresses the fit.
  HashSet<string> reasons=new(StringComparer.Ordinal);
  // Visible top-level footprints from Read, keyed by handle; entities skipped there are ignored
  // here too.
  var fixedByHandle=objects.ToDictionary(o=>o.Handle,StringComparer.Ordinal);
  // Read keeps the target footprint apart, so it is added back here for member lookup.
  if(selected!=null) fixedByHandle.Add(selected.Handle,selected);
  var target=views.Single(v=>v.Entity.Handle.ToString()==request.View);
  McObjectId parentId=target.View.ParentViewID;
  // A view aligned to a parent cannot act as the group root; the caller is asked to select the
  // parent.
  if(!parentId.IsNull && target.View.AlignOnParent) reasons.Add("select_the_parent_of_this_aligned_view");
  var group=new List<GroupView>();
  var byId=views.ToDictionary(v=>v.Id);
  var queued=new HashSet<McObjectId>();
  // Breadth-first queue of view ids paired with their parent's group index, which is -1 for the
  // root.
  var pending=new Queue<(McObjectId Id,int Parent)>();
  pending.Enqueue((target.Id,-1));
  while(pending.TryDequeue(out var item)){ check();
   // A second visit (a cycle, or a view listed under two parents) or an id missing from this
   // layout's views marks the inventory inconsistent and drops the entry.
   if(!queued.Add(item.Id) || !byId.TryGetValue(item.Id,out var entry)){ reasons.Add("child_inventory_inconsistent"); continue; }
   string handle=entry.Entity.Handle.ToString();
   // Members without a footprint of positive area are dropped and recorded, which blocks the fit.
   if(!fixedByHandle.TryGetValue(handle,out var footprint) || footprint.Box is not {HasArea:true}){ reasons.Add("member_bounds_unavailable:"+handle); continue; }
   // Members that are not ordinary, automatically updating projections still join the group but
   // block the fit.
   if(!Ordinary(entry.View) || !entry.View.EnableAutoUpdate) reasons.Add("member_requires_an_ordinary_updating_projection:"+handle);
   var layer=(LayerTableRecord)tx.GetObject(entry.Entity.LayerId,OpenMode.ForRead);
   // Fields, a locked or dependent layer, or a blank view name (which the property operation
   // carries) block the fit.
   if(entry.Entity.HasFields || layer.IsLocked || layer.IsDependent || string.IsNullOrWhiteSpace(entry.View.Name))
    reasons.Add("member_properties_unavailable:"+handle);
   string side="root";
   if(item.Parent>=0){
    var fit=group[item.Parent].View;
    // The side comes from the paper offset between the child's and the parent's view-plane
    // origins. A child at (100,50) with its parent at (100,200) gives x 0 and y -150, so the child
    // is below. Coincident origins fall back to the side given in the request, and an oblique
    // offset is unknown.
    var childOrigin=entry.View.ViewPlane.Origin; var parentOrigin=fit.ViewPlane.Origin;
    double x=childOrigin.X-parentOrigin.X,y=childOrigin.Y-parentOrigin.Y;
    string? requested=request.MemberSides.GetValueOrDefault(handle);
    string expected=Math.Abs(x)<=1e-8 && Math.Abs(y)<=1e-8 ? requested??"unknown"
     : Math.Abs(x)<=1e-8 ? y<0?"below":"above"
     : Math.Abs(y)<=1e-8 ? x<0?"left":"right" : "unknown";
    // An unknown side, or a requested side that contradicts the measured one, blocks the fit.
    side=expected; if(expected=="unknown" || requested is not null && requested!=expected) reasons.Add("alignment_axis_or_side_unresolved:"+handle);
   }
   // The index is taken before children are queued, so each child refers to this entry by its
   // position in group.
   int index=group.Count; group.Add(new GroupView(entry.Entity,entry.Id,entry.View,footprint,item.Parent,side));
   var children=entry.View.ChildViews;
   if(children is null) reasons.Add("child_inventory_unavailable:"+handle);
   else{
    // A child must name this view as its parent; only aligned children join the group, and
    // unaligned ones are left out of it.
    foreach(var childId in children){ check(); if(!byId.TryGetValue(childId,out var child) || child.View.ParentViewID!=entry.Id) reasons.Add("child_inventory_inconsistent:"+handle); else if(child.View.AlignOnParent) pending.Enqueue((childId,index)); }
    // The reverse check: an aligned view that claims this parent but is missing from ChildViews
    // also marks the inventory inconsistent.
    if(views.Any(v=>v.View.ParentViewID==entry.Id && v.View.AlignOnParent && !children.Contains(v.Id))) reasons.Add("child_inventory_inconsistent:"+handle);
   }
  }
  // Sides supplied for the root or for views outside the group are reported rather than silently
  // ignored.
  foreach(string h in request.MemberSides.Keys) if(!group.Any(g=>g.Parent>=0 && g.Footprint.Handle==h)) reasons.Add("paper_side_supplied_for_nonchild:"+h);
  var viewIndex=group.Select((g,i)=>(handle:g.Footprint.Handle,index:i)).ToDictionary(p=>p.handle,p=>p.index);
  // Read each measured text only after a reserved group was explicitly requested.
  var dimensions=new List<GroupDimension>();var externals=new List<(Footprint Footprint,List<SheetBox> Boxes)>();
  // Set once the requested frame handle is found among the visible block references.
  bool frameDrawn=false;
  var table=(BlockTable)tx.GetObject(block.Database.BlockTableId,OpenMode.ForRead);
  // Walks the paper block to classify each visible footprint that is not a group member; block
  // order sets the order of fixed objects and of their pages.
  foreach(var entityId in block){ check(); string handle=entityId.Handle.ToString();
   if(!fixedByHandle.TryGetValue(handle,out var footprint) || viewIndex.ContainsKey(handle)) continue;
   var entity=(Entity)tx.GetObject(entityId,OpenMode.ForRead);
   // An obstacle without bounds cannot be avoided, so it blocks the fit.
   if(footprint.Box is not {} box){ reasons.Add("obstacle_bounds_unavailable:"+handle); continue; }
   if(entity is Dimension dimension){
    var loadedSummary=EntityAdapter.Summary(dimension,table[BlockTableRecord.ModelSpace],instance,documentId,true);
    // A null association result leaves the dimension as a fixed obstacle.
    var loaded=CadProjectedDimensionAssociationReader.ReadLoaded(dimension,loadedSummary,check,false,false);
    if(loaded is not null){
     var association=Wire.Element(loaded);
     // With incomplete anchor links, ownership is unknown; the dimension blocks the fit and also
     // stays a fixed obstacle.
     if(!association.GetProperty("links_complete").GetBoolean())
      reasons.Add("dimension_view_anchors_unavailable:"+handle);
     else{
      // Distinct view handles referenced by the dimension's links.
      var owners=association.GetProperty("links").EnumerateArray()
       .Select(link=>link.GetProperty("view_ref").GetProperty("handle").GetString()!).Distinct().ToArray();
      // Anchored to exactly one member, the dimension moves with that view, so it becomes an owned
      // annotation rather than an obstacle.
      if(owners.Length==1 && viewIndex.TryGetValue(owners[0],out int owner)){
       dimensions.Add(new GroupDimension(footprint,owner,new Point2(dimension.TextPosition.X,dimension.TextPosition.Y)));
       continue;
      }
      // Anchored to a member and to at least one other view, the dimension blocks the fit and also
      // stays a fixed obstacle.
      if(owners.Any(viewIndex.ContainsKey))
       reasons.Add("dimension_spans_multiple_views:"+handle);
     }
    }
   }
   bool isFrame=request.FrameHandle==handle && entity is BlockReference;
   frameDrawn=frameDrawn || isFrame;
   // && binds tighter than ||, so boxes are broken down for the frame and for any object whose box
   // covers the whole limits extent; every other object contributes its single box.
   externals.Add((footprint,ObstacleBoxes(entity,box,isFrame || box.Contains(extent) && extent.HasArea,tx,check)));
  }
  // A frame handle that matched no visible block reference is reported.
  if(request.FrameHandle!=null && !frameDrawn) reasons.Add("frame_handle_is_not_a_visible_fixed_block:"+request.FrameHandle);
  // Each member envelope is its footprint widened by the annotation margin.
  var members=group.Select((g,index)=>{var p=g.View.ViewPlane.Origin;var envelope=g.Footprint.Box!.Value.Expand(request.AnnotationMargin);
   // Paper labels keep their own measured envelope, but a detached aligned
   // dimension belongs to its owning view element. Reserve that member-local
   // envelope too; otherwise a common translation can move the view into the
   // frame even though both scoped entities remain unselected and unchanged.
   foreach(var owned in dimensions.Where(d=>d.Owner==index))
    envelope=envelope.Union(owned.Footprint.Box!.Value);
   return new SheetGroupMember(g.Footprint.Handle,g.Parent,g.Side,new Point2(p.X,p.Y),envelope);}).ToArray();
  // Without a usable area or a limits extent no fit is tried, which also guarantees that area is
  // non-null where Fit dereferences it.
  if(area is not {HasArea:true} || !extent.HasArea) reasons.Add("usable_sheet_extent_unavailable");
  // Obstacles for the fit are the fixed-object boxes plus the caller's reserved areas.
  var boxes=externals.SelectMany(item=>item.Boxes).Concat(request.ReservedAreas).ToArray();
  // The result is indexed like members: one origin per member, or null when no fit was found.
  var allowed=reasons.Count != 0 ? null : SheetGroupPlacement.Fit(members,boxes,
   area!.Value,preferred,request.Clearance,check,request.CompactSpacing);
  if(allowed is null && reasons.Count==0) reasons.Add("no_fit_with_compact_or_current_spacing");
  // Moves under 1e-8 on both axes count as no change, and then no operations are emitted.
  bool placementChanged=allowed!=null && members.Where((m,i)=>
   Math.Abs(allowed[i].X-m.Origin.X)>1e-8 || Math.Abs(allowed[i].Y-m.Origin.Y)>1e-8).Any();
  // Labels are checked at the proposed origins when a fit exists, and at the current origins
  // otherwise.
  var labelProblems=GroupLabels(dimensions,group,members,allowed,boxes,area,request.Clearance,check);
  // When anything moves, every member gets an operation with its absolute position, including
  // members whose origin stays the same.
  var operations=!placementChanged?[]
   :group.Select((g,i)=>new{operation="set_drawing_view_properties",layout_handle=layout.Handle.ToString(),
    view_handle=g.Footprint.Handle,name=g.View.Name,position=new[]{allowed![i].X,allowed![i].Y}}).ToArray();
  // A start equal to the count is accepted and yields an empty page.
  if(request.Start>externals.Count) throw new DomainException("INVALID_ARGUMENT","start_index exceeds the fixed sheet objects.");
  var result=new Dictionary<string,object?>{["mode"]="aligned_group",["coordinate_system"]="paper_wcs_xy",
   ["view_handle"]=request.View,["available_area"]=area?.Coordinates(),
   ["reserved_areas"]=request.ReservedAreas.Select(b=>b.Coordinates()).ToArray(),
   ["clearance"]=request.Clearance,["annotation_margin"]=request.AnnotationMargin,
   ["fit_found"]=allowed!=null,["unavailable_reasons"]=reasons.OrderBy(v=>v,StringComparer.Ordinal).ToArray(),
   ["placement_changed"]=placementChanged,["suggested_operations"]=operations,
   ["members"]=group.Select((g,i)=>new{handle=g.Footprint.Handle,parent_handle=g.Parent<0?null:group[g.Parent].Footprint.Handle,side=g.Side,
    origin=new []{members[i].Origin.X,members[i].Origin.Y},proposed_origin=allowed==null?null:new []{allowed[i].X,allowed[i].Y},
    bounds=g.Footprint.Box!.Value.Coordinates(),envelope=members[i].Envelope.Coordinates(),
    dimension_handles=dimensions.Where(d=>d.Owner==i).Select(d=>d.Footprint.Handle).ToArray()}).ToArray(),
   ["label_conflicts"]=labelProblems,["total_fixed_objects"]=externals.Count,["start_index"]=request.Start,
   ["scope"]="Ordinary aligned views at their existing scale. Compact or retain spacing while preserving alignment axes and sides. Projected dimensions with verified same-view anchors reserve their measured envelope; independent paper annotations remain fixed. Suggested label positions use measured text bounds and require separate inspection; native regeneration can reflow text. Verify sheet placement again and inspect capture_view after grouped moves and model edits."};
  // Bytes left for fixed objects: the budget minus everything else serialized with the same
  // options, minus 256 for the paging fields added afterwards.
  int fixedRoom=room-JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length-256;
  // If members and operations alone fill the budget, the response cannot be split into pages.
  if(fixedRoom<=0) throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Complete group members and property operations exceed the available response bytes.");
  var items=new List<object?>();int cursor=request.Start;
  while(cursor<externals.Count&&items.Count<request.Size){ check();var (footprint,obstacleBoxes)=externals[cursor];
   var item=new{handle=footprint.Handle,kind=footprint.Kind,bounds=footprint.Box!.Value.Coordinates(),obstacle_boxes=obstacleBoxes.Count};
   // The extra byte covers the array separator.
   int size=JsonSerializer.SerializeToUtf8Bytes(item,Wire.Json).Length+1;
   // A page stops at the first item that does not fit; only an oversized first item is an error,
   // so every page either makes progress or fails.
   if(size>fixedRoom){if(items.Count!=0)break;throw new DomainException("RESPONSE_LIMIT_EXCEEDED","One fixed sheet item exceeds the remaining response space.");}
   fixedRoom-=size; items.Add(item); cursor++;
  }
  // next_index is null once the last fixed object has been included.
  result["fixed_objects"]=items;result["next_index"]=cursor<externals.Count?cursor:null;result["complete"]=cursor==externals.Count;
  return result;
 }
 /// <summary>
 /// Exception filter for errors meaning a primitive's geometry could not be read; other exceptions
 /// propagate.
 /// </summary>
 static bool PrimitiveReadUnavailable(Exception error)=>error is NotSupportedException or NotImplementedException
  or DomainException { Error.code:"INVALID_GEOMETRY" }
  or Teigha.Runtime.Exception { ErrorStatus: Teigha.Runtime.ErrorStatus.InvalidInput or Teigha.Runtime.ErrorStatus.AmbiguousInput
   or Teigha.Runtime.ErrorStatus.AmbiguousOutput or Teigha.Runtime.ErrorStatus.DegenerateGeometry };
 // null means this primitive could not be classified honestly.
 static bool? LabelIntersects(EntityGeometry element,SheetBox[] boxes){
  // A line segment is tested by its end points; a non-finite coordinate makes the result
  // indeterminate.
  if(element?.GeometryType==GeometryType.kLineSeg){
   using var segment=element.LineSeg; if(segment==null) return null; var a=segment.StartPoint;var b=segment.EndPoint;
   if(!double.IsFinite(a.X) || !double.IsFinite(a.Y) || !double.IsFinite(b.X) || !double.IsFinite(b.Y)) return null;
   return boxes.Any(box=>SheetLabelIntersection.Line(box,new Point2(a.X,a.Y),new Point2(b.X,b.Y)));
  }
  // Any primitive other than a line segment must read as a circular arc; anything else is
  // indeterminate.
  if(element==null || DrawingViewsReader.CircularArcShape.Read(element) is not {} arc) return null;
  // The start angle is measured from the arc's start point, and a full circle sweeps 2π.
  var c=arc.Center;double start=Math.Atan2(arc.Start.Y-c.Y,arc.Start.X-c.X);
  return boxes.Any(box=>SheetLabelIntersection.Arc(box,new Point2(c.X,c.Y),arc.Radius,start,arc.FullCircle?Math.PI*2:arc.Sweep));
 }
 /// <summary>
 /// Checks one dimension's measured text envelopes, optionally moved to a requested text position,
 /// against the primitives of one drawing view's projection. clear is true only when every
 /// primitive was classified and none conflicts, false when any primitive conflicts, and null
 /// otherwise. reason names the first condition that blocked the check.
 /// </summary>
 static object CheckLabel(SheetPlacementRequest request,BlockTableRecord space,DrawingView view,Transaction tx,Action check){
  // The label handle is parsed as hexadecimal using the invariant culture.
  long handle=long.Parse(request.LabelHandle!,System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture);
  // The handle must resolve to a dimension that is not erased and is owned directly by the
  // selected paper block; anything else is out of scope.
  if(space.Database.TryGetObjectId(new Teigha.DatabaseServices.Handle(handle),out var labelId) &&
   !labelId.IsNull && !labelId.IsErased && !labelId.IsEffectivelyErased &&
   tx.GetObject(labelId,OpenMode.ForRead) is Dimension dimension && dimension.OwnerId==space.ObjectId){}
  else
   throw new DomainException("OUT_OF_SCOPE","Choose a dimension on the selected Paper layout.");
  // dimension is replaced by the bound value, which stays in use until the binding is disposed at
  // the end of the method.
  using var association=CadNativeDimensionBinding357.Bind(dimension); dimension=(Dimension)association.Value;
  var parts=DimensionParts(dimension,check);
  // Only text marks are measured; arrow candidates are not part of the label envelope.
  SheetBox[] measured=parts.Marks.Where(m=>m.Kind=="text").Select(m=>m.Bounds).ToArray();
  var current=dimension.TextPosition;
  Point2 target=request.LabelPosition??new Point2(current.X,current.Y);
  // Each text box moves by the distance from the current text position to the target; with no
  // requested position the shift is zero.
  SheetBox[] moved=measured.Select(b=>b.Shift(target.X-current.X,target.Y-current.Y)).ToArray();
  // Clearance is applied by growing the text boxes before primitives are tested against them.
  SheetBox[] conflicts=moved.Select(b=>b.Expand(request.Clearance)).ToArray();
  int members=0,indeterminate=0,conflicting=0;int? marker=null;
  string? reason=null;
  // Conditions are tried in order (view kind, complete text envelope, projection geometry), and
  // only the first one found becomes the reason.
  if(view.EnableAutoUpdate is not true || !Ordinary(view)) reason="ordinary_updating_projection_required";
  else if(measured.Length==0 || parts.Status!="detached_dimension_graphics") reason="complete_text_envelope_unavailable";
  else {
   var geometry=view.GetViewGeometry(true)?.ToList();
   if(geometry is null || geometry.Count==0) reason="projection_geometry_unavailable";
   // A primitive that cannot be classified is counted as indeterminate instead of failing the
   // whole check.
   try{ foreach(var element in geometry??[]){check();
    bool? intersects;try{intersects=LabelIntersects(element,conflicts);}
    catch(Exception error) when (PrimitiveReadUnavailable(error)){intersects=null;}
    if(intersects is null){indeterminate++;continue;} members++;
    // Records the first conflicting primitive that has a non-negative graphics marker; a marker
    // read failure is ignored.
    if(intersects==true){conflicting++;if(marker is null){try{int read=element.GSMarker;if(read>=0)marker=read;}catch(Exception error) when (PrimitiveReadUnavailable(error)){}}}}
   }
   finally{foreach(var disposable in geometry?.Distinct(ReferenceEqualityComparer.Instance) ?? [])
    if(disposable is IDisposable cleanup) cleanup.Dispose();}
  }
  // Any unclassified primitive leaves the result undetermined unless a conflict was found.
  if(reason==null && indeterminate!=0) reason="some_projected_primitive_types_unavailable";
  // A conflict is decisive even when a reason is set; the absence of conflicts counts as clear
  // only when no reason is set.
  bool? clear=conflicting>0?false:reason==null?true:null;
  return new{view_handle=request.View,label_handle=request.LabelHandle!,coordinate_system="paper_wcs_xy",
   current_text_position=new[]{current.X,current.Y},proposed_text_position=new[]{target.X,target.Y},
   envelope_source=request.LabelPosition==null?"measured":"translated_measured_envelopes",
   text_envelopes=moved.Select(b=>b.Coordinates()).ToArray(),clearance=request.Clearance,
   classified_primitives=members,unclassified_primitives=indeterminate,conflicting_primitives=conflicting,
   first_conflict_marker=marker,clear,reason,dimtmove=dimension.Dimtmove,
   scope="Text envelopes against this projection's lines and circular arcs, including contact and axis-aligned paper clearance. Recheck actual glyphs after a write; use the full sheet to review other annotations."};
 }
 /// <summary>
 /// Entry point. Rejects model layouts and views not on this layout, then routes label checks and
 /// group requests. Otherwise it evaluates translating the single target view to request.Proposed.
 /// </summary>
 internal static object Read(SheetPlacementRequest request,Layout layout,BlockTableRecord block,Transaction tx,
  List<(Entity Entity,McObjectId Id,DrawingView View)> views,Action check,int responseRoom,string instance,string documentId){
  if(layout.ModelType) throw new DomainException("OUT_OF_SCOPE","Sheet placement requires an explicit Paper layout.");
  var target=views.SingleOrDefault(v=>v.Entity.Handle.ToString()==request.View);
  if(target.View==null) throw new DomainException("OUT_OF_SCOPE","Choose a drawing view from this layout.");
  // A label check needs only the target view and skips the obstacle inventory.
  if(request.LabelHandle!=null) return CheckLabel(request,block,target.View,tx,check);
  var viewIds=views.ToDictionary(v=>v.Entity.ObjectId);
  Point3d origin=target.View.ViewPlane.Origin;
  // Without a proposed origin the view is tested where it is, so delta is zero.
  Point2 proposed=request.Proposed ?? new Point2(origin.X,origin.Y);
  var delta=new Point2(proposed.X-origin.X,proposed.Y-origin.Y);
  Extents2d limitsValue=layout.Limits;
  var limits=new SheetBox(limitsValue.MinPoint.X,limitsValue.MinPoint.Y,limitsValue.MaxPoint.X,limitsValue.MaxPoint.Y);
  var paper=layout.PlotPaperSize;
  // The usable area starts as the layout limits when they have area.
  SheetBox? fixedArea=limits.HasArea?limits:null;
  // A requested area is intersected with the limits, or used alone when the limits are empty.
  // Limits 0,0–420,297 and a request of 10,10–500,200 give 10,10–420,200. A disjoint request
  // yields a box without area, which later checks treat as unusable.
  if(request.Area is {} requested) fixedArea=fixedArea is {} l?new SheetBox(Math.Max(l.Left,requested.Left),Math.Max(l.Bottom,requested.Bottom),Math.Min(l.Right,requested.Right),Math.Min(l.Top,requested.Top)):requested;
  var objects=new List<Footprint>();Footprint? target_footprint=null;
  foreach(ObjectId id in block){ check();
   // Only visible top-level entities on layers that are on and thawed count; the layout's own
   // viewport, number 1, is skipped.
   if(id.IsErased || id.IsEffectivelyErased) continue;
   if(tx.GetObject(id,OpenMode.ForRead) is not Entity entity) continue;
   var layer=(LayerTableRecord)tx.GetObject(entity.LayerId,OpenMode.ForRead);
   if(!entity.Visible || layer.IsOff || layer.IsFrozen || entity is Viewport { Number:1 }) continue;
   string handle=entity.Handle.ToString(); Footprint footprint;
   if(viewIds.TryGetValue(id,out var drawing)){
    // Suppressed views are left out entirely.
    if(drawing.View.IsSuppressed) continue;
    // Ordinary views use the envelope of their projected curves; otherwise, or when projection
    // fails, the entity's geometric extents are used.
    var projected=Ordinary(drawing.View)?Projection(drawing.View,check):null;
    footprint=projected is {} value?new Footprint(handle,"drawing_view","projected_wcs_curves",value)
     :new Footprint(handle,"drawing_view","native_entity_geometric_extents",EntityBounds(entity));
   } else{
    SheetBox? extents=EntityBounds(entity);
    // Dimensions carry their exploded text and arrow marks; plain text gets one text mark equal to
    // its extents, so it can be tested against other annotations.
    var parts=entity is Dimension dimension?DimensionParts(dimension,check):
     (entity is DBText || entity is MText) && extents is {} text?new Parts("entity",[new Mark("text",text)]):null;
    footprint=new Footprint(handle,id.ObjectClass.DxfName,"native_entity_geometric_extents",extents,parts);
   }
   // The target footprint is kept apart; every other footprint is an obstacle.
   if(id==target.Entity.ObjectId) target_footprint=footprint; else objects.Add(footprint);
  }
  if(request.IncludeAlignedGroup)
   return ReadGroup(request,layout,block,tx,views,target_footprint,objects,fixedArea,limits,proposed,check,
    responseRoom,instance,documentId);
  // The target box moved by the same delta as its origin.
  SheetBox? translated=target_footprint?.Box?.Shift(delta.X,delta.Y);
  int unavailable=objects.Count(o=>o.Box is null);
  SheetBox[] obstacleBoxes=objects.Where(o=>o.Box!=null).Select(o=>o.Box!.Value).ToArray();
  // Counts obstacles whose boxes conflict with the moved target within the clearance.
  int obstacles=translated is {} moved ? obstacleBoxes.Count(b=>moved.Conflicts(b,request.Clearance)) : 0;
  // Null when either the moved box or the area is unknown.
  bool? inside=translated is {} candidate && fixedArea is {} usable ? usable.HasArea && usable.Contains(candidate) : null;
  string? reason=null;Point2? suggestion=null;
  string suggestionScope="free";bool? suggestionAlignmentCompliant=null;
  // Conditions are tried in order: target bounds, projection kind, usable area. Beyond them,
  // allowed is the range of origin shifts that keep the current box inside the usable area.
  if(target_footprint is not {Box:{HasArea:true} current}) reason="target_visible_bounds_unavailable";
  else if(!Ordinary(target.View)) reason="target_requires_an_ordinary_orthographic_projection";
  else if(fixedArea is not {HasArea:true} work) reason="usable_paper_area_empty_or_unknown";
  else{var allowed=new SheetBox(work.Left-current.Left,work.Bottom-current.Bottom,work.Right-current.Right,work.Top-current.Top);
   // If ChildViews is unavailable, or any child is aligned or missing from this layout's views,
   // only a group placement is offered.
   if(target.View.ChildViews is not {} children || children.Any(id=>!views.Any(v=>v.Id==id && !v.View.AlignOnParent))) reason="aligned_descendants_require_a_group_placement";
   else{
    // An aligned child may move only along its alignment axis and must stay on its side of the
    // parent.
    if(target.View.AlignOnParent && !target.View.ParentViewID.IsNull){
     var parent=views.SingleOrDefault(v=>v.Id==target.View.ParentViewID).View;
     if(parent==null) reason="parent_view_unavailable";
     else{
      var parentOrigin=parent.ViewPlane.Origin;
      double dx=origin.X-parentOrigin.X,dy=origin.Y-parentOrigin.Y;
      // Same x with a different y means vertical alignment. The x shift is clamped to zero, and
      // the y shift is limited so the origin cannot pass the parent's; with dy 80 above the
      // parent, the lowest allowed shift is -80.
      if(Math.Abs(dx)<=1e-8 && Math.Abs(dy)>1e-8){
       suggestionScope="vertical";
       // The requested proposal complies only if it has no x movement and its origin stays
       // strictly on the same side of the parent.
       suggestionAlignmentCompliant=Math.Abs(delta.X)<=1e-8 && (origin.Y+delta.Y-parentOrigin.Y)*dy>0;
       allowed=new SheetBox(Math.Max(0,allowed.Left),dy>0?Math.Max(-dy,allowed.Bottom):allowed.Bottom,
        Math.Min(0,allowed.Right),dy<0?Math.Min(-dy,allowed.Top):allowed.Top);
      }
      else if(Math.Abs(dy)<=1e-8 && Math.Abs(dx)>1e-8){
       // Same y with a different x means horizontal alignment, handled the same way with the axes
       // swapped.
       suggestionScope="horizontal";
       suggestionAlignmentCompliant=Math.Abs(delta.Y)<=1e-8 && (origin.X+delta.X-parentOrigin.X)*dx>0;
       allowed=new SheetBox(dx>0?Math.Max(-dx,allowed.Left):allowed.Left,Math.Max(0,allowed.Bottom),
        dx<0?Math.Min(-dx,allowed.Right):allowed.Right,Math.Min(0,allowed.Top));
      }
      else reason="parent_alignment_axis_unresolved";
     }
    }else suggestionAlignmentCompliant=true;
    // The solver starts from the requested delta and returns a shift, not an origin.
    if(reason==null) suggestion=SheetPlacementSolver.Nearest(current,obstacleBoxes,allowed,delta,request.Clearance,check);
    // reason stays null only when a shift was found.
    if(reason==null && suggestion==null) reason="no_clear_translation_within_area_and_alignment";
   }
  }
  // A start equal to the count yields an empty page.
  if(request.Start>objects.Count) throw new DomainException("INVALID_ARGUMENT","start_index exceeds this layout's obstacle inventory.");
  // 2048 bytes are reserved for the top-level fields of the response.
  var items=new List<object>();int used=2048;int cursor=request.Start;
  while(cursor<objects.Count&&items.Count<request.Size){ check();var obstacle=objects[cursor];
   // For each mark, overlap with the moved target uses the clearance, and overlap with other
   // annotations uses zero clearance.
   object? parts=obstacle.Parts==null?null:new{status=obstacle.Parts.Status,marks=obstacle.Parts.Marks.Select(mark=>
    new{kind=mark.Kind,bounds=mark.Bounds.Coordinates(),overlaps_target=translated?.Conflicts(mark.Bounds,request.Clearance),
     overlaps_other_annotation=OtherAnnotationOverlap(objects,obstacle,mark.Bounds,check)}).ToArray()};
   var item=new{handle=obstacle.Handle,kind=obstacle.Kind,bounds=obstacle.Box?.Coordinates(),source=obstacle.Source,parts,
    overlaps_target=obstacle.Box is {} box?translated?.Conflicts(box,request.Clearance):null,
    note=obstacle.Box==null?"native_bounds_unavailable":null};
   int size=JsonSerializer.SerializeToUtf8Bytes(item,Wire.Json).Length+1;
   // An item that does not fit ends the page; only an oversized first item is an error.
   if(size>responseRoom-used){if(items.Count!=0)break;throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Layout metadata leaves insufficient room for one obstacle.");}
   items.Add(item);used+=size;cursor++;
  }
  int next=request.Start+items.Count;
  // True only when the limits have area and the moved target has area, lies inside the usable
  // area, keeps alignment and hits no obstacle, every obstacle had bounds, and no reason was
  // recorded.
  bool checkedAllObstacles=limits.HasArea && translated is {HasArea:true} && inside==true && suggestionAlignmentCompliant==true
   && obstacles==0 && unavailable==0 && reason==null;
  int? nextIndex=next<objects.Count?next:null;
  return new{coordinate_system="paper_wcs_xy",units="drawing_units",envelope_model="axis_aligned_envelopes",
   scope="Visible top-level layout geometry. Whole dimension and insert envelopes are conservative. Detached dimension text has measured glyph envelopes. Filled marks and block references are arrow candidates; line-based ticks are unclassified. Component overlaps use axis-aligned bounds and zero clearance between annotations. Suggestions hold other entities stationary.",
   layout_limits=limits.HasArea?limits.Coordinates():null,paper_size=new[]{paper.X,paper.Y},
   area_source=!limits.HasArea?"requested_area_only":request.Area is null?"layout_limits":"layout_limits_intersected_with_requested_area",
   canonical_media_name=layout.CanonicalMediaName,paper_units=layout.PlotPaperUnits.ToString(),plot_rotation=layout.PlotRotation.ToString(),
   available_area=fixedArea is {HasArea:true} availableArea?availableArea.Coordinates():null,
   clearance=request.Clearance,view_handle=request.View,current_origin=new[]{origin.X,origin.Y},
   proposed_origin=new[]{proposed.X,proposed.Y},current_bounds=target_footprint?.Box?.Coordinates(),
   bounds_source=target_footprint?.Source,proposed_bounds=translated?.Coordinates(),
   inside_available_area=inside,suggestion_scope=suggestionScope,suggestion_alignment_compliant=suggestionAlignmentCompliant,
   overlapping_obstacles=obstacles,unavailable_obstacle_bounds=unavailable,checked_all_obstacles=checkedAllObstacles,
   suggested_origin=suggestion==null?null:new[]{origin.X+suggestion.X,origin.Y+suggestion.Y},
   suggestion_basis=suggestion==null?null:!limits.HasArea?"conditional_on_requested_area":unavailable==0?"checked_against_all_observed_envelopes":"conditional_on_unavailable_bounds",
   reason,total_obstacles=objects.Count,start_index=request.Start,next_index=nextIndex,
   complete=next==objects.Count,obstacles=items};
 }
 /// <summary>
 /// A view counts as ordinary only when its status is Ok and it is shown, not a preview, and tied
 /// to no section, slice, cut or break, and it projects along one of the six principal directions.
 /// Null cut or break arrays fail the Length pattern.
 /// </summary>
 static bool Ordinary(DrawingView v)=>
  v.Status.ToString()=="Ok" && !v.IsSuppressed &&
  !v.PreviewMode && v.SectionID.IsNull && !v.IsSlice && !v.IsBasedOnSection &&
  v.OuterCutSketch.IsNull && v.AttachedLocalCuts is {Length:0} && v.Attached2dBreaks is {Length:0} &&
  v.DirectionType.ToString() is "kViewFront" or "kViewTop" or "kViewBottom" or "kViewLeft" or "kViewRight" or "kViewBack";
 /// <summary>
 /// A frame or an object enclosing the whole sheet is broken into the boxes of its exploded
 /// primitives (nested blocks too), so only its drawn edges and contents block placement; when any
 /// primitive cannot be read the whole box stays the obstacle.
 /// </summary>
 static List<SheetBox> ObstacleBoxes(Entity entity,SheetBox box,bool breakDown,Transaction tx,Action check){
  // Without breakdown, the entity's single box is the obstacle.
  if(!breakDown) return [box];
  var primitives=new List<SheetBox>();
  bool Read(Entity source){
   using DBObjectCollection parts=new();
   // An empty explode, a part that is not an entity or already has an object id, or a part with
   // unreadable bounds aborts the breakdown.
   try{source.Explode(parts);
    if(parts.Count==0) return false;
    foreach(DBObject item in parts){ check();
     if(item is not Entity part || !part.ObjectId.IsNull) return false;
     // Nested block references are exploded recursively, each with its own collection.
     if(part is BlockReference nested){ if(!Read(nested)) return false; }
     else if(EntityBounds(part) is {} bounds) primitives.Add(bounds); else return false;
    }
    return true;
   }catch(Exception error) when(PrimitiveReadUnavailable(error)){return false;}
   finally{foreach(DBObject disposable in parts) disposable.Dispose();}
  }
  // When every part was read, the frame box is combined with its primitive boxes; otherwise the
  // whole box remains.
  return Read(entity)?SheetGroupPlacement.FrameObstacles(box,primitives,check):[box];
 }
 /// <summary>
 /// Returns null when the extents cannot be read or do not form a valid box.
 /// </summary>
 static SheetBox? EntityBounds(Entity entity){
  try{var extents=entity.GeometricExtents; var box=new SheetBox(extents.MinPoint.X,extents.MinPoint.Y,
   extents.MaxPoint.X,extents.MaxPoint.Y);return box.Valid?box:null;}
  catch(Exception error) when (error is Teigha.Runtime.Exception or InvalidOperationException or NotSupportedException){return null;}
 }
 /// <summary>
 /// Explodes a dimension into marks. Text and MText become text, solids and block references become
 /// arrow candidates, and other parts such as lines are ignored.
 /// </summary>
 static Parts DimensionParts(Dimension dimension,Action check){
  using DBObjectCollection parts=new();List<Mark> marks=new();bool partial=false;
  try{dimension.Explode(parts);
   foreach(DBObject item in parts){ check();
    // Parts that are not entities or already have object ids make the result partial.
    if(item is not Entity entity || !entity.ObjectId.IsNull){partial=true;continue;}
    string? kind=entity is DBText || entity is MText?"text":entity is Solid || entity is BlockReference?"arrow_candidate":null;
    if(kind!=null && EntityBounds(entity) is {} box) marks.Add(new Mark(kind,box)); else if(kind!=null) partial=true;
   }
   // Partial takes precedence over an empty result.
   return new Parts(partial?"partial_detached_dimension_graphics":marks.Count==0?"no_measurable_text_or_arrow_candidates":"detached_dimension_graphics",marks);
  }catch(Exception error) when(error is Teigha.Runtime.Exception or InvalidOperationException or NotSupportedException){
   // On a read failure, the marks found so far are kept with an unavailable status.
   return new Parts("dimension_graphics_unavailable",marks);
  }finally{foreach(DBObject disposable in parts) disposable.Dispose();}
 }
 /// <summary>
 /// True when the box touches any mark of another annotation, tested with zero clearance.
 /// </summary>
 static bool OtherAnnotationOverlap(List<Footprint> objects,Footprint current,SheetBox box,Action check){
  foreach(var other in objects){ check(); if(other.Handle!=current.Handle && other.Parts!=null &&
   other.Parts.Marks.Any(m=>box.Conflicts(m.Bounds,0))) return true; }
  return false;
 }
 // Only line segments and circular arcs in the XY plane are read; an arc's
 // envelope adds the angles at which its x or y value reaches an extremum.
 static SheetBox? Projection(DrawingView view,Action check){
  // A missing geometry list or any unsupported primitive yields null, and the caller then falls
  // back to entity extents.
  try{var geometry=view.GetViewGeometry(true)?.ToList(); if(geometry is null) return null;
   double left=double.PositiveInfinity,bottom=double.PositiveInfinity,
    right=double.NegativeInfinity,top=double.NegativeInfinity;
   try{void Add(double x,double y){
    left=Math.Min(left,x);right=Math.Max(right,x);bottom=Math.Min(bottom,y);top=Math.Max(top,y);
   }
   foreach(var item in geometry){ check();
    if(item?.GeometryType==GeometryType.kLineSeg){using var segment=item.LineSeg;
     var a=segment.StartPoint;Add(a.X,a.Y);var b=segment.EndPoint;Add(b.X,b.Y);continue;}
    if(item?.GeometryType==GeometryType.kCircArc){using var arc=item.CircArc; var c=arc.Center;var u=arc.RefVector;var n=arc.Normal;
     // Only arcs with a normal of ±Z and a reference vector lying in the XY plane are accepted.
     if(Math.Abs(n.X)>1e-8||Math.Abs(n.Y)>1e-8||Math.Abs(Math.Abs(n.Z)-1)>1e-8||Math.Abs(u.Z)>1e-8) return null;
     // The angles are ordered so the sweep runs from the smaller to the larger.
     double start=Math.Min(arc.StartAng,arc.EndAng),end=Math.Max(arc.StartAng,arc.EndAng);
     if(!double.IsFinite(start)||!double.IsFinite(end)||arc.Radius<=0) return null;
     // The point at angle a is the center plus radius times (u cos a + (n × u) sin a); with n =
     // (0,0,nz), n × u is (-nz·uy, nz·ux).
     void At(double a)=>Add(c.X+arc.Radius*(u.X*Math.Cos(a)-n.Z*u.Y*Math.Sin(a)),c.Y+arc.Radius*(u.Y*Math.Cos(a)+n.Z*u.X*Math.Sin(a)));
     At(start);At(end);
     // Each candidate angle is where x or y reaches an extremum. It and its opposite are moved to
     // the first equal angle not below start and added only if within the sweep. With u=(1,0),
     // nz=1, start 0 and end π/2, the angles 0 and π/2 are added, but π and 3π/2 are not.
     foreach(double cosZero in new[]{Math.Atan2(-n.Z*u.Y,u.X),Math.Atan2(n.Z*u.X,u.Y)})
      for(int i=0;i<2;i++){double read=cosZero+i*Math.PI;double first=read+Math.Ceiling((start-read)/(2*Math.PI))*2*Math.PI;
       if(first<=end) At(first);}
     continue;}
    return null;
   }
   // With no primitives the bounds stay infinite, and the box's validity check decides the result.
   var box=new SheetBox(left,bottom,right,top);return box.Valid?box:null;
   }finally{foreach(var disposable in geometry.Distinct(ReferenceEqualityComparer.Instance)) if(disposable is IDisposable cleanup) cleanup.Dispose();}
  }catch(Exception error) when(error is Teigha.Runtime.Exception or InvalidOperationException or NotSupportedException){return null;}
 }
 /// <summary>
 /// Parent is the group index of the parent member, -1 for the root; Side is root, above, below,
 /// left, right or unknown.
 /// </summary>
 sealed record GroupView(Entity Entity,McObjectId Id,DrawingView View,Footprint Footprint,
  int Parent,string Side);
 /// <summary>
 /// Owner is the group index of the view the dimension is anchored to; Text is its current paper
 /// text position.
 /// </summary>
 sealed record GroupDimension(Footprint Footprint,int Owner,Point2 Text);
 sealed record Mark(string Kind,SheetBox Bounds);
 sealed record Parts(string Status,List<Mark> Marks);
 /// <summary>
 /// Box is null when bounds could not be read; Parts is set for dimensions and text.
 /// </summary>
 sealed record Footprint(string Handle,string Kind,string Source,SheetBox? Box,
  Parts? Parts=null);
}
