/*
 * Parses JSON requests that create a multileader style or change its stored defaults into an
 * MLeaderStyleEdit337. Parse reads the operation, handle and token, then passes the properties
 * object to Changes. Changes uses small readers that return null for absent fields and throw
 * INVALID_ARGUMENT for malformed ones. Batch separately requires such an edit to be the only one
 * in its request.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
public static class MLeaderStyleValidation337 {
  /// <summary>
  /// The enum readers compare against these lists ordinally, so casing must match exactly;
  /// HorizontalAttachments serves the common, left and right attachment fields.
  /// </summary>
  public static readonly string[] TextAngles = new[] { "InsertAngle", "HorizontalAngle", "AlwaysRightReadingAngle" };
  public static readonly string[] TextAlignments = new[] { "LeftAlignment", "CenterAlignment", "RightAlignment" };
  public static readonly string[] HorizontalAttachments = new[] { "AttachmentTopOfTop", "AttachmentMiddleOfTop", "AttachmentMiddle", "AttachmentMiddleOfBottom", "AttachmentBottomOfBottom", "AttachmentBottomLine", "AttachmentBottomOfTopLine", "AttachmentBottomOfTop", "AttachmentAllLine" };
  /// <summary>
  /// Parse treats only the first entry as the create path; the other reads handle, expected_name
  /// and style_token instead.
  /// </summary>
  public static readonly string[] Operations = new[] { "create_mleader_style", "set_mleader_style_properties" };

  /// <summary>
  /// True only when Properties is non-null and none of text height, arrow size, landing gap or
  /// dogleg length is set; other properties may still be present.
  /// </summary>
  public static bool IsSettingsOnly(MLeaderStyleEdit337 edit) => edit.Properties is { TextHeight: null, ArrowSize: null, LandingGap: null, DoglegLength: null };

  private static string Name(JsonElement input, string field, string path) {
    var result = StructureWriteValidation.Text(input, field, path, max: 255);
    if (!BlockWriteValidation.OrdinaryName(result)) throw StructureWriteValidation.Invalid(path + "." + field, "Use an ordinary local native style name.", "INVALID_ARGUMENT");
    return result;
  }

  private static double? Finite(JsonElement input, string name, string path, bool positive) {
    if (!input.TryGetProperty(name, out var raw)) return null;
    // With positive, zero is rejected (text_height 0 throws); without it, zero passes (arrow_size
    // 0 returns 0) and only negatives fail.
    if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetDouble(out var value) || !double.IsFinite(value) || (positive ? value <= 0 : value < 0)) throw StructureWriteValidation.Invalid(path + "." + name, positive ? "Expected finite positive native value." : "Expected finite nonnegative native value.", "INVALID_ARGUMENT");
    return value;
  }

  private static bool? Boolean(JsonElement input, string name, string path) {
    if (!input.TryGetProperty(name, out var raw)) return null;
    if (raw.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw StructureWriteValidation.Invalid(path + "." + name, "Expected boolean.", "INVALID_ARGUMENT");
    return raw.GetBoolean();
  }

  private static int? Native(JsonElement input, string name, string path) {
    if (!input.TryGetProperty(name, out var raw)) return null;
    // TryGetInt32 fails for fractions such as 2.5 and for numbers outside the int range, so both
    // report an integer error.
    if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetInt32(out var value)) throw StructureWriteValidation.Invalid(path + "." + name, "Expected native integer.", "INVALID_ARGUMENT");
    return value;
  }

  /// <summary>
  /// Presence is tested first, so an absent handle returns null without reaching Text; present
  /// values are capped at 16 characters and normalized.
  /// </summary>
  private static string? Handle(JsonElement input, string name, string path) => input.TryGetProperty(name, out _) ? Validation.NormalizeHandle(StructureWriteValidation.Text(input, name, path, max: 16)) : null;

  private static (int?, RgbColor?) ColorPair(JsonElement input, string prefix, string path) {
    var aci = Native(input, prefix + "_aci", path);
    // The range check runs before any RGB parsing: leader_color_aci 300 throws here, while 0 and
    // 256 pass.
    if (aci is < 0 or > 256) throw StructureWriteValidation.Invalid(path + "." + prefix + "_aci", "Native ACI is0 ByBlock,1..255 explicit or256 ByLayer.", "INVALID_ARGUMENT");
    // The prefixed keys are renamed to color_rgb and color_aci so AppearanceValidation.Parse
    // checks the pair together; only its RGB result is kept.
    var values = new Dictionary<string, JsonElement>(); if (input.TryGetProperty(prefix + "_rgb", out var rgb)) values.Add("color_rgb", rgb); if (input.TryGetProperty(prefix + "_aci", out var value)) values.Add("color_aci", value);
    return (aci, AppearanceValidation.Parse(Wire.Element(values), path + "." + prefix).ColorRgb);
  }

  private static string? Enum(JsonElement input, string name, string[] choices, string path) {
    if (!input.TryGetProperty(name, out _)) return null;
    var value = StructureWriteValidation.Text(input, name, path, max: 64);
    // Ordinal matching means "leftalignment" is rejected while "LeftAlignment" is accepted.
    if (!choices.Contains(value, StringComparer.Ordinal)) throw StructureWriteValidation.Invalid(path + "." + name, "Select a published native enum value.", "INVALID_ARGUMENT");
    return value;
  }

  private static MLeaderStyleChanges337 Changes(JsonElement input, string path, bool creating) {
    StructureWriteValidation.Shape(input, path, "text_style_handle", "text_height", "arrow_size", "landing_gap", "dogleg_length", "enable_landing", "enable_dogleg", "scale", "leader_linetype_handle", "leader_lineweight_hundredth_mm", "leader_color_aci", "leader_color_rgb", "text_color_aci", "text_color_rgb", "enable_frame_text", "text_alignment", "text_attachment_type", "text_angle_type", "text_attachment_left", "text_attachment_right");
    // An empty properties object is allowed only when creating; an edit must name at least one
    // field.
    if (!creating && !input.EnumerateObject().Any()) throw StructureWriteValidation.Invalid(path, "Select at least one stored style default.", "INVALID_ARGUMENT");
    var lineweight = Native(input, "leader_lineweight_hundredth_mm", path); if (lineweight is not null && !Array.Exists(ModifyValidation.Lineweights, value => value == lineweight)) throw StructureWriteValidation.Invalid(path + ".leader_lineweight_hundredth_mm", "Select a supported native lineweight including inheritance.", "INVALID_ARGUMENT");
    // text_attachment_type together with a left or right attachment is rejected, even when the
    // values agree.
    if (input.TryGetProperty("text_attachment_type", out _) && (input.TryGetProperty("text_attachment_left", out _) || input.TryGetProperty("text_attachment_right", out _))) throw StructureWriteValidation.Invalid(path, "Use either the common horizontal attachment or sparse left/right defaults, not both.", "INVALID_ARGUMENT");
    var leaderColor = ColorPair(input, "leader_color", path); var textColor = ColorPair(input, "text_color", path);
    // Arguments are positional and must follow the record's parameter order; each color pair
    // supplies ACI then RGB.
    return new(Handle(input, "text_style_handle", path), Finite(input, "text_height", path, true), Finite(input, "arrow_size", path, false), Finite(input, "landing_gap", path, false), Finite(input, "dogleg_length", path, false), Boolean(input, "enable_landing", path), Boolean(input, "enable_dogleg", path), Finite(input, "scale", path, true), Handle(input, "leader_linetype_handle", path), lineweight, leaderColor.Item1, leaderColor.Item2, textColor.Item1, textColor.Item2, Boolean(input, "enable_frame_text", path), Enum(input, "text_alignment", TextAlignments, path), Enum(input, "text_attachment_type", HorizontalAttachments, path), Enum(input, "text_angle_type", TextAngles, path), Enum(input, "text_attachment_left", HorizontalAttachments, path), Enum(input, "text_attachment_right", HorizontalAttachments, path));
  }

  public static MLeaderStyleEdit337 Parse(JsonElement input, string path) {
    var operation = StructureWriteValidation.Text(input, "operation", path, max: 32); var create = operation == "create_mleader_style";
    if (!Operations.Contains(operation, StringComparer.Ordinal)) throw StructureWriteValidation.Invalid(path + ".operation", "Unknown native MLeaderStyle operation.", "INVALID_ARGUMENT");
    // The accepted field set depends on the operation: create expects name and base style fields,
    // edit expects handle, expected_name and style_token.
    StructureWriteValidation.Shape(input, path, create ? ["operation", "name", "base_style_handle", "base_style_token", "properties"] : ["operation", "handle", "expected_name", "style_token", "properties"]);
    var handle = Validation.NormalizeHandle(StructureWriteValidation.Text(input, create ? "base_style_handle" : "handle", path, max: 16)); var tokenField = create ? "base_style_token" : "style_token"; var token = StructureWriteValidation.Text(input, tokenField, path, max: 64);
    // The token must be exactly 64 uppercase hex characters; a lowercase "a" fails even at the
    // right length.
    if (token.Length != 64 || token.Any(character => !"0123456789ABCDEF".Contains(character))) throw StructureWriteValidation.Invalid(path + "." + tokenField, "Use the exact current uppercase editing.style_token from get_structure mleader_styles.", "INVALID_ARGUMENT");
    // Arguments are evaluated left to right, so property errors surface before name errors; create
    // sets only the name, edit only the expected name.
    return new(operation, handle, token, Changes(StructureWriteValidation.Required(input, "properties", path), path + ".properties", create), create ? Name(input, "name", path) : null, create ? null : Name(input, "expected_name", path));
  }

  /// <summary>
  /// A list containing any such edit must hold exactly one edit; a style edit plus another edit
  /// throws INVALID_OPERATION_ORDER.
  /// </summary>
  public static void Batch(IReadOnlyList<StructureEdit> edits) { if (edits.Any(edit => edit is MLeaderStyleEdit337) && edits.Count != 1) throw new DomainException("INVALID_OPERATION_ORDER", "Native MLeaderStyle creation/default editing uses one token-bound style operation per request; refresh its inventory afterward."); }
}
