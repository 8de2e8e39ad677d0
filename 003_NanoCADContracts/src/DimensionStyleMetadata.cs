/*
 * Validates dimension style metadata and throws a DomainException at the first inconsistency,
 * without repairing anything. Validate checks the owner reference first, then that every metadata
 * group is present, that numbers are finite, text limits, and each table dependency. It then
 * recomputes every derived label (color method, lineweight mode, annotative state, family-name
 * flag) from its native value with the helpers here, so a label that disagrees with its native
 * value is rejected.
 */
using System.Text;

namespace NanoCAD.Contracts;

public static class DimensionStyleMetadata
{
    /// <summary>
    /// Throws on unpaired surrogates instead of substituting them, which lets Text detect malformed
    /// UTF-16.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Always throws, so nothing after a failed check runs for that input.
    /// </summary>
    private static void Fail(string message) => throw new DomainException("OBJECT_READ_FAILED", message, false, null);

    /// <summary>
    /// Returns the value unchanged or throws: null gives OBJECT_READ_FAILED, more than limit UTF-16
    /// code units gives ENTITY_TOO_LARGE, and an unpaired surrogate fails the strict byte count.
    /// </summary>
    public static string Text(string value, int limit)
    {
        if (value == null) throw new DomainException("OBJECT_READ_FAILED", "Missing dimension style text.", false, null);
        if (value.Length > limit) throw new DomainException("ENTITY_TOO_LARGE", "Dimension style text exceeds its UTF-16 limit; it was not truncated.", false, null);
        try { StrictUtf8.GetByteCount(value); } catch (EncoderFallbackException) { Fail("Dimension style text contains invalid Unicode."); }
        return value;
    }

    public static string Annotative(int value) => value switch
    {
        0 => "true",
        1 => "false",
        2 => "not_applicable",
        _ => "unknown",
    };

    public static string ColorMethod(int value) => value switch
    {
        192 => "by_layer",
        193 => "by_block",
        194 => "true_color",
        195 => "aci",
        196 => "by_pen",
        197 => "foreground",
        198 => "layer_off",
        199 => "layer_frozen",
        200 => "none",
        _ => "unknown",
    };

    /// <summary>
    /// Every value besides the three negative codes and these maps to unknown in WeightMode, e.g.
    /// 25 is explicit while 26 is unknown.
    /// </summary>
    public static readonly int[] ExplicitLineweights =
    [
        0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211,
    ];

    public static string WeightMode(int value) => value switch
    {
        -1 => "by_layer",
        -2 => "by_block",
        -3 => "default",
        _ => ExplicitLineweights.Contains(value) ? "explicit" : "unknown",
    };

    /// <summary>
    /// An unavailable dependency must carry one of these reasons, while a null dependency must
    /// carry none.
    /// </summary>
    public static readonly string[] DependencyReasons =
        ["invalid_id", "erased", "wrong_type", "wrong_owner", "read_failed"];

    /// <summary>
    /// True when the last '$' has at least one character before it and only digits after it, e.g.
    /// "Standard$0" is true while "$0" and "Standard$" are false; a null or over-long name throws
    /// through Text.
    /// </summary>
    public static bool FamilyNameCandidate(string name)
    {
        Text(name, 16384);
        int i = name.LastIndexOf('$');
        return i > 0 && i < name.Length - 1 && name[(i + 1)..].All(c => c >= '0' && c <= '9');
    }

    public static DimensionStyleProperties Validate(string name, EntityRef owner, DimensionStyleProperties value)
    {
        ValidateIdentity(owner);
        // Fail throws, so the member accesses below never reach a null group.
        if (value.variables == null || value.references == null || value.colors == null || value.lineweights == null)
            Fail("Missing dimension style metadata group.");
        // A NaN or infinity in any of these twenty values rejects the whole style.
        foreach (double n in (ReadOnlySpan<double>)[value.dimension_scale, value.text_height, value.arrow_size,
            value.variables.dimaltf, value.variables.dimaltrnd, value.variables.dimcen, value.variables.dimdle, value.variables.dimdli,
            value.variables.dimexe, value.variables.dimexo, value.variables.dimfxlen, value.variables.dimgap,
            value.variables.dimjogang, value.variables.dimlfac, value.variables.dimrnd, value.variables.dimtfac,
            value.variables.dimtm, value.variables.dimtp, value.variables.dimtsz, value.variables.dimtvp])
            if (!double.IsFinite(n)) Fail("Dimension style contains a non-finite value.");
        Text(value.variables.dimpost, 4096); Text(value.variables.dimapost, 4096);
        // The decimal separator is stored as an int, so this range check makes sure it fits in one
        // char.
        if (value.variables.dimdsep is < 0 or > 65535) Fail("DIMDSEP must be a UTF-16 code unit.");
        DimensionReferences r = value.references;
        ValidateDependency(owner, r.arrow, "block"); ValidateDependency(owner, r.first_arrow, "block");
        ValidateDependency(owner, r.second_arrow, "block"); ValidateDependency(owner, r.leader_arrow, "block");
        ValidateDependency(owner, r.extension1_linetype, "linetype"); ValidateDependency(owner, r.extension2_linetype, "linetype");
        ValidateDependency(owner, r.dimension_linetype, "linetype"); ValidateDependency(owner, r.text_style, "text_style");
        foreach (DimensionColor sem in new[] { value.colors.dimension, value.colors.extension, value.colors.text, value.colors.text_fill })
        {
            if (sem == null) Fail("Missing dimension color.");
            // The method label must equal ColorMethod of the native value, aci must be present
            // exactly when the native value is 195, and rgb exactly when it is 194; e.g. native
            // 195 with aci set, rgb null and method "aci" passes.
            if (sem.method != ColorMethod(sem.native_value) || sem.aci.HasValue != (sem.native_value == 195) || (sem.rgb == null) == (sem.native_value == 194)) Fail("Inconsistent dimension color representation.");
            Text(sem.color_name, 1024); Text(sem.book_name, 1024);
        }
        foreach (DimensionLineweight weight in new[] { value.lineweights.dimension, value.lineweights.extension })
            if (weight == null || weight.mode != WeightMode(weight.native_value)) Fail("Inconsistent dimension lineweight representation.");
        if (value.annotative_state != Annotative(value.annotative_native_value) || value.family_name_candidate != FamilyNameCandidate(name)) Fail("Inconsistent dimension style metadata label.");
        return value;
    }

    private static void ValidateIdentity(EntityRef value)
    {
        // Both ids must parse as hyphenated 36-character GUIDs.
        if (value == null || !Guid.TryParseExact(value.bridge_instance_id, "D", out _) || !Guid.TryParseExact(value.document_id, "D", out _)) Fail("Invalid dimension dependency lifetime.");
        if (value.handle == null) Fail("Missing dimension dependency handle.");
        // The handle must already equal its normalized form, and a DomainException raised inside
        // this try ends as the invalid-handle failure.
        try { if (Validation.NormalizeHandle(value.handle) != value.handle) Fail("Noncanonical dimension dependency handle."); } catch (DomainException) { Fail("Invalid dimension dependency handle."); }
    }

    private static void ValidateDependency(EntityRef owner, DimensionDependency value, string kind)
    {
        if (value == null) Fail("Missing dimension style dependency.");
        if (value.target_kind != kind) Fail("Incorrect dimension dependency table kind.");
        // resolved needs a ref and a name but no reason; null needs none of the three; unavailable
        // needs no ref or name but a listed reason.
        switch (value.state)
        {
            case "resolved":
                if (value.@ref == null || value.name == null || value.reason != null) Fail("Incomplete resolved dimension dependency.");
                ValidateIdentity(value.@ref);
                Text(value.name, 16384);
                // A resolved reference must come from the same bridge instance and document as the
                // owning style.
                if (value.@ref.bridge_instance_id != owner.bridge_instance_id || value.@ref.document_id != owner.document_id) Fail("Dimension dependency belongs to another document lifetime.");
                break;
            case "null":
            case "unavailable":
                if (value.@ref != null || value.name != null || (value.state == "null" ? value.reason != null : value.reason == null || !DependencyReasons.Contains(value.reason)))
                    Fail("Unavailable/null dependency cannot claim a resolved identity.");
                break;
            default:
                Fail("Unknown dimension dependency state.");
                break;
        }
    }
}
