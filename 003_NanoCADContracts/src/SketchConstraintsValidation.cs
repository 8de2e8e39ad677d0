/*
 * Turns a JSON argument object into Arguments. Each property name must be unique, and the
 * sketch-specific keys are validated and removed. Whatever remains is parsed as model variables,
 * and the sketch fields are then merged onto that result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class SketchConstraintsValidation {
  public static Arguments Parse(JsonElement input) {
    if (input.ValueKind != JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "Expected object.");
    var map = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    foreach (var p in input.EnumerateObject()) if (!map.TryAdd(p.Name, p.Value)) throw new DomainException("INVALID_ARGUMENT", $"Duplicate argument: {p.Name}");
    // sketch_id must be a nonzero GUID in braced form and is stored uppercased, so {1a2b…} becomes
    // {1A2B…}.
    if (!map.Remove("sketch_id", out var id) || id.ValueKind != JsonValueKind.String || !Guid.TryParseExact(id.GetString(), "B", out var sk) || sk == Guid.Empty)
      throw new DomainException("INVALID_ARGUMENT", "A braced opaque sketch_id from current model history is required.");
    bool measure = false;
    if (map.Remove("measure_smooth", out var m)) { if (m.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new DomainException("INVALID_ARGUMENT", "measure_smooth must be boolean."); measure = m.GetBoolean(); }
    bool document = false;
    // An absent value or body_history leaves document scope off.
    if (map.Remove("sketch_scope", out var scope)) { if (scope.ValueKind != JsonValueKind.String || scope.GetString() is not ("body_history" or "document")) throw new DomainException("INVALID_ARGUMENT", "sketch_scope must be body_history or document."); document = scope.GetString() == "document"; }
    var proposed = map.Remove("proposed_constraints", out var proposedValue) ? SketchConstraintValidation385.Parse(proposedValue, "proposed_constraints", true) : null;
    var motion = SketchMotionInput.Read(map.Remove("preserve_motion", out var motionValue) ? motionValue : (JsonElement?)null,
      SketchMotionInput.NativeId);
    // This runs after every Remove, so the sketch keys are gone from the map handed to the
    // variable parser.
    var variables = ModelVariablesValidation.Parse(Wire.Element(map));
    return variables with { ModelObjectId = sk.ToString("B").ToUpperInvariant(), MeasureSmooth = measure, DocumentSketchScope = document, ProposedConstraints = proposed, PreserveMotion = motion };
  }
}
