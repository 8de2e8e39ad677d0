/*
 * Describes the before and after presentation of one sketch visibility change and the output of
 * its transaction, and validates the JSON edit that asks for it. Parse turns one request object
 * into a ModelSketchVisibilitySpec436, rejecting unknown or repeated fields, malformed tokens and
 * contradictory boolean combinations, and it upper-cases every GUID and the token. Batch then
 * looks at the whole list of parsed edits and lets a visibility spec through only when it is the
 * only edit.
 */
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
///   Native visibility state of the selected host-owned source sketch and, when
///   present, its non-persistent native constraint controls.
/// </summary>
public sealed record ModelSketchVisibilityChange436
(
  int operation_index,
  EntityRef source,
  EntityRef body_ref,
  string sketch_id,
  bool? requested_sketch_visible,
  bool? requested_dimensions_visible,
  string[] selected_constraint_ids,
  bool sketch_parent_enabled,
  ModelSketchPresentation436 before,
  ModelSketchPresentation436 after,
  string[] changed_constraint_ids,
  string[] unavailable_constraint_ids);

/// <summary>Model Space result for an idempotent visibility transaction.</summary>
public sealed record ModelSketchVisibilityOutput436
(
  string operation_id,
  string status,
  bool replayed,
  EntityRef[] modified,
  EntityRef[] erased,
  EntityRef[] created,
  CopyMapping[] copies,
  string undo_history,
  ModelSketchVisibilityChange436[] model_sketch_visibility_changes);

/// <summary>
///   Pure validators for the existing-body sketch visibility operation.
/// </summary>
public static class ModelSketchVisibilityValidation436
{
  /// <summary>
  /// Every parse failure here uses the INVALID_ARGUMENT code and carries the JSON path of the field
  /// that failed.
  /// </summary>
  private static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", message, false, path);

  private static string Id(JsonElement value, string path)
  {
    // Only the braced "B" form is accepted and the all-zero GUID is refused, so the output is
    // always braced and upper case, for example "{ab…}" becomes "{AB…}".
    if (value.ValueKind != JsonValueKind.String || !System.Guid.TryParseExact(value.GetString(), "B", out var id) || id == System.Guid.Empty)
      throw Invalid(path, "Read a current nonempty native braced GUID.");
    return id.ToString("B").ToUpperInvariant();
  }

  /// <summary>Parses one current sketch, requested states and optional dimensions.</summary>
  public static EditSpec Parse(JsonElement item, string path, string[] handles)
  {
    if (item.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
    // Exactly one handle is allowed: the part that owns the sketch.
    if (handles.Length != 1) throw Invalid(path + ".handles", "Select one existing native Model Space part containing the sketch.");
    string[] known = ["operation", "handles", "sketch_id", "expected_visibility_token", "sketch_visible", "dimensions_visible", "constraint_ids"];
    var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    foreach (var property in item.EnumerateObject())
      if (!known.Contains(property.Name) || !seen.Add(property.Name)) throw Invalid(path + "." + property.Name, "Unknown or duplicate field.");
    JsonElement Required(string name) => item.TryGetProperty(name, out var value) ? value : throw Invalid(path + "." + name, "Missing required field.");
    var token = Required("expected_visibility_token");
    // The token must be exactly 64 hex digits in either case, and it is upper-cased when the spec
    // is built.
    if (token.ValueKind != JsonValueKind.String || token.GetString() is not { Length: 64 } value || value.Any(c => !System.Uri.IsHexDigit(c)))
      throw Invalid(path + ".expected_visibility_token", "Read the current inspect_sketch_constraints presentation.visibility_token.");
    // An absent field yields null, and a present field that is not true or false, JSON null
    // included, throws.
    bool? OptionalBool(string name) => item.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : item.TryGetProperty(name, out _) ? throw Invalid(path + "." + name, "Expected boolean.") : null;
    bool? sketch = OptionalBool("sketch_visible"), dimensions = OptionalBool("dimensions_visible");
    if (sketch is null && dimensions is null) throw Invalid(path, "Set sketch_visible, dimensions_visible or both.");
    // Of the combinations with at least one flag set, only hiding the sketch while showing
    // dimensions is refused; hiding the sketch with dimensions omitted is allowed.
    if (sketch == false && dimensions == true) throw Invalid(path, "Showing dimensions requires a visible parent sketch; omit sketch_visible or set it true.");
    string[] selected = null;
    if (item.TryGetProperty("constraint_ids", out var constraints))
    {
      // The list is accepted when dimensions_visible is present, whether true or false.
      if (dimensions is null) throw Invalid(path + ".constraint_ids", "constraint_ids selects dimensional controls only with dimensions_visible.");
      // An empty array is rejected because omitting the field already means all current
      // dimensional controls.
      if (constraints.ValueKind != JsonValueKind.Array || constraints.GetArrayLength() == 0)
        throw Invalid(path + ".constraint_ids", "Select current dimensional constraint IDs, or omit the field to select all current dimensional controls.");
      var ids = new System.Collections.Generic.List<string>();
      var distinct = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
      foreach (var item2 in constraints.EnumerateArray())
      {
        // ids.Count equals the element index here, because each accepted ID is appended before the
        // next is read.
        var id = Id(item2, path + ".constraint_ids[" + ids.Count + "]");
        // IDs are compared after normalisation, so two spellings of the same GUID that differ only
        // in case count as duplicates.
        if (!distinct.Add(id)) throw Invalid(path + ".constraint_ids", "Constraint IDs must be distinct.");
        ids.Add(id);
      }
      selected = ids.ToArray();
    }
    return new ModelSketchVisibilitySpec436(handles, Id(Required("sketch_id"), path + ".sketch_id"), token.GetString().ToUpperInvariant(), sketch, dimensions, selected);
  }

  /// <summary>Rejects mixed-state batches in which a required refresh might be hidden.</summary>
  public static void Batch(System.Collections.Generic.IReadOnlyList<EditSpec> edits)
  {
    // A list without a visibility spec passes unchanged, and a visibility spec passes only when it
    // is the only edit in the list.
    if (edits.Any(edit => edit is ModelSketchVisibilitySpec436) && edits.Count != 1)
      throw new DomainException("INVALID_OPERATION_ORDER", "Set one selected sketch's presentation as the sole operation; use the returned visibility state before a later edit.", false);
  }
}
