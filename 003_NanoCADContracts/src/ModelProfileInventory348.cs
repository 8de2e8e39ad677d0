/*
 * Records the profile identities in one document's scope, and pairs that inventory with profile
 * reads.
 */
namespace NanoCAD.Contracts;

public sealed record ModelProfileIdentity348(string profile_id, string parent_sketch_id, string profile_host_solid_id, string dependent_feature_id);
public sealed record ModelProfileInventory348(string mc_document_id, string scope, ModelProfileIdentity348[] items, bool complete, string? next_cursor);
/// <summary>
/// Nothing in the record ties Profiles to Inventory.items by position.
/// </summary>
public sealed record ModelProfileDiscoveryRead348(ModelProfileInventory348 Inventory, ModelProfileRead340[] Profiles);
