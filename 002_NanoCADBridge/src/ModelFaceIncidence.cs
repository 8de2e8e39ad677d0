/*
 * Resolves one face of a body from candidate graphics markers and returns its boundary edges,
 * checking that every edge links back to that face. It can also collect the body's faces that
 * share those edges.
 */
using Multicad;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System;
using System.Collections.Generic;

namespace NanoCADBridge;

internal static class ModelFaceIncidence
{
  internal static HashSet<McObjectId> Edges(McObjectId body, IEnumerable<long> faceMarkers, string faceId, Action check, HashSet<McObjectId>? neighbors = null)
  {
    foreach (long marker in faceMarkers)
    {
      check();
      var face = McObjectId.FromGsMarker(body, marker);
      // Skips markers that do not resolve to a face of this body whose marker round-trips and
      // whose text matches faceId, ignoring case. Only the first match is processed.
      if (face.IsNull || !face.IsFace || face.ParentId != body || face.GsMarker != marker || !string.Equals(face.ToString(), faceId, StringComparison.OrdinalIgnoreCase)) continue;
      var links = Service.GetLinkedFEVsToObject(face, EntityGeomType.EDGES, false) ?? throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE", "Native boundary incidence is unavailable for the selected face.", false);
      var edges = new HashSet<McObjectId>();
      foreach (var edge in links)
      {
        check();
        if (edge.IsNull || !edge.IsEdge || edge.ParentId != body) throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE", "A boundary edge has no verified owner in the selected body.", false);
        // Repeated edges are skipped, so each edge is verified and scanned only once.
        if (!edges.Add(edge)) continue;
        var reverse = Service.GetLinkedFEVsToObject(edge, EntityGeomType.ALL_ELEMENTS, false);
        // The edge's own links must include the face, or the incidence counts as unverified.
        if (reverse == null || !reverse.Contains(face)) throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE", "The native edge lacks a reciprocal link to the selected face.", false);
        // Adds faces of the same body that share this edge to the caller's set, excluding the
        // selected face.
        if (neighbors != null) foreach (var candidate in reverse) if (candidate.IsFace && candidate.ParentId == body && candidate != face) neighbors.Add(candidate);
      }
      return edges;
    }
    // Reached when no marker matched, including when faceMarkers is empty.
    throw new DomainException("OBJECT_NOT_FOUND", "The selected model face is absent from the current body.", false);
  }
}
