/*
 * Validates JSON edit requests for native parametric model features and turns them into typed edit
 * records. ParseManufacturing handles sketch frame and support, extrusion extent, loft, sweep,
 * hole, thread, circular pattern, mirror and similar plane-based operations. ParseParameterName
 * handles parameter renames, and ParseModelPattern handles rectangular patterns. Every parser
 * checks the item's allowed fields, requires exactly one handle and rejects malformed values by
 * throwing. The add or update mode decides which fields are allowed or required.
 * PatternDirection439 and PatternId439 are shared by the circular and rectangular pattern paths to
 * vet axis selectors and braced GUID IDs.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
namespace NanoCAD.Contracts;
public static partial class ModifyValidation
{
    /// <summary>
    /// Checks one feature edit and returns it with a clone of its definition. The kind is matched
    /// first against exact set_ kinds, then by suffix. Any kind that matches none of these goes to
    /// the plane-based branch at the end.
    /// </summary>
    private static ModelManufacturingEdit ParseManufacturing(JsonElement item, string path, string[] handles, string kind)
    {
        Shape(item,path,[ "operation","handles","expected_last_item_id","feature_id","definition" ]);
        // Each feature edit targets a single body, so a request with zero or two handles fails
        // before the definition is read.
        if(handles.Length!=1)throw Invalid(path,"Select one native parametric body.");
        bool add=kind.StartsWith("add_",StringComparison.Ordinal);
        string last=StrictString(item,"expected_last_item_id");
        // Update kinds name the existing feature by ID. Add kinds leave it null, and the next line
        // rejects a feature_id sent with an add.
        string? feature=add?null:StrictString(item,"feature_id");
        if(add&&item.TryGetProperty("feature_id",out _))throw Invalid(path,"feature_id is for updates only.");
        JsonElement definition=Required(item,"definition",path);
        string at=path+".definition";
        // Only the exact kind strings reach the first three branches. Every other kind falls
        // through to the suffix tests in order, so a kind ending in _loft never reaches the hole
        // or thread checks.
        if(kind=="set_model_sketch_frame")
        {
            Shape(definition,at,[ "edge_token","origin_edge_id","axis_edge_id","origin_point","axis_is_x","reverse_axis" ]);
            StrictEdgeToken(definition,"edge_token");StrictString(definition,"origin_edge_id");StrictString(definition,"axis_edge_id");
            // The anchor point on the origin edge must be one of three named positions; any other
            // string is rejected.
            string frameAnchor=Text(definition,"origin_point",at,8);if(frameAnchor is not("start"or"end"or"midpoint"))throw Invalid(at,"Use start, end or midpoint.");
            StrictBool(definition,"axis_is_x");StrictBool(definition,"reverse_axis");
        }
        else if(kind=="set_model_sketch_support")
        {
            // The presence of a kind property picks the form. With it, the definition binds an
            // existing workplane datum through ModelSketchSupportValidation396. Without it, the
            // definition is a principal plane plus an offset.
            if(definition.TryGetProperty("kind",out _))
            {
                Shape(definition,at,[ "kind","plane_id","expected_datum_token","recover_lost_support","expected_support_id","frame_reference_policy" ]);
                if(Text(definition,"kind",at,16)!="workplane")throw Invalid(at,"Use kind workplane to bind an existing native datum.");
                ModelSketchSupportValidation396.Parse(definition,at,allowRecovery:true);
            }
            else
            {
                Shape(definition,at,[ "reference_plane","offset","update_support_id" ]);
                // update_support_id is optional, but when present it must be a nonempty braced
                // GUID.
                if(definition.TryGetProperty("update_support_id",out _))StrictString(definition,"update_support_id");
                string plane=Text(definition,"reference_plane",at,2);if(plane is not("XY"or"YZ"or"ZX"))throw Invalid(at,"Use XY, YZ or ZX.");
                StrictNumber(definition,"offset",-1000000,1000000);
            }
        }
        else if(kind=="set_model_extrusion_extent")
        {
            // The extent fields are all listed here. Which target fields may actually appear
            // depends on the extent value checked below.
            Shape(definition,at,[ "extent","direction","distance","taper_angle","target_body_handle","face_token","face_id","replace_driver_formulas" ]);
            if(definition.TryGetProperty("replace_driver_formulas",out _))StrictBool(definition,"replace_driver_formulas");
            string extent=Text(definition,"extent",at,16);
            if(extent is not("distance"or"through_all"or"to_face"))throw Invalid(at,"Use distance, through_all or to_face.");
            string direction=Text(definition,"direction",at,8);
            if(direction is not("positive"or"negative"))throw Invalid(at,"Use positive or negative relative to the sketch normal.");
            // A distance is required for every extent, not only for distance, and it must be at
            // least 0.001.
            StrictNumber(definition,"distance",0.001,1000000);
            StrictNumber(definition,"taper_angle",-1.5707963267948966,1.5707963267948966);
            // to_face needs a target body handle plus a face token and face ID. Any other extent
            // rejects those three fields outright, so a stale face reference cannot ride along.
            if(extent=="to_face")
            {
                Validation.NormalizeHandle(Text(definition,"target_body_handle",at,16));
                StrictEdgeToken(definition,"face_token");StrictString(definition,"face_id");
            }
            else if(definition.TryGetProperty("target_body_handle",out _)||definition.TryGetProperty("face_token",out _)||definition.TryGetProperty("face_id",out _))throw Invalid(at,"Target face fields are only used by to_face.");
        }
        else if(kind.EndsWith("_loft",StringComparison.Ordinal))
        {
            Shape(definition,at,[ "profile_ids","part_operation" ]);
            JsonElement profiles=Required(definition,"profile_ids",at);
            // A loft needs at least two profiles. For example, an array holding one ID, or a
            // non-array value, is rejected with the same message.
            if(profiles.ValueKind!=JsonValueKind.Array||profiles.GetArrayLength()<2)throw Invalid(at,"Provide ordered native profile IDs.");
            var seen=new HashSet<Guid>();
            foreach(JsonElement id in profiles.EnumerateArray())
            {
                // Each profile ID must be a string, a nonempty braced GUID, and not yet seen. The
                // HashSet compares parsed GUIDs, so two spellings of one GUID that differ only in
                // letter case count as a duplicate.
                if(id.ValueKind!=JsonValueKind.String||!Guid.TryParseExact(id.GetString(),"B",out Guid parsed)||parsed==Guid.Empty||!seen.Add(parsed))throw Invalid(at,"Use distinct native profile IDs.");
            }
            string operation=Text(definition,"part_operation",at,8);
            if(operation is not("join"or"cut"))throw Invalid(at,"Use join or cut.");
        }
        else if(kind.EndsWith("_sweep",StringComparison.Ordinal))
        {
            Shape(definition,at,[ "profile_id","path_handles","orientation","taper_angle","part_operation","replace_driver_formulas" ]);
            StrictString(definition,"profile_id");
            if(definition.TryGetProperty("replace_driver_formulas",out _))StrictBool(definition,"replace_driver_formulas");
            JsonElement paths=Required(definition,"path_handles",at);
            // At least one path handle is required. The order of the array is passed through
            // unchanged in the cloned definition.
            if(paths.ValueKind!=JsonValueKind.Array||paths.GetArrayLength()==0)throw Invalid(at,"Supply ordered path handles.");
            var seenPaths=new HashSet<string>();
            foreach(JsonElement entry in paths.EnumerateArray())
                if(entry.ValueKind!=JsonValueKind.String||!seenPaths.Add(Validation.NormalizeHandle(entry.GetString()!)))throw Invalid(at,"Use distinct path handles.");
            string orientation=Text(definition,"orientation",at,32);
            if(orientation is not("normal_to_path"or"parallel_to_profile"))throw Invalid(at,"Unknown orientation.");
            StrictNumber(definition,"taper_angle",-1.5707963267948966,1.5707963267948966);
            string operation=Text(definition,"part_operation",at,8);
            if(operation is not("join"or"cut"))throw Invalid(at,"Use join or cut.");
        }
        else if(kind.EndsWith("_hole",StringComparison.Ordinal))
        {
            // Placement comes from one of three forms. A center array gives a fixed center. An add
            // with concentric_edge_id gives native edge placement. Otherwise offset1, offset2 and
            // sector are used.
            bool fixedCenter=definition.TryGetProperty("center",out _),native=add&&definition.TryGetProperty("concentric_edge_id",out _);
            // An add that gives neither a center nor a concentric edge throws here. As a result,
            // the offset form is reachable only for updates.
            if(add&&!fixedCenter&&!native)
                throw new DomainException("CAPABILITY_UNAVAILABLE","Native TwoEdges hole creation did not complete on this host. Use a fixed-center hole only when fixed placement expresses the task, or a supported retained sketch cut for positional dependencies. Existing hole editing has a separate scope.",false,null);
            // When native placement applies it is chosen first, then center, then the offset
            // fields. Only the chosen group's names are added to the allowed field list.
            string[] variable=native?[ "edge_token","concentric_edge_id" ]:fixedCenter?[ "center" ]:[ "offset1","offset2","sector" ];
            Shape(definition,at,[ "diameter","through","depth","seat","seat_diameter","seat_depth","seat_angle_degrees","flat_bottom","bottom_angle_degrees",.. variable,.. add?new[]{ "face_token","face_id" }:Array.Empty<string>(),"replace_driver_formulas" ]);
            if(definition.TryGetProperty("replace_driver_formulas",out _))StrictBool(definition,"replace_driver_formulas");
            // A through hole may have depth 0, while a blind hole needs at least 0.001. Depth is
            // still required either way.
            double diameter=StrictNumber(definition,"diameter",0.001,1000000);bool through=StrictBool(definition,"through");double depth=StrictNumber(definition,"depth",through?0:0.001,1000000);
            bool flatBottom=StrictBool(definition,"flat_bottom");
            // The bottom angle is required for a blind, pointed hole and optional otherwise. A
            // blind pointed hole caps it at 179.999, while a flat or through hole allows 180. For
            // example, flat_bottom false and through false with no angle fails as a missing field.
            if((!flatBottom&&!through)||(definition.TryGetProperty("bottom_angle_degrees",out JsonElement angle)&&angle.ValueKind!=JsonValueKind.Null))StrictNumber(definition,"bottom_angle_degrees",0.001,flatBottom||through?180.0:179.999);
            string seat=Text(definition,"seat",at,16);if(seat is not("none"or"counterbore"or"countersink"))throw Invalid(at,"Unknown hole seat.");
            // With a seat, its diameter must be strictly larger than the hole. For example,
            // diameter 6 with seat_diameter 6 fails, and 6.5 passes. Without a seat, a
            // seat_diameter that is given is still range-checked.
            if(seat!="none"){double seatDiameter=StrictNumber(definition,"seat_diameter",0,1000000);if(seatDiameter<=diameter)throw Invalid(at,"Seat diameter must exceed hole diameter.");}
            else if(definition.TryGetProperty("seat_diameter",out _))StrictNumber(definition,"seat_diameter",0,1000000);
            if(seat=="counterbore")
            {
                // A counterbore depth must be above 0 and, for a blind hole, below the hole depth.
                // For example, depth 10 with seat_depth 10 fails and 9.5 passes. Through holes
                // skip the upper limit.
                double seatDepth=StrictNumber(definition,"seat_depth",0,1000000);if(seatDepth<=0)throw Invalid(at,"Counterbore depth must be positive.");if(!through&&seatDepth>=depth)throw Invalid(at,"Counterbore depth must be less than blind-hole depth.");
            }
            else if(definition.TryGetProperty("seat_depth",out _))StrictNumber(definition,"seat_depth",0,1000000);
            // The seat angle is required for a countersink. For other seats it is only checked if
            // it is present.
            if(seat=="countersink"||definition.TryGetProperty("seat_angle_degrees",out _))StrictNumber(definition,"seat_angle_degrees",0.001,179.999);
            if(fixedCenter)
            {
                // The fixed center is three world-coordinate numbers, each bounded to plus or
                // minus one million.
                JsonElement center=Required(definition,"center",at);if(center.ValueKind!=JsonValueKind.Array||center.GetArrayLength()!=3)throw Invalid(at,"center requires WCS XYZ.");foreach(JsonElement value in center.EnumerateArray())Number(value,at,-1000000,1000000);
            }
            else if(native){StrictEdgeToken(definition,"edge_token");StrictString(definition,"concentric_edge_id");}
            else
            {
                StrictNumber(definition,"offset1",-1000000,1000000);StrictNumber(definition,"offset2",-1000000,1000000);
                // sector must be a JSON integer from 0 to 3. A fractional number such as 1.5 fails
                // TryGetInt32 and is rejected.
                JsonElement sector=Required(definition,"sector",at);if(sector.ValueKind!=JsonValueKind.Number||!sector.TryGetInt32(out int value)||value<0||value>3)throw Invalid(at,"sector must be0..3 as defined by IppDefinition.");
            }
            // Only adds carry a start face. Updates leave the face fields out of the allowed list.
            if(add){StrictEdgeToken(definition,"face_token");StrictString(definition,"face_id");}
        }
        else if(kind.EndsWith("_thread",StringComparison.Ordinal))
        {
            string[] required=[ "pitch","right_handed","internal","full_length","length" ];
            // Adds also need the start face and front edge references. Updates allow only the
            // thread parameters.
            Shape(definition,at,add?[ .. required,"face_token","face_id","edge_token","front_edge_id" ]:required);
            StrictNumber(definition,"pitch",0.001,1000000);
            StrictBool(definition,"right_handed");
            StrictBool(definition,"internal");
            // length is required when full_length is false, and then must be at least 0.001. When
            // full_length is true it may be omitted, and if given it may be 0.
            bool full=StrictBool(definition,"full_length");if(!full||definition.TryGetProperty("length",out _))StrictNumber(definition,"length",full?0:0.001,1000000);
            if(add)
            {
                StrictEdgeToken(definition,"face_token");StrictEdgeToken(definition,"edge_token");
                StrictString(definition,"face_id");StrictString(definition,"front_edge_id");
            }
        }
        else if(kind.EndsWith("_circular_pattern",StringComparison.Ordinal))
        {
            // Adds name the sources and the axis. Updates may carry expected_ fields that state
            // the current values the edit depends on.
            Shape(definition,at,add
                ?[ "source_feature_ids","edge_token","axis_edge_id","axis","count","angle_degrees" ]
                :[ "count","angle_degrees","expected_count","expected_angle_degrees","axis","expected_axis_id","source_feature_ids","expected_source_feature_ids","replace_driver_formulas" ]);
            JsonElement count=Required(definition,"count",at);
            // count must be an integer that fits Int32 and is at least 1. For example, 0 or 2.5 is
            // rejected.
            if(count.ValueKind!=JsonValueKind.Number||!count.TryGetInt32(out int exists)||exists<1)
                throw Invalid(at,"count must be a positive native Int32 integer.");
            StrictNumber(definition,"angle_degrees",double.MinValue,double.MaxValue);
            bool hasAxis=definition.TryGetProperty("axis",out JsonElement direction);
            // The legacy axis form is the edge_token and axis_edge_id pair. The presence of either
            // member counts as choosing it.
            bool hasLegacy=definition.TryGetProperty("axis_edge_id",out _)||definition.TryGetProperty("edge_token",out _);
            if(hasAxis)PatternDirection439(direction,at+".axis");
            if(add)
            {
                StrictNone(definition,at);
                // An add must pick exactly one axis form. Giving both forms, or neither, fails the
                // equality test.
                if(hasAxis==hasLegacy)throw Invalid(at,"Choose axis or the legacy axis_edge_id/edge_token pair.");
                if(!hasAxis){StrictEdgeToken(definition,"edge_token");StrictString(definition,"axis_edge_id");}
            }
            else
            {
                // On update, a new axis and expected_axis_id must appear together. A replacement
                // without its expected value fails, and so does the reverse.
                if(hasAxis!=definition.TryGetProperty("expected_axis_id",out _))throw Invalid(at,"Axis replacement requires its observed expected_axis_id, and vice versa.");
                if(hasAxis)StrictString(definition,"expected_axis_id");
                if(definition.TryGetProperty("expected_count",out JsonElement value)&&
                    (value.ValueKind!=JsonValueKind.Number||!value.TryGetInt32(out int observed)||observed<1))
                    throw Invalid(at+".expected_count","Use the current positive native Int32 count.");
                if(definition.TryGetProperty("expected_angle_degrees",out _))StrictNumber(definition,"expected_angle_degrees",double.MinValue,double.MaxValue);
                if(definition.TryGetProperty("source_feature_ids",out _))
                {
                    // Replacing sources runs the same group checks as an add, and it also requires
                    // the expected original group.
                    StrictNone(definition,at);
                    if(!definition.TryGetProperty("expected_source_feature_ids",out _))throw Invalid(at,"Source replacement requires expected_source_feature_ids.");
                }
                if(definition.TryGetProperty("expected_source_feature_ids",out JsonElement expected))
                {
                    if(expected.ValueKind!=JsonValueKind.Array||expected.GetArrayLength()<1)throw Invalid(at,"Use a nonempty original source feature group.");
                    var seen=new HashSet<Guid>();
                    foreach(JsonElement source in expected.EnumerateArray())
                        if(source.ValueKind!=JsonValueKind.String||!Guid.TryParseExact(source.GetString(),"B",out Guid id)||id==Guid.Empty||!seen.Add(id)||id.ToString("B").Equals(feature,StringComparison.OrdinalIgnoreCase))
                            throw Invalid(at,"Use distinct original source feature IDs, excluding the pattern itself.");
                }
                // When present, source_feature_ids has already passed StrictNone, so every entry
                // is a string and GetString returns a value.
                if(definition.TryGetProperty("source_feature_ids",out JsonElement sources)&&sources.EnumerateArray().Any(x=>x.GetString()!.Equals(feature,StringComparison.OrdinalIgnoreCase)))throw Invalid(at,"A pattern cannot be its own source.");
                if(definition.TryGetProperty("replace_driver_formulas",out _))StrictBool(definition,"replace_driver_formulas");
            }
        }
        else
        {
            // A mirror add that names a datum plane takes its own path with its own ID and token
            // checks, then returns early. This skips the reference_plane or plane_id rule below.
            if(add&&kind=="add_model_mirror"&&definition.TryGetProperty("datum_plane_id",out _))
            {
                Shape(definition,at,[ "source_feature_ids","datum_plane_id","expected_datum_token" ]);
                StrictNone(definition,at);
                ModelDatumPlaneValidation353.Id(definition,"datum_plane_id",at);
                ModelDatumPlaneValidation353.Token(definition,"expected_datum_token",at);
                return new(kind,handles,last,feature,definition.Clone());
            }
            Shape(definition,at,add?[ "source_feature_ids","plane_id","reference_plane" ]:[ "plane_id","reference_plane" ]);
            bool hasReference=definition.TryGetProperty("reference_plane",out JsonElement reference),hasId=definition.TryGetProperty("plane_id",out _);
            // Exactly one plane source is allowed. Giving both fails, and so does giving neither.
            if(hasReference==hasId)throw Invalid(at,"Choose reference_plane or an existing plane_id, not both.");
            if(hasReference&&(reference.ValueKind!=JsonValueKind.String||reference.GetString() is not("XY"or"YZ"or"ZX")))throw Invalid(at,"reference_plane must be XY, YZ or ZX.");
            if(!hasReference)StrictString(definition,"plane_id");
            if(add)StrictNone(definition,at);
        }
        // Clone gives an element that stays usable after the JSON document it was read from is
        // disposed.
        return new(kind,handles,last,feature,definition.Clone());
        // The helpers below report errors at the operation path and name the field in the message.
        // A native ID is a nonempty braced GUID, returned in braced upper case.
        string StrictString(JsonElement value,string field)
        {
            // A braced GUID is 38 characters: 36 plus two braces. The all-zero GUID is rejected,
            // and the ID is returned braced and upper case so later comparisons can be ordinal.
            if(!Guid.TryParseExact(Text(value,field,path,38),"B",out Guid id)||id==Guid.Empty)throw Invalid(path,field+" must be an exact current native ID.");
            return id.ToString("B").ToUpperInvariant();
        }
        bool StrictBool(JsonElement value,string field)
        {
            JsonElement flag=Required(value,field,path);
            // Only the JSON literals true and false pass. Strings such as "true" and numbers are
            // rejected.
            if(flag.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid(path,field+" must be a boolean.");
            return flag.GetBoolean();
        }
        double StrictNumber(JsonElement value,string field,double min,double max)=>Number(Required(value,field,path),path+"."+field,min,max);
        // Edge and face tokens are exactly 64 hex digits.
        string StrictEdgeToken(JsonElement value,string field)
        {
            string token=Text(value,field,path,64);
            // The explicit length test rejects tokens shorter than 64. The hex test rejects any
            // non-hex character. Output is upper case.
            if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c)))throw Invalid(path,field+" must be the current 64-digit native token.");
            return token.ToUpperInvariant();
        }
        // Vets source_feature_ids: a nonempty group of distinct nonempty braced GUIDs.
        void StrictNone(JsonElement value,string where)
        {
            JsonElement sources=Required(value,"source_feature_ids",where);
            // The group must be an array with at least one entry. Distinctness is judged on parsed
            // GUIDs, not on the raw strings.
            if(sources.ValueKind!=JsonValueKind.Array||sources.GetArrayLength()<1)throw Invalid(where,"Use a nonempty source feature group.");
            var seen=new HashSet<Guid>();
            foreach(JsonElement source in sources.EnumerateArray())
                if(source.ValueKind!=JsonValueKind.String||!Guid.TryParseExact(source.GetString(),"B",out Guid id)||id==Guid.Empty||!seen.Add(id))throw Invalid(where,"Use distinct native source feature IDs.");
        }
    }
    /// <summary>
    /// Checks a parameter rename. It needs one model handle, the variable's current braced GUID,
    /// the name the caller expects now and the new name. The scope is parsed against that single
    /// handle.
    /// </summary>
    private static ModelParameterNameEdit ParseParameterName(JsonElement item,string path,string[] handles)
    {
        Shape(item,path,[ "operation","handles","variable_id","expected_name","name","scope_handles" ]);
        if(handles.Length!=1)throw Invalid(path+".handles","Name one parameter of one native model.");
        if(!Guid.TryParseExact(Text(item,"variable_id",path,38),"B",out Guid id)||id==Guid.Empty)throw Invalid(path+".variable_id","Use a current variable ID from get_model_variables.");
        string expected=Text(item,"expected_name",path,128),name=Text(item,"name",path,128);
        // The name must parse as exactly one identifier, so an expression such as a+b is rejected
        // here.
        if(!ModelArithmetic.Parse(name).IsExactIdentifier(name))throw Invalid(path+".name","Use one identifier: letters/underscore followed by letters/digits/underscore.");
        // Names that differ only in letter case count as the same. For example, expected Width
        // with name width is rejected, as is a rename to the identical name.
        if(string.Equals(expected,name,StringComparison.OrdinalIgnoreCase))throw Invalid(path+".name","Choose a different name; case-only renaming is not supported.");
        // The variable ID is stored braced and upper case, matching the other ID helpers in this
        // file.
        return new(handles,id.ToString("B").ToUpperInvariant(),expected,name,ModelParameterScope.Parse(item,handles[0]));
    }
    /// <summary>
    /// Checks one axis selector by its kind, and each kind permits its own fields. The selector is
    /// returned as a clone for storage in the edit.
    /// </summary>
    static JsonElement PatternDirection439(JsonElement value,string path)
    {
        string kind=Text(value,"kind",path,16);
        switch(kind)
        {
        case"global_axis":
            Shape(value,path,[ "kind","axis" ]);
            if(Text(value,"axis",path,1) is not("X"or"Y"or"Z"))throw Invalid(path+".axis","Use X, Y or Z in the selected part's native owner document.");
            break;
        case"work_axis":
            Shape(value,path,[ "kind","axis_id" ]);
            PatternId439(value,"axis_id",path);
            break;
        case"line":
            Shape(value,path,[ "kind","handle" ]);
            // Only the normalization is used here. It vets the handle without changing the stored
            // selector.
            Validation.NormalizeHandle(Text(value,"handle",path,16));
            break;
        case"edge":
            Shape(value,path,[ "kind","edge_id","edge_token" ]);
            PatternId439(value,"edge_id",path);
            // The edge token must be exactly 64 hex digits, the same rule as StrictEdgeToken.
            string token=Text(value,"edge_token",path,64);
            if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c)))
                throw Invalid(path+".edge_token","Read the current selected body's native model edge token.");
            break;
        case"fixed_axis":
            Shape(value,path,[ "kind","origin","direction" ]);
            foreach(string field in new[] { "origin","direction" })
            {
                JsonElement part=Required(value,field,path);
                // origin and direction are three-number arrays, and each number is bounded to plus
                // or minus one billion.
                if(part.ValueKind!=JsonValueKind.Array||part.GetArrayLength()!=3)throw Invalid(path+"."+field,"Use three finite WCS coordinates/components.");
                foreach(JsonElement n in part.EnumerateArray())Number(n,path+"."+field,-1000000000,1000000000);
            }
            // All components were checked as numbers above, so GetDouble succeeds here. A
            // direction of [0,0,0] is rejected.
            if(value.GetProperty("direction").EnumerateArray().All(n=>n.GetDouble()==0.0))throw Invalid(path+".direction","The native fixed axis needs a nonzero direction.");
            break;
        default:throw Invalid(path+".kind","Use global_axis, work_axis, fixed_axis, line or edge.");
        }
        return value.Clone();
    }
    /// <summary>
    /// Returns the ID braced and upper case, and reports errors at the field's own path.
    /// </summary>
    static string PatternId439(JsonElement item,string field,string path)
    {
        if(!Guid.TryParseExact(Text(item,field,path,38),"B",out Guid id)||id==Guid.Empty)throw Invalid(path+"."+field,"Read an exact current native ID.");
        return id.ToString("B").ToUpperInvariant();
    }
    /// <summary>
    /// Checks a rectangular pattern add or update and builds the spec positionally. Slots that do
    /// not apply to the mode are set to null, or false for the replace flag.
    /// </summary>
    private static ModelPatternSpec ParseModelPattern(JsonElement item,string path,string[] handles,string kind)
    {
        bool add=kind=="add_model_rectangular_pattern";
        Shape(item,path,new[]{ "operation","handles","expected_last_item_id","feature_id","source_feature_id","source_feature_ids","expected_source_feature_ids","direction_x_handle","direction_y_handle","count_x","count_y","step_x","step_y","expected_count_x","expected_count_y","expected_step_x","expected_step_y","replace_driver_formulas","direction_x","direction_y","expected_direction_x_id","expected_direction_y_id" });
        if(handles.Length!=1)throw Invalid(path+".handles","Select exactly one native model body.");
        // Counts and steps are required in both modes. Adds and updates each set the full grid.
        string last=StrictId("expected_last_item_id");int countX=ModelInt("count_x"),countY=ModelInt("count_y");
        double stepX=ModelNumber("step_x"),stepY=ModelNumber("step_y");
        if(add)
        {
            // An add must carry none of the update-only fields. The first one found rejects the
            // whole request.
            if(item.TryGetProperty("feature_id",out _)||item.TryGetProperty("expected_count_x",out _)||item.TryGetProperty("expected_count_y",out _)||item.TryGetProperty("expected_step_x",out _)||item.TryGetProperty("expected_step_y",out _)||item.TryGetProperty("expected_source_feature_ids",out _)||item.TryGetProperty("replace_driver_formulas",out _)||item.TryGetProperty("expected_direction_x_id",out _)||item.TryGetProperty("expected_direction_y_id",out _))throw Invalid(path,"Add request contains update-only fields.");
            string[]? set=ModelIds("source_feature_ids");bool one=item.TryGetProperty("source_feature_id",out _);
            // Exactly one source form must be used. Giving both fails, and so does giving neither.
            if(one==(set!=null))throw Invalid(path,"Choose exactly one of source_feature_id or source_feature_ids.");
            string? source=one?StrictId("source_feature_id"):null;var x=NullableDirectionLine("x");var y=NullableDirectionLine("y");
            // Direction handles must differ from each other and from the body handle. For example,
            // x and y naming the same Line fails. Selector-based directions have a null handle and
            // are not compared.
            if((x.Item1!=null&&(x.Item1==y.Item1||x.Item1==handles[0]))||y.Item1==handles[0])throw Invalid(path,"Direction Lines must be distinct from each other and the body.");
            return new(kind,handles,last,null,source,x.Item1,y.Item1,countX,countY,stepX,stepY,null,null,null,null,set,null,false,x.Item2,y.Item2,null,null);
        }
        if(item.TryGetProperty("source_feature_id",out _)||item.TryGetProperty("direction_x_handle",out _)||item.TryGetProperty("direction_y_handle",out _))throw Invalid(path,"Update request contains add-only fields.");
        var dx=NullableDirection("x");var dy=NullableDirection("y");string feature=StrictId("feature_id");
        // Updates must also state the current counts and steps as preconditions.
        int ex=ModelInt("expected_count_x"),ey=ModelInt("expected_count_y");double xsx=ModelNumber("expected_step_x"),xsy=ModelNumber("expected_step_y");
        string[]? expectedSources=ModelIds("expected_source_feature_ids");
        if(expectedSources!=null&&expectedSources.Contains(feature,StringComparer.OrdinalIgnoreCase))throw Invalid(path,"The pattern cannot be its own source.");
        string[]? sources=ModelIds("source_feature_ids");
        // New sources without the original group are refused. Expected sources alone are allowed.
        if(sources!=null&&expectedSources==null)throw Invalid(path+".expected_source_feature_ids","Replacing sources requires the exact original source-feature group as a precondition.");
        if(sources!=null&&sources.Contains(feature,StringComparer.OrdinalIgnoreCase))throw Invalid(path,"The pattern cannot be its own source.");
        // replace_driver_formulas defaults to false and must be a JSON boolean when it is present.
        bool replace=false;if(item.TryGetProperty("replace_driver_formulas",out JsonElement r)){if(r.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid(path+".replace_driver_formulas","Use a boolean.");replace=r.GetBoolean();}
        return new(kind,handles,last,feature,null,null,null,countX,countY,stepX,stepY,ex,ey,xsx,xsy,sources,expectedSources,replace,dx.Item1,dy.Item1,dx.Item2,dy.Item2);
        string StrictId(string field)=>PatternId439(item,field,path);
        // Counts are positive native Int32 values.
        int ModelInt(string field)
        {
            JsonElement value=Required(item,field,path);
            if(value.ValueKind!=JsonValueKind.Number||!value.TryGetInt32(out int count)||count<1)throw Invalid(path+"."+field,"Use a positive native Int32 count.");
            return count;
        }
        // Steps are finite signed values; the native update judges their geometry.
        double ModelNumber(string field)=>Number(Required(item,field,path),path+"."+field,double.MinValue,double.MaxValue);
        // Absent gives null; present gives a nonempty group of distinct IDs.
        string[]? ModelIds(string field)
        {
            if(!item.TryGetProperty(field,out JsonElement values))return null;
            if(values.ValueKind!=JsonValueKind.Array||values.GetArrayLength()<1)throw Invalid(path+"."+field,"Use a nonempty group of native feature IDs.");
            var ids=new List<string>();
            foreach(JsonElement value in values.EnumerateArray())
            {
                if(value.ValueKind!=JsonValueKind.String||!Guid.TryParseExact(value.GetString(),"B",out Guid id)||id==Guid.Empty)throw Invalid(path+"."+field,"Use exact current native feature IDs.");
                string normalized=id.ToString("B").ToUpperInvariant();
                // IDs are normalized first, so two spellings of one GUID that differ only in case
                // are caught as duplicates.
                if(ids.Contains(normalized))throw Invalid(path+"."+field,"Use distinct native feature IDs.");
                ids.Add(normalized);
            }
            return [.. ids];
        }
        // Add mode: each direction is either a legacy Line handle or a native selector.
        (string? Handle,JsonElement? Direction) NullableDirectionLine(string axis)
        {
            string field="direction_"+axis;
            string? handle=item.TryGetProperty(field+"_handle",out _)?Validation.NormalizeHandle(Text(item,field+"_handle",path,16)):null;
            JsonElement? direction=item.TryGetProperty(field,out JsonElement selector)?PatternDirection439(selector,path+"."+field):null;
            // An axis must give exactly one of the two forms. Giving both fails, and so does
            // giving neither.
            if((handle==null)==(direction==null))throw Invalid(path,"Choose exactly one of "+field+" or "+field+"_handle.");
            return(handle,direction);
        }
        // Update mode: a replacement selector and its expected current ID come together.
        (JsonElement? Direction,string? ExpectedId) NullableDirection(string axis)
        {
            string field="direction_"+axis,expected="expected_"+field+"_id";
            JsonElement? direction=item.TryGetProperty(field,out JsonElement selector)?PatternDirection439(selector,path+"."+field):null;
            string? expectedId=item.TryGetProperty(expected,out _)?PatternId439(item,expected,path):null;
            // Both parts may be absent, which keeps the current direction.
            if((direction==null)!=(expectedId==null))throw Invalid(path,"Replacing "+field+" requires its "+expected+", and vice versa.");
            return(direction,expectedId);
        }
    }
}
