/*
 * Turns before and after JSON captures of model components into a size-bounded diagnostic object,
 * and wraps error details in a size-bounded envelope. Describe hashes each component, then walks
 * each pair through Compare and AddSide down to changed leaves. AddLeaf keeps those leaves under a
 * running byte reservation in a SnapshotState passed by ref. Snapshot renders the state, and
 * Describe drops trailing leaves or falls back to digests until the 5 KiB limit holds. Error sends
 * the full envelope if it fits within 8 KiB; otherwise it replaces the nested details with digests
 * and counts read from their innermost object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelRepresentationDiagnostics377 {
  /// <summary>
  /// Byte limits on UTF-8 serialized output as measured by Bytes: 5120 for Describe results and
  /// 8192 for Error envelopes.
  /// </summary>
  private const int SnapshotBytes = 5 * 1024;
  private const int ErrorBytes = 8 * 1024;

  /// <summary>
  /// Digest of the element as re-serialized with Wire.Json rather than its raw source text, as 64
  /// uppercase hex characters from Convert.ToHexString.
  /// </summary>
  private static string Hash(JsonElement value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
    JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));

  private static string Hash(byte[] value) => Convert.ToHexString(
    System.Security.Cryptography.SHA256.HashData(value));

  /// <summary>
  /// Every budget check in this class goes through this, so a string's size includes its quotes and
  /// any escapes added by Wire.Json.
  /// </summary>
  private static int Bytes(object value) => JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length;

  /// <summary>
  /// Names over 96 characters become a marked SHA-256 of their UTF-8 bytes so paths stay bounded.
  /// Shorter names get JSON Pointer escaping, with "~" replaced before "/" so the inserted "~1" is
  /// not escaped again. For example, "a/b~c" becomes "a~1b~0c".
  /// </summary>
  private static string Segment(string value) {
    if (value.Length > 96) return "@key-sha256=" + Hash(System.Text.Encoding.UTF8.GetBytes(value));
    return value.Replace("~", "~0").Replace("/", "~1");
  }

  /// <summary>
  /// Finds the longest prefix whose serialized size fits the budget, by binary search over
  /// character lengths. Example: budget 10 and "abcdefghijkl", where a prefix of n plain letters
  /// costs n+2 bytes. Mid 6 fits (lo 6), 9 fails (hi 8), 7 fits, and 8 fits exactly, giving
  /// "abcdefgh".
  /// </summary>
  private static string Text(string value, int budget) {
    if (Bytes(value) <= budget) return value;
    // Steps back one character when the cut would fall inside a surrogate pair, so a pair is never
    // split; the prefix can then be one character shorter than asked.
    string Prefix(int length) {
      if (length > 0 && length < value.Length && char.IsHighSurrogate(value[length - 1]) &&
          char.IsLowSurrogate(value[length])) length--;
      return value[..length];
    }
    var lo = 0;
    var hi = value.Length;
    while (lo < hi) {
      // Rounding the midpoint up makes lo = mid always move forward, so the loop ends.
      var mid = lo + (hi - lo + 1) / 2;
      if (Bytes(Prefix(mid)) <= budget) lo = mid;
      else hi = mid - 1;
    }
    return Prefix(lo);
  }

  private struct OwnerScope {
    public JsonElement common;
  }

  /// <summary>
  /// Passed by ref so counter updates survive the recursion. changed counts every leaf found,
  /// reserved is the estimated byte total of the leaves kept, and summaries holds one entry per
  /// comparison.
  /// </summary>
  private record struct SnapshotState(Action cancel, long changed, int reserved, List<Leaf> leaves,
    Identity identity, List<Summary> summaries);

  private readonly record struct LeafScope(bool structural);

  /// <summary>
  /// Uses a new anchor only when the value is an object whose "common" property is an object;
  /// otherwise the parent's anchor is kept, so each leaf reports its nearest enclosing record.
  /// Missing or non-string fields become null.
  /// </summary>
  private static Anchor OwnedAnchor(JsonElement value, Anchor prior) {
    OwnerScope owner; if (value.ValueKind != JsonValueKind.Object ||
        !value.TryGetProperty("common", out owner.common) || owner.common.ValueKind != JsonValueKind.Object) return prior;
    return new(OwnerText("handle", ref owner), OwnerText("owner_handle", ref owner), OwnerText("runtime_type", ref owner),
      OwnerText("extension_handle", ref owner));
  }

  internal static object Describe(Identity identity, IReadOnlyList<Comparison> compared, Action cancel) {
    var snapshot =
      new SnapshotState(cancel, 0, 0, new(), identity, new());
    // One summary per comparison in input order, holding only digests of the before and after
    // values.
    foreach (var value in compared) {
      snapshot.cancel();
      snapshot.summaries.Add(new(value.name, value.retained, value.comparison,
        value.before.HasValue ? Hash(value.before.Value) : null, value.after.HasValue ? Hash(value.after.Value) : null,
        value.unavailable_reason));
    }
    // Walks comparisons with retained false first, then null, then true; OrderBy is stable within
    // each group. Because leaves are kept first-come under the budget, the earlier groups get
    // space first.
    foreach (var value in compared.OrderBy(value => value.retained == false ? 0 : value.retained is null ? 1 : 2)) {
      snapshot.cancel();
      // A comparison missing either side appears only in its summary.
      if (value.before is { } before && value.after is { } after)
        Compare("/" + Segment(value.name), before, after, null, null, ref snapshot);
    }
    var result = Snapshot(ref snapshot);
    // The reservation in AddLeaf is an estimate, so the rendered object is measured and the newest
    // leaves are removed one at a time until it fits or none remain.
    while (Bytes(result) > SnapshotBytes && snapshot.leaves.Count > 0) {
      snapshot.leaves.RemoveAt(snapshot.leaves.Count - 1);
      result = Snapshot(ref snapshot);
    }
    // If even the leafless snapshot is too large, identity is still returned but the component
    // list is reduced to a count and a digest.
    return Bytes(result) <= SnapshotBytes ? result : new {
      status = "completed_managed_model_snapshots", identity, identity_sha256 = Hash(Wire.Element(snapshot.identity)),
      component_count = snapshot.summaries.Count, components_sha256 = Hash(Wire.Element(snapshot.summaries)),
      changed_leaf_count = snapshot.changed, available_leaf_count = snapshot.changed,
      unavailable_reason = "identity_or_component_inventory_exceeds_actual_snapshot_byte_budget"
    };
  }

  internal static object Error(string cause, string? stage, string message, string? body, string? feature,
      string? cleanup, object? nested, string? beforeRepresentation = null) {
    ErrorState snapshot = new(cause, stage, message, body, feature, beforeRepresentation, cleanup);
    var complete = nested is null ? (JsonElement?)null : Wire.Element(nested);
    // Returned as is when it fits, or when there is no nested value to shrink.
    var value = ErrorEnvelope(complete, ref snapshot);
    if (Bytes(value) <= ErrorBytes) return value;
    if (complete is null) return value;
    snapshot.observed = complete.Value;
    // Follows nested_details, then snapshot_diagnostics, level by level down to the innermost
    // object, where fields such as component_count are read.
    while (snapshot.observed.ValueKind == JsonValueKind.Object) {
      if (snapshot.observed.TryGetProperty("nested_details", out var child) &&
          child.ValueKind == JsonValueKind.Object) snapshot.observed = child;
      else if (snapshot.observed.TryGetProperty("snapshot_diagnostics", out child) &&
          child.ValueKind == JsonValueKind.Object) snapshot.observed = child;
      else break;
    }
    var componentsHash = Observed("components_sha256", ref snapshot) is { ValueKind: JsonValueKind.String } hashed ?
      hashed.GetString() : null;
    // Digest and size cover the whole nested value, so the dropped details can still be matched
    // against a full copy.
    var details = Hash(complete!.Value);
    var serialized = Bytes(complete.Value);
    var componentCount = ObservedCount("component_count", ref snapshot);
    var changedCount = ObservedCount("changed_leaf_count", ref snapshot);
    var availableCount = ObservedCount("changed_leaf_count", ref snapshot);
    var identityValue = Observed("identity", ref snapshot);
    var componentsValue = Observed("components", ref snapshot);
    // Identity is kept only if it is an object of at most 2048 bytes. components_sha256 is a
    // digest of the innermost components when present, else the earlier string if it has the 64
    // characters of a hex SHA-256.
    return ErrorEnvelope(new {
      nested_details_sha256 = details,
      nested_details_serialized_bytes = serialized,
      component_count = componentCount,
      changed_leaf_count = changedCount,
      available_leaf_count = availableCount,
      identity = identityValue is { } identityElement && identityElement.ValueKind == JsonValueKind.Object &&
        Bytes(identityElement) <= 2048 ? identityElement : (JsonElement?)null,
      components_sha256 = componentsValue is { } components ? Hash(components) :
        componentsHash is { Length: 64 } ? componentsHash : null,
      unavailable_reason = "nested_details_exceed_actual_error_byte_budget; complete_details_hash_and_available_counts_retained"
    }, ref snapshot);
  }

  private static string? OwnerText(string name, ref OwnerScope scope) {
    if (!scope.common.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
    // Truncated to 256 serialized bytes.
    return Text(value.GetString()!, 256);
  }

  private static void AddLeaf(string path, JsonElement? left, JsonElement? right, Anchor? leftOwner,
      Anchor? rightOwner, ref SnapshotState snapshot) {
    snapshot.cancel();
    // Counted before the budget check, so changed_leaf_count includes leaves that are left out.
    snapshot.changed++;
    // Paths over 384 characters become one hashed segment so a single leaf cannot use much of the
    // budget.
    if (path.Length > 384) path = "/@path-sha256=" + Hash(System.Text.Encoding.UTF8.GetBytes(path));
    // A leaf is structural when its path ends in an identity or linkage key such as handle, owner
    // or id, or passes through /reactors/. Paths under /data/ or /xdata/ are never structural.
    var structural = !path.Contains("/data/", StringComparison.Ordinal) &&
      !path.Contains("/xdata/", StringComparison.Ordinal) &&
      (path.EndsWith("/handle", StringComparison.Ordinal) || path.EndsWith("/owner_handle", StringComparison.Ordinal) ||
       path.EndsWith("/owner", StringComparison.Ordinal) || path.EndsWith("/extension", StringComparison.Ordinal) ||
       path.EndsWith("/extension_handle", StringComparison.Ordinal) || path.EndsWith("/runtime_type", StringComparison.Ordinal) ||
       path.EndsWith("/type", StringComparison.Ordinal) || path.EndsWith("/id", StringComparison.Ordinal) ||
       path.EndsWith("/mc_id", StringComparison.Ordinal) || path.EndsWith("/previous", StringComparison.Ordinal) ||
       path.EndsWith("/native_id", StringComparison.Ordinal) || path.EndsWith("/member_id", StringComparison.Ordinal) ||
       path.EndsWith("/element_id", StringComparison.Ordinal) || path.EndsWith("/native_type", StringComparison.Ordinal) ||
       path.EndsWith("/kind", StringComparison.Ordinal) || path.EndsWith("/identity_scope", StringComparison.Ordinal) ||
       path.EndsWith("/observation_scope", StringComparison.Ordinal) || path.EndsWith("/terminal", StringComparison.Ordinal) ||
       path.EndsWith("/has_fields", StringComparison.Ordinal) || path.EndsWith("/HasFields", StringComparison.Ordinal) ||
       path.Contains("/reactors/", StringComparison.Ordinal));
    LeafScope summary = new(structural);
    // Only structural leaves carry their raw value, and only when it serializes to 256 bytes or
    // less; other leaves are described by kind and digest alone.
    static JsonElement? StructuralValue(JsonElement? value, ref LeafScope scope) =>
      !scope.structural || value is null || Bytes(value.Value) > 256 ? null : value;
    var leaf = new Leaf(path, left?.ValueKind.ToString(), right?.ValueKind.ToString(), left is null ? null : Hash(left.Value),
      right is null ? null : Hash(right.Value), StructuralValue(left, ref summary), StructuralValue(right, ref summary),
      leftOwner, rightOwner);
    // Allows one byte beyond the leaf's own size, as between items in a JSON array.
    var bytes = Bytes(leaf) + 1;
    // A leaf that would push the reservation past 5120 is skipped, but the walk goes on, so a
    // later, smaller leaf can still be kept.
    if ((long)snapshot.reserved + bytes <= SnapshotBytes) {
      snapshot.leaves.Add(leaf);
      snapshot.reserved += bytes;
    }
  }

  /// <summary>
  /// added true means the value exists only after, so it goes in the after slot; otherwise it goes
  /// in the before slot, and the other slot stays null. Empty objects and arrays become leaves
  /// themselves.
  /// </summary>
  private static void AddSide(string path, JsonElement value, bool added, Anchor? owner, ref SnapshotState snapshot) {
    snapshot.cancel(); owner = OwnedAnchor(value, owner!);
    if (value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Any()) {
      foreach (var property in value.EnumerateObject()) AddSide(path + "/" + Segment(property.Name), property.Value, added, owner, ref snapshot);
      return;
    }
    if (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0) {
      for (var i = 0; i < value.GetArrayLength(); i++) AddSide(path + "/" + i, value[i], added, owner, ref snapshot);
      return;
    }
    AddLeaf(path, added ? null : value, added ? value : null, added ? null : owner, added ? owner : null, ref snapshot);
  }

  private static void Compare(string path, JsonElement left, JsonElement right,
      Anchor? leftOwner, Anchor? rightOwner, ref SnapshotState snapshot) {
    snapshot.cancel();
    // Equality is by raw text, so equal numbers written differently, such as 1 and 1.0, count as a
    // change.
    if (left.GetRawText() == right.GetRawText()) return;
    leftOwner = OwnedAnchor(left, leftOwner!);
    rightOwner = OwnedAnchor(right, rightOwner!);
    if (left.ValueKind == JsonValueKind.Object && right.ValueKind == JsonValueKind.Object) {
      // Shared properties recurse. Left-only properties are recorded as removed, then right-only
      // ones as added, so at each level removals precede additions.
      foreach (var property in left.EnumerateObject())
        if (right.TryGetProperty(property.Name, out var other))
          Compare(path + "/" + Segment(property.Name), property.Value, other, leftOwner, rightOwner, ref snapshot);
        else AddSide(path + "/" + Segment(property.Name), property.Value, false, leftOwner, ref snapshot);
      foreach (var property in right.EnumerateObject())
        if (!left.TryGetProperty(property.Name, out _)) AddSide(path + "/" + Segment(property.Name), property.Value, true, rightOwner, ref snapshot);
      return;
    }
    if (left.ValueKind == JsonValueKind.Array && right.ValueKind == JsonValueKind.Array) {
      // Compared by index, with the extra tail of the longer array recorded as added or removed.
      // An insertion at the front therefore shows as changes at every later index.
      for (var i = 0; i < Math.Max(left.GetArrayLength(), right.GetArrayLength()); i++)
        if (i >= left.GetArrayLength()) AddSide(path + "/" + i, right[i], true, rightOwner, ref snapshot);
        else if (i >= right.GetArrayLength()) AddSide(path + "/" + i, left[i], false, leftOwner, ref snapshot);
        else Compare(path + "/" + i, left[i], right[i], leftOwner, rightOwner, ref snapshot);
      return;
    }
    // Differing kinds or scalar values end in a single leaf holding both sides.
    AddLeaf(path, left, right, leftOwner, rightOwner, ref snapshot);
  }

  /// <summary>
  /// unavailable_reason is null only when every counted leaf is listed, and omitted_leaf_count
  /// gives the shortfall.
  /// </summary>
  private static object Snapshot(ref SnapshotState snapshot) => new {
    status = "completed_managed_model_snapshots; exact_predicates_not_changed; no_Field_cache_or_storage_waiver",
    identity = snapshot.identity,
    component_count = snapshot.summaries.Count,
    components = snapshot.summaries.ToArray(),
    leaf_unit = "observed_changed_leaves; component_retained_flag_is_the_actual_guard_result",
    changed_leaf_count = snapshot.changed,
    changed_leaves = snapshot.leaves.ToArray(),
    omitted_leaf_count = snapshot.changed - snapshot.leaves.Count,
    unavailable_reason = snapshot.changed == snapshot.leaves.Count ? null : "actual_serialized_snapshot_byte_budget"
  };

  internal sealed record Identity(string operation, string? body_mc_id,
    string? before_representation_handle, string? after_representation_handle,
    string? before_native_document_id, string? after_native_document_id,
    string? before_owner_document_id, string? after_owner_document_id,
    string? before_root_owner_handle, string? after_root_owner_handle,
    int before_owned_record_count, int after_owned_record_count);

  internal sealed record Comparison(string name, bool? retained, string comparison,
    JsonElement? before, JsonElement? after, string? unavailable_reason = null);
  private sealed record Summary(string name, bool? retained, string comparison,
    string? before_sha256, string? after_sha256, string? unavailable_reason);
  private sealed record Anchor(string? handle, string? owner_handle, string? runtime_type, string? extension_handle);
  private sealed record Leaf(string path, string? before_kind, string? after_kind,
    string? before_sha256, string? after_sha256, JsonElement? before_identity,
    JsonElement? after_identity, Anchor? before_record, Anchor? after_record);

  /// <summary>
  /// observed defaults to an Undefined JsonElement, so Observed yields null until Error sets it.
  /// </summary>
  private record struct ErrorState(string cause, string? stage, string message, string? body,
      string? feature, string? beforeRepresentation, string? cleanup, JsonElement observed = default);

  /// <summary>
  /// Truncates message to 768 serialized bytes and the other texts to 128, leaving nulls as null;
  /// before_representation_handle passes through uncut.
  /// </summary>
  private static object ErrorEnvelope(object? value, ref ErrorState snapshot) => new {
    cause = Text(snapshot.cause, 128),
    stage = snapshot.stage is null ? null : Text(snapshot.stage, 128),
    message = Text(snapshot.message, 768),
    body = snapshot.body is null ? null : Text(snapshot.body, 128),
    feature = snapshot.feature is null ? null : Text(snapshot.feature, 128),
    before_representation_handle = snapshot.beforeRepresentation,
    cleanup = snapshot.cleanup is null ? null : Text(snapshot.cleanup, 128),
    nested_details = value
  };

  private static JsonElement? Observed(string name, ref ErrorState snapshot) =>
    snapshot.observed.ValueKind == JsonValueKind.Object && snapshot.observed.TryGetProperty(name, out var value) ? value : null;

  private static JsonElement? ObservedCount(string name, ref ErrorState snapshot) {
    var value = Observed(name, ref snapshot);
    // Kept only when the property is a JSON number that fits in a long; the element itself is
    // returned, not a parsed value.
    return value is { ValueKind: JsonValueKind.Number } json && json.TryGetInt64(out _) ? value : null;
  }
}
