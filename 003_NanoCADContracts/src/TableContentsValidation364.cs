/*
 * Validates a JSON request to edit the contents of one selected Table and converts it into a
 * TableContentsEditing364 holding one TableContentAction364 per entry in "actions". Parse checks
 * the handle count, the top-level fields, the operation name and the contents token. For each
 * action it works out the allowed field set from the action name, rejects unknown or duplicate
 * fields, then parses only the fields that action uses. Every failure throws INVALID_ARGUMENT with
 * a dotted JSON path to the bad field. Batch separately requires that such an edit be the only
 * operation in its batch.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
/// <summary>Complete scalar child-content edits for one exactly selected native Table.</summary>
public static class TableContentsValidation364
{
    public const string Operation = "edit_table_contents";
    public static readonly string[] Layouts = new[] { "Flow", "StackedHorizontal", "StackedVertical" };

    /// <summary>
    /// Every validation error goes through here, so the message starts with the failing path and
    /// the same path is attached as data.
    /// </summary>
    static DomainException Invalid( string path, string message ) =>
        new( "INVALID_ARGUMENT", $"{path}: {message}", false, new { path } );
    /// <summary>
    /// A missing field is reported at the child path, such as "x.actions[0].row", not at the
    /// parent.
    /// </summary>
    static JsonElement Required( JsonElement value, string name, string path ) =>
        value.TryGetProperty( name, out JsonElement child ) ? child : throw Invalid( $"{path}.{name}", "Required field." );
    /// <summary>
    /// The fields listed in allowed may be present; nothing here requires them. The HashSet catches
    /// a name that appears twice in one object, which EnumerateObject still yields.
    /// </summary>
    static void Shape( JsonElement value, string path, params string[] allowed )
    {
        if( value.ValueKind != JsonValueKind.Object )
            throw Invalid( path, "Expected object." );
        var actual = new HashSet<string>( StringComparer.Ordinal );
        foreach( JsonProperty property in value.EnumerateObject() )
            if( !actual.Add( property.Name ) || !allowed.Contains( property.Name, StringComparer.Ordinal ) )
                throw Invalid( $"{path}.{property.Name}", "Unknown or duplicate field." );
    }
    /// <summary>
    /// Must be a JSON number that fits Int32 and is not negative; -1 fails here.
    /// </summary>
    static int Index( JsonElement value, string path ) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32( out int parsed ) && parsed >= 0
            ? parsed : throw Invalid( path, "Expected nonnegative Int32 native index." );
    /// <summary>
    /// Only a JSON string is accepted, and any control character is rejected, so "A\nB" or a tab
    /// fails.
    /// </summary>
    static string Text( JsonElement value, string path )
    {
        if( value.ValueKind != JsonValueKind.String )
            throw Invalid( path, "Expected string." );
        // The value kind was already checked to be String, so GetString cannot return null here.
        string parsed = value.GetString()!;
        if( parsed.Any( char.IsControl ) )
            throw Invalid( path, "Control characters are not native scalar format text." );
        return parsed;
    }
    /// <summary>
    /// An absent field gives null so callers can test whether a property was supplied. When
    /// positive is true, zero and negatives fail, and the error text names a scale. Otherwise any
    /// finite value passes as a rotation.
    /// </summary>
    static double? Number( JsonElement value, string name, string path, bool positive = false )
    {
        if( !value.TryGetProperty( name, out JsonElement child ) )
            return null;
        if( child.ValueKind != JsonValueKind.Number || !child.TryGetDouble( out double parsed ) ||
                !double.IsFinite( parsed ) || positive && parsed <= 0 )
            throw Invalid( $"{path}.{name}",
                positive ? "Expected finite positive native scale." : "Expected finite native rotation in radians." );
        return parsed;
    }
    /// <summary>
    /// The handles argument, not the input's own "handles" field, is what gets checked and stored.
    /// That field is only allowed by Shape.
    /// </summary>
    public static TableContentsEditing364 Parse( JsonElement input, string path, string[] handles )
    {
        if( handles.Length != 1 )
            throw Invalid( $"{path}.handles", "Select one existing native Table." );
        Shape( input, path, new[] { "operation", "handles", "contents_token", "actions" } );
        if( Text( Required( input, "operation", path ), $"{path}.operation" ) != Operation )
            throw Invalid( $"{path}.operation", "Unknown Table contents operation." );
        string token = Text( Required( input, "contents_token", path ), $"{path}.contents_token" );
        // The token must be exactly 64 characters from the uppercase hex set, so lowercase letters
        // fail.
        if( token.Length != 64 || token.Any( c => !"0123456789ABCDEF".Contains( c ) ) )
            throw Invalid( $"{path}.contents_token", "Use current geometry.contents_editing.contents_token from inspect_objects." );
        JsonElement array = Required( input, "actions", path );
        if( array.ValueKind != JsonValueKind.Array || array.GetArrayLength() == 0 )
            throw Invalid( $"{path}.actions", "Select at least one indexed action." );
        var actions = new List<TableContentAction364>();
        int actionIndex = 0;
        foreach( JsonElement value in array.EnumerateArray() )
        {
            // The post-increment gives zero-based paths, so the first entry reports as
            // "actions[0]".
            string a = $"{path}.actions[{actionIndex++}]";
            if( value.ValueKind != JsonValueKind.Object )
                throw Invalid( a, "Expected object." );
            string action = Text( Required( value, "action", a ), $"{a}.action" );
            // set_layout and set_cell_format act on a whole cell, so they take no content_index.
            // Their content is fixed to 0 further down.
            string[] allowedAction = action is "set_layout" or "set_cell_format" ?
                new[] { "action", "row", "column" } : new[] { "action", "row", "column", "content_index" };
            string[] allowed = action switch
            {
                "set_value" or "insert_value" => allowedAction.Concat( new[] { "data_type", "unit_type", "value", "data_format" } ).ToArray(),
                "set_format" => allowedAction.Concat( new[] { "data_format", "rotation", "scale", "text_height", "text_style_handle", "color_aci", "color_rgb" } ).ToArray(),
                "set_layout" => allowedAction.Concat( new[] { "content_layout" } ).ToArray(),
                "insert_block" => allowedAction.Concat( new[] { "block_handle", "auto_fit", "attributes" } ).ToArray(),
                "set_block_attribute" => allowedAction.Concat( new[] { "attribute_definition_handle", "value" } ).ToArray(),
                "set_cell_format" => allowedAction.Concat( new[] { "properties" } ).ToArray(),
                "move" => allowedAction.Concat( new[] { "destination_index" } ).ToArray(),
                "delete" => allowedAction,
                _ => throw Invalid( $"{a}.action", "Expected set_value, insert_value, insert_block, set_block_attribute, set_format, set_layout, set_cell_format, move or delete." )
            };
            // After this check, optional properties that belong to other actions cannot be
            // present. The shared lookups below for rotation, scale, colors and style therefore
            // return null for every action except set_format.
            Shape( value, a, allowed );
            int row = Index( Required( value, "row", a ), $"{a}.row" ),
                column = Index( Required( value, "column", a ), $"{a}.column" ),
                content = action is "set_layout" or "set_cell_format" ? 0 :
                    Index( Required( value, "content_index", a ), $"{a}.content_index" );
            string? layout = null;
            if( action == "set_layout" )
            {
                layout = Text( Required( value, "content_layout", a ), $"{a}.content_layout" );
                if( !Layouts.Contains( layout, StringComparer.Ordinal ) )
                    throw Invalid( $"{a}.content_layout", "Select native Flow, StackedHorizontal or StackedVertical." );
            }
            string? dataType = null, unitType = null, dataFormat = null;
            JsonElement? literal = null;
            if( action is "set_value" or "insert_value" )
            {
                dataType = Text( Required( value, "data_type", a ), $"{a}.data_type" );
                unitType = Text( Required( value, "unit_type", a ), $"{a}.unit_type" );
                if( !TableValueEditingValidation336.DataTypes.Contains( dataType, StringComparer.Ordinal ) ||
                        !TableValueEditingValidation336.UnitTypes.Contains( unitType, StringComparer.Ordinal ) )
                    throw Invalid( a, "Select published scalar datatype and native unit." );
                JsonElement supplied = Required( value, "value", a );
                // A String value must use Unitless. Long needs an Int32-range integer, so
                // 3000000000 fails. Double needs a finite number. Any other listed data type only
                // needs a JSON number.
                if( dataType == "String" )
                {
                    TableEditingValidation.Literal( supplied, $"{a}.value" );
                    if( unitType != "Unitless" )
                        throw Invalid( $"{a}.unit_type", "Plain String requires Unitless." );
                }
                else if( supplied.ValueKind != JsonValueKind.Number ||
                        ( dataType == "Long" && !supplied.TryGetInt32( out int native ) ) ||
                        ( dataType == "Double" && ( !supplied.TryGetDouble( out double finite ) || !double.IsFinite( finite ) ) ) )
                    throw Invalid( $"{a}.value", "Expected Int32 Long or finite Double; no display-text parsing or unit conversion." );
                // Clone detaches the stored element from the parent JsonDocument, so the action
                // stays usable after that document is disposed.
                literal = supplied.Clone();
                dataFormat = Text( Required( value, "data_format", a ), $"{a}.data_format" );
            }
            else if( value.TryGetProperty( "data_format", out JsonElement optionalDataFormat ) )
                dataFormat = Text( optionalDataFormat, $"{a}.data_format" );
            double? rotation = Number( value, "rotation", a ), scale = Number( value, "scale", a, true ),
                textHeight = Number( value, "text_height", a, true );
            string? styleHandle = null;
            if( value.TryGetProperty( "text_style_handle", out JsonElement styleElement ) )
                styleHandle = Validation.NormalizeHandle( Text( styleElement, $"{a}.text_style_handle" ) );
            // ACI values 0 through 256 inclusive are accepted, so 257 or -1 fail.
            int? colorAci = null;
            if( value.TryGetProperty( "color_aci", out JsonElement aciElement ) )
            {
                if( aciElement.ValueKind != JsonValueKind.Number || !aciElement.TryGetInt32( out int parsedColor ) ||
                        parsedColor < 0 || parsedColor > 256 )
                    throw Invalid( $"{a}.color_aci", "Use native ACI0..256." );
                colorAci = parsedColor;
            }
            // Only the RGB part of the shared appearance parse is used. The false argument is
            // passed as is.
            RgbColor? colorRgb = AppearanceValidation.Parse( value, a, false ).ColorRgb;
            TableCellFormatChanges? cellFormat = action == "set_cell_format" ?
                TableContentFormat365.Parse( Required( value, "properties", a ), $"{a}.properties" ) : null;
            // cellFormat and layout are not counted here, because set_format must change at least
            // one scalar content property.
            if( action == "set_format" && dataFormat is null && rotation is null && scale is null &&
                    textHeight is null && styleHandle is null && colorAci is null && colorRgb is null )
                throw Invalid( a, "Select at least one scalar content format property." );
            // destination_index is checked only for being a nonnegative Int32. It is not compared
            // with content_index or with any content count.
            int? destination = action == "move" ?
                Index( Required( value, "destination_index", a ), $"{a}.destination_index" ) : null;
            string? blockHandle = null, attributeHandle = null, attributeValue = null;
            bool? autoFit = null;
            TableBlockAttributeValue384[]? attributes = null;
            if( action == "insert_block" )
            {
                blockHandle = Validation.NormalizeHandle( Text( Required( value, "block_handle", a ), $"{a}.block_handle" ) );
                JsonElement fit = Required( value, "auto_fit", a );
                if( fit.ValueKind is not JsonValueKind.True and not JsonValueKind.False )
                    throw Invalid( $"{a}.auto_fit", "Expected native autoFit boolean." );
                autoFit = fit.GetBoolean();
                // attributes may be omitted entirely. When present it must be an array, and [] is
                // accepted.
                if( value.TryGetProperty( "attributes", out JsonElement attributeArray ) )
                {
                    if( attributeArray.ValueKind != JsonValueKind.Array )
                        throw Invalid( $"{a}.attributes", "Expected complete nonconstant attribute values array; [] for a definition without editable attributes." );
                    var parsedAttributes = new List<TableBlockAttributeValue384>();
                    var actualAttributes = new HashSet<string>( StringComparer.Ordinal );
                    foreach( JsonElement item in attributeArray.EnumerateArray() )
                    {
                        // parsedAttributes.Count matches the loop position, because each item is
                        // either added or throws.
                        string p = $"{a}.attributes[{parsedAttributes.Count}]";
                        Shape( item, p, "attribute_definition_handle", "value" );
                        string definition = Validation.NormalizeHandle(
                            Text( Required( item, "attribute_definition_handle", p ), $"{p}.attribute_definition_handle" ) );
                        // Duplicates are detected after handle normalization, so two spellings
                        // that normalize to the same handle collide.
                        if( !actualAttributes.Add( definition ) )
                            throw Invalid( $"{p}.attribute_definition_handle", "Duplicate native attribute definition." );
                        string text = TableEditingValidation.Literal( Required( item, "value", p ), $"{p}.value" );
                        parsedAttributes.Add( new TableBlockAttributeValue384( definition, text ) );
                    }
                    attributes = parsedAttributes.ToArray();
                }
            }
            else if( action == "set_block_attribute" )
            {
                attributeHandle = Validation.NormalizeHandle(
                    Text( Required( value, "attribute_definition_handle", a ), $"{a}.attribute_definition_handle" ) );
                attributeValue = TableEditingValidation.Literal( Required( value, "value", a ), $"{a}.value" );
            }
            // Fields that do not apply to this action are passed as null, and content is 0 for
            // cell-level actions.
            actions.Add( new TableContentAction364( action, row, column, content, dataType, unitType, literal,
                dataFormat, rotation, scale, destination, layout, textHeight, styleHandle, colorAci, colorRgb,
                cellFormat, blockHandle, autoFit, attributes, attributeHandle, attributeValue ) );
        }
        return new TableContentsEditing364( Operation, handles, token, actions.ToArray() );
    }
    /// <summary>
    /// A batch containing a TableContentsEditing364 must have exactly one entry. For example, that
    /// edit plus a move edit is rejected, while batches without it pass regardless of size.
    /// </summary>
    public static void Batch( IReadOnlyList<EditSpec> operations )
    {
        if( operations.Any( edit => edit is TableContentsEditing364 ) && operations.Count != 1 )
            throw new DomainException(
                "INVALID_OPERATION_ORDER",
                "Indexed Table contents editing must be the sole operation; reacquire its contents_token after the edit.",
                false, null );
    }
}
