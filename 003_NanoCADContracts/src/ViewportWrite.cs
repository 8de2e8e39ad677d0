/*
 * Parses and checks JSON write requests for two viewport operations: changing a paper viewport's
 * clipping link, and creating a new rectangular viewport. Each Parse rejects unexpected fields
 * through Shape, normalizes handles and builds an edit record. The batch methods then reject
 * requests that mix these edits with other kinds and, for clipping, any repeated viewport or
 * boundary. For creation, RequireLayout checks the target layout before writing and RequireDesired
 * compares the viewport read back afterwards with the request; Number is the shared numeric
 * reader.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;

/// <summary>
/// The explicit constructor and Deconstruct list the same seven values in the same order, so a new
/// property must be added to both.
/// </summary>
public sealed record ViewportClippingChange358
{ public int operation_index { get; init; }
  public EntityRef viewport_ref { get; init; } = null!; public EntityRef layout_ref { get; init; } = null!; public string action { get; init; } = null!; public EntityRef? boundary_ref { get; init; } public bool enabled { get; init; } public string preservation_scope { get; init; } = null!;
  public ViewportClippingChange358(int operation_index, EntityRef viewport_ref, EntityRef layout_ref,
    string action, EntityRef? boundary_ref, bool enabled, string preservation_scope)
  { this.operation_index=operation_index; this.viewport_ref=viewport_ref;
    this.layout_ref=layout_ref; this.action=action; this.boundary_ref=boundary_ref;
    this.enabled=enabled; this.preservation_scope=preservation_scope; }
  public void Deconstruct(out int operation_index, out EntityRef viewport_ref, out EntityRef layout_ref,
    out string action, out EntityRef? boundary_ref, out bool enabled, out string preservation_scope)
  { operation_index=this.operation_index; viewport_ref=this.viewport_ref;
    layout_ref=this.layout_ref; action=this.action; boundary_ref=this.boundary_ref;
    enabled=this.enabled; preservation_scope=this.preservation_scope; } }
/// <summary>
/// Scope describes, as text, what a clipping edit keeps unchanged and what it does not create, copy
/// or erase.
/// </summary>
public static class ViewportClippingValidation358
{ public const string Scope="Retained native Paper viewport clipping link; viewing basis, engineering scale and Model-to-Paper placement remain. Native clipping may reframe the viewport to the boundary extents; verified view-height/center compensation preserves the same projected detail on Paper. Layer, frozen layers and selected boundary geometry remain. Target viewport/boundary readable root/owned data and their unrelated links remain. Other sheet members retain observed membership/owner/type/basic appearance and viewport cameras; unrelated private data and opaque native internals are unobserved. This does not create/copy/erase a viewport or boundary, transfer a sheet, or attach annotation followers.";
  /// <summary>
  /// Text is given a limit of 64, and the check below then demands exactly 64 uppercase hex
  /// characters, so a lowercase or shorter token is rejected.
  /// </summary>
  public static string Token(JsonElement input,string field,string path)
  { string v=StructureWriteValidation.Text(input,field,path,64);
    if(v.Length!=64||v.Any(ch=>!"0123456789ABCDEF".Contains(ch)))
      throw StructureWriteValidation.Invalid(path+"."+field,"Use the current uppercase SHA256 observation token.");
    return v; }
  /// <summary>
  /// The action is read first because it decides which field set Shape allows: set_boundary needs
  /// eight fields, and the other actions allow only five.
  /// </summary>
  public static SetViewportClipping358 Parse(JsonElement input,string path)
  { string a=StructureWriteValidation.Text(input,"action",path,32);
    if(a is not("set_boundary"or"enable"or"disable"or"clear"))
      throw StructureWriteValidation.Invalid(path+".action","Use set_boundary, enable, disable or clear.");
    StructureWriteValidation.Shape(input,path,a=="set_boundary"
      ?["operation","layout_handle","handle","clipping_token","action","boundary_handle","boundary_curve_token","enabled"]
      :["operation","layout_handle","handle","clipping_token","action"]);
    // Handles are normalized before the distinctness checks, so two spellings of one handle still
    // count as the same identity.
    string layout=Validation.NormalizeHandle(StructureWriteValidation.Text(input,"layout_handle",path,16));
    string viewport=Validation.NormalizeHandle(StructureWriteValidation.Text(input,"handle",path,16));
    // boundary, boundaryToken and enabled stay null unless the action is set_boundary.
    string token=Token(input,"clipping_token",path); string? boundary=null;string? boundaryToken=null;bool? enabled=null;
    if(a=="set_boundary")
    { boundary=Validation.NormalizeHandle(StructureWriteValidation.Text(input,"boundary_handle",path,16));
      // Enabled must be a JSON boolean; a string such as "true" fails.
      boundaryToken=Token(input,"boundary_curve_token",path); JsonElement e=StructureWriteValidation.Required(input,"enabled",path);
      if(e.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw StructureWriteValidation.Invalid(path+".enabled","Expected boolean.");
      enabled=e.GetBoolean(); if(boundary==viewport||boundary==layout)throw StructureWriteValidation.Invalid(path,"Viewport, layout and boundary identities must be distinct.");}
    if(layout==viewport)throw StructureWriteValidation.Invalid(path,"Viewport and layout identities must be distinct.");
    return new SetViewportClipping358(layout,viewport,token,a,boundary,boundaryToken,enabled); }
  /// <summary>
  /// Returns at once when the batch has no clipping edit; otherwise every edit in the batch must be
  /// a clipping edit.
  /// </summary>
  public static void Batch(IReadOnlyCollection<StructureEdit> edits)
  { if(!edits.Any(e=>e is SetViewportClipping358))return;
    if(edits.Any(e=>e is not SetViewportClipping358))
      throw StructureWriteValidation.Invalid("operations","Keep viewport clipping edits in their own related group.","INVALID_OPERATION_ORDER");
    // Both sets ignore case, so handles "1A" and "1a" collide. A viewport may appear once because
    // its clipping token is stale after its first edit, and a boundary may be given to one
    // viewport only.
    var target=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var boundaries=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var e in edits.Cast<SetViewportClipping358>())
    { if(!target.Add(e.Handle))throw StructureWriteValidation.Invalid("operations","Read a fresh clipping token before another edit of this viewport.","INVALID_OPERATION_ORDER");
      if(e.BoundaryHandle is not null&&!boundaries.Add(e.BoundaryHandle))
        throw StructureWriteValidation.Invalid("operations","A clipping boundary cannot be assigned to multiple viewports in this request.","INVALID_OPERATION_ORDER"); }
  }
}
/// <summary>
/// Center and ViewCenter hold exactly two coordinates once validated; the messages give sizes in
/// millimeters.
/// </summary>
public sealed record CreateViewportEdit(string LayoutHandle, string LayerHandle, double[] Center,
    double Width, double Height, double[] ViewCenter, double ViewHeight, double TwistAngle,
    bool IsOn, bool IsLocked) : StructureEdit("create_viewport");
public static class ViewportCreateValidation
{
    /// <summary>
    /// The local functions read required fields; Shape runs before any field is read, and Validate
    /// runs last on the built record.
    /// </summary>
    public static CreateViewportEdit Parse(JsonElement input, string path = "$")
    {
        double Scalar(string name) =>
            Number(StructureWriteValidation.Required(input, name, path), name);
        double[] Point(string name)
        {
            var value = StructureWriteValidation.Required(input, name, path);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2)
                throw StructureWriteValidation.Invalid(name, "Expected exactly two coordinates.");
            // Each coordinate goes through Number, so underflow and non-finite checks apply per
            // element.
            return value.EnumerateArray().Select(v => Number(v, name)).ToArray();
        }
        bool Flag(string name)
        {
            var value = StructureWriteValidation.Required(input, name, path);
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw StructureWriteValidation.Invalid(name, "Expected boolean.");
            return value.GetBoolean();
        }
        StructureWriteValidation.Shape(input, path,
         ["operation", "layout_handle", "layer_handle", "center", "width", "height",
            "view_center", "view_height", "twist_angle", "is_on", "is_locked"]);
        if (StructureWriteValidation.Text(input, "operation", path, 32) != "create_viewport")
            throw StructureWriteValidation.Invalid(path, "Expected create_viewport.");
        var parsed = new CreateViewportEdit(Validation.NormalizeHandle(StructureWriteValidation.Text(input, "layout_handle", path, 16)),
            Validation.NormalizeHandle(StructureWriteValidation.Text(input, "layer_handle", path, 16)),
            Point("center"), Scalar("width"), Scalar("height"), Point("view_center"),
          Scalar("view_height"), Scalar("twist_angle"), Flag("is_on"), Flag("is_locked"));
        Validate(parsed);
        return parsed;
    }
    /// <summary>
    /// Also called from ValidateBatch on records not built by Parse, so handle normalization is
    /// checked again here.
    /// </summary>
    public static void Validate(CreateViewportEdit edit)
    {
        foreach (var value in new[] { edit.LayoutHandle, edit.LayerHandle })
            if (Validation.NormalizeHandle(value) != value)
                throw StructureWriteValidation.Invalid("handle", "Expected normalized nonzero handle.");
        if (edit.LayoutHandle == edit.LayerHandle)
            throw StructureWriteValidation.Invalid("layer_handle", "Layout and layer identities must differ.");
        foreach (var p in new[] { edit.Center, edit.ViewCenter })
            if (p is not [var x, var y] || !double.IsFinite(x) || !double.IsFinite(y)
                || Math.Abs(x) > 1e9 || Math.Abs(y) > 1e9)
                throw StructureWriteValidation.Invalid("center", "Expected two finite coordinates within ±1e9 mm.");
        foreach (var value in new[] { edit.Width, edit.Height, edit.ViewHeight })
            if (!double.IsFinite(value) || value < 1e-6 || value > 1e9)
                throw StructureWriteValidation.Invalid("size", "Expected a size in 1e-6..1e9 mm.");
        if (!double.IsFinite(edit.TwistAngle) || edit.TwistAngle < 0 || edit.TwistAngle >= Math.Tau)
            throw StructureWriteValidation.Invalid("twist_angle", "Expected radians in [0, 2*pi).");
        // Scale is paper height over view height; for height 100 and view height 10000 it is 0.01.
        // The frame check uses half sizes: center x 999999990 with width 40 reaches 1000000010 and
        // fails.
        double scale = edit.Height / edit.ViewHeight;
        if (scale < 1e-9 || scale > 1e9 || Math.Abs(edit.Center[0]) + edit.Width / 2 > 1e9
            || Math.Abs(edit.Center[1]) + edit.Height / 2 > 1e9)
            throw StructureWriteValidation.Invalid("size", "Viewport frame or scale exceeds its bound.");
    }
    /// <summary>
    /// Creation edits must fill the whole batch. The layout count from LayoutCreateValidation plus
    /// the viewport count is checked against the object budget and returned.
    /// </summary>
    public static int ValidateBatch(IEnumerable<StructureEdit> operations)
    {
        var edits = operations.ToArray();
        var creates = edits.OfType<CreateViewportEdit>().ToArray();
        if (creates.Length != 0)
        {
            if (creates.Length != edits.Length)
                throw StructureWriteValidation.Invalid("operations",
                    "Viewport creation requires a separate batch.", "INVALID_OPERATION_ORDER");
            foreach (var edit in creates) Validate(edit);
        }
        int total = LayoutCreateValidation.ValidateBatch(edits) + creates.Length;
        BlockWriteValidation.CheckObjectBudget(total);
        return total;
    }
    /// <summary>
    /// A paper units value of 1 is treated as millimeters. Exactly one existing viewport numbered 1
    /// must be present, and at least one addition must be requested.
    /// </summary>
    public static void RequireLayout(LayoutProperties layout, IEnumerable<int> numbers, int additions)
    {
        var current = numbers.ToArray();
        if (layout.is_model || layout.plot.paper_units_native_value != 1)
            throw new DomainException("UNSUPPORTED_LAYOUT",
                "Viewport creation requires a paper layout using millimeters.");
        if (current.Count(n => n == 1) != 1)
            throw new DomainException("LAYOUT_NOT_INITIALIZED",
                "Paper layout must already contain one overall viewport; unsupported Layout.Initialize is never called.");
        if (additions < 1)
            throw StructureWriteValidation.Invalid("operations",
                "At least one new viewport is required.");
    }
    /// <summary>
    /// Compares the viewport read back after creation with the request; any difference makes the
    /// whole batch fail. Sizes and view values are compared exactly, and the center is compared as
    /// a 3D point with z = 0.
    /// </summary>
    public static void RequireDesired(CreateViewportEdit edit, ViewportProperties actual, bool resident)
    {
        double scale = edit.Height / edit.ViewHeight;
        // Number 1 is treated as the overall viewport, so a result with that number counts as a
        // mismatch. is_on is compared only when the viewport is resident.
        bool extraContract = actual.number == 1
            || !actual.center.SequenceEqual(new[] { edit.Center[0], edit.Center[1], 0.0 })
            || actual.width != edit.Width || actual.height != edit.Height
            || !actual.view_center.SequenceEqual(edit.ViewCenter)
            || !actual.view_target.SequenceEqual(new[] { 0.0, 0.0, 0.0 })
            || !actual.view_direction.SequenceEqual(new[] { 0.0, 0.0, 1.0 })
            || actual.view_height != edit.ViewHeight || actual.twist_angle != edit.TwistAngle
            || actual.is_locked != edit.IsLocked || (resident && actual.is_on != edit.IsOn)
            || actual.is_perspective || actual.non_rect_clip_on
            || actual.clip_boundary.state != "null" || actual.front_clip_on || actual.back_clip_on
            || actual.frozen_layers.Length != 0
            || !double.IsFinite(actual.custom_scale)
            || Math.Abs(actual.custom_scale - scale) > Math.Max(scale * 1e-12, double.Epsilon);
        // The standard scale value is checked only when everything else matched, and it must lie
        // in 1..34.
        if (!extraContract)
        {
            int standard = actual.standard_scale_native_value;
            extraContract = standard < 1 || standard > 34;
        }
        if (extraContract)
            throw new DomainException("API_EXCEPTION",
                "New viewport does not match the requested rectangular XY view; batch cannot commit.", false,
                new { resident, actual });
    }
    /// <summary>
    /// Rejects non-numbers and results that are not finite.
    /// </summary>
    internal static double Number(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double result)
            || !double.IsFinite(result))
            throw StructureWriteValidation.Invalid(name, "Expected a finite number.");
        // A zero result is checked against its raw text: a nonzero digit before any exponent means
        // the value underflowed. "1e-400" parses to 0 with mantissa "1" and fails, while "0.0e5"
        // passes.
        if (result == 0)
        {
            string raw = value.GetRawText();
            int exponent = raw.IndexOfAny(['e', 'E']);
            if (raw.Take(exponent < 0 ? raw.Length : exponent).Any(c => c is >= '1' and <= '9'))
                throw StructureWriteValidation.Invalid(name, "Nonzero number underflows to zero.");
        }
        // This maps negative zero to positive zero, so "-0" returns 0.
        return result == 0 ? 0 : result;
    }
}
