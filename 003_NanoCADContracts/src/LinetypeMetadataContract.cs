/*
 * Defines the record shapes for linetype metadata and checks a LinetypeProperties snapshot against
 * its owning entity reference. Validate checks the owner's identity, the description, the dash
 * count and the pattern length. It then checks each element's position, offset, numbers, text and
 * style reference. Any failure throws DomainException, usually with OBJECT_READ_FAILED, or with
 * ENTITY_TOO_LARGE for text over the limit. On success the same object is returned unchanged.
 */
namespace NanoCAD.Contracts;

using System;
using System.Linq;
using System.Text;

public sealed record LinetypeStyleReference(string target_kind, string state, EntityRef? @ref, string? name, string? reason);
public sealed record LinetypeElement(int index, double length, string text, int shape_number, LinetypeStyleReference style, double[] offset, double rotation, double scale, bool is_ucs_oriented);
public sealed record LinetypeProperties(bool is_dependent, string description, double pattern_length, int dash_count, bool is_scaled_to_fit, LinetypeElement[] elements, bool has_extension_dictionary, bool has_fields, bool has_xdata);

public static class LinetypeMetadata
{
    public const int MaxElementText=4096, MaxDescription=16384;
    /// <summary>
    /// These are the only reasons accepted on a style reference whose state is "unavailable".
    /// </summary>
    public static readonly string[] DependencyReasons={"invalid_id","erased","wrong_type","wrong_owner","read_failed"};
    /// <summary>
    /// With throwOnInvalid set, invalid UTF-16 such as an unpaired surrogate throws instead of
    /// being replaced.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8=new(false, true);
    static void Fail(string message)=>throw new DomainException("OBJECT_READ_FAILED",message);
    /// <summary>
    /// The limit counts UTF-16 characters, not UTF-8 bytes. GetByteCount is called only to detect
    /// invalid Unicode, and its count is discarded.
    /// </summary>
    public static string Text(string? text,int limit) { if(text is null) throw new DomainException("OBJECT_READ_FAILED","Missing linetype text."); if(text.Length>limit) throw new DomainException("ENTITY_TOO_LARGE","Linetype text exceeds the UTF-16 limit; it was not truncated."); try{StrictUtf8.GetByteCount(text);}catch(EncoderFallbackException){Fail("Linetype text contains invalid Unicode.");} return text; }
    public static int Count(int count) { if(count<0) Fail("Negative linetype element count."); return count; }
    /// <summary>
    /// Both ids must parse in hyphenated "D" form and be non-empty. The handle must already equal
    /// its normalized form.
    /// </summary>
    static void Identity(EntityRef? value) { if(value is null||!Guid.TryParseExact(value.bridge_instance_id,"D",out var bridge)||bridge==Guid.Empty||!Guid.TryParseExact(value.document_id,"D",out var doc)||doc==Guid.Empty) throw new DomainException("OBJECT_READ_FAILED","Invalid linetype reference lifetime."); if(value.handle is null) throw new DomainException("OBJECT_READ_FAILED","Missing linetype reference handle."); try{if(Validation.NormalizeHandle(value.handle)!=value.handle) Fail("Noncanonical linetype reference handle.");}catch(DomainException) {Fail("Invalid linetype reference handle.");} }
    public static LinetypeProperties Validate(EntityRef owner,LinetypeProperties value)
    {
        Identity(owner); Text(value.description,MaxDescription); Count(value.dash_count);
        if(!double.IsFinite(value.pattern_length)) Fail("Non-finite linetype pattern length.");
        // The element count must match dash_count exactly. For example, a dash_count of 3 requires
        // exactly three elements.
        if(value.elements is null||value.elements.Length!=value.dash_count) Fail("Incomplete linetype pattern.");
        // A "resolved" style needs a valid identity, a name, no reason, and the owner's document
        // and bridge ids. A "null" style carries nothing. An "unavailable" style carries only a
        // listed reason.
        for(int i=0;i<value.elements.Length;i++) { var e=value.elements[i]; if(e is null) throw new DomainException("OBJECT_READ_FAILED","Missing linetype element."); if(e.index!=i||e.offset is null||e.offset.Length!=2) Fail("Invalid linetype element index/offset."); foreach(var d in new[]{e.length,e.rotation,e.scale}.Concat(e.offset)) if(!double.IsFinite(d)) Fail("Non-finite linetype element value."); Text(e.text,MaxElementText); var s=e.style; if(s is null||s.target_kind!="text_style") Fail("Invalid linetype style reference type."); if(s.state=="resolved"){Identity(s.@ref); Text(s.name,MaxDescription); if(s.reason is not null||s.@ref!.document_id!=owner.document_id||s.@ref.bridge_instance_id!=owner.bridge_instance_id) Fail("Linetype style reference has a different lifetime or unexpected reason.");} else if(s.state is "null" or "unavailable") {if(s.@ref is not null||s.name is not null||(s.state=="null"?s.reason is not null:s.reason is null||!DependencyReasons.Contains(s.reason))) Fail("Unresolved linetype style reference claims an identity or unknown reason.");} else Fail("Unknown linetype style reference state."); }
        return value;
    }
}

/// <summary>
/// This only describes a structure edit tagged "create_linetype". LinetypeMetadata does not
/// validate it.
/// </summary>
public sealed record CreateLinetypeEdit(string Name,string Description,double[] Pattern):StructureEdit("create_linetype");
