/*
 * Tracks which native groups contain edited solids, so that an in-place edit can be checked for
 * side effects on groups. Capture, called for each solid before the edit, finds verified groups
 * through the solid's persistent reactors. It records each group's name, description,
 * selectability and ordered member list in shared dictionaries. Verify then checks that every
 * recorded group still exists unchanged and that each captured solid belongs to exactly the same
 * groups. StrictSources separately selects which referenced handles an edit spec treats as strict
 * sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed class CadSolidGroupMembership
{
    internal static IEnumerable<string> StrictSources(EditSpec operation)
    {
        // Boolean edits yield their tool handles. The four listed face-edit kinds and the
        // transform, property, finishing, drill and offset specs yield none. Any other spec,
        // including face edits of other kinds, falls back to all of its references.
        return operation switch
        {
            SolidBooleanEditSpec boolean => boolean.ToolHandles,
            SolidFaceEditSpec
            {
                Kind: "offset_faces" or "presspull_faces"
                    or "extrude_faces" or "taper_faces",
            } => Array.Empty<string>(),
            MoveSpec or RotateSpec or ScaleSpec or TransformSolidSpec
                or PropertiesSpec or SolidFinishingEditSpec
                or SolidDrillEditSpec or SolidOffsetEdit353 => Array.Empty<string>(),
            _ => EditReferences.All(operation),
        };
    }

    /// <summary>
    /// Members keeps the original order for the order-sensitive comparison in Verify, and MemberIds
    /// gives fast membership lookups.
    /// </summary>
    private sealed record GroupState(
        string Name,
        string Description,
        bool Selectable,
        ObjectId[] Members,
        HashSet<ObjectId> MemberIds);

    // Records the native groups owning each captured solid before the edit.
    private readonly
        Dictionary<ObjectId, HashSet<ObjectId>> groupsByBody = new();

    /// <summary>
    /// Snapshot per group id, filled when a group is first met during capture and reused for later
    /// solids in the same group.
    /// </summary>
    private readonly Dictionary<ObjectId, GroupState> groups = new();

    /// <summary>
    /// With capture false, groups are only reported and nothing new is recorded; Verify uses this
    /// mode.
    /// </summary>
    private HashSet<ObjectId> MemberGroups(
        Solid3d solid,
        Transaction transaction,
        Action cancel,
        bool capture)
    {
        var result = new HashSet<ObjectId>();
        using var reactors = solid.GetPersistentReactorIds();
        foreach (ObjectId reactor in reactors)
        {
            cancel();
            // For an already recorded group, membership is decided from the recorded member set
            // without reopening the group.
            if (groups.TryGetValue(reactor, out var known))
            {
                if (known.MemberIds.Contains(solid.ObjectId))
                {
                    result.Add(reactor);
                }

                continue;
            }

            // Null or invalid reactors, and reactors from another database, are skipped.
            if (reactor.IsNull || !reactor.IsValid
                || reactor.Database != solid.Database)
            {
                continue;
            }

            // Only an actual Group child is treated as a verified
            // membership relationship.
            if (!CadDrawingGroups431.OrganizationalReactor(
                solid, reactor, transaction, cancel))
            {
                continue;
            }

            result.Add(reactor);
            if (!capture)
            {
                continue;
            }

            var database = solid.Database;
            var dictionary = (DBDictionary)transaction.GetObject(
                database.GroupDictionaryId, OpenMode.ForRead);
            var group = (Group)transaction.GetObject(reactor, OpenMode.ForRead);
            var members = group.GetAllEntityIds()
                ?? throw new DomainException(
                    "GROUP_MEMBERS_UNAVAILABLE",
                    "The native group member list is unavailable.");
            var memberIds = new HashSet<ObjectId>();
            foreach (ObjectId member in members)
            {
                cancel();
                // Every member must be non-null, valid and unique; a group that lists the same id
                // twice is rejected.
                if (member.IsNull || !member.IsValid
                    || !memberIds.Add(member))
                {
                    throw new DomainException(
                        "GROUP_MEMBERS_UNAVAILABLE",
                        "A native group's member identity is unavailable or duplicated.");
                }
            }

            // A group whose reactor points at the solid must also list that solid as a member.
            if (!memberIds.Contains(solid.ObjectId))
            {
                throw new DomainException(
                    "GROUP_MEMBERS_UNAVAILABLE",
                    "The group does not retain the solid identified by its persistent reactor.");
            }

            // The name comes from the group dictionary, and a null description is stored as "" to
            // match the comparison in Verify.
            groups.Add(reactor, new GroupState(
                dictionary.NameAt(reactor), group.Description ?? "",
                group.Selectable, members, memberIds));
        }

        return result;
    }

    internal IReadOnlySet<ObjectId> Capture(
        Solid3d solid,
        Transaction transaction,
        Action cancel)
    {
        var current = MemberGroups(solid, transaction, cancel, true);
        // Only solids that belong to at least one group are recorded in groupsByBody.
        if (current.Count > 0)
        {
            groupsByBody.Add(solid.ObjectId, current);
        }

        return current;
    }

    internal void Verify(Transaction transaction, Action cancel)
    {
        foreach (var (reactor, state) in groups)
        {
            cancel();
            // A recorded group that is invalid or erased, directly or effectively, fails the
            // check.
            if (!reactor.IsValid || reactor.IsErased
                || reactor.IsEffectivelyErased)
            {
                throw new DomainException(
                    "OBJECT_IDENTITY_MISMATCH",
                    "A native group was lost during the in-place solid edit.");
            }

            var database = reactor.Database;
            var dictionary = (DBDictionary)transaction.GetObject(
                database.GroupDictionaryId, OpenMode.ForRead);
            if (!dictionary.Contains(reactor)
                || dictionary.NameAt(reactor) != state.Name)
            {
                throw new DomainException(
                    "OBJECT_IDENTITY_MISMATCH",
                    "A native group changed its name, properties or members during the in-place solid edit.");
            }

            var group = transaction.GetObject(
                reactor, OpenMode.ForRead) as Group;
            // The group must still be exactly of type Group, owned by the group dictionary, with
            // an unchanged description and selectability.
            if (group is null || group.GetType() != typeof(Group)
                || group.OwnerId != database.GroupDictionaryId
                || (group.Description ?? "") != state.Description
                || group.Selectable != state.Selectable)
            {
                throw new DomainException(
                    "OBJECT_IDENTITY_MISMATCH",
                    "A native group changed its name, properties or members during the in-place solid edit.");
            }

            var members = group.GetAllEntityIds();
            // SequenceEqual is order-sensitive, so reordered members also count as a change.
            if (members is null
                || !state.Members.SequenceEqual(members))
            {
                throw new DomainException(
                    "OBJECT_IDENTITY_MISMATCH",
                    "A native group changed its name, properties or members during the in-place solid edit.");
            }
        }

        foreach (var (bodyId, capturedGroups) in groupsByBody)
        {
            // Each recorded solid must still be an unerased Solid3d, and its current groups must
            // be set-equal to the captured groups.
            if (bodyId.IsErased || bodyId.IsEffectivelyErased
                || transaction.GetObject(
                    bodyId, OpenMode.ForRead) is not Solid3d solid
                || !capturedGroups.SetEquals(MemberGroups(
                    solid, transaction, cancel, false)))
            {
                throw new DomainException(
                    "OBJECT_IDENTITY_MISMATCH",
                    "The solid's native group membership changed during the in-place edit.");
            }
        }
    }
}
