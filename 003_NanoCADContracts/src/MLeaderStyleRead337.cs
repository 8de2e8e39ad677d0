/*
 * Serializable read model of one multileader style: a type string and three flags, plus optional
 * sections for settings, editing, lifecycle and creation.
 */
using System.Text.Json.Serialization;
namespace NanoCAD.Contracts;
/// <summary>
/// WhenWritingNull leaves each optional member out of the written JSON when it is null, rather than
/// writing a null value.
/// </summary>
public sealed record MLeaderStyleRead337(string native_type, bool is_local, bool can_reference, bool is_current, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] System.Text.Json.JsonElement? settings = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MLeaderStyleEditing337? editing = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? editing_unavailable_reason = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] NativeStyleLifecycleRead352? lifecycle = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? creation_candidate = null);
