/*
 * Reads two observations of a nanoCAD associative array without changing the drawing. The first is
 * the action that writes a selected root, its reverse write dependency, and the chain of owning
 * networks above that action. The second is the array's actual item locators and transforms, plus
 * references in the root's definition. The evaluation reader reports inconsistent or unreadable
 * native state as an incomplete result with a reason string; a DomainException whose code is
 * CANCELLED is not caught. The item reader throws through Need instead. Both readers call the
 * cancel callback before each loop step.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
[module: System.Diagnostics.CodeAnalysis.SuppressMessage("Style","IDE1006:Naming Styles",Scope="module",Justification="Frozen NanoCAD.Contracts v1 requires JSON property names exactly as specified.")]
namespace NanoCADBridge;
internal static class CadArrayEvaluationObservation446{
const string Scope="Read-only current selected-root controller/reverse-write dependency and actual owning-network membership chain. Statuses are transient. No dirty marking, evaluation, creation, network ownership changes or inferred evaluation-queue contents.";
/// <summary>
/// An id counts as live only if it is non-null, valid, not erased directly or effectively, and
/// belongs to the root's database.
/// </summary>
static bool Live(ObjectId id,Database db)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased&&id.Database==db;
static string Id(ObjectId id)=>Validation.NormalizeHandle(id.Handle.ToString());
internal static AssociativeArrayEvaluationObservation446 Read(Entity root,Transaction tr,Action cancel){
// Observed reads the mutable locals when it is called, so an early return reports whatever was
// gathered up to that point. For example, a failure in the network walk yields "partial" with the
// controller, the dependency and the networks chained so far. The status is "unavailable" only
// when no controller handle was recorded.
var controllerHandle=null as string;var controllerStatus=null as string;var bodyHandle=null as string;var dependencyHandle=null as string;var dependencyStatus=null as string;var ownerHandle=null as string;var topHandle=null as string;bool? reachesTop=null;var chain=new List<AssociativeArrayNetworkObservation446>();AssociativeArrayEvaluationObservation446 Observed(bool complete,string? reason)=>new(complete?"observed":(controllerHandle is null?"unavailable":"partial"),complete,reason,controllerHandle,controllerStatus,bodyHandle,dependencyHandle,dependencyStatus,ownerHandle,topHandle,reachesTop,chain.ToArray(),Scope);AssociativeArrayEvaluationObservation446 Incomplete(string? reason)=>Observed(false,reason);
var db=root.Database;
var budget=new CadContourBudget344(cancel,8L*1024*1024);
try{
cancel();
// If there is no top network, topHandle and reachesTop stay null. Otherwise reachesTop starts
// false and becomes true only when the walk meets that network.
var topId=AssocNetwork.GetInstanceFromDatabase(db,false,"");
if(!topId.IsNull){
if(!Live(topId,db))return Incomplete("database_top_network_identity_not_live");
topHandle=Id(topId);reachesTop=false;
}
using var actions=AssocAction.GetActionsDependentOnObject(root,false,true);
// The set collapses repeated listings of the same action, so one action listed twice still counts
// as one controller.
var controllers=new HashSet<ObjectId>();
foreach(ObjectId actionId in actions){
cancel();
if(!Live(actionId,db))return Incomplete("selected_root_write_controller_identity_not_live");
controllers.Add(actionId);
}
// Both zero and several controllers fail; two distinct actions give the reason
// "selected_root_write_controller_count=2".
if(controllers.Count!=1)return Incomplete("selected_root_write_controller_count="+controllers.Count);
var controllerId=controllers.Single();controllerHandle=Id(controllerId);
if(tr.GetObject(controllerId,OpenMode.ForRead) is not AssocAction action)return Incomplete("selected_root_controller_not_readable_as_native_action");
controllerStatus=action.Status.ToString();
var bodyId=action.ActionBody;
// The body handle is recorded before the proxy check, so a proxy-body result still names the body.
if(Live(bodyId,db))bodyHandle=Id(bodyId);
if(action.IsActionBodyAProxy)return Incomplete("selected_root_controller_has_proxy_action_body");
using var dependencies=action.GetDependencies(false,true);
var selectedDependency=ObjectId.Null;
foreach(ObjectId dependencyId in dependencies){
cancel();
// Every listed dependency must be live, owned by this controller and a write dependency. One bad
// entry fails the whole inventory, even if it concerns another object.
if(!Live(dependencyId,db)||tr.GetObject(dependencyId,OpenMode.ForRead) is not AssocDependency dependency||dependency.OwningAction!=controllerId||!dependency.IsWriteDependency)return Incomplete("reverse_write_dependency_inventory_unavailable_or_inconsistent");
// Dependencies on other objects are skipped only after they pass the inventory check above.
if(dependency.DependentOnObject!=root.ObjectId)continue;
using var compound=dependency.DependentOnCompoundObject;
if(!dependency.IsAttachedToObject||!compound.IsSimpleObjectId||compound.IsExternal||compound.LeafId!=root.ObjectId||!Live(compound.LeafId,db))return Incomplete("selected_root_reverse_write_dependency_not_exact_live_simple_identity");
// A repeat of the same dependency id is accepted, but a second distinct dependency on the root
// fails.
if(!selectedDependency.IsNull&&selectedDependency!=dependencyId)return Incomplete("multiple_selected_root_reverse_write_dependencies");
selectedDependency=dependencyId;dependencyHandle=Id(dependencyId);dependencyStatus=dependency.Status.ToString();
}
if(selectedDependency.IsNull)return Incomplete("selected_root_reverse_write_dependency_not_observed");
var ownerId=action.OwningNetwork;
if(!ownerId.IsNull)ownerHandle=Id(ownerId);
// childId is the member whose membership is checked in the current network: first the controller,
// then each previous network. seen stops the walk at the first repeated network.
var childId=controllerId;var seen=new HashSet<ObjectId>();
while(!ownerId.IsNull){
cancel();
if(!Live(ownerId,db))return Incomplete("owning_network_identity_not_live");
if(!seen.Add(ownerId))return Incomplete("owning_network_cycle_at="+Id(ownerId));
if(tr.GetObject(ownerId,OpenMode.ForRead) is not AssocNetwork network)return Incomplete("owner_chain_member_not_readable_as_native_network");
string? status=null,parent=null,unavailable=null;bool? contains=null;
// Status and membership failures are collected instead of returned at once, so the network is
// still appended to the chain before the check further down stops the walk.
try{status=network.Status.ToString();}catch(Teigha.Runtime.Exception ex){unavailable="status_unavailable:"+ex.ErrorStatus;}catch(InvalidOperationException){unavailable="status_unavailable:invalid_native_wrapper_state";}
try{using var assoc=network.GetActions;bool m=false;foreach(ObjectId id in assoc){cancel();if(id==childId)m=true;}contains=m;}catch(Teigha.Runtime.Exception ex){unavailable=(unavailable==null?"":unavailable+";")+"membership_unavailable:"+ex.ErrorStatus;}catch(InvalidOperationException){unavailable=(unavailable==null?"":unavailable+";")+"membership_unavailable:invalid_native_wrapper_state";}
var parentId=network.OwningNetwork;if(!parentId.IsNull){if(!Live(parentId,db))return Incomplete("parent_network_identity_not_live");parent=Id(parentId);}
// Stays null when the database has no top network, because there is nothing to compare with.
bool? immediate=topId.IsNull?null:ownerId==topId;
var observation=new AssociativeArrayNetworkObservation446(Id(ownerId),status,parent,contains,immediate,unavailable);
budget.Add(observation);chain.Add(observation);if(immediate==true)reachesTop=true;
if(unavailable!=null)return Incomplete("owner_chain_contains_unavailable_status_or_membership");
// Moves one level up; the walk ends when a network has no owning network.
childId=ownerId;ownerId=parentId;
}
return Observed(true,null);
}
catch(Teigha.Runtime.Exception ex){cancel();return Incomplete("public_native_read_unavailable:"+ex.ErrorStatus);}
catch(InvalidOperationException){cancel();return Incomplete("public_native_read_unavailable:invalid_native_wrapper_state");}
catch(DomainException ex) when(ex.Error.code!="CANCELLED"){cancel();return Incomplete("optional_observation_unavailable:"+ex.Error.code);}
}
}
internal static class CadArrayItemGeometry446{
/// <summary>
/// DoesNotReturnIf(false) lets flow analysis treat the condition as true after each call.
/// </summary>
static void Need([DoesNotReturnIf(false)]bool value,string message){if(!value)throw new DomainException("NATIVE_ARRAY_ITEM_GEOMETRY_MISMATCH",message,false,null);}
static string Normalized(ObjectId id)=>Validation.NormalizeHandle(id.Handle.ToString());
internal static AssociativeArrayItemsObservation446 Read(AssocArray array,BlockReference root,Transaction tr,Action cancel){
cancel();
var figures=array.getItems(false);
var actual=new HashSet<(int Slot,int Row,int Level)>();
var erased=new HashSet<(int Slot,int Row,int Level)>();
using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
long activeCount=0;
foreach(ItemLocator locator in figures){
cancel();
var key=(locator.ItemIndex,locator.RowIndex,locator.LevelIndex);
// The indices are checked before the set is updated, so a locator is recorded only if it is
// non-negative. A repeated triple throws.
Need(key.ItemIndex>=0&&key.RowIndex>=0&&key.LevelIndex>=0&&actual.Add(key),"Native array items have duplicate or invalid actual locators.");
bool isErased=array.IsErased(locator);
// Each item adds three 4-byte integers in platform byte order and one erased-flag byte, which is
// 13 bytes. An active item also adds 16 doubles of 8 bytes each, 141 bytes in all. The digest
// therefore depends on the order in which getItems returns the items.
hash.AppendData(BitConverter.GetBytes(key.ItemIndex));hash.AppendData(BitConverter.GetBytes(key.RowIndex));hash.AppendData(BitConverter.GetBytes(key.LevelIndex));hash.AppendData(new[]{isErased?(byte)1:(byte)0});
if(isErased){erased.Add(key);continue;}
activeCount++;
// The transform must be a full 4x4 matrix with no NaN or infinite entries.
var matrix=array.GetItemTransform(locator).ToArray();Need(matrix.Length==16&&matrix.All(double.IsFinite),"A native active item's actual transform is unavailable or nonfinite.");
foreach(double value in matrix)hash.AppendData(BitConverter.GetBytes(value));
}
long? sourceReferenceCount=null;string? sourceOwnerHandle=null,unavailable=null;
using(var sources=array.SourceEntities){
var owners=new HashSet<ObjectId>();
foreach(ObjectId id in sources){cancel();Need(tr.GetObject(id,OpenMode.ForRead) is Entity,"Array source storage is unavailable.");owners.Add(((Entity)tr.GetObject(id,OpenMode.ForRead)!).OwnerId);}
// A source list with no entities also leaves zero owners and takes this branch.
if(owners.Count!=1)unavailable="source_entities_have_multiple_native_owners";
else{
var sourceOwner=owners.Single();sourceOwnerHandle=Normalized(sourceOwner);
if(sourceOwner==root.BlockTableRecord)unavailable="root_definition_is_also_source_storage";
else if(tr.GetObject(root.BlockTableRecord,OpenMode.ForRead) is not BlockTableRecord definition)unavailable="root_definition_unavailable";
else{
long count=0;bool other=false;
// Only objects whose runtime type is exactly BlockReference and that point at the source owner are
// counted. Erased ids are skipped, and any other live entity marks the representation as mixed.
foreach(ObjectId id in definition){cancel();if(id.IsErased||id.IsEffectivelyErased)continue;if(tr.GetObject(id,OpenMode.ForRead) is BlockReference reference&&reference.GetType()==typeof(BlockReference)&&reference.BlockTableRecord==sourceOwner)count++;else other=true;}
// A mixed definition discards the count, leaving sourceReferenceCount null.
if(other)unavailable="representation_contains_other_native_entities";
else sourceReferenceCount=count;
}
}
}
// The item total includes erased items. The digest is taken once and given as uppercase
// hexadecimal.
return new AssociativeArrayItemsObservation446(figures.Length,activeCount,erased.Count,Convert.ToHexString(hash.GetHashAndReset()),sourceReferenceCount,sourceOwnerHandle,unavailable,"Actual public AssocArray.getItems(false), IsErased and GetItemTransform observations, plus current root-definition references to the actual source owner when available. Reference cardinality is diagnostic; no generic one-to-one mapping from those references to native item locators is assumed. Final rendered appearance needs visual review.");
}
}
