/*
 * Adds dynamic block property data to three kinds of output: full entity details, compact detail
 * dictionaries and block inspections. Each entry point calls Observe to decide whether the entity
 * is a dynamic block reference and to read its property inventory. It then merges the inventory,
 * or a reason it is missing, into the output. Finally it checks the merged result against a
 * serialized byte budget. If the result is too large, the inventory is replaced by a fixed reason
 * and the base output is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NanoCADBridge;

internal static class CadDynamicBlockObservation
{
  /// <summary>
  /// Applies false means the output is returned unchanged. Applies true with a null Inventory means
  /// Reason explains why no properties were read.
  /// </summary>
  private sealed record Observation(
    bool Applies,
    NanoCAD.Contracts.DynamicBlockPropertiesInventory? Inventory,
    string? Reason);

  /// <summary>
  /// These codes describe cancellation, document or selection state rather than a property problem,
  /// so the filter in Observe lets them escape instead of turning them into a reason.
  /// </summary>
  private static bool MustPropagate(string code) => code is
    "CANCELLED" or "HOST_BUSY" or "STALE_DOCUMENT" or "STALE_SELECTION" or
    "DOCUMENT_CLOSED" or "DOCUMENT_NOT_ACTIVE" or "NO_DOCUMENT" or "UI_THREAD_MISMATCH";

  /// <summary>
  /// Builds "code: message" and adds any of three detail fields when details is a JSON object. For
  /// example, details {"type_code":5} give "X: msg [type_code=5]". Raw text keeps the JSON quotes
  /// around string values.
  /// </summary>
  private static string Reason(NanoCAD.Contracts.DomainException error)
  {
    var text = $"{error.Error.code}: {error.Error.message}";
    if (error.Error.details is null) return text;
    var node = NanoCAD.Contracts.Wire.Element(error.Error.details);
    if (node.ValueKind != System.Text.Json.JsonValueKind.Object) return text;
    var names = new[] { "runtime_type", "type_code", "value_path" };
    var pairs = new List<string>();
    foreach (var name in names)
    {
      if (node.TryGetProperty(name, out var value)) pairs.Add($"{name}={value.GetRawText()}");
    }
    return pairs.Count == 0
      ? text
      : $"{text} [{string.Join(", ", pairs)}]";
  }

  private static Observation Observe(
    Teigha.DatabaseServices.Entity entity,
    Teigha.DatabaseServices.Transaction tr,
    string bridge,
    string document,
    System.Action cancel)
  {
    cancel();
    // This is an exact type match, so a subclass of BlockReference is treated as not applicable.
    if (entity.GetType() != typeof(Teigha.DatabaseServices.BlockReference))
      return new Observation(false, null, null);
    try
    {
      var reference = (Teigha.DatabaseServices.BlockReference)entity;
      if (!reference.IsDynamicBlock) return new Observation(false, null, null);
      var inventory = CadDynamicBlockProperties.Read(reference, tr, bridge, document, cancel);
      return new Observation(
        true,
        inventory,
        inventory.complete
          ? null
          : "INCOMPLETE_DYNAMIC_BLOCK_PROPERTIES: The complete native property inventory is unavailable; the returned property rows retain their exact unavailable reasons.");
    }
    catch (NanoCAD.Contracts.DomainException error) when (!MustPropagate(error.Error.code))
    {
      return new Observation(true, null, Reason(error));
    }
    catch (Teigha.Runtime.Exception error) when (
      !error.ErrorStatus.ToString().Contains("Lock", StringComparison.OrdinalIgnoreCase))
    {
      // Native errors whose status name contains "Lock" are not caught here and propagate to the
      // caller.
      return new Observation(true, null, $"NATIVE_DYNAMIC_BLOCK_PROPERTIES_UNAVAILABLE: {error.ErrorStatus}");
    }
    catch (NotSupportedException error)
    {
      return new Observation(true, null, $"NATIVE_DYNAMIC_BLOCK_PROPERTIES_UNAVAILABLE: {error.Message}");
    }
    catch (System.Text.Json.JsonException error)
    {
      return new Observation(true, null, $"DYNAMIC_BLOCK_PROPERTIES_SERIALIZATION_UNAVAILABLE: {error.Message}");
    }
  }

  /// <summary>
  /// Reparses the geometry as a mutable JSON object, so the geometry must serialize to an object.
  /// Both keys are always written, with null when absent, so every applicable result has the same
  /// shape.
  /// </summary>
  private static object Geometry(object geometry, Observation observation)
  {
    var node = System.Text.Json.Nodes.JsonNode.Parse(
      NanoCAD.Contracts.Wire.Element(geometry).GetRawText())!.AsObject();
    node["dynamic_properties"] = observation.Inventory is null
      ? null
      : System.Text.Json.Nodes.JsonNode.Parse(NanoCAD.Contracts.Wire.Element(observation.Inventory).GetRawText());
    node["dynamic_properties_unavailable_reason"] = observation.Reason;
    return NanoCAD.Contracts.Wire.Element(node);
  }

  /// <summary>
  /// With no reason the warnings are copied unchanged. Otherwise exactly one warning is appended.
  /// </summary>
  private static string[] Warnings(IEnumerable<string> before, Observation observation) =>
    observation.Reason is null
      ? before.ToArray()
      : before.Append($"DYNAMIC_BLOCK_PROPERTIES_UNAVAILABLE: {observation.Reason}").ToArray();

  /// <summary>
  /// Only RESPONSE_LIMIT_EXCEEDED maps to false. Cancellation and every other error thrown by the
  /// check propagate.
  /// </summary>
  private static bool Fits(object merged, System.Action cancel)
  {
    try
    {
      NanoCAD.Contracts.SerializedCapacity357.Check(merged, 237568L, cancel);
      return true;
    }
    catch (NanoCAD.Contracts.DomainException error) when (error.Error.code == "RESPONSE_LIMIT_EXCEEDED")
    {
      return false;
    }
  }

  /// <summary>
  /// Replaces the whole inventory rather than clipping rows, so callers never receive a partial
  /// list.
  /// </summary>
  private static Observation TooLarge() =>
    new(
      true,
      null,
      "DYNAMIC_BLOCK_PROPERTIES_RESPONSE_LIMIT_EXCEEDED: The complete optional inventory does not fit this object's response-byte budget; base geometry is retained and no property rows are clipped.");

  private static NanoCAD.Contracts.EntityDetail With(
    NanoCAD.Contracts.EntityDetail detail,
    Observation observation) =>
    detail with
    {
      geometry = Geometry(detail.geometry, observation),
      warnings = Warnings(detail.warnings, observation)
    };

  internal static NanoCAD.Contracts.EntityDetail Detail(
    NanoCAD.Contracts.EntityDetail detail,
    Teigha.DatabaseServices.Entity entity,
    Teigha.DatabaseServices.Transaction tr,
    string bridge,
    string document,
    System.Action cancel)
  {
    var observation = Observe(entity, tr, bridge, document, cancel);
    // A non-dynamic entity gets no dynamic_properties keys at all.
    if (!observation.Applies) return detail;
    var merged = With(detail, observation);
    // The fallback starts from the original detail, so the warning built for the oversized
    // inventory is not carried into the result.
    return Fits(merged, cancel) ? merged : With(detail, TooLarge());
  }

  internal static void Compact(
    Dictionary<string, object?> detail,
    Teigha.DatabaseServices.Entity entity,
    Teigha.DatabaseServices.Transaction tr,
    string bridge,
    string document,
    System.Action cancel)
  {
    // Compact output without geometry has nowhere to hold the inventory, so the dictionary is left
    // untouched.
    if (!detail.TryGetValue("geometry", out var geometry) || geometry is null) return;
    var observation = Observe(entity, tr, bridge, document, cancel);
    if (!observation.Applies) return;
    // All edits go to a copy, so if Observe or Fits throws, the caller's dictionary stays as it
    // was.
    var merged = new Dictionary<string, object?>(detail)
    {
      ["geometry"] = Geometry(geometry, observation)
    };
    if (observation.Reason is not null)
      merged["warnings"] = Warnings(
        detail.TryGetValue("warnings", out var warnings) && warnings is IEnumerable<string> names ? names : Array.Empty<string>(),
        observation);
    if (!Fits(merged, cancel))
    {
      observation = TooLarge();
      merged["geometry"] = Geometry(geometry, observation);
      merged["warnings"] = Warnings(
        detail.TryGetValue("warnings", out var names) && names is IEnumerable<string> warnings
          ? warnings
          : Array.Empty<string>(),
        observation);
    }
    // Copies the merged entries back into the caller's dictionary, which is how this method
    // returns its result.
    foreach (var item in merged) detail[item.Key] = item.Value;
  }

  internal static NanoCAD.Contracts.BlockInspection Block(
    NanoCAD.Contracts.BlockInspection inspection,
    Teigha.DatabaseServices.BlockReference root,
    Teigha.DatabaseServices.Transaction tr,
    string bridge,
    string document,
    System.Action cancel)
  {
    // With no root reference there is no block to observe.
    if (root == null) return inspection;
    var observation = Observe(root, tr, bridge, document, cancel);
    if (!observation.Applies) return inspection;
    var merged = inspection with
    {
      dynamic_properties = observation.Inventory,
      dynamic_properties_unavailable_reason = observation.Reason,
      complete = inspection.complete && observation.Inventory?.complete == true,
      warnings = Warnings(inspection.warnings, observation)
    };
    // The fallback clears the inventory and marks the inspection incomplete, and it is not
    // size-checked again.
    return Fits(merged, cancel)
      ? merged
      : inspection with
      {
        dynamic_properties = null,
        dynamic_properties_unavailable_reason = TooLarge().Reason,
        complete = false,
        warnings = Warnings(inspection.warnings, TooLarge())
      };
  }
}
