/*
 * Drives parametric feature operations end to end on the 40x20x10 part and checks each result
 * against hand-computed areas, volumes, coordinates and read-back tokens. Every test follows the
 * same pattern. It starts a session and makes one or more boxes. It reads the part's current last
 * history item, or native face and edge tokens, and passes them back as expected values on the
 * edit. Then it reads topology, history or variables again to compare. The private helpers wrap
 * the repeated parts: drawing entities and collecting their handles, turning a drawn circle into a
 * model profile, and pulling face areas or native faces and edges from inspect_solid_topology.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static NanoCAD.Tests.ModelCalls;

namespace NanoCAD.Tests;

// Issue [3D model: every operation]: the parametric feature operations on a 40x20x10 part made as
// ModelJobTests makes it, through the server and the bridge in the stand-in host; each change read
// back and compared with hand-computed values.
public sealed class ModelFeatureJobTests
{
    /// <summary>
    /// Workplane parallel to XY at z = 5, halfway up the 10-high box; it serves as the upper loft
    /// section plane and the fixed datum plane.
    /// </summary>
    static readonly object Mid = new { origin = new[] { 0, 0, 5 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } };

    /// <summary>
    /// Sends all entities in one create_entities call and returns their handles in the order of the
    /// created array, so callers that index [0] or [1] rely on that order matching the arguments.
    /// </summary>
    static async Task<string[]> Drawn(JobSession s, params object[] entities)
    {
        // The result of Call is used without checking success here; a failed create surfaces later
        // as a missing property.
        var data = (await Call(s, "create_entities", new { entities }, true)).GetProperty("data");
        return data.GetProperty("created").EnumerateArray().Select(c => c.GetProperty("handle").GetString()!).ToArray();
    }

    /// <summary>
    /// Awaits Last before Drawn, so the expected last item is taken before the circle exists. The
    /// circle is a plain drawn entity, not a history item, so it does not move the part's last
    /// item. The first model_profile_changes entry is returned because it carries the profile_id,
    /// sketch_id and profile_token that the from_profile operations must echo back.
    /// </summary>
    static async Task<JsonElement> Profile(JobSession s, string handle, string name, object plane, object circle) =>
        (await Edit(s, new { operation = "create_model_profile", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name, plane,
            source_handles = await Drawn(s, circle) })).GetProperty("model_profile_changes")[0];

    /// <summary>
    /// Builds a drawn circle whose center is in the given workplane's 2D coordinates; the same
    /// plane object is usually also the profile plane.
    /// </summary>
    static object Circle(object plane, double x, double y, double r) => new { type = "Circle", workplane = plane, center = new[] { x, y }, radius = r };

    /// <summary>
    /// Keeps only faces whose area is a JSON number, then rounds to 3 decimals so the results
    /// compare exactly with expected values built with Math.Round(..., 3); faces are left in the
    /// order the topology read lists them.
    /// </summary>
    static async Task<double[]> Areas(JobSession s, string handle) =>
        (await Read(s, "inspect_solid_topology", new { handle })).GetProperty("faces").EnumerateArray()
            .Where(f => f.GetProperty("area").ValueKind == JsonValueKind.Number).Select(f => Math.Round(f.GetProperty("area").GetDouble(), 3)).ToArray();

    /// <summary>
    /// Asks for native faces and edges together, so one read yields both face_token and edge_token
    /// plus the model ids that fillet, shell, thread, hole and datum edits need.
    /// </summary>
    static async Task<JsonElement> Native(JobSession s, string handle) =>
        await Read(s, "inspect_solid_topology", new { handle, include_native_model_faces = true, include_native_model_edges = true });

    // A bore cut from a drawn profile, a second cut, then the bore suppressed while not last.
    [Fact]
    public async Task Profile_cut_and_a_middle_suppression_read_back()
    {
        // Each test disposes its session at the end through await using, so parts made here do not
        // carry into other tests.
        await using var s = await Start();
        var (handle, _) = await Box(s);
        var bore = await Profile(s, handle, "P1", Top, Circle(Top, 20, 10, 3));
        // The profile_token returned when the profile was made must equal the one history reports
        // for that profile_id under profile_editing.
        Assert.Equal(bore.GetProperty("profile_token").GetString(), (await Read(s, "inspect_model_history", new { handles = new[] { handle }, profile_ids = new[] { bore.GetProperty("profile_id").GetString() } }))
            .GetProperty("document_profiles")[0].GetProperty("profile_editing").GetProperty("profile_token").GetString());
        // Cutting distance 10 in the negative direction from the top plane passes through the
        // whole 10-high box, so both top and bottom faces lose the disc.
        await Edit(s, new { operation = "add_model_extrusion_from_profile", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "Bore", profile_id = bore.GetProperty("profile_id").GetString(),
            expected_sketch_id = bore.GetProperty("sketch_id").GetString(), expected_profile_token = bore.GetProperty("profile_token").GetString(), part_operation = "cut", distance = 10, direction = "negative" });
        // A radius 3 bore removes 9π ≈ 28.274 from each 800 cap: 800 − 28.274 = 771.726, expected
        // on exactly two faces.
        Assert.Equal(2, (await Areas(s, handle)).Count(a => a == Math.Round(800 - 9 * Math.PI, 3)));
        // The bore's id is taken right after the cut, while it is still the last item.
        var boreId = await Last(s, handle);
        await Edit(s, new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = boreId, part_operation = "cut",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 5, 10 }, radius = 2 }, distance = 10, direction = "negative", name = "Pin" } });
        // After the Pin cut, the last item is the Pin and no longer the bore, so this suppression
        // targets a feature in the middle of the history.
        var last = await Last(s, handle);
        // expected_suppressed = false states the bore's current state; the edit sets it to
        // suppressed.
        await Edit(s, new { operation = "set_model_feature_suppressed", handles = new[] { handle }, expected_last_item_id = last, feature_id = boreId, expected_suppressed = false, suppressed = true });
        // With the bore suppressed only the radius 2 pin hole remains: 800 − 4π ≈ 787.434 on both
        // caps.
        Assert.Equal(2, (await Areas(s, handle)).Count(a => a == Math.Round(800 - 4 * Math.PI, 3)));
    }

    // Fillet on a top edge, a shell open at the top, and a thread on a boss edited to pitch 2.
    [Fact]
    public async Task Edge_and_face_features_change_the_body_as_computed()
    {
        await using var s = await Start();
        var (handle, _) = await Box(s);
        var edges = (await Native(s, handle)).GetProperty("native_model_edges");
        // Selects a top edge with both ends at z = 10 and length 40, one of the two long top edges
        // (y = 0 or y = 20); either gives the same fillet volume.
        var top = edges.GetProperty("edges").EnumerateArray().First(e => e.GetProperty("start")[2].GetDouble() == 10 && e.GetProperty("end")[2].GetDouble() == 10 && e.GetProperty("length").GetDouble() == 40);
        var fillet = (await Edit(s, new { operation = "add_model_fillet", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), edge_token = edges.GetProperty("edge_token").GetString(),
            model_edge_ids = new[] { top.GetProperty("model_edge_id").GetString() }, radius = 2 })).GetProperty("model_edge_features")[0];
        // A radius 2 fillet removes a 2x2 square less a quarter disc, 4 − π ≈ 0.858, along 40:
        // about 34.336 off 8000, so about 7965.664.
        Assert.Equal(8000 - 40 * 4 * (1 - Math.PI / 4), fillet.GetProperty("volume_after").GetDouble(), 6);

        // A fresh box is used, so the shell is not applied on top of the fillet.
        var (shelled, _) = await Box(s);
        var faces = (await Native(s, shelled)).GetProperty("native_model_faces");
        // The lid is the first face with a plane object whose normal z component is exactly 1,
        // i.e. the top face.
        var lid = faces.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").ValueKind == JsonValueKind.Object && f.GetProperty("plane").GetProperty("normal")[2].GetDouble() == 1);
        var shell = (await Edit(s, new { operation = "add_model_shell", handles = new[] { shelled }, expected_last_item_id = await Last(s, shelled), face_token = faces.GetProperty("face_token").GetString(),
            open_face_id = lid.GetProperty("model_face_id").GetString(), thickness = 1 })).GetProperty("model_shell_changes")[0];
        // A 1 thick shell open at the top leaves a 38x18x9 cavity of 6156, so the volume after is
        // 1844.
        Assert.Equal(8000 - 38 * 18 * 9, shell.GetProperty("volume_after").GetDouble(), 6);

        // A third fresh box carries the boss for the thread.
        var (bossed, _) = await Box(s);
        await Edit(s, new { operation = "add_model_extrusion", handles = new[] { bossed }, expected_last_item_id = await Last(s, bossed), part_operation = "join",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 20, 10 }, radius = 3 }, distance = 5, direction = "positive", name = "Boss" } });
        // Native data is read after the boss join, so the face and edge tokens describe the part
        // with the boss.
        var native = await Native(s, bossed);
        // Single requires exactly one face carrying a cylinder object; on this part that is the
        // boss side.
        var cylinder = native.GetProperty("native_model_faces").GetProperty("faces").EnumerateArray().Single(f => f.TryGetProperty("cylinder", out var c) && c.ValueKind == JsonValueKind.Object);
        // The rim is the first non-line edge starting at z = 15 (box top 10 plus boss height 5),
        // used as the thread's front edge.
        var rim = native.GetProperty("native_model_edges").GetProperty("edges").EnumerateArray().First(e => e.GetProperty("curve_type").GetString() != "LineSeg3d" && e.GetProperty("start")[2].GetDouble() == 15);
        await Edit(s, new { operation = "add_model_thread", handles = new[] { bossed }, expected_last_item_id = await Last(s, bossed), definition = new { pitch = 1, right_handed = true, @internal = false, full_length = true,
            face_token = native.GetProperty("native_model_faces").GetProperty("face_token").GetString(), face_id = cylinder.GetProperty("model_face_id").GetString(),
            edge_token = native.GetProperty("native_model_edges").GetProperty("edge_token").GetString(), front_edge_id = rim.GetProperty("model_edge_id").GetString() } });
        // The thread just added is the last item, so its id is both the expected last item and the
        // feature to edit.
        var thread = await Last(s, bossed);
        // The definition repeats handedness, internal and full_length unchanged; only the pitch
        // moves from 1 to 2.
        await Edit(s, new { operation = "set_model_thread", handles = new[] { bossed }, expected_last_item_id = thread, feature_id = thread, definition = new { pitch = 2, right_handed = true, @internal = false, full_length = true } });
        // Reads the thread's variables and checks that one of their values equals 2, the new
        // pitch.
        var pitch = (await Read(s, "get_model_variables", new { handle = bossed, feature_id = thread })).GetProperty("variables").EnumerateArray().Select(v => v.GetProperty("value").GetDouble());
        Assert.Contains(2.0, pitch);
    }

    // A move placement of 100 along X and a fixed datum plane at z = 5.
    [Fact]
    public async Task Placement_and_fixed_datum_plane_read_back()
    {
        await using var s = await Start();
        var (handle, _) = await Box(s);
        // A move placement of (100, 0, 0) shifts the whole 0..40 box along X.
        await Edit(s, new { operation = "add_model_placement", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), placement = new { kind = "move", displacement = new[] { 100, 0, 0 } } });
        // Collects only edge start X coordinates; on the box every corner X appears as some edge's
        // start.
        var xs = (await Native(s, handle)).GetProperty("native_model_edges").GetProperty("edges").EnumerateArray().Select(e => e.GetProperty("start")[0].GetDouble()).ToArray();
        // Expected range 100..140, the original 0..40 shifted by 100.
        Assert.Equal((100.0, 140.0), (xs.Min(), xs.Max()));

        var (datum, _) = await Box(s);
        // A fixed datum plane is defined directly by the Mid workplane at z = 5.
        var plane = (await Edit(s, new { operation = "create_model_datum_plane", handles = new[] { datum }, expected_last_item_id = await Last(s, datum), name = "DP1",
            definition = new { kind = "fixed", workplane = Mid } })).GetProperty("model_datum_planes")[0].GetProperty("datum");
        Assert.Equal("DP1", plane.GetProperty("name").GetString());
        // The normal of a plane parallel to XY is expected to be exactly (0, 0, 1).
        Assert.Equal([0.0, 0, 1], plane.GetProperty("plane_wcs").GetProperty("normal_wcs").EnumerateArray().Select(v => v.GetDouble()));
        // The oriented offset along that normal equals the plane's z = 5, compared to 9 decimals.
        Assert.Equal(5, plane.GetProperty("plane_wcs").GetProperty("oriented_plane_offset").GetDouble(), 9);

        // A sketch on DP1 is its consumer; set_model_datum_plane moves DP1 from z = 5 to z = 7.
        var planeId = plane.GetProperty("plane_id").GetString();
        // The sketch uses the datum plane as support, with its datum_token from creation, which
        // makes the sketch a direct consumer of DP1.
        await Edit(s, new { operation = "create_model_sketch", handles = new[] { datum }, expected_last_item_id = await Last(s, datum), name = "S",
            support = new { kind = "workplane", plane_id = planeId, expected_datum_token = plane.GetProperty("datum_token").GetString() },
            native_geometry = new[] { new { key = "c", kind = "circle", points = new[] { new[] { 20, 10, 5 } }, radius = 3 } } });
        // The revision read supplies the current datum token, revision token and direct consumer
        // ids that set_model_datum_plane requires.
        var revision = (await Read(s, "inspect_model_history", new { handles = new[] { datum }, datum_plane_revision_ids = new[] { planeId } })).GetProperty("datum_plane_revisions")[0];
        // expected_direct_consumer_ids is passed as the JsonElement read back, so the list goes
        // back unchanged.
        await Edit(s, new { operation = "set_model_datum_plane", handles = new[] { datum }, plane_id = planeId, expected_datum_token = revision.GetProperty("datum").GetProperty("datum_token").GetString(),
            expected_revision_token = revision.GetProperty("revision_token").GetString(), expected_last_item_id = await Last(s, datum),
            expected_direct_consumer_ids = revision.GetProperty("direct_consumer_ids"), definition = new { kind = "fixed", workplane = new { origin = new[] { 0, 0, 7 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } } } });
        // After the edit the same revision read must report offset 7, the new origin z.
        Assert.Equal(7, (await Read(s, "inspect_model_history", new { handles = new[] { datum }, datum_plane_revision_ids = new[] { planeId } }))
            .GetProperty("datum_plane_revisions")[0].GetProperty("datum").GetProperty("plane_wcs").GetProperty("oriented_plane_offset").GetDouble(), 9);

        // Through a top edge at y = 0, turned 0.5 rad from the top face: normal (0, -sin 0.5, cos 0.5).
        var (tilted, _) = await Box(s);
        // Native read of a third box, for a face and edge to define an angled plane.
        var native = await Native(s, tilted);
        // The lid is found the same way as in the shell step: planar face with normal z = 1.
        var lid = native.GetProperty("native_model_faces").GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").ValueKind == JsonValueKind.Object && f.GetProperty("plane").GetProperty("normal")[2].GetDouble() == 1);
        // The edge lies on the top face along y = 0, so it is the hinge the plane turns about.
        var edge = native.GetProperty("native_model_edges").GetProperty("edges").EnumerateArray().First(e => e.GetProperty("start")[2].GetDouble() == 10 && e.GetProperty("end")[2].GetDouble() == 10
            && e.GetProperty("start")[1].GetDouble() == 0 && e.GetProperty("end")[1].GetDouble() == 0);
        // A face_angle datum plane turns 0.5 rad about that edge away from the lid.
        var angled = (await Edit(s, new { operation = "create_model_datum_plane", handles = new[] { tilted }, expected_last_item_id = await Last(s, tilted), name = "DP2", definition = new { kind = "face_angle",
            face_token = native.GetProperty("native_model_faces").GetProperty("face_token").GetString(), face_id = lid.GetProperty("model_face_id").GetString(),
            edge_token = native.GetProperty("native_model_edges").GetProperty("edge_token").GetString(), edge_id = edge.GetProperty("model_edge_id").GetString(), native_angle_radians = 0.5 } }));
        // Absolute values are taken so the check does not depend on which side the normal points
        // to.
        var normal = angled.GetProperty("model_datum_planes")[0].GetProperty("datum").GetProperty("plane_wcs").GetProperty("normal_wcs").EnumerateArray().Select(v => Math.Abs(v.GetDouble())).ToArray();
        // Expected (0, sin 0.5, cos 0.5) ≈ (0, 0.479426, 0.877583), compared element-wise within
        // 1e-9 after rounding.
        Assert.Equal([0, Math.Sin(0.5), Math.Cos(0.5)], normal.Select(v => Math.Round(v, 9)).ToArray(), (a, b) => Math.Abs(a - b) < 1e-9);
    }

    // Forming features from profiles (revolution, sweep, loft), a sketch frame on part edges, an
    // offset sketch support and the sketch's presentation token.
    [Fact]
    public async Task Sketches_and_profiles_form_features()
    {
        await using var s = await Start();
        var (handle, creation) = await Box(s);
        // The axis line runs along X at y = 4 on the top plane, 6 away from the ring center at y =
        // 10.
        var axis = (await Drawn(s, new { type = "Line", workplane = Top, start = new[] { 0, 4 }, end = new[] { 40, 4 } }))[0];
        var ring = await Profile(s, handle, "R", Top, Circle(Top, 20, 10, 2));
        // A full 360 degree revolution of the radius 2 ring about a coplanar axis 6 away forms a
        // torus-shaped cut; no value is read back for this or the next two cuts.
        await Edit(s, new { operation = "add_model_revolution_from_profile", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "Rev", profile_id = ring.GetProperty("profile_id").GetString(),
            expected_sketch_id = ring.GetProperty("sketch_id").GetString(), expected_profile_token = ring.GetProperty("profile_token").GetString(), part_operation = "cut", axis_handle = axis, angle_degrees = 360 });

        var (swept, _) = await Box(s);
        var section = await Profile(s, swept, "S", Top, Circle(Top, 20, 10, 2));
        // In this workplane local (20, 10)→(20, 0) maps to world (20, 10, 10)→(20, 10, 0), a
        // vertical line through the circle's center from top to bottom.
        var path = await Drawn(s, new { type = "Line", workplane = new { origin = new[] { 0, 10, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 0, 1 } }, start = new[] { 20, 10 }, end = new[] { 20, 0 } });
        // normal_to_path with taper 0 keeps the radius 2 section constant along the path.
        await Edit(s, new { operation = "add_model_sweep_from_profile", handles = new[] { swept }, expected_last_item_id = await Last(s, swept), name = "Sw", profile_id = section.GetProperty("profile_id").GetString(),
            expected_sketch_id = section.GetProperty("sketch_id").GetString(), expected_profile_token = section.GetProperty("profile_token").GetString(), path_handles = path, orientation = "normal_to_path", taper_angle = 0, part_operation = "cut" });

        var (lofted, _) = await Box(s);
        var low = await Profile(s, lofted, "A", Top, Circle(Top, 20, 10, 3));
        // The upper section is a radius 1 circle on Mid at z = 5, above the same center as the
        // radius 3 lower one, so the loft is a cone.
        var high = await Profile(s, lofted, "B", Mid, Circle(Mid, 20, 10, 1));
        // Each profile's id, sketch id and token are projected into one section entry; the order
        // low then high is the loft order.
        await Edit(s, new { operation = "add_model_loft_from_profiles", handles = new[] { lofted }, expected_last_item_id = await Last(s, lofted), part_operation = "cut", name = "Cone",
            profiles = new[] { low, high }.Select(p => new { profile_id = p.GetProperty("profile_id").GetString(), expected_sketch_id = p.GetProperty("sketch_id").GetString(), expected_profile_token = p.GetProperty("profile_token").GetString() }) });

        var drawn = await Drawn(s, Circle(Top, 8, 10, 2));
        // A sketch made from a drawn circle rather than from native geometry; its lifecycle entry
        // gives the new sketch id.
        var added = (await Edit(s, new { operation = "create_model_sketch", handles = new[] { lofted }, expected_last_item_id = await Last(s, lofted), name = "S2", plane = Top, source_handles = drawn }))
            .GetProperty("model_sketch_lifecycle")[0];
        var members = (await Read(s, "inspect_model_history", new { handles = new[] { lofted }, sketch_ids = new[] { added.GetProperty("sketch_id").GetString() } }))
            .GetProperty("document_sketches")[0].GetProperty("native_inputs").GetProperty("members");
        // The single member's center is expected in world coordinates as (8, 10, 10): local (8,
        // 10) placed on the top plane at z = 10.
        Assert.Equal([8.0, 10, 10], members.EnumerateArray().Single().GetProperty("geometry").GetProperty("center").EnumerateArray().Select(v => v.GetDouble()));

        // The box's own sketch id comes from the creation data Box returns.
        var sketch = creation.GetProperty("sketch_id").GetString();
        // Moves that sketch's support to XY offset by 2; no geometry is asserted for this step.
        await Edit(s, new { operation = "set_model_sketch_support", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), feature_id = sketch, definition = new { reference_plane = "XY", offset = 2 } });
        // The presentation block carries the visibility_token that the visibility edit must echo.
        var presentation = (await Read(s, "inspect_sketch_constraints", new { handle, sketch_id = sketch })).GetProperty("presentation");
        await Edit(s, new { operation = "set_model_sketch_visibility", handles = new[] { handle }, sketch_id = sketch, expected_visibility_token = presentation.GetProperty("visibility_token").GetString(), sketch_visible = true });
        // Visibility is read again and must now be true.
        Assert.True((await Read(s, "inspect_sketch_constraints", new { handle, sketch_id = sketch })).GetProperty("presentation").GetProperty("sketch_visible").GetBoolean());
    }

    // The follow-up edits of features made here: shell thickness, placement, mirror plane, sweep
    // taper and loft section order.
    [Fact]
    public async Task Follow_up_edits_of_the_features_made()
    {
        await using var s = await Start();
        var (shelled, _) = await Box(s);
        var faces = (await Native(s, shelled)).GetProperty("native_model_faces");
        var lid = faces.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").ValueKind == JsonValueKind.Object && f.GetProperty("plane").GetProperty("normal")[2].GetDouble() == 1);
        // Same open-top shell with thickness 1 as above, on a fresh box.
        await Edit(s, new { operation = "add_model_shell", handles = new[] { shelled }, expected_last_item_id = await Last(s, shelled), face_token = faces.GetProperty("face_token").GetString(),
            open_face_id = lid.GetProperty("model_face_id").GetString(), thickness = 1 });
        // The shell is last, so its id serves as both the expected last item and the feature id.
        var shell = await Last(s, shelled);
        // expected_thickness states the current value 1 before changing it to 2.
        var thicker = (await Edit(s, new { operation = "set_model_shell_thickness", handles = new[] { shelled }, expected_last_item_id = shell, feature_id = shell, expected_thickness = 1, thickness = 2 }))
            .GetProperty("model_shell_changes")[0];
        // Thickness 2 leaves a 36x16x8 cavity of 4608, so the volume after is 3392.
        Assert.Equal(8000 - 36 * 16 * 8, thicker.GetProperty("volume_after").GetDouble(), 6);

        var (moved, _) = await Box(s);
        await Edit(s, new { operation = "add_model_placement", handles = new[] { moved }, expected_last_item_id = await Last(s, moved), placement = new { kind = "move", displacement = new[] { 100, 0, 0 } } });
        // The new placement replaces the old one: expected_placement names the 100 move, and the
        // edit sets a 50 move.
        await Edit(s, new { operation = "set_model_placement", handles = new[] { moved }, expected_last_item_id = await Last(s, moved), placement = new { kind = "move", displacement = new[] { 50, 0, 0 } },
            expected_placement = new { kind = "move", displacement = new[] { 100, 0, 0 } } });
        var xs = (await Native(s, moved)).GetProperty("native_model_edges").GetProperty("edges").EnumerateArray().Select(e => e.GetProperty("start")[0].GetDouble()).ToArray();
        // The result 50..90 shows the 50 replaces the 100 and is not added to it (which would give
        // 150..190).
        Assert.Equal((50.0, 90.0), (xs.Min(), xs.Max()));

        var (mirrored, _) = await Box(s);
        await Edit(s, new { operation = "add_model_extrusion", handles = new[] { mirrored }, expected_last_item_id = await Last(s, mirrored), part_operation = "cut",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 5, 10 }, radius = 2 }, distance = 10, direction = "negative", name = "Pin" } });
        // The Pin cut is last and is both the expected last item and the mirror's source feature.
        var pin = await Last(s, mirrored);
        await Edit(s, new { operation = "add_model_mirror", handles = new[] { mirrored }, expected_last_item_id = pin, definition = new { reference_plane = "YZ", source_feature_ids = new[] { pin } } });
        var mirror = await Last(s, mirrored);
        // Changes the mirror's reference plane from YZ to XY; nothing is read back for this
        // change.
        await Edit(s, new { operation = "set_model_mirror", handles = new[] { mirrored }, expected_last_item_id = mirror, feature_id = mirror, definition = new { reference_plane = "XY" } });

        var (swept, _) = await Box(s);
        var section = await Profile(s, swept, "S", Top, Circle(Top, 20, 10, 2));
        var path = await Drawn(s, new { type = "Line", workplane = new { origin = new[] { 0, 10, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 0, 1 } }, start = new[] { 20, 10 }, end = new[] { 20, 0 } });
        // Local builder so the add and the set share one definition and differ only in taper
        // angle.
        object Sweep(double taper) => new { profile_id = section.GetProperty("profile_id").GetString(), path_handles = path, orientation = "normal_to_path", taper_angle = taper, part_operation = "cut" };
        await Edit(s, new { operation = "add_model_sweep", handles = new[] { swept }, expected_last_item_id = await Last(s, swept), definition = Sweep(0) });
        var sweep = await Last(s, swept);
        // The set passes the same profile and path with taper 0.1 instead of 0.
        await Edit(s, new { operation = "set_model_sweep", handles = new[] { swept }, expected_last_item_id = sweep, feature_id = sweep, definition = Sweep(0.1) });

        var (lofted, _) = await Box(s);
        // Only the profile ids are kept, because add_model_loft takes ids rather than the full
        // profile entries.
        var low = (await Profile(s, lofted, "A", Top, Circle(Top, 20, 10, 3))).GetProperty("profile_id").GetString();
        var high = (await Profile(s, lofted, "B", Mid, Circle(Mid, 20, 10, 1))).GetProperty("profile_id").GetString();
        await Edit(s, new { operation = "add_model_loft", handles = new[] { lofted }, expected_last_item_id = await Last(s, lofted), definition = new { profile_ids = new[] { low, high }, part_operation = "cut" } });
        var loft = await Last(s, lofted);
        // The revision swaps the section order to high then low.
        await Edit(s, new { operation = "set_model_loft", handles = new[] { lofted }, expected_last_item_id = loft, feature_id = loft, definition = new { profile_ids = new[] { high, low }, part_operation = "cut" } });
    }

    // Parts that begin with a sweep (a circle along a line and along a quarter arc) or a loft (a 10x10
    // square to a 4x4 one 10 higher): pi r^2 times the path length, and the prismatoid h/3 (A1 + A2 + sqrt(A1 A2)).
    [Fact]
    public async Task Parts_begin_with_a_sweep_or_a_loft()
    {
        await using var s = await Start();
        // A workplane whose local Y is world Z, based at x = 300, so the first path runs
        // vertically.
        var xz = new { origin = new[] { 300, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 0, 1 } };
        // The line maps to (300, 0, 0)→(300, 0, 30), length 30; the arc centred at (490, 0) with
        // radius 10 starts at (500, 0) and sweeps a quarter turn, length 5π.
        var paths = await Drawn(s, new { type = "Line", workplane = xz, start = new[] { 0, 0 }, end = new[] { 0, 30 } }, new { type = "Arc", center = new[] { 490, 0 }, radius = 10, start_angle = 0, sweep_angle = Math.PI / 2 });
        // Each rod profile is a circle at the local origin of the plane given, so the plane origin
        // must be the path's start point.
        object Sweep(string path, object plane, double radius) => new { type = "Solid3d", kind = "model_sweep", name = "Rod" + path, plane, profile = new { kind = "circle", center = new[] { 0, 0 }, radius }, path_handles = new[] { path }, orientation = "normal_to_path", taper_angle = 0 };
        // Square with half side a centred on (400, 0, z) in a plane parallel to XY; a = 5 gives
        // 10x10, a = 2 gives 4x4.
        object Square(double z, double a) => new { plane = new { origin = new[] { 400, 0, z }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }, profile = new { kind = "polygon", vertices = new[] { new[] { -a, -a }, new[] { a, -a }, new[] { a, a }, new[] { -a, a } } } };
        async Task<string> Part(object entity)
        {
            // Asserts success with the full response as message, so a failed creation shows its
            // error.
            var made = await Call(s, "create_entities", new { entities = new[] { entity } }, true);
            Assert.True(made.GetProperty("success").GetBoolean(), made.ToString());
            return made.GetProperty("data").GetProperty("created")[0].GetProperty("handle").GetString()!;
        }
        // The first plane is XY at (300, 0, 0), normal to the vertical line; the second has axes X
        // and Z at (500, 0, 0), normal to the arc's start tangent along Y.
        var parts = new[] { await Part(Sweep(paths[0], new { origin = new[] { 300, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }, 3)),
            await Part(Sweep(paths[1], new { origin = new[] { 500, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 0, 1 } }, 1)),
            await Part(new { type = "Solid3d", kind = "model_loft", sections = new[] { Square(0, 5), Square(10, 2) }, guide_handles = Array.Empty<string>() }) };
        // One inspect_objects call limited to the geometry section; volumes come back in the order
        // of parts.
        var volumes = (await Read(s, "inspect_objects", new { handles = parts, sections = new[] { "geometry" } })).GetProperty("items").EnumerateArray()
            .Select(i => i.GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble()).ToArray();
        // π·3²·30 = 270π ≈ 848.230.
        Assert.Equal(Math.PI * 9 * 30, volumes[0], 6);
        // π·1²·(5π) = 5π² ≈ 49.348.
        Assert.Equal(Math.PI * 10 * Math.PI / 2, volumes[1], 6);
        // A1 = 100, A2 = 16, √(A1·A2) = 40, h = 10: 10/3·156 = 520.
        Assert.Equal(10.0 / 3 * (100 + 16 + 40), volumes[2], 6);
    }

    // A sketch of a native circle on the top face, a profile picked on it, and a 40 length dimension on the box sketch's bottom line.
    [Fact]
    public async Task Native_sketch_its_profile_and_a_length_dimension_read_back()
    {
        await using var s = await Start();
        var (handle, creation) = await Box(s);
        // The native circle's center point is given in world coordinates, on the top face at z =
        // 10.
        var sketch = (await Edit(s, new { operation = "create_model_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "S", plane = Top,
            native_geometry = new[] { new { key = "c", kind = "circle", points = new[] { new[] { 32, 10, 10 } }, radius = 2 } } })).GetProperty("model_sketch_lifecycle")[0];
        // region_point at the circle center picks the disc as the profile region; the sketch token
        // from creation must be echoed back.
        await Edit(s, new { operation = "create_model_profile_on_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "P",
            sketch_id = sketch.GetProperty("sketch_id").GetString(), expected_sketch_token = sketch.GetProperty("sketch_token").GetString(), region_point = new[] { 32, 10, 10 } });
        var nodes = (await Read(s, "inspect_model_history", new { handles = new[] { handle } })).GetProperty("items")[0].GetProperty("nodes").EnumerateArray();
        // A history node named P must record the new sketch as its parent_sketch_id.
        Assert.Contains(nodes, n => n.GetProperty("name").GetString() == "P" && n.GetProperty("parameters").GetProperty("parent_sketch_id").GetString() == sketch.GetProperty("sketch_id").GetString());

        var boxSketch = creation.GetProperty("sketch_id").GetString();
        var inputs = (await Read(s, "inspect_model_history", new { handles = new[] { handle }, sketch_ids = new[] { boxSketch } })).GetProperty("document_sketches")[0].GetProperty("native_inputs");
        // The bottom line is the member whose geometry starts at (0, 0); its member_id is what the
        // constraint references.
        var bottom = inputs.GetProperty("members").EnumerateArray().First(m => m.GetProperty("geometry").GetProperty("start")[0].GetDouble() == 0 && m.GetProperty("geometry").GetProperty("start")[1].GetDouble() == 0).GetProperty("member_id").GetString();
        // The binding_token from native_inputs ties the constraint edit to the sketch inputs just
        // read.
        await Edit(s, new { operation = "add_sketch_constraints", handles = new[] { handle }, sketch_id = boxSketch, expected_binding_token = inputs.GetProperty("binding_token").GetString(),
            constraints = new[] { new { kind = "length", first = bottom, value = 40 } } });
        // Single requires exactly one dimensional constraint, the new length.
        var dimension = (await Read(s, "inspect_sketch_constraints", new { handle, sketch_id = boxSketch })).GetProperty("constraints").EnumerateArray().Single(c => c.GetProperty("is_dimensional").GetBoolean());
        Assert.Equal(40, dimension.GetProperty("parameter_value").GetDouble());

        // The dimension set to 30 drives the outline: the box becomes 30x20x10.
        var id = dimension.GetProperty("mc_id").GetString();
        // The parameter edit entry supplies the parameter_token for the constraint being changed.
        var parameter = (await Read(s, "inspect_model_history", new { handles = new[] { handle }, sketch_ids = new[] { boxSketch }, sketch_constraint_parameter_ids = new[] { id } })).GetProperty("sketch_constraint_parameter_edits")[0];
        // Both the constraint's mc_id and its variable_id are echoed back before the value is set
        // to 30.
        await Edit(s, new { operation = "set_sketch_constraint_parameter", handles = new[] { handle }, sketch_id = boxSketch, constraint_id = id,
            expected_parameter_token = parameter.GetProperty("parameter_token").GetString(), expected_variable_id = dimension.GetProperty("variable_id").GetString(), value = 30 });
        // A 30x20x10 box has faces 20x10 (200) twice, 30x10 (300) twice and 30x20 (600) twice,
        // compared after sorting.
        Assert.Equal(new[] { 200.0, 200, 300, 300, 600, 600 }, (await Areas(s, handle)).Order());
    }

    // A rectangular pattern of a hole cut, then its edits: 3 copies step 10 -> 2 copies step 15 -> the second copy suppressed.
    [Fact]
    public async Task Pattern_edits_change_the_patterned_cuts()
    {
        await using var s = await Start();
        var (handle, _) = await Box(s);
        await Edit(s, new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), part_operation = "cut",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 5, 10 }, radius = 2 }, distance = 10, direction = "negative", name = "H" } });
        var cut = await Last(s, handle);
        // Three copies along X with step 10 put holes at x = 5, 15 and 25; count_y = 1 makes
        // step_y have no effect.
        await Edit(s, new { operation = "add_model_rectangular_pattern", handles = new[] { handle }, expected_last_item_id = cut, count_x = 3, count_y = 1, step_x = 10, step_y = 5,
            source_feature_ids = new[] { cut }, direction_x = new { kind = "global_axis", axis = "X" }, direction_y = new { kind = "global_axis", axis = "Y" } });
        var pattern = await Last(s, handle);
        // Area of a cap with n radius 2 holes: 800 − 4πn; Lid(3) ≈ 762.301.
        double Lid(int holes) => Math.Round(800 - holes * Math.PI * 4, 3);
        // The filter keeps only caps (> 700) and hole walls (< 130, 2π·2·10 ≈ 125.664), dropping
        // the 200 and 400 sides; the expected arrays list caps before walls, in the order the
        // topology read returns them.
        Assert.Equal(new[] { Lid(3), Lid(3), 125.664, 125.664, 125.664 }, (await Areas(s, handle)).Where(a => a is < 130 or > 700).ToArray());
        // All four current counts and steps are restated as expected values before the change to 2
        // copies with step 15.
        await Edit(s, new { operation = "set_model_rectangular_pattern", handles = new[] { handle }, expected_last_item_id = pattern, feature_id = pattern,
            expected_count_x = 3, expected_count_y = 1, expected_step_x = 10, expected_step_y = 5, count_x = 2, count_y = 1, step_x = 15, step_y = 5 });
        // Two copies at x = 5 and 20 leave two holes in each cap.
        Assert.Equal(new[] { Lid(2), Lid(2), 125.664, 125.664 }, (await Areas(s, handle)).Where(a => a is < 130 or > 700).ToArray());
        // The pattern id is passed again as the expected last item, so this succeeds only if the
        // pattern is still last after the previous set.
        await Edit(s, new { operation = "set_model_pattern_element", handles = new[] { handle }, expected_last_item_id = pattern, feature_id = pattern, expected_source_feature_id = cut,
            expected_count_x = 2, expected_count_y = 1, expected_step_x = 15, expected_step_y = 5, index_x = 1, index_y = 0, expected_suppressed = false, suppressed = true });
        // With that copy suppressed one hole remains in each cap.
        Assert.Equal(new[] { Lid(1), Lid(1), 125.664 }, (await Areas(s, handle)).Where(a => a is < 130 or > 700).ToArray());
        var (round, _) = await Box(s);
        await Edit(s, new { operation = "add_model_extrusion", handles = new[] { round }, expected_last_item_id = await Last(s, round), part_operation = "cut",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 5, 10 }, radius = 2 }, distance = 10, direction = "negative", name = "H" } });
        // The assignment to cut runs before definition is built, since anonymous object members
        // are evaluated in order, so source_feature_ids gets this box's hole and not the first
        // box's.
        await Edit(s, new { operation = "add_model_circular_pattern", handles = new[] { round }, expected_last_item_id = cut = await Last(s, round),
            definition = new { count = 2, angle_degrees = 180, axis = new { kind = "fixed_axis", origin = new[] { 20, 10, 0 }, direction = new[] { 0, 0, 1 } }, source_feature_ids = new[] { cut } } });
        Assert.Equal(new[] { Lid(2), Lid(2), 125.664, 125.664 }, (await Areas(s, round)).Where(a => a is < 130 or > 700).ToArray());
    }

    // A one-sided extrusion revised to a symmetric native distance of 12 keeps a distance extent.
    [Fact]
    public async Task Extrusion_extent_is_revised_to_a_symmetric_distance()
    {
        await using var s = await Start();
        var (handle, creation) = await Box(s);
        // Picks the first entry of extrusion_extents from a history response.
        JsonElement Extent(JsonElement data) => data.GetProperty("extrusion_extents")[0];
        // The extent is looked up by the box's creation feature id, the extrusion that made the
        // box.
        var extent = Extent(await Read(s, "inspect_model_history", new { handles = new[] { handle }, extrusion_extent_ids = new[] { creation.GetProperty("feature_id").GetString() } }));
        // The profile id, parent sketch id and extent token read back are echoed as the expected
        // state.
        await Edit(s, new { operation = "set_model_extrusion_extent", handles = new[] { handle }, feature_id = extent.GetProperty("feature_id").GetString(), expected_profile_id = extent.GetProperty("profile_id").GetString(),
            expected_sketch_id = extent.GetProperty("parent_sketch_id").GetString(), expected_extent_token = extent.GetProperty("extent_token").GetString(), expected_last_item_id = await Last(s, handle),
            definition = new { extent = "distance", direction = "symmetric", native_distance = 12, taper_angle = 0 } });
        extent = Extent(await Read(s, "inspect_model_history", new { handles = new[] { handle }, extrusion_extent_ids = new[] { creation.GetProperty("feature_id").GetString() } }));
        // The read back uses names Symmetric and Dist, not the lower-case values sent, with
        // distance 12.
        Assert.Equal(("Symmetric", "Dist", 12.0), (extent.GetProperty("direction").GetString(), extent.GetProperty("extent").GetString(), extent.GetProperty("native_distance").GetDouble()));
    }

    // set_model_parameter on the variables a blind hole (diameter, depth) and a shell (thickness) host.
    [Fact]
    public async Task Hole_and_shell_variables_drive_the_body()
    {
        await using var s = await Start();
        // Reads the variables of the part's current last feature.
        async Task<JsonElement[]> Variables(string handle) => (await Read(s, "get_model_variables", new { handle, feature_id = await Last(s, handle) })).GetProperty("variables").EnumerateArray().ToArray();
        // Sets a variable by its mc_id, echoing its current expression, and returns the volume
        // from the response data.
        async Task<double> Set(string handle, JsonElement variable, double value) =>
            (await Call(s, "set_model_parameter", new { handle, variable_id = variable.GetProperty("mc_id").GetString(), expected_expression = variable.GetProperty("expression").GetString(), value }, true))
                .GetProperty("data").GetProperty("volume").GetDouble();
        var (holed, _) = await Box(s);
        var faces = (await Native(s, holed)).GetProperty("native_model_faces");
        var top = faces.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").ValueKind == JsonValueKind.Object && f.GetProperty("plane").GetProperty("normal")[2].GetDouble() == 1);
        // A blind flat-bottomed hole of diameter 4 and depth 5 at (30, 10) on the top face.
        await Edit(s, new { operation = "add_model_hole", handles = new[] { holed }, expected_last_item_id = await Last(s, holed), definition = new { diameter = 4, through = false, depth = 5, seat = "none", flat_bottom = true,
            face_token = faces.GetProperty("face_token").GetString(), face_id = top.GetProperty("model_face_id").GetString(), center = new[] { 30, 10, 10 } } });
        var hole = await Variables(holed);
        // The hole's variables are expected in the order diameter then depth, so hole[0] is the
        // diameter and hole[1] the depth.
        Assert.Equal(new[] { "4", "5" }, hole.Select(v => v.GetProperty("expression").GetString()).ToArray());
        // Diameter 6 makes the radius 3: 8000 − 9π·5 ≈ 7858.628.
        Assert.Equal(8000 - Math.PI * 9 * 5, await Set(holed, hole[0], 6), 6);
        // The depth change keeps the new diameter: 8000 − 9π·6 ≈ 7830.354.
        Assert.Equal(8000 - Math.PI * 9 * 6, await Set(holed, hole[1], 6), 6);

        var (shelled, _) = await Box(s);
        faces = (await Native(s, shelled)).GetProperty("native_model_faces");
        var lid = faces.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").ValueKind == JsonValueKind.Object && f.GetProperty("plane").GetProperty("normal")[2].GetDouble() == 1);
        await Edit(s, new { operation = "add_model_shell", handles = new[] { shelled }, expected_last_item_id = await Last(s, shelled), face_token = faces.GetProperty("face_token").GetString(),
            open_face_id = lid.GetProperty("model_face_id").GetString(), thickness = 1 });
        // The shell exposes one variable; setting it to 2 gives the same 3392 as the thickness
        // edit.
        Assert.Equal(8000 - 36 * 16 * 8, await Set(shelled, (await Variables(shelled)).Single(), 2), 6);
    }

    // A sketch on the top face of a boss (z = 15) rests in that face's plane.
    [Fact]
    public async Task Sketch_on_a_face_lies_in_the_face()
    {
        await using var s = await Start();
        var (handle, _) = await Box(s);
        // A radius 8 boss of height 5 on the top face raises its top to z = 15.
        await Edit(s, new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), part_operation = "join",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 20, 10 }, radius = 8 }, distance = 5, direction = "positive", name = "Boss" } });
        var faces = (await Native(s, handle)).GetProperty("native_model_faces");
        // Single requires exactly one planar face with origin z = 15, the boss top.
        var boss = faces.GetProperty("faces").EnumerateArray().Single(f => f.GetProperty("plane").ValueKind == JsonValueKind.Object && f.GetProperty("plane").GetProperty("origin")[2].GetDouble() == 15);
        // Drawing plane at z = 15, so the circle drawn on it lies in the boss's top face.
        var at15 = new { origin = new[] { 0, 0, 15 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } };
        // The face support passes the face id together with the face_token from the same native
        // read.
        var created = await Edit(s, new { operation = "create_model_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "S",
            support = new { kind = "face", face_id = boss.GetProperty("model_face_id").GetString(), face_token = faces.GetProperty("face_token").GetString() }, source_handles = await Drawn(s, Circle(at15, 20, 10, 2)) });
        var sketch = created.GetProperty("model_sketch_lifecycle")[0].GetProperty("sketch_id").GetString();
        // The history node whose mc_id equals the sketch id is the new sketch.
        var node = (await Read(s, "inspect_model_history", new { handles = new[] { handle } })).GetProperty("items")[0].GetProperty("nodes").EnumerateArray().Single(n => n.GetProperty("mc_id").GetString() == sketch);
        // Its support_id must be the boss face's model face id.
        Assert.Equal(boss.GetProperty("model_face_id").GetString(), node.GetProperty("parameters").GetProperty("support_id").GetString());
    }
}
