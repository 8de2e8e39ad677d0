/*
 * Holds one immutable, value-equal snapshot of an associative array's item counts.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// The nullable reference count keeps a missing value distinct from zero.
/// </summary>
public sealed record AssociativeArrayItemsObservation446(long native_item_count, long active_item_count, long erased_item_count, string locator_transform_sha256, long? materialized_source_reference_count, string source_owner_handle, string representation_unavailable_reason, string scope);
