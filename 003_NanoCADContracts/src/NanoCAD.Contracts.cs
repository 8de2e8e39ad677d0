/*
 * Picks one closed sketch region around a chosen point and checks the JSON objects that name a
 * native sketch support. Select hands all-circle input to ModelCircleRegions350. Line/Arc input
 * goes through DrawingProfileGeometry.Measure and then Inside. Inside turns the geometry so that a
 * ray along +x misses every curve vertex, and InsideHorizontal counts how often that ray crosses
 * the boundary. ModelSketchSupportValidation396.Parse checks a support object field by field and
 * returns its GUID and token in upper case.
 */
using System;
using System.Numerics;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.InteropServices;

namespace NanoCAD.Contracts;

/// <summary>Select source-order complete circles or one closed Line/Arc loop whose selection point is interior.</summary>
public static class ModelSketchSelection362 {
  /// <summary>
  /// Distance within which the point counts as lying on a boundary; the line test compares squared
  /// distances against Epsilon squared.
  /// </summary>
  private const double Epsilon = 1e-7;
  private const double Tau = Math.PI * 2;

  /// <summary>
  /// Every geometry failure in this class becomes a non-retryable PROFILE_REGION_AMBIGUOUS error.
  /// </summary>
  private static void Need(bool value, string message) {
    if (!value) throw new DomainException("PROFILE_REGION_AMBIGUOUS", message, retryable: false,
      null);
  }

  /// <summary>Returns the one selected region without mutating or invoking native geometry kernels.</summary>
  public static SketchConstraintCurve[] Select(SketchConstraintCurve[] curves, Point2 point,
    Action cancel) {
    // Rejects empty input and NaN or infinite coordinates before any geometry runs.
    Need(curves.Length != 0 &&
      double.IsFinite(point.X) && double.IsFinite(point.Y),
      "Select a finite interior point in nonempty sketch geometry.");
    // Only a fully circular sketch takes this path; one circle mixed with lines falls through and
    // fails the next check.
    if (curves.All(curve => curve.Kind == "circle")) {
      var regions = ModelCircleRegions350.Select(
        curves.Select(curve => new ModelCircleLoop350(curve.Id, curve.Center, curve.Radius, curve.Id))
          .ToArray(), [point], cancel);
      // LINQ Single throws unless exactly one region contains the single point passed in.
      var selected = regions.Single();
      Need(selected.hole_element_ids.Length == 0,
        "This typed sweep profile requires one simple selected area without holes.");
      // Only the matching outer circle is returned, not every input circle.
      return [curves.Single(curve => curve.Id == selected.outer_element_id)];
    }
    Need(curves.All(curve => curve.Kind is "line" or "arc"),
      "Select separated circles or one complete simple Line/Arc loop.");
    // The return value is ignored; any exception thrown here stops selection before the point
    // test.
    DrawingProfileGeometry.Measure(curves, 1, cancel);
    Need(Inside(curves, point, cancel),
      "Choose an unambiguous point inside the complete closed Line/Arc region.");
    // For Line/Arc input the whole unchanged array is the region.
    return curves;
  }

  /// <summary>Exact mathematical point-in-region using a rotated irrational ray.</summary>
  public static bool Inside(SketchConstraintCurve[] curves, Point2 point, Action cancel) {
    Need(double.IsFinite(point.X) && double.IsFinite(point.Y), "Choose a finite region point.");
    var angles = new List<double>();
    foreach (var curve in curves) {
      cancel();
      foreach (var vertex in new[] { curve.Start, curve.End }) {
        // Atan2 gives (-π, π], and % π with the shift below folds it into [0, π), so a vertex
        // behind the point maps to the same line direction; for example -3π/4 becomes π/4.
        var angle = Math.Atan2(vertex.Y - point.Y, vertex.X - point.X) % Math.PI;
        Need(double.IsFinite(angle), "A native boundary vertex is not finite.");
        angles.Add(angle >= 0 ? angle : angle + Math.PI);
      }
    }
    // With no curves there is no boundary, so the point is outside.
    if (angles.Count == 0) return false;
    angles.Sort();
    var largest = -1.0;
    var best = 0.0;
    // Finds the widest gap between neighbouring folded angles, wrapping the last one to the first
    // plus π; angles 0.2, 1.0 and 2.5 give gaps 0.8, 1.5 and about 0.84, so best is 1.75.
    for (var index = 0; index < angles.Count; index++) {
      cancel();
      var first = angles[index];
      var second = index + 1 < angles.Count ? angles[index + 1] : angles[0] + Math.PI;
      if (second - first > largest) { largest = second - first; best = (first + second) / 2; }
    }
    // Local shifts the point to the origin and rotates by -best, which puts the chosen ray
    // direction on the positive x-axis.
    var cosine = Math.Cos(best); var sine = Math.Sin(best);
    Point2 Local(Point2 value) {
      var x = value.X - point.X; var y = value.Y - point.Y;
      return new Point2(cosine * x + sine * y, -sine * x + cosine * y);
    }
    var transformed = new SketchConstraintCurve[curves.Length];
    for (var index = 0; index < curves.Length; index++) {
      cancel();
      var curve = curves[index];
      // A rotation keeps Radius and Sweep unchanged, so only the positions are rewritten in the
      // copied record.
      transformed[index] = curve with {
        Start = Local(curve.Start), End = Local(curve.End),
        Center = curve.Center is null ? null : Local(curve.Center)
      };
    }
    return InsideHorizontal(transformed, new Point2(0, 0), cancel);
  }

  /// <summary>
  /// Even-odd rule: counts crossings of the ray from point toward +x; an odd count means inside.
  /// </summary>
  private static bool InsideHorizontal(SketchConstraintCurve[] curves, Point2 point, Action cancel) {
    var crossings = 0;
    foreach (var curve in curves) {
      cancel();
      var start = curve.Start; var end = curve.End;
      if (curve.Kind == "line") {
        var dx = end.X - start.X; var dy = end.Y - start.Y;
        var scale = dx * dx + dy * dy;
        // Clamped projection onto the segment gives the nearest segment point for the on-boundary
        // test.
        var fraction = Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / scale, 0, 1);
        var px = point.X - (start.X + fraction * dx); var py = point.Y - (start.Y + fraction * dy);
        Need(px * px + py * py > Epsilon * Epsilon, "Region point lies on a boundary.");
        // A crossing needs the endpoints strictly on opposite sides of the ray's y, which also
        // keeps dy nonzero in the division.
        if (((start.Y > point.Y) != (end.Y > point.Y)) &&
          start.X + (point.Y - start.Y) * dx / dy > point.X) crossings++;
      } else {
        var center = curve.Center!; var radius = curve.Radius;
        // A point on the full circle is rejected only when it also lies on the arc itself.
        Need(Math.Abs(DrawingProfileGeometry.Distance(point, center) - radius) > Epsilon ||
          !DrawingArcContours.OnArc(curve, point, false), "Region point lies on a circular boundary.");
        // Splits the arc at interior angles π/2 + kπ (k from -4 to 4), where y peaks, so each
        // piece is monotone in y and the ray meets it at most once.
        var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        var endAngle = startAngle + curve.Sweep;
        var angles = new List<double> { startAngle, endAngle };
        for (var turn = -4; turn <= 4; turn++) {
          var candidate = Math.PI / 2 + turn * Math.PI;
          if (candidate > startAngle && candidate < endAngle) angles.Add(candidate);
        }
        angles.Sort();
        // A ratio above 1 in magnitude means the ray's line misses the circle entirely.
        var ratio = (point.Y - center.Y) / radius;
        if (Math.Abs(ratio) > 1) continue;
        // The two angles with this sine are baseAngle and π - baseAngle; each is tried with shifts
        // of up to two full turns to land inside the piece [a, b].
        var baseAngle = Math.Asin(Math.Clamp(ratio, -1, 1));
        for (var index = 0; index < angles.Count - 1; index++) {
          var a = angles[index]; var b = angles[index + 1];
          // The end pieces use the stored endpoint Y, so a vertex shared with the next curve
          // compares the same way on both curves.
          var ya = index == 0 ? start.Y : center.Y + radius * Math.Sin(a);
          var yb = index == angles.Count - 2 ? end.Y : center.Y + radius * Math.Sin(b);
          if ((ya > point.Y) == (yb > point.Y)) continue;
          var proven = false;
          foreach (var candidate in new[] { baseAngle, Math.PI - baseAngle }) {
            for (var turn = -2; turn <= 2; turn++) {
              var theta = candidate + turn * Tau;
              if (!(theta >= a - 1e-12 && theta <= b + 1e-12)) continue;
              // Only an intersection to the right of the point counts, with a 1e-12 radian
              // tolerance on the piece bounds.
              if (center.X + radius * Math.Cos(theta) > point.X) crossings++;
              proven = true; break;
            }
            if (proven) break;
          }
          Need(proven, "A circular boundary intersection could not be proved.");
        }
      }
    }
    // An odd crossing count means the point is inside the region.
    return crossings % 2 == 1;
  }
}

/// <summary>
/// Parsed support request; the recovery fields keep their defaults unless Parse accepted them for a
/// workplane.
/// </summary>
public sealed record ModelSketchSupportSpec396(string Kind, string Id, string Token,
  bool RecoverLostSupport = false, string? ExpectedSupportId = null,
  string FrameReferencePolicy = "preserve");

/// <summary>A confirmed support that one exact service probe proved belongs to the active MC import.</summary>
public sealed record ModelSketchNativeSupport396(string kind, string support_id, string source_token,
  string source_body_id, string mc_document_id, ModelProfilePlane340 native_frame,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  string? support_host_solid_id = null,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  string? sketch_host_solid_id = null);

public static class ModelSketchSupportValidation396 {
  /// <summary>
  /// Checks field names first, then the ID, token, recovery flag and frame policy, and throws
  /// INVALID_ARGUMENT naming path on the first failure.
  /// </summary>
  public static ModelSketchSupportSpec396 Parse(JsonElement value, string path,
    bool allowRecovery = false) {
    if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Supply a native face or reusable WorkPlane in the selected part's owning document.");
    var kind = RequiredHex(value, "kind", path);
    // "face" needs face_id and face_token, and "workplane" needs plane_id and
    // expected_datum_token; any other kind is rejected.
    var idName = kind == "face" ? "face_id" : kind == "workplane" ? "plane_id" : null;
    var tokenName = kind == "face" ? "face_token" : kind == "workplane" ? "expected_datum_token" : null;
    if (idName is null || tokenName is null) throw Invalid(path, "Use face or workplane support.");
    // JsonElement keeps duplicate keys, so the set catches them; the three recovery fields are
    // allowed only when allowRecovery is set and kind is workplane.
    var names = new HashSet<string>(StringComparer.Ordinal);
    foreach (var property in value.EnumerateObject()) {
      if (!names.Add(property.Name) || (property.Name != "kind" && property.Name != idName &&
        property.Name != tokenName && !(allowRecovery && kind == "workplane" && property.Name is
          "recover_lost_support" or "expected_support_id" or "frame_reference_policy"))) {
        throw Invalid(path, "Unknown or duplicate native support field.");
      }
    }
    // Format "B" accepts only the braced form {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}, and the
    // all-zero GUID is refused.
    if (!Guid.TryParseExact(RequiredHex(value, idName, path), "B", out var id) || id == Guid.Empty)
      throw Invalid(path, "Read the exact current nonempty native support ID.");
    var token = RequiredHex(value, tokenName, path);
    // The token must be exactly 64 hex digits, in either case.
    if (token.Length != 64 || !token.All(Uri.IsHexDigit)) throw Invalid(path, "Read the current native face or datum token.");
    var recover = false; string? expectedId = null;
    if (value.TryGetProperty("recover_lost_support", out var recoverValue)) {
      if (recoverValue.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw Invalid(path, "recover_lost_support must be boolean.");
      recover = recoverValue.GetBoolean();
    }
    // A retained failed support ID is required exactly when recovery is requested, and is rejected
    // otherwise.
    if (recover) {
      if (!Guid.TryParseExact(RequiredHex(value, "expected_support_id", path), "B", out var failedId) || failedId == Guid.Empty)
        throw Invalid(path, "Read the exact retained failed support ID before recovery.");
      expectedId = failedId.ToString("B").ToUpperInvariant();
    } else if (value.TryGetProperty("expected_support_id", out _)) throw Invalid(path, "expected_support_id requires explicit recover_lost_support=true.");
    var policy = "preserve";
    // The frame policy may appear only with recovery, and defaults to preserve.
    if (value.TryGetProperty("frame_reference_policy", out var policyValue)) {
      if (!recover) throw Invalid(path, "frame_reference_policy requires explicit recover_lost_support=true.");
      if (policyValue.ValueKind != JsonValueKind.String ||
        policyValue.GetString() is not ("preserve" or "use_target_datum")) throw Invalid(path, "frame_reference_policy must be preserve or use_target_datum.");
      policy = policyValue.GetString()!;
    }
    // Upper-casing the ID and token makes equal values compare equal as ordinal strings.
    return new ModelSketchSupportSpec396(kind, id.ToString("B").ToUpperInvariant(),
      token.ToUpperInvariant(), recover, expectedId, policy);
  }

  private static DomainException Invalid(string path, string message) =>
    new("INVALID_ARGUMENT", message, retryable: false, new { argument = path });

  /// <summary>
  /// Returns the field's string value, and throws when the field is missing or not a JSON string.
  /// </summary>
  private static string RequiredHex(JsonElement value, string field, string path) =>
    value.TryGetProperty(field, out var raw) && raw.ValueKind == JsonValueKind.String ? raw.GetString()! : throw Invalid(path, "Missing string " + field + ".");
}
