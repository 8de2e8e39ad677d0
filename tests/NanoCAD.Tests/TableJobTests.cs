/*
 * Drives table editing through the server's tool calls and checks each change by reading the table
 * back. Each write goes through Write, which takes document_id and write_revision from Context
 * just before the call. Table creates the table and returns its handle. Edit adds the operation
 * name, the handle and the table_token that Read reports. Cell and Appearance pick one cell, or
 * its appearance format, out of the geometry that Read returns. Within a test the steps run in
 * order in one session, so each expected value depends on every edit made before it.
 */
using System.Text.Json;
using Xunit;
using static NanoCAD.Tests.DrawingCalls;

namespace NanoCAD.Tests;

// Table operations of modify_entities end to end: a table made by create_entities, edited with the
// table_token that inspect_objects publishes, each change read back through inspect_objects.
public class TableJobTests
{
    /// <summary>
    /// Wraps the single item in a one-element array under the given field name, so the same helper
    /// serves create_entities entities and modify_entities or modify_structure operations. A new
    /// GUID for each call means no two writes share an operation_id, so none is answered as a
    /// replay of an earlier one.
    /// </summary>
    static async Task<JsonElement> Write(JobSession s, string tool, string field, object item)
    {
        var context = await Context(s);
        return await s.Call(tool, new Dictionary<string, object> { ["document_id"] = At(context, "document_id"), ["expected_revision"] = At(context, "write_revision"),
            ["operation_id"] = Guid.NewGuid().ToString("D"), [field] = new[] { item } });
    }

    /// <summary>
    /// Places the table at the origin, with one row height and one column width for every row and
    /// column. The row and column counts follow the cells array, rows outermost. The handle is
    /// taken from the first created entity, the only one asked for.
    /// </summary>
    static async Task<string> Table(JobSession s, string[][] cells, double rowHeight, double columnWidth)
    {
        var r = await Write(s, "create_entities", "entities", new { type = "Table", position = new[] { 0.0, 0.0 }, row_height = rowHeight, column_width = columnWidth, table_style = "Standard", cells });
        Assert.Equal("ok", Outcome(r));
        return At(r, "data.created.0.handle");
    }

    // The table's geometry as inspect_objects reads it, with its editing details.
    static async Task<JsonElement> Read(JobSession s, string handle) =>
        (await s.Call("inspect_objects", new { document_id = At(await Context(s), "document_id"), handles = new[] { handle }, sections = new[] { "geometry", "editing" } }))
            .GetProperty("data").GetProperty("items")[0].GetProperty("entity").GetProperty("geometry");

    /// <summary>
    /// Single throws when no cell, or more than one cell, carries the row and column, so a bad
    /// lookup fails the test instead of returning the wrong cell.
    /// </summary>
    static JsonElement Cell(JsonElement geometry, int row, int column) =>
        geometry.GetProperty("editing").GetProperty("cells").EnumerateArray().Single(c => c.GetProperty("row").GetInt32() == row && c.GetProperty("column").GetInt32() == column);

    /// <summary>
    /// A cell names its appearance by format.appearance_id. This finds the one entry in
    /// editing.appearance_formats with that id, which is where background, margins and grid lines
    /// are read.
    /// </summary>
    static JsonElement Appearance(JsonElement geometry, JsonElement cell) =>
        geometry.GetProperty("editing").GetProperty("appearance_formats").EnumerateArray().Single(a => a.GetProperty("id").GetInt32() == cell.GetProperty("format").GetProperty("appearance_id").GetInt32());

    // One table operation with the table's current token (or the token given).
    static async Task<JsonElement> Edit(JobSession s, string handle, string operation, object fields, string? token = null)
    {
        // Serializing the anonymous object and reading it back as a dictionary turns its
        // properties into keys, so operation, handles and table_token can be added to whatever
        // fields the caller passed.
        var item = JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(fields))!;
        item["operation"] = operation; item["handles"] = new[] { handle };
        // With no token given, a fresh inspect_objects read supplies the current one. Passing an
        // earlier token lets a test show that a token taken before a change is refused.
        item["table_token"] = token ?? At(await Read(s, handle), "editing.table_token");
        return await Write(s, "modify_entities", "operations", item);
    }

    /// <summary>
    /// Both corners are inclusive: Range(2, 0, 3, 1) names the two-by-two block of rows 2–3 and
    /// columns 0–1.
    /// </summary>
    static object Range(int top, int left, int bottom, int right) => new { range = new { top_row = top, left_column = left, bottom_row = bottom, right_column = right } };

    /// <summary>
    /// Runs one chain of edits on a 4×3 table whose rows start 8 high and columns 30 wide. Each
    /// later expectation counts on the rows and columns left by the edits before it.
    /// </summary>
    [Fact]
    public async Task Table_structure_edits_resize_text_merge_rows_and_columns_and_a_stale_token_is_refused()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Table(s, new[] { new[] { "H1", "H2", "H3" }, new[] { "a", "b", "c" }, new[] { "d", "e", "f" }, new[] { "g", "h", "i" } }, 8.0, 30.0);

        // resize_table carries no table_token. Instead, each row and column names its current size
        // as expected_size: here 8 for row 0 and 30 for column 1.
        var resize = await Write(s, "modify_entities", "operations", new { operation = "resize_table", handles = new[] { h },
            rows = new[] { new { index = 0, expected_size = 8.0, size = 12.0 } }, columns = new[] { new { index = 1, expected_size = 30.0, size = 40.0 } } });
        Assert.Equal("ok", Outcome(resize));
        var g = await Read(s, h);
        // Rows 12+8+8+8 give the height 36, and columns 30+40+30 give the width 100.
        Assert.Equal(("[12,8,8,8]", "[30,40,30]", "100", "36"), (At(g, "row_heights"), At(g, "column_widths"), At(g, "width"), At(g, "height")));

        // The token is read after the resize and before the next text edit, so that edit makes it
        // out of date.
        var old = At(g, "editing.table_token");
        Assert.Equal("ok", Outcome(await Edit(s, h, "set_table_cell_text", new { cells = new[] { new { row = 1, column = 1, text = "bb" } } })));
        // The second edit reuses the token from before the first edit, is refused in preflight,
        // and the cell keeps "bb".
        var stale = await Edit(s, h, "set_table_cell_text", new { cells = new[] { new { row = 1, column = 1, text = "zz" } } }, old);
        Assert.Equal("TABLE_STATE_CHANGED", At(stale, "error.details.cause.preflight_error.code"));
        Assert.Equal("bb", At(Cell(await Read(s, h), 1, 1), "text"));

        // merging hides the non-anchor cells, so they are emptied first
        Assert.Equal("ok", Outcome(await Edit(s, h, "set_table_cell_text", new { cells = new[] { new { row = 2, column = 1, text = "" }, new { row = 3, column = 0, text = "" }, new { row = 3, column = 1, text = "" } } })));
        // Rows 2–3 and columns 0–1 leave (2,0), with "d", as the only cell in the block that has
        // text. The merge then shows on (3,1) as the range that cell belongs to.
        Assert.Equal("ok", Outcome(await Edit(s, h, "merge_table_cells", Range(2, 0, 3, 1))));
        Assert.Equal("{\"top_row\":2,\"left_column\":0,\"bottom_row\":3,\"right_column\":1}", At(Cell(await Read(s, h), 3, 1), "merged_range"));
        Assert.Equal("ok", Outcome(await Edit(s, h, "unmerge_table_cells", Range(2, 0, 3, 1))));
        Assert.Equal("null", At(Cell(await Read(s, h), 3, 1), "merged_range"));

        // Two rows of height 11 go in at index 1, pushing the old row 1 down to row 3. The heights
        // become [12,11,11,8,8,8] and the height 12+22+24 = 58. The second new row's last value
        // "s3" sits at (2,2), and "bb" moves to (3,1).
        Assert.Equal("ok", Outcome(await Edit(s, h, "insert_table_rows", new { index = 1, count = 2, height = 11.0, values = new[] { new[] { "r1", "r2", "r3" }, new[] { "s1", "s2", "s3" } } })));
        g = await Read(s, h);
        Assert.Equal(("6", "[12,11,11,8,8,8]", "58", "s3", "bb"), (At(g, "rows"), At(g, "row_heights"), At(g, "height"), At(Cell(g, 2, 2), "text"), At(Cell(g, 3, 1), "text")));
        // The new column goes after the last of the three, with one value for each of the six
        // rows. The width becomes 100+17 = 117, and the last row's value "x5" sits at (5,3).
        Assert.Equal("ok", Outcome(await Edit(s, h, "insert_table_columns", new { index = 3, count = 1, width = 17.0, values = Enumerable.Range(0, 6).Select(i => new[] { "x" + i }).ToArray() })));
        g = await Read(s, h);
        Assert.Equal(("4", "[30,40,30,17]", "117", "x5"), (At(g, "columns"), At(g, "column_widths"), At(g, "width"), At(Cell(g, 5, 3), "text")));
        // Removing the two inserted rows and then column 0 restores four rows [12,8,8,8] and
        // leaves columns [40,30,17]. The old column 1 becomes column 0, so "bb" reads at (1,0) and
        // "H2" at (0,0).
        Assert.Equal("ok", Outcome(await Edit(s, h, "delete_table_rows", new { index = 1, count = 2 })));
        Assert.Equal("ok", Outcome(await Edit(s, h, "delete_table_columns", new { index = 0, count = 1 })));
        g = await Read(s, h);
        Assert.Equal(("4", "3", "[12,8,8,8]", "[40,30,17]", "bb", "H2"), (At(g, "rows"), At(g, "columns"), At(g, "row_heights"), At(g, "column_widths"), At(Cell(g, 1, 0), "text"), At(Cell(g, 0, 0), "text")));

        // the cells emptied by the merge hold no content now: resizing takes the indexed-contents path
        resize = await Write(s, "modify_entities", "operations", new { operation = "resize_table", handles = new[] { h },
            rows = new[] { new { index = 0, expected_size = 12.0, size = 14.0 } }, columns = new[] { new { index = 0, expected_size = 40.0, size = 45.0 } } });
        // Row 0 goes from 12 to 14 and column 0 from 40 to 45, so the height is 14+24 = 38 and the
        // width 45+30+17 = 92.
        Assert.Equal("ok", Outcome(resize));
        g = await Read(s, h);
        Assert.Equal(("[14,8,8,8]", "[45,30,17]", "92", "38"), (At(g, "row_heights"), At(g, "column_widths"), At(g, "width"), At(g, "height")));
    }

    /// <summary>
    /// Runs on a 4×3 table with rows 10 high and columns 25 wide. The values and formulas set first
    /// feed the formula results checked after them.
    /// </summary>
    [Fact]
    public async Task Table_contents_values_formulas_formats_layout_grid_style_and_indexed_contents()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Table(s, new[] { new[] { "N", "V", "W" }, new[] { "1", "2", "3" }, new[] { "4", "5", "6" }, new[] { "7", "8", "9" } }, 10.0, 25.0);

        // Each value names its data type and unit type. Cell (2,1) gets the Distance unit type,
        // which is checked through unit_type below.
        Assert.Equal("ok", Outcome(await Edit(s, h, "set_table_cell_value", new { cells = new object[] {
            new { row = 1, column = 1, data_type = "Double", unit_type = "Unitless", value = 2.5, data_format = "" },
            new { row = 1, column = 2, data_type = "Long", unit_type = "Unitless", value = 7, data_format = "" },
            new { row = 2, column = 1, data_type = "Double", unit_type = "Distance", value = 4.25, data_format = "" } } })));
        // Formulas use letter columns and 1-based rows, so B2 is cell (1,1) and C2 is cell (1,2).
        // =B2+C2 gives 2.5+7 = 9.5, and =SUM(B2:C2)*2 gives 19.
        Assert.Equal("ok", Outcome(await Edit(s, h, "set_table_cell_formula", new { cells = new[] {
            new { row = 3, column = 2, formula = "=B2+C2", unit_type = "Unitless" }, new { row = 3, column = 1, formula = "=SUM(B2:C2)*2", unit_type = "Unitless" } } })));
        // With relative_references, the formula given for the first row shifts down for each row
        // of the range. Row 2 gets =B2*2 = 5. Row 3 gets =B3*2, where B3 is (2,1) holding 4.25,
        // giving 8.5.
        Assert.Equal("ok", Outcome(await Edit(s, h, "fill_table_formula_range", new { range = new { first_row = 2, last_row = 3, first_column = 0, last_column = 0 },
            formula = "=B2*2", relative_references = true, unit_type = "Unitless" })));
        var g = await Read(s, h);
        Assert.Equal(("Double", "2.5", "Long", "7", "Distance"), (At(Cell(g, 1, 1), "data_type"), At(Cell(g, 1, 1), "native_value"), At(Cell(g, 1, 2), "data_type"), At(Cell(g, 1, 2), "native_value"), At(Cell(g, 2, 1), "unit_type")));
        Assert.Equal(("=B2+C2", "9.5", "19"), (At(Cell(g, 3, 2), "formula"), At(Cell(g, 3, 2), "native_value"), At(Cell(g, 3, 1), "native_value")));
        Assert.Equal(("=B2*2", "5", "=B3*2", "8.5"), (At(Cell(g, 2, 0), "formula"), At(Cell(g, 2, 0), "native_value"), At(Cell(g, 3, 0), "formula"), At(Cell(g, 3, 0), "native_value")));
        // A4 is (3,0) itself, so this formula would refer to its own cell and is refused before
        // anything is written.
        var cycle = await Edit(s, h, "set_table_cell_formula", new { cells = new[] { new { row = 3, column = 0, formula = "=A4+1", unit_type = "Unitless" } } });
        Assert.Equal("TABLE_FORMULA_CYCLE", At(cycle, "error.details.cause.preflight_error.code"));

        // The first cell gets text properties and the second a coloured background. The text
        // properties are read back from the cell's format, the background from its appearance
        // format.
        Assert.Equal("ok", Outcome(await Edit(s, h, "set_table_cell_format", new { cells = new object[] {
            new { row = 0, column = 0, properties = new { text_height = 2.5, alignment = "MiddleCenter", color_aci = 1 } },
            new { row = 0, column = 1, properties = new { background = new { mode = "color", color_aci = 3 } } } } })));
        // Only the top and left margins are given. The appearance read back shows them as the
        // first two margin entries, with the other two at 0.06.
        Assert.Equal("ok", Outcome(await Edit(s, h, "set_table_cell_layout", new { cells = new[] { new { row = 2, column = 2, properties = new { margins = new { top = 1.5, left = 0.75 }, rotation = 0.5 } } } })));
        // Sets a double horizontal top line with spacing 0.5 on (1,0). It is read back as the
        // first grid of that cell's appearance.
        Assert.Equal("ok", Outcome(await Edit(s, h, "set_table_grid_layout", new { cells = new[] { new { row = 1, column = 0, grids = new[] { new { line = "HorizontalTop", line_style = "Double", double_spacing = 0.5 } } } } })));
        g = await Read(s, h);
        Assert.Equal(("2.5", "MiddleCenter", "1"), (At(Cell(g, 0, 0), "format.text_height"), At(Cell(g, 0, 0), "format.alignment"), At(Cell(g, 0, 0), "format.content_color.aci")));
        Assert.Equal(("false", "3"), (At(Appearance(g, Cell(g, 0, 1)), "background_none"), At(Appearance(g, Cell(g, 0, 1)), "background_color.aci")));
        Assert.Equal(("0.5", "[1.5,0.75,0.06,0.06]"), (At(Cell(g, 2, 2), "content_layout.rotation"), At(Appearance(g, Cell(g, 2, 2)), "margins")));
        Assert.Equal(("Double", "0.5"), (At(Appearance(g, Cell(g, 1, 0)), "grids.0.line_style"), At(Appearance(g, Cell(g, 1, 0)), "grids.0.double_spacing")));

        // a new style whose data rows are 0.5 high and right-aligned: the table's data cells follow it, the explicit format stays
        var style = (await s.Call("get_structure", new { document_id = At(await Context(s), "document_id"), section = "table_styles" })).GetProperty("data").GetProperty("items")[0];
        // The new style is based on the first style that get_structure lists, named by its handle
        // and its current style token. It changes only the data-row text height and alignment.
        var created = await Write(s, "modify_structure", "operations", new { operation = "create_table_style", name = "Big", base_style_handle = At(style, "ref.handle"),
            base_style_token = At(style, "properties.properties.editing.table_style_token"), properties = new { rows = new[] { new { row_type = "DataRow", text_height = 0.5, alignment = "MiddleRight" } } } });
        // The created style's handle comes from the first change in the result.
        var big = At(created, "data.changes.0.ref.handle");
        Assert.Equal("ok", Outcome(await Edit(s, h, "set_table_style", new { table_style_handle = big })));
        g = await Read(s, h);
        // Data cell (2,1) has no text format of its own and takes 0.5 and MiddleRight from the new
        // style. Cell (0,0) keeps the 2.5 set on it above.
        Assert.Equal((big, "0.5", "MiddleRight", "2.5"), (At(g, "editing.table_style_handle"), At(Cell(g, 2, 1), "format.text_height"), At(Cell(g, 2, 1), "format.alignment"), At(Cell(g, 0, 0), "format.text_height")));

        // edit_table_contents works on the numbered contents inside each cell and is pinned by
        // contents_token, not table_token. The token is taken from the read made just after the
        // style change.
        var contents = await Write(s, "modify_entities", "operations", new { operation = "edit_table_contents", handles = new[] { h }, contents_token = At(g, "contents_editing.contents_token"),
            actions = new object[] {
                new { action = "set_value", row = 1, column = 0, content_index = 0, data_type = "Long", unit_type = "Unitless", value = 42, data_format = "" },
                new { action = "insert_value", row = 0, column = 2, content_index = 1, data_type = "String", unit_type = "Unitless", value = "W2", data_format = "" } } });
        Assert.Equal("ok", Outcome(contents));
        g = await Read(s, h);
        // Fragments are read per cell from the top-level cells list. Cell (1,0) now holds only 42,
        // and (0,2) holds its original W plus W2, inserted as content index 1.
        var cells = g.GetProperty("cells").EnumerateArray().ToDictionary(c => (c.GetProperty("row").GetInt32(), c.GetProperty("column").GetInt32()), c => At(c, "fragments"));
        Assert.Equal(("[\"42\"]", "[\"W\",\"W2\"]"), (cells[(1, 0)], cells[(0, 2)]));

        // an action that is not an object is refused at its own path
        var loose = await Write(s, "modify_entities", "operations", new { operation = "edit_table_contents", handles = new[] { h }, contents_token = At(g, "contents_editing.contents_token"),
            actions = new object[] { "set_value" } });
        // The error path points at the first action of the first operation, which is the bare
        // string.
        Assert.Equal(("INVALID_ARGUMENT", "$.operations[0].actions[0]"), (Outcome(loose), At(loose, "error.details.path")));
    }

    // edit_table_contents set_layout and set_cell_format address the whole cell, so a cell whose only content was deleted takes them too
    [Fact]
    public async Task Table_contents_layout_and_cell_format_reach_an_empty_cell()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Table(s, new[] { new[] { "N", "V" }, new[] { "1", "2" } }, 10.0, 25.0);
        var g = await Read(s, h);
        // Deleting content index 0 removes the only content of (1,1), as the content_count of 0
        // confirms.
        Assert.Equal("ok", Outcome(await Write(s, "modify_entities", "operations", new { operation = "edit_table_contents", handles = new[] { h }, contents_token = At(g, "contents_editing.contents_token"),
            actions = new object[] { new { action = "delete", row = 1, column = 1, content_index = 0 } } })));
        g = await Read(s, h);
        Assert.Equal("0", At(Cell(g, 1, 1), "content_count"));
        // Uses the token from the read after the delete, because the delete changed the contents.
        var contents = await Write(s, "modify_entities", "operations", new { operation = "edit_table_contents", handles = new[] { h }, contents_token = At(g, "contents_editing.contents_token"),
            actions = new object[] {
                new { action = "set_layout", row = 1, column = 1, content_layout = "StackedVertical" },
                new { action = "set_cell_format", row = 1, column = 1, properties = new { alignment = "MiddleCenter" } } } });
        Assert.Equal("ok", Outcome(contents));
        g = await Read(s, h);
        // The content layout is read from contents_editing.cells and the alignment from the
        // editing cell's format, so the empty cell is checked in both places.
        var cell = g.GetProperty("contents_editing").GetProperty("cells").EnumerateArray().Single(c => c.GetProperty("row").GetInt32() == 1 && c.GetProperty("column").GetInt32() == 1);
        Assert.Equal(("StackedVertical", "MiddleCenter"), (At(cell, "content_layout"), At(Cell(g, 1, 1), "format.alignment")));
    }

    // modify_structure set_table_style_properties on the style a table uses: the table's cells without their own format take the
    // new row height, alignment and margin (other rows keep theirs), a cell with its own height keeps it, and get_structure reads the style back
    [Fact]
    public async Task Table_style_edit_reaches_the_table_that_uses_it_and_an_explicit_cell_height_stays()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Table(s, new[] { new[] { "T", "", "" }, new[] { "H1", "H2", "H3" }, new[] { "1", "2", "3" } }, 10.0, 25.0);
        // Cell (2,0) gets its own text height 0.5 before the style changes, so it can show that an
        // explicit height survives the edit.
        Assert.Equal("ok", Outcome(await Edit(s, h, "set_table_cell_format", new { cells = new[] { new { row = 2, column = 0, properties = new { text_height = 0.5 } } } })));
        // A local reader, called again after the edit so that the second read sees the changed
        // style and its new token.
        async Task<JsonElement> Standard() => (await s.Call("get_structure", new { document_id = At(await Context(s), "document_id"), section = "table_styles" })).GetProperty("data").GetProperty("items")[0];
        var style = await Standard();
        // The edit names the style by handle, expected name and current token. It sets the
        // vertical margin to 0.2 and gives data rows text height 0.3 and MiddleRight.
        var edit = await Write(s, "modify_structure", "operations", new { operation = "set_table_style_properties", handle = At(style, "ref.handle"), expected_name = "Standard",
            table_style_token = At(style, "properties.properties.editing.table_style_token"), properties = new { vertical_margin = 0.2, rows = new[] { new { row_type = "DataRow", text_height = 0.3, alignment = "MiddleRight" } } } });
        // An affected_table_count of 1 counts the one table made above.
        Assert.Equal(("ok", "1"), (Outcome(edit), At(edit, "data.table_style_changes.0.affected_table_count")));
        style = await Standard();
        // The DataRow entry is the third entry in the style's rows list.
        Assert.Equal(("DataRow", "0.3", "0.2"), (At(style, "properties.properties.rows.2.row_type"), At(style, "properties.properties.rows.2.text_height"), At(style, "properties.properties.vertical_margin")));
        var g = await Read(s, h);
        // Cell (2,1) takes 0.3 from the style, (2,0) keeps its 0.5, and (0,0) in the first row
        // reads 0.25.
        Assert.Equal(("0.3", "0.5", "0.25"), (At(Cell(g, 2, 1), "format.text_height"), At(Cell(g, 2, 0), "format.text_height"), At(Cell(g, 0, 0), "format.text_height")));
        // The vertical margin 0.2 fills the first and third margin entries; the other two stay
        // 0.06.
        Assert.Equal("[0.2,0.06,0.2,0.06]", At(Appearance(g, Cell(g, 2, 1)), "margins"));
        // Only the data row takes MiddleRight; (1,1) keeps TopCenter.
        Assert.Equal(("MiddleRight", "TopCenter"), (At(Cell(g, 2, 1), "format.alignment"), At(Cell(g, 1, 1), "format.alignment")));
    }
}
