/*
 * Reads a solid built from one additive revolution, plus later extrusions, placements and
 * finishing features, into a RevolvedBody. ReadRevolved takes the body's history ids and checks
 * that features, profiles, sketches and projections link one-to-one and that the history holds
 * nothing else. It then orders the later steps through ModelFeatureSequence and reads each one as
 * an extrusion or a placement. The result is serialised to JSON, charged against a
 * ModelInventoryBudget, and returned with the base projection, curve and axis ids and the sweep
 * angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static partial class DrawingProfileWriter
{
    private static RevolvedBody ReadRevolved(Mc3dSolid body,Dictionary<string,Source> selected,DocumentState state,Transaction tx,Action cancel)
    {
        // The history is copied to an array once so that every later query works on the same
        // snapshot of ids.
        var history=ModelInventoryBudget.History(body,cancel);var ids=history.ToArray();
        var views=ModelViewFollowers.Resolve(body,ids,cancel,false);ModelViewFollowers.Verify(body,views,cancel,false);
        // Fillet, chamfer, thickness and rectangular pattern features count as followers: they are
        // in the owned set and the sequence, but they are not read as tail steps.
        var followers=ids.Where(id=>id.GetObjectOfType<FilletFeature>()!=null||id.GetObjectOfType<ChamferFeature>()!=null||id.GetObjectOfType<ThicknessFeature>()!=null||id.GetObjectOfType<RectangularPatternFeature>()!=null).ToArray();
        var graph=ModelHistoryEditGuard.FeatureNodes(body,state,followers,cancel);
        var external=ProjectedHistorySources.Read(body,ids,state,tx,cancel);ProjectedHistorySources.Healthy(ids,external);
        var rev=ids.Select(id=>id.GetObjectOfType<RevolveFeature>()).Where(f=>f!=null).ToArray();Need(rev.Length==1,"OUT_OF_SCOPE","One base revolution is supported.");var r=rev[0];
        // The revolution must add to this body, have a finite angle, have Angle2 near zero and use
        // the normal direction. Its extent must be All, or Angle within a small positive minimum
        // and a full turn.
        Need(r.HostSolidID==body.ID&&r.PartOperation==PartFeatureOperation.pfoAdd&&double.IsFinite(r.Angle)&&DrawingProfileGeometry.Near(r.Angle2,0)&&r.Direction==FeatureExtentDirection.pfedNormal
            &&(r.Extent.ToString()=="All"||(r.Extent==RevolveParamExtType.pfptAngle&&r.Angle>=.0017453292519943296d&&r.Angle<=2*Math.PI)),
            "OUT_OF_SCOPE","Use one positive additive All/Angle revolution without a second extent.");
        // Selected sources are keyed by native id, so ToDictionary throws if two share one. The
        // revolve axis must be a selected source whose curve is a line.
        var native=selected.Values.ToDictionary(s=>s.Native);Need(native.TryGetValue(r.Axis.ID,out var axis)&&axis.Curve.Kind=="line","INCOMPLETE_PROFILE_SELECTION","Include the exact separate native axis Line as well as all projected profile sources.");
        var sketches=ids.Where(id=>id.GetObjectOfType<PlanarSketch>()!=null).ToHashSet();
        var profiles=ids.Select(id=>id.GetObjectOfType<SketchProfile>()).Where(p=>p!=null).ToDictionary(p=>p.ID,p=>p);
        var rawPlacements=ModelPlacementHistory.Ids(ids);
        var extrusions=ids.Select(id=>id.GetObjectOfType<ExtrudeFeature>()).Where(f=>f!=null).ToDictionary(f=>f.ID,f=>f);
        // For example, two extrusions require three profiles and three sketches: one of each for
        // every extrusion plus the base revolution.
        Need(profiles.Count==extrusions.Count+1&&sketches.Count==profiles.Count,"OUT_OF_SCOPE","Each following fixed-profile join/cut extrusion must have its own profile and sketch.");
        var profileSketch=new Dictionary<McObjectId,McObjectId>();
        // Each profile must belong to this body and depend on exactly one of the body's sketches;
        // that pairing is recorded for later lookups.
        foreach(var p in profiles.Values){var deps=p.GetDependsOn(false,false);Need(deps!=null,"HISTORY_UNAVAILABLE","Profile dependencies unavailable.");var s=deps.Where(sketches.Contains).Distinct().ToArray();Need(p.HostSolidID==body.ID&&s.Length==1,"OUT_OF_SCOPE","Each profile must use one sketch of this body.");profileSketch.Add(p.ID,s[0]);}
        // A distinct sketch count equal to the sketch total means no two profiles share a sketch.
        // The extrusion and revolve profile ids together must equal the profile set exactly.
        Need(profiles.ContainsKey(r.ProfileID)&&profileSketch.Values.Distinct().Count()==sketches.Count&&extrusions.Values.Select(f=>f.ProfileID).Append(r.ProfileID).ToHashSet().SetEquals(profiles.Keys),"OUT_OF_SCOPE","Feature/profile/sketch association is not one-to-one.");
        var sketchId=profileSketch[r.ProfileID];var sketch=sketchId.GetObjectOfType<PlanarSketch>();Need(sketch!=null&&sketch.HostSolidID==body.ID&&!sketch.IsInEditMode,"OUT_OF_SCOPE","Base revolution sketch unavailable.");
        // The base sketch is matched against the workplane recorded on the axis source.
        DrawingWorkplaneNative.Match(sketch,axis.Workplane);
        var projections=ids.Select(id=>id.GetObjectOfType<ProjectionSketchEnt>()).Where(p=>p!=null).ToArray();
        var baseProjections=projections.Where(p=>p.HostSketchID==sketchId).ToArray();Need(baseProjections.Length>=1,"OUT_OF_SCOPE","Require explicit base-profile source projections.");
        // Every projection in the base sketch must come from a selected source other than the
        // axis.
        var baseSources=new List<Source>();foreach(var p in baseProjections){Need(native.TryGetValue(p.SrcObjectID,out var s)&&s.Native!=axis.Native,"INCOMPLETE_PROFILE_SELECTION","Include every profile source; axis must be a separate Line.");baseSources.Add(s);}
        Need(baseSources.Select(s=>s.Native).Distinct().Count()==baseProjections.Length,"OUT_OF_SCOPE","Duplicate projections are unsupported.");
        var tailProjections=projections.Except(baseProjections).ToArray();
        // Projections in later sketches must use sources outside the selection, and no source may
        // be projected twice anywhere.
        Need(tailProjections.All(p=>sketches.Contains(p.HostSketchID)&&!native.ContainsKey(p.SrcObjectID))&&projections.Select(p=>p.SrcObjectID).Distinct().Count()==projections.Length,"OUT_OF_SCOPE","Tail projections must have distinct retained sources outside the selected drawing network.");
        var owned=baseSources.Select(s=>s.Native).Concat(projections.Select(p=>p.ID)).Concat(tailProjections.Select(p=>p.SrcObjectID)).Concat(sketches).Concat(profiles.Keys).Concat(extrusions.Keys).Concat(rawPlacements).Concat(followers).Concat(views.ViewIds).Concat(ids.Where(id=>external.Any(s=>s.id==Key(id)))).Append(r.ID).Append(body.ID).ToHashSet();
        if(history.Contains(axis.Native))owned.Add(axis.Native);
        // Every history id must be accounted for, and nothing may be owned that is absent from the
        // history.
        Need(owned.SetEquals(ids),"OUT_OF_SCOPE","Additional history types are outside full-revolution scope.");
        foreach(var e in extrusions.Values)StraightExtrusion(e,body);
        var featureLinks=ids.Select(Selectors.Instance.SequenceLink).ToList();
        // An axis that is not part of the body history still gets a sequence link, with no
        // predecessor, so the sequence can refer to it.
        if(!history.Contains(axis.Native))featureLinks.Add(new ModelSequenceLink(Key(axis.Native),null));
        var sequence=ModelFeatureSequence.FromHistory(featureLinks.ToArray(),extrusions.Keys.Concat(rawPlacements).Concat(followers).Append(r.ID).Select(Key).ToArray(),Key(r.ID),Key(views.LastModelItem),cancel);
        var byText=extrusions.Values.ToDictionary(f=>Key(f.ID),StringComparer.OrdinalIgnoreCase);
        // The first sequence entry is skipped. Each remaining non-follower id is read as an
        // extrusion with its own sketch, or else as the single placement whose key matches.
        var tail=sequence.Skip(1).Where(id=>!followers.Any(f=>Key(f)==id)).Select(id=>{cancel();return byText.TryGetValue(id,out var e)?ReadTail(e,profileSketch[e.ProfileID],cancel):ModelPlacementHistory.Step(rawPlacements.Single(p=>Key(p)==id));}).ToArray();
        // History ids and sources are sorted ordinally so the same body always yields the same
        // text.
        var text=Wire.Element(new{history=ids.Select(Key).OrderBy(v=>v,StringComparer.Ordinal).ToArray(),historyOrder=sequence,featureNodes=graph,inventory=views.Metadata,solidId=Key(r.ID),sketchId=Key(sketchId),profileId=Key(r.ProfileID),axisId=Key(axis.Native),isFull=r.IsFull,angle=r.Angle,angle2=r.Angle2,extent=r.Extent.ToString(),extent2=r.Extent2.ToString(),direction=r.Direction.ToString(),sources=projections.Select(p=>new{id=Key(p.ID),sourceId=Key(p.SrcObjectID),sketchId=Key(p.HostSketchID)}).OrderBy(p=>p.id,StringComparer.Ordinal).ToArray(),
            topology=tail.Select(t=>new{featureId=Key(t.Feature),profileId=Key(t.Profile),sketchId=Key(t.Sketch),operation=t.Operation,definition=t.Definition,geometryIdentity=t.GeometryIdentity,placement=t.Placement}).ToArray()}).GetRawText();
        // The serialised text is parsed again only to charge its size to the inventory budget; the
        // document is disposed on return.
        using var priced=System.Text.Json.JsonDocument.Parse(text);new ModelInventoryBudget(cancel).Add(priced.RootElement);
        // An All extent is reported as a full turn of 2π; otherwise the revolve's own angle is
        // used.
        return new RevolvedBody(sketchId,r.ID,baseProjections.Select(p=>p.ID).ToArray(),baseSources.Select(s=>s.Curve.Id).ToArray(),axis.Curve.Id,tail,text,r.Extent.ToString()=="All"?2*Math.PI:r.Angle);
    }
}
