/*
 * Checks, without a host, the argument parsers and rule helpers that the read and write tools
 * depend on: Validation.Parse and WriteValidation.Parse, handle normalization, the document file
 * policy, construction curve and angular geometry, input error completion and operation-result
 * cursors. Each test builds JSON from single-quoted text through J. It then compares the
 * DomainException code that a parse or check raises, and where it matters the JSON path found in
 * the completed error details. The three GUID constants are reused as bridge, document and
 * operation ids, and several tests change a single field by swapping one of these strings for
 * another.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using Xunit;

namespace NanoCAD.Tests;

/// <summary>The validation rules the read and write jobs rest on, one rule family per test.</summary>
public class ContractsValidationTests
{
    /// <summary>
    /// Written in upper case so the tests can see the parsers lower-case the bridge id; the
    /// document and operation ids below are already lower case and come back unchanged.
    /// </summary>
    const string Bridge = "6F9619FF-8B86-D011-B42D-00CF4FC964FF";
    const string Document = "0f8fad5b-d9cb-469f-a165-70867728950e";
    const string Operation = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    /// <summary>Parses JSON written with single quotes.</summary>
    static JsonElement J(string json) => JsonDocument.Parse(json.Replace('\'', '"')).RootElement;

    /// <summary>
    /// Requires the action to throw exactly DomainException, since Assert.Throws does not accept
    /// subclasses, and returns its error code; a parse that succeeds fails the test here.
    /// </summary>
    static string Code(Action parse) => Assert.Throws<DomainException>(parse).Error.code;

    /// <summary>
    /// Completes the error the way the server does through InputError.Complete and reads
    /// details.path; an error without details yields an empty string, so a missing path shows up as
    /// a failed comparison rather than an exception.
    /// </summary>
    static string Path(DomainException error) => InputError.Complete(error.Error).details is { } details
        ? Wire.Element(details).GetProperty("path").GetString()! : "";

    // ---- Validation.Parse: read arguments ----

    [Fact]
    public void Read_arguments_are_normalized_for_the_bridge()
    {
        // Trace: the upper-case bridge id comes back lower-cased, the document id is unchanged,
        // revision '007' loses its leading zeros to become '7', and handles '00ab' and '1F' become
        // 'AB' and '1F'.
        var args = Validation.Parse("inspect_objects", J($"{{'bridge_instance_id':'{Bridge}','document_id':'{Document}','expected_revision':'007','handles':['00ab','1F']}}"));
        Assert.Equal(Bridge.ToLowerInvariant(), args.BridgeId);
        Assert.Equal(Document, args.DocumentId);
        Assert.Equal("7", args.ExpectedRevision);
        Assert.Equal(["AB", "1F"], args.Handles);
    }

    [Fact]
    public void Read_arguments_outside_the_grammar_are_refused()
    {
        // A field of another read, a write operation, a signed revision, duplicate handles after
        // normalization and missing handles are all input errors.
        var unknown = Assert.Throws<DomainException>(() => Validation.Parse("get_document", J("{'handles':['1']}")));
        // A field that belongs to another read is reported at its own path, here $.handles for
        // get_document.
        Assert.Equal("$.handles", Path(unknown));
        // modify_entities is a write tool, so the read parser refuses it even with an empty
        // object.
        Assert.Equal("INVALID_ARGUMENT", Code(() => Validation.Parse("modify_entities", J("{}"))));
        Assert.Equal("INVALID_ARGUMENT", Code(() => Validation.Parse("query_objects", J($"{{'document_id':'{Document}','expected_revision':'-1'}}"))));
        // 'a' and '0A' both normalize to 'A', so the list holds a duplicate and is refused
        // although the raw strings differ.
        Assert.Equal("INVALID_ARGUMENT", Code(() => Validation.Parse("inspect_objects", J($"{{'document_id':'{Document}','handles':['a','0A']}}"))));
        Assert.Equal("INVALID_ARGUMENT", Code(() => Validation.Parse("inspect_objects", J($"{{'document_id':'{Document}'}}"))));
        // The lower-case type name 'line' is refused here, while the end-to-end query in
        // EntityJobTests passes 'Line' and succeeds.
        Assert.Equal("INVALID_ARGUMENT", Code(() => Validation.Parse("query_objects", J($"{{'document_id':'{Document}','types':['line']}}"))));
    }

    // ---- WriteValidation.Parse: write arguments ----

    static string Manage(string action, string extra = "") =>
        $"{{'bridge_instance_id':'{Bridge}','operation_id':'{Operation}','action':'{action}'{extra}}}";

    [Fact]
    public void Manage_document_reads_the_field_set_of_each_action()
    {
        // The upper-case .DWG extension is accepted for open below, and the temp folder makes the
        // path absolute, which matters because a relative path is refused further down.
        var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drawing.DWG");
        // JsonSerializer.Serialize yields a quoted and escaped JSON string, so any backslashes in
        // the temp path reach the parser as a literal value.
        var open = Assert.IsType<DocumentArguments>(WriteValidation.Parse("manage_document", J(Manage("open", $",'path':{JsonSerializer.Serialize(file)},'read_only':true"))));
        // open reads path and read_only and leaves DocumentId null, because it names a file rather
        // than an open drawing.
        Assert.Equal(("open", file, true, (string?)null), (open.Action, open.Path, open.ReadOnly, open.DocumentId));
        Assert.Equal("manage_document", open.Operation);

        // Trace: revision '0012' becomes '12' and layout handle '001f' becomes '1F', the same
        // normalization the read tools apply.
        var layout = (DocumentArguments)WriteValidation.Parse("manage_document", J(Manage("activate_layout", $",'document_id':'{Document}','expected_revision':'0012','layout_handle':'001f'")));
        Assert.Equal(("12", "1F", Bridge.ToLowerInvariant()), (layout.ExpectedRevision, layout.LayoutHandle, layout.BridgeId));

        // The fingerprint ignores operation_id but follows every other field.
        var save = Manage("save", $",'document_id':'{Document}','expected_revision':'3'");
        var first = WriteValidation.Parse("manage_document", J(save)).Fingerprint();
        // The operation id string occurs only in operation_id, so replacing it changes that field
        // alone and the fingerprint stays equal; changing revision '3' to '4' must change the
        // fingerprint.
        Assert.Equal(first, WriteValidation.Parse("manage_document", J(save.Replace(Operation, Document))).Fingerprint());
        Assert.NotEqual(first, WriteValidation.Parse("manage_document", J(save.Replace("'3'", "'4'"))).Fingerprint());
    }

    [Fact]
    public void Manage_document_refuses_fields_paths_and_formats_outside_the_action()
    {
        var dxf = JsonSerializer.Serialize(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "out.dxf"));
        // Each line breaks one action rule in turn: new takes no document_id, open needs a path,
        // save takes no read_only, and close needs a document.
        Assert.Equal("INVALID_ARGUMENT", Code(() => WriteValidation.Parse("manage_document", J(Manage("new", $",'document_id':'{Document}'")))));
        Assert.Equal("INVALID_ARGUMENT", Code(() => WriteValidation.Parse("manage_document", J(Manage("open")))));
        Assert.Equal("INVALID_ARGUMENT", Code(() => WriteValidation.Parse("manage_document", J(Manage("save", $",'document_id':'{Document}','expected_revision':'1','read_only':true")))));
        Assert.Equal("INVALID_ARGUMENT", Code(() => WriteValidation.Parse("manage_document", J(Manage("close")))));
        // A relative path is refused with its own code, INVALID_PATH.
        Assert.Equal("INVALID_PATH", Code(() => WriteValidation.Parse("manage_document", J(Manage("open", ",'path':'drawing.dwg'")))));
        // An export_dxf target ending in .dwg is UNSUPPORTED_FORMAT, while the next line, which
        // omits the document fields, is a plain INVALID_ARGUMENT.
        Assert.Equal("UNSUPPORTED_FORMAT", Code(() => WriteValidation.Parse("manage_document", J(Manage("export_dxf", $",'document_id':'{Document}','expected_revision':'1','path':{dxf.Replace(".dxf", ".dwg")}")))));
        Assert.Equal("INVALID_ARGUMENT", Code(() => WriteValidation.Parse("manage_document", J(Manage("export_dxf", $",'path':{dxf}")))));
    }

    [Fact]
    public void Manage_document_file_policy_guards_existing_and_missing_files()
    {
        var folder = Directory.CreateTempSubdirectory("nanocad-contracts-").FullName;
        var existing = System.IO.Path.Combine(folder, "a.dwg");
        File.WriteAllText(existing, "x");
        // The cases show how Check reads its two flags: the first requires the file to exist, the
        // second permits replacing an existing file, and with both false the file must be absent
        // while its folder is present.
        DocumentFilePolicy.Check(existing, true, false);
        DocumentFilePolicy.Check(existing, false, true);
        DocumentFilePolicy.Check(System.IO.Path.Combine(folder, "b.dwg"), false, false);
        Assert.Equal("FILE_EXISTS", Code(() => DocumentFilePolicy.Check(existing, false, false)));
        Assert.Equal("FILE_NOT_FOUND", Code(() => DocumentFilePolicy.Check(System.IO.Path.Combine(folder, "b.dwg"), true, false)));
        // A missing parent folder is refused even when replacing is allowed.
        Assert.Equal("DIRECTORY_NOT_FOUND", Code(() => DocumentFilePolicy.Check(System.IO.Path.Combine(folder, "missing", "c.dwg"), false, true)));
    }

    /// <summary>
    /// Fixes revision '5' and the bridge, document and operation ids, leaving the units and one raw
    /// operation object to each case.
    /// </summary>
    static string Modify(string units, string operation) =>
        $"{{'bridge_instance_id':'{Bridge}','document_id':'{Document}','operation_id':'{Operation}','expected_revision':'5','units':'{units}','operations':[{operation}]}}";

    [Fact]
    public void Write_tools_route_by_operation_and_check_units_and_native_ids()
    {
        // An unknown tool name is refused as INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", Code(() => WriteValidation.Parse("erase_everything", J("{}"))));
        // The units error at $.units comes out although the operation object itself is empty.
        var units = Assert.Throws<DomainException>(() => WriteValidation.Parse("modify_entities", J(Modify("Inches", "{}"))));
        Assert.Equal(("UNSUPPORTED_UNITS", "$.units"), (units.Error.code, Path(units)));

        // remove_drawing_variable reads its variable_id element as a braced GUID.
        const string remove = "{'operation':'remove_drawing_variable','handles':['2A'],'variable_id':'VARIABLE','expected_name':'d1','expected_expression':'10','expected_value':10}";
        // Trace: the lower-case braced GUID comes back upper-cased with its braces kept, and
        // expected_value 10 is read as the double 10.0.
        var args = (ModifyArguments)WriteValidation.Parse("modify_entities", J(Modify("Millimeters", remove.Replace("VARIABLE", "{6f9619ff-8b86-d011-b42d-00cf4fc964ff}"))));
        var edit = Assert.IsType<DrawingProfileEdit>(Assert.Single(args.Operations));
        Assert.Equal(("{6F9619FF-8B86-D011-B42D-00CF4FC964FF}", "d1", 10.0), (edit.VariableId, edit.ExpectedName, edit.ExpectedValue));
        Assert.Equal("5", args.ExpectedRevision);
        // The same GUID without braces is refused.
        Assert.Equal("INVALID_ARGUMENT", Code(() => WriteValidation.Parse("modify_entities", J(Modify("Millimeters", remove.Replace("VARIABLE", Bridge))))));
        Assert.Equal("INVALID_ARGUMENT", Code(() => WriteValidation.Parse("modify_entities", J(Modify("Millimeters", remove.Replace("VARIABLE", "{00000000-0000-0000-0000-000000000000}"))))));
    }

    // ---- handle, GUID and number bounds ----

    [Fact]
    public void Handles_are_nonzero_hex_of_at_most_sixteen_digits()
    {
        // Trace: '00ab' loses its leading zeros and is upper-cased to 'AB'; sixteen F digits is
        // the longest value accepted.
        Assert.Equal("AB", Validation.NormalizeHandle("00ab"));
        Assert.Equal("FFFFFFFFFFFFFFFF", Validation.NormalizeHandle("ffffffffffffffff"));
        // Refused in turn: empty, zero with and without padding, a 0x prefix, a leading space,
        // seventeen digits and a non-hex letter.
        foreach (var bad in new[] { "", "0", "000", "0x1A", " 1A", "1FFFFFFFFFFFFFFFF", "G1" })
            Assert.Equal("INVALID_HANDLE", Code(() => Validation.NormalizeHandle(bad)));
    }

    [Fact]
    public void Construction_curves_need_three_finite_coordinates_and_a_nonzero_direction()
    {
        // Trace: direction (3,4,0) has length 5, so the unit direction is (0.6,0.8,0); the layer
        // passed as the third argument is carried through, and the type becomes NativeType.
        var ray = ConstructionCurves443.Parse(J("{'type':'Ray','base_point':[1,2,0],'direction':[3,4,0]}"), "$.entities[0]", "Walls");
        Assert.Equal((new Point3(1, 2, 0), new Point3(0.6, 0.8, 0), "Walls", "Ray"), (ray.BasePoint, ray.UnitDirection, ray.Layer, ray.NativeType));
        // A zero direction cannot be made a unit vector and is INVALID_GEOMETRY, while the shape
        // faults below (two coordinates, a Line type, an extra length field) are INVALID_ARGUMENT.
        Assert.Equal("INVALID_GEOMETRY", Code(() => ConstructionCurves443.Parse(J("{'type':'Xline','base_point':[0,0,0],'direction':[0,0,0]}"), "$", "0")));
        Assert.Equal("INVALID_ARGUMENT", Code(() => ConstructionCurves443.Parse(J("{'type':'Xline','base_point':[0,0],'direction':[1,0,0]}"), "$", "0")));
        Assert.Equal("INVALID_ARGUMENT", Code(() => ConstructionCurves443.Parse(J("{'type':'Line','base_point':[0,0,0],'direction':[1,0,0]}"), "$", "0")));
        Assert.Equal("INVALID_ARGUMENT", Code(() => ConstructionCurves443.Parse(J("{'type':'Ray','base_point':[0,0,0],'direction':[1,0,0],'length':5}"), "$", "0")));
    }

    [Fact]
    public void Angular_sectors_turn_counterclockwise_and_exclude_their_edges()
    {
        Point2 origin = new(0, 0), east = new(1, 0), north = new(0, 1);
        // Turn gives the counterclockwise angle from the first direction to the second: east to
        // north is π/2, and north to east is 3π/2.
        Assert.Equal(Math.PI / 2, AngularDimensionGeometry.Turn(east, north), 12);
        Assert.Equal(3 * Math.PI / 2, AngularDimensionGeometry.Turn(north, east), 12);
        // With the sector starting east and sweeping π/2, (1,1) at 45° lies inside, (1,-1) lies
        // clockwise of the start, and (5,0) sits on the start edge and is excluded.
        Assert.True(AngularDimensionGeometry.InSector(origin, east, new Point2(1, 1), Math.PI / 2));
        Assert.False(AngularDimensionGeometry.InSector(origin, east, new Point2(1, -1), Math.PI / 2));
        Assert.False(AngularDimensionGeometry.InSector(origin, east, new Point2(5, 0), Math.PI / 2));

        // A drawing angle relation is stated in degrees against the measured Line sector.
        var a = new SketchConstraintCurve("A", "line", new Point2(0, 0), new Point2(10, 0));
        // The Lines from the origin to (10,0) and to (5,5) meet at 45°, so a relation value of 45
        // passes and 30 is a mismatch.
        var b = new SketchConstraintCurve("B", "line", new Point2(0, 0), new Point2(5, 5));
        var relation = new SketchConstraintSpec("angle", "A", "B", null!, null!, 45);
        DrawingAngularGeometry.Validate(relation, a, b);
        Assert.Equal("DRAWING_RELATION_MISMATCH", Code(() => DrawingAngularGeometry.Validate(relation with { Value = 30 }, a, b)));
        // A parallel Line offset to y=1 gives no sector to measure and is OUT_OF_SCOPE.
        Assert.Equal("OUT_OF_SCOPE", Code(() => DrawingAngularGeometry.Measure(a, a with { Id = "C", Start = new Point2(0, 1), End = new Point2(10, 1) })));
    }

    // ---- DomainException codes and details ----

    [Fact]
    public void Input_errors_carry_their_path_and_rule()
    {
        // Completing an INVALID_ARGUMENT whose message reads 'path: rule' stores the text after
        // the path as details.rule, here 'bad value'.
        var completed = InputError.Complete(new DomainError("INVALID_ARGUMENT", "$.x: bad value", false, new { path = "$.x" }));
        Assert.Equal("bad value", Wire.Element(completed.details!).GetProperty("rule").GetString());
        var other = new DomainError("STALE_DOCUMENT", "$.x: changed", true, new { path = "$.x" });
        // An error with any other code comes back as the same instance.
        Assert.Same(other, InputError.Complete(other));

        // Structure write errors carry { path } so the server can complete them.
        var error = Assert.Throws<DomainException>(() => DrawingViewEditValidation.Parse(J("{'operation':'refresh_drawing_views','targets':[]}"), "$.operations[0]"));
        // An empty targets list is reported at the operation prefix given to Parse, followed by
        // .targets.
        Assert.Equal(("INVALID_ARGUMENT", "$.operations[0].targets"), (error.Error.code, Path(error)));
    }

    [Fact]
    public void Operation_result_cursors_only_resume_their_own_result()
    {
        // Page size 1 puts one item on each page and returns a next cursor while more remain; the
        // cursor and operation id vary from case to case.
        OperationResultArguments432 Args(string mode, string? cursor = null, string operation = Operation) =>
            OperationResultArguments432.Parse(J($"{{'bridge_instance_id':'{Bridge}','operation_id':'{operation}','mode':'{mode}','page_size':1{(cursor is null ? "" : $",'cursor':'{cursor}'")}}}"));
        // Two references and two warnings, so a warnings cursor also lies inside the references.
        var data = new { status = "committed", created = new[] { new EntityRef(Bridge, Document, "1A"), new EntityRef(Bridge, Document, "1B") } };
        // The recorded result r1 holds the warnings 'first' and 'second'.
        var recorded = Result.Ok("r1", data, null, "first", "second");
        // Looks up the recorded r1 for a later request r2 and returns the warnings page from the
        // lookup data.
        OperationWarningsPage432 Page(OperationResultArguments432 args) =>
            ((OperationResultLookup432)OperationResult432.Recorded("r2", args, "create_entities", "r1", "done", true, true, recorded).data!).warnings_page;

        var page = Page(Args("warnings"));
        // The first page holds 'first' and is not complete, so its cursor points at the second
        // warning.
        Assert.Equal(("first", false), (page.items[0].text, page.complete));
        var next = Page(Args("warnings", page.next_cursor));
        Assert.Equal(("second", true), (next.items[0].text, next.complete));

        // A cursor is refused (INVALID_CURSOR) when it is reused for references, sent with another
        // operation id, not produced by a lookup, or applied to a recorded result whose warnings
        // changed.
        Assert.Equal("INVALID_CURSOR", Code(() => Page(Args("references", page.next_cursor))));
        Assert.Equal("INVALID_CURSOR", Code(() => Page(Args("warnings", page.next_cursor, Document))));
        Assert.Equal("INVALID_CURSOR", Code(() => Page(Args("warnings", "bm90LWpzb24="))));
        var other = Result.Ok("r1", data, null, "first", "changed");
        Assert.Equal("INVALID_CURSOR", Code(() => OperationResult432.Recorded("r2", Args("warnings", page.next_cursor), "create_entities", "r1", "done", true, true, other)));
    }
}
