/*
 * Parses the JSON arguments of a constraint inspection request into an Arguments record. The
 * constraint-specific keys (include_variables, workplane, proposed_constraints, preserve_motion)
 * are taken out first, and only the remaining keys go to the generic inspect_objects parser. The
 * extra fields are then layered back on with record with-expressions. Proposed constraints and
 * motion input are parsed against the handles from that generic parse, so it has to run first.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class DocumentConstraintsValidation
{
    public static Arguments Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "Expected an object.");
        bool include_variables = false;
        Dictionary<string, JsonElement> values = new(StringComparer.Ordinal);
        foreach (JsonProperty property in input.EnumerateObject())
        {
            // Every key is checked for duplicates, including include_variables, before any
            // key-specific handling.
            if (!values.TryAdd(property.Name, property.Value)) throw new DomainException("INVALID_ARGUMENT", "Duplicate argument.");
            if (property.Name == "include_variables") { if (property.Value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw new DomainException("INVALID_ARGUMENT", "include_variables must be boolean."); include_variables = property.Value.GetBoolean(); }
        }
        // Taken out so the inspect_objects parser only receives keys it is given elsewhere.
        values.Remove("include_variables");
        SketchPlaneSpec? workplane = null;
        if (values.Remove("workplane", out JsonElement drawingWorkplaneRaw)) workplane = DrawingWorkplane.Parse(drawingWorkplaneRaw);
        bool hasProposedConstraints = values.Remove("proposed_constraints", out JsonElement proposedConstraints);
        bool hasPreserveMotion = values.Remove("preserve_motion", out JsonElement preserveMotion);
        Arguments output = Validation.Parse("inspect_objects", Wire.Element(values)) with { IncludeVariables = include_variables, Workplane = workplane };
        // Only BridgeId and ExpectedRevision are checked here; any handle requirement rests on the
        // generic parse.
        if (output.BridgeId is null || output.ExpectedRevision is null)
            throw new DomainException("INVALID_ARGUMENT", "Constraint inspection requires explicit bridge/document/revision and a nonempty current Model Space handle set.");
        // An absent proposed_constraints key leaves ProposedDrawingConstraints null rather than
        // empty.
        Arguments constrained = output with { ProposedDrawingConstraints = hasProposedConstraints ? ModifyValidation.ParseDrawingRelations(proposedConstraints, "proposed_constraints", output.Handles) : null };
        // SketchMotionInput.Drawing runs even when preserve_motion is absent, receiving null
        // together with the handles.
        constrained = constrained with { PreserveMotion = SketchMotionInput.Drawing(hasPreserveMotion ? preserveMotion : null, output.Handles) };
        return constrained;
    }
}
