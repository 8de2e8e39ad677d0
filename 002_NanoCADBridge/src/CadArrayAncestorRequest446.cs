/*
 * Asks the associative framework to re-evaluate an array by marking the first up-to-date ancestor
 * network above a dirty action chain as transitively changed, at most once per call. It first
 * reloads an observation of the root's controlling action, its reverse write dependency and the
 * chain of owning networks up to the database top network. Each link is re-proved against live
 * objects, and any mismatch, inadmissible status or observation error yields a pending warning
 * instead of a write. The result is the list of warnings, empty when no request was needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices; using i = Multicad.Runtime;
namespace NanoCADBridge{
    internal static class CadArrayAncestorRequest446{
        /// <summary>
        /// An id counts as live only if it resolves, is not erased directly or through an owner,
        /// and belongs to the same database as the root.
        /// </summary>
        static bool Live(ObjectId id,Database db)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased&&id.Database==db;
        static string Id(ObjectId id)=>Validation.NormalizeHandle(id.Handle.ToString());
        /// <summary>
        /// Dirty covers only the two changed states, and Safe adds up-to-date to them; every other
        /// status is treated as inadmissible.
        /// </summary>
        static bool Dirty(AssocStatus status)=>status is AssocStatus.ChangedDirectlyAssocStatus or AssocStatus.ChangedTransitivelyAssocStatus;
        static bool Safe(AssocStatus status)=>status is AssocStatus.IsUpToDateAssocStatus or AssocStatus.ChangedDirectlyAssocStatus or AssocStatus.ChangedTransitivelyAssocStatus;
        static bool Contains(AssocNetwork network,ObjectId child,Action cancel)
        {bool found=false;using var children=network.GetActions!;foreach(ObjectId action in children){cancel();if(action==child)found=true;}return found;}
        internal static string[] Apply(Entity root,Transaction tr,Action cancel,Action begin,Action<string> at)
        {
            // Pending appends one warning carrying the reason and returns all warnings so far;
            // each failed proof returns its result directly, ending the method without any write.
            var warnings=new List<string>();string[] Pending(string reason){warnings.Add("NATIVE_ARRAY_ANCESTOR_REQUEST_PENDING: "+reason+"; no status is reset or owner reassigned. Ordinary evaluation and actual geometry inspection remain separate.");return warnings.ToArray();}
            Database db=root.Database!;AssocAction action;var chain=new List<Node>();
            try
            {
                at("native_array_ancestor_request_proof446");var evidence=CadArrayEvaluationObservation446.Read(root,tr,cancel);
                // The observation must be complete and reach the top network, and it must name
                // every handle. Every observed owner node must record that it contains the child
                // and must carry a status.
                if(!evidence.complete||evidence.reaches_database_top_network!=true||evidence.controller_handle is null||evidence.action_body_handle is null||evidence.root_write_dependency_handle is null||evidence.database_top_network_handle is null||evidence.owner_chain.Length==0||evidence.owner_chain.Any(n=>n.contains_observed_child_action!=true||n.status is null))return Pending("the current exact controller/reverse-dependency/top-network chain is incomplete");
                ObjectId controller=CadStructureWriter.Find(db,evidence.controller_handle);
                // The controller is resolved again by handle and must be an idle action with a
                // non-proxy body whose status is dirty.
                if(!Live(controller,db) || tr.GetObject(controller,OpenMode.ForRead) is not AssocAction { IsActionBodyAProxy:false,IsActionEvaluationInProgress:false } controllerAction || !Dirty(controllerAction.Status))return Pending("the current selected-root controller is not an idle actual dirty action");
                action=controllerAction;
                ObjectId body=action.ActionBody;if(!Live(body,db)||Id(body)!=evidence.action_body_handle)return Pending("the current controller body identity changed");
                ObjectId dependency=CadStructureWriter.Find(db,evidence.root_write_dependency_handle);
                // The dependency must still be the controller's write dependency attached to the
                // root. Besides up-to-date or dirty, its status may also be ChangedNoDifference.
                if(!Live(dependency,db) || tr.GetObject(dependency,OpenMode.ForRead) is not AssocDependency { OwningAction:var owner } reverse || owner!=controller || !reverse.IsWriteDependency||!reverse.IsAttachedToObject || reverse.DependentOnObject!=root.ObjectId||!Safe(reverse.Status) && reverse.Status!=AssocStatus.ChangedNoDifferenceAssocStatus)return Pending("the exact root reverse-write dependency changed");
                using(CompoundObjectId compound=reverse.DependentOnCompoundObject){if(!compound.IsSimpleObjectId||compound.IsExternal||compound.LeafId!=root.ObjectId||!Live(compound.LeafId,db))return Pending("the root reverse-write dependency no longer retains its actual simple identity");}
                ObjectId top=AssocNetwork.GetInstanceFromDatabase(db,false,"");if(!Live(top,db)||Id(top)!=evidence.database_top_network_handle)return Pending("the existing database top-network identity changed");
                // The walk starts at the controller's owning network; seen rejects any network
                // reached twice, so a cyclic owner chain ends in a pending warning.
                ObjectId childAction=controller;ObjectId parentId=action.OwningNetwork;var seen=new HashSet<ObjectId>();
                foreach(var observed in evidence.owner_chain){cancel();
                    // Each network must match the observed handle at the same position, be idle
                    // with an admissible status, and still list the current child among its
                    // actions.
                    if(!Live(parentId,db)||!seen.Add(parentId)||Id(parentId)!=observed.network_handle||tr.GetObject(parentId,OpenMode.ForRead) is not AssocNetwork owningNetwork||owningNetwork.Database!=db||owningNetwork.IsActionEvaluationInProgress||!Safe(owningNetwork.Status)||!Contains(owningNetwork,childAction,cancel))return Pending("the actual owner chain, child membership or admissible current status changed");
                    ObjectId next=owningNetwork.OwningNetwork;
                    // A null next id must correspond to a null observed parent handle.
                    if((next.IsNull?null:Id(next))!=observed.parent_network_handle)return Pending("the actual parent-network binding changed");
                    // Each node records the network, its child and the parent id seen now; the
                    // network then becomes the child for the next level.
                    chain.Add(new Node(owningNetwork,childAction,next));childAction=parentId;parentId=next;
                }
                // chain is non-empty here because owner_chain was non-empty and every pass either
                // adds a node or returns.
                if(!parentId.IsNull || chain[^1].Network.ObjectId!=top || !chain[^1].Parent.IsNull)return Pending("the complete observed chain does not terminate at the existing database top network");
            }
            catch(Teigha.Runtime.Exception ex){cancel();return Pending("public ownership/status observation unavailable: "+ex.ErrorStatus);}
            catch(InvalidOperationException){cancel();return Pending("public ownership/status observation has an unavailable native wrapper state");}
            catch(DomainException ex) when(ex.Error.code!="CANCELLED"){cancel();return Pending("public ownership/status observation unavailable: "+ex.Error.code);}
            // Nodes are revisited from the controller's network upward, and each child and parent
            // is rechecked just before any write. Example: controller ChangedDirectly, its network
            // ChangedTransitively and the top network IsUpToDate. The first node is skipped
            // because its network is already dirty, and the second node marks the top network.
            foreach(Node request in chain){cancel();at("native_array_ancestor_request_recheck446");
                if (tr.GetObject(request.Child,OpenMode.ForRead) is not AssocAction child || !Live(child.ObjectId,db) || child.OwningNetwork!=request.Network.ObjectId || child.IsActionEvaluationInProgress || request.Network.IsActionEvaluationInProgress || request.Network.OwningNetwork!=request.Parent || !Contains(request.Network,child.ObjectId,cancel))return Pending("the actual child/parent identity changed before a request");
                AssocStatus childStatus=child.Status,parentStatus=request.Network.Status;if(!Safe(childStatus)||!Safe(parentStatus))return Pending("a failed, suppressed, erased, no-difference or unknown status is preserved");
                if(Dirty(childStatus)&&parentStatus==AssocStatus.IsUpToDateAssocStatus){
                    // The network is opened for write only when a request looks needed. Every
                    // identity and status check is then repeated on the write-open object before
                    // the status is set.
                    at("native_array_ancestor_request_write_open446");if(!request.Network.IsWriteEnabled)request.Network.UpgradeOpen();
                    childStatus=child.Status;parentStatus=request.Network.Status;
                    if(child.OwningNetwork!=request.Network.ObjectId||request.Network.OwningNetwork!=request.Parent||child.IsActionEvaluationInProgress||request.Network.IsActionEvaluationInProgress||!Contains(request.Network,child.ObjectId,cancel)||!Safe(childStatus)||!Safe(parentStatus))return Pending("the proven request boundary changed while opening its actual network");
                    if(Dirty(childStatus)&&parentStatus==AssocStatus.IsUpToDateAssocStatus){
                        // begin runs only here, once all rechecks have passed and just before the
                        // single status write.
                        at("native_array_ancestor_transitive_request446");begin();
                        // The flags ask for the owning network to be notified and for the status
                        // not to be set in owned actions.
                        request.Network.SetStatus(AssocStatus.ChangedTransitivelyAssocStatus,notifyOwningNetwork:true,setInOwnedActions:false);
                        AssocStatus updated=request.Network.Status;
                        warnings.Add("NATIVE_ARRAY_ANCESTOR_REQUESTED: Actual network "+Id(request.Network.ObjectId)+" status "+parentStatus+" -> "+updated+" requested ChangedTransitivelyAssocStatus for its actual dirty child "+Id(child.ObjectId)+" ("+childStatus+"); notifyOwningNetwork=true, setInOwnedActions=false. This requests evaluation and does not certify regenerated items.");
                        // The status is read back; if it is not dirty, the method reports pending
                        // and does not retry.
                        if(!Dirty(updated))return Pending("the checked transitive request did not leave an actual dirty target status; it is not repeated");
                        // Returning here limits each call to one status request.
                        return warnings.ToArray();
                    }
                }
            }
            return warnings.ToArray();
        }
        /// <summary>
        /// One proven level of the owner chain: the network, the action or network it owns along
        /// the path, and the network's own parent, which is null at the top.
        /// </summary>
        sealed record Node(AssocNetwork Network,ObjectId Child,ObjectId Parent);
    }
}
