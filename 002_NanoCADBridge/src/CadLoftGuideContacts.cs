/*
 * Reports where loft guides meet loft sections in WCS. Read resolves each guide as a finite curve,
 * and ReadSections intersects it with every section's boundary curves through ContactPoints. Each
 * guide reference and section row is added to a serialized-size budget as it is built. A single
 * GuideHandle yields one guide's sections at the top level, while GuideHandles yields one entry
 * per guide plus an optional loft_sources block.
 */
using GET=Teigha.DatabaseServices;
using GEO=Teigha.Geometry;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static partial class CadLoftGuideContacts {
private sealed record GuideContacts(EntityRef guide,List<SectionContacts> sections);
private sealed record SectionContacts(EntityRef section,string status,double[][] points,string reason);
internal static object Read(GeometryAnalysisArguments args,DocumentState state,GET.Transaction tx,GET.ObjectId model,string instance,Action cancel){GET.Database db=state.Document.Database;var budget=new SerializedCapacity357(237568L,cancel);
var unitsName=db.Insunits.ToString();var units=new { name=unitsName, value=(int)db.Insunits };
// Ray and Xline are infinite, so they are refused before any intersection is tried.
GuideContacts one(string handle){var guide=(GET.Curve)CadLoftSource409.Resolve(handle,false,db,tx,model,cancel);if(guide is GET.Ray or GET.Xline)throw new DomainException("UNSUPPORTED_ENTITY_TYPE","Select a finite loft guide.",false,null);var gr=new EntityRef(instance,state.Id,handle);budget.Add(gr);return new(gr,ReadSections(guide,args.Read.Handles,db,tx,model,state,instance,budget,cancel));}
if(args.GuideHandles==null){var one1=one(args.GuideHandle);return new{mode="loft_guide_contacts",coordinate_system="WCS",units,solver="native_kernel",one1.guide,one1.sections,overlap_evaluated=false};}
// loft_sources is filled only when there are at least two sections and every guide meets every
// section at exactly one reported point. With two guides and three sections, that means six
// single-point rows; otherwise it is null.
var bound=args.GuideHandles.Select(one).ToArray();var fan=args.Read.Handles.Length>=2&&bound.All(row=>row.sections.All(section=>section.points.Length==1&&section.status=="points_reported"))?new {section_handles=args.Read.Handles,guide_handles=args.GuideHandles,path_handle=(string?)null}:null;budget.Add(fan);return new{mode="loft_guide_contacts",coordinate_system="WCS",units,solver="native_kernel",guides=bound,loft_sources=fan,overlap_evaluated=false};}
/// <summary>
/// Each section is resolved as a loft section and met with the guide; a section the guide does not
/// touch is reported with no points and a reason rather than failing the read.
/// </summary>
static List<SectionContacts> ReadSections(GET.Curve guide,string[] handles,GET.Database db,GET.Transaction tx,GET.ObjectId model,DocumentState state,string instance,SerializedCapacity357 budget,Action cancel){var rows=new List<SectionContacts>();
foreach(var handle in handles){cancel();var section=CadLoftSource409.Resolve(handle,true,db,tx,model,cancel);var points=ContactPoints(guide,section,cancel);var row=new SectionContacts(new EntityRef(instance,state.Id,handle),points.Length>0?"points_reported":"no_contact",points,points.Length>0?null:"The guide does not meet this section's boundary.");budget.Add(row);rows.Add(row);}return rows;}
/// <summary>
/// A Region is split into its boundary curves, which the ownership collection holds and the finally
/// block disposes; any other section is intersected as one curve. This method uses its own budget,
/// separate from Read's.
/// </summary>
static double[][] ContactPoints(GET.Curve guide,GET.Entity section,Action cancel){GET.Curve[] boundaries;GET.DBObjectCollection? ownership=null;if(section is GET.Region region){var read=CadPlanarSection.ReadBoundaries(region,cancel);boundaries=read.boundaries;ownership=read.ownership;}else boundaries=new[]{(GET.Curve)section};try{var exact=new HashSet<(double x,double y,double z)>();var rows=new List<double[]>();var budget=new SerializedCapacity357(237568L,cancel);var limit=GEO.Tolerance.Global.EqualPoint;
foreach(var boundary in boundaries){cancel();using GEO.Point3dCollection hits=new();guide.IntersectWith(boundary,GET.Intersect.OnBothOperands,hits,IntPtr.Zero,IntPtr.Zero);
foreach(GEO.Point3d point in hits){cancel();if(!double.IsFinite(point.X)||!double.IsFinite(point.Y)||!double.IsFinite(point.Z))throw new DomainException("LOFT_CONTACT_UNVERIFIED","The intersection returned a nonfinite WCS point.",false,null);
// Each hit is measured again against both curves. A point farther than the global EqualPoint
// tolerance from either curve fails the whole read rather than being dropped.
double guideGap=point.DistanceTo(guide.GetClosestPointTo(point,false)),boundaryGap=point.DistanceTo(boundary.GetClosestPointTo(point,false));if(!double.IsFinite(guideGap)||!double.IsFinite(boundaryGap))throw new DomainException("LOFT_CONTACT_UNVERIFIED","A finite-curve closest-point distance was unavailable.",false,null);
// The set removes only hits with identical coordinates; points that differ by any amount stay
// separate rows.
if(guideGap>limit||boundaryGap>limit)throw new DomainException("LOFT_CONTACT_UNVERIFIED",FormattableString.Invariant($"WCS intersection ({point.X:R}, {point.Y:R}, {point.Z:R}): distance to finite guide {guideGap:R}, distance to finite section boundary {boundaryGap:R}, point tolerance {limit:R} (drawing units)."),false,null);if(exact.Add((point.X,point.Y,point.Z))){var row=new[] { point.X,point.Y,point.Z};budget.Add(row);rows.Add(row);}}}return rows.ToArray();}finally{if(ownership!=null)CadPlanarSection.DisposeBoundaryObjects(ownership);}}
}
