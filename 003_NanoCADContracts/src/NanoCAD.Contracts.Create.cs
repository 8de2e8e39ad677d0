/*
 * Validates a JSON create request for drawing entities and turns each entity object into a typed
 * spec record. On the first violation it throws an exception whose message starts with the JSON
 * path, such as "$.entities[2].radius". Parse checks the request envelope (identifiers, revision,
 * units, size budget) and passes the "entities" array to ParseEntities. ParseEntities reads each
 * element's "type", applies the scope flags allowDimensions, allowCurves and allowBlockMembers,
 * and dispatches to a parser for that kind. Every parser is built from the same helpers: Shape
 * (closed field set), Required, Text, Number and Point. The class has no mutable fields, so calls
 * do not depend on each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
namespace NanoCAD.Contracts;
public static class CreateValidation {
    /// <summary>
    /// Minimum is the per-axis coordinate resolution used by Coincident and the smallest size many
    /// fields accept. Maximum is the absolute coordinate and size bound. Points whose X and Y each
    /// differ by 5e-10 count as the same point.
    /// </summary>
    public const double Minimum=.000000001, Maximum=1000000000;
    // Minimum length of an angular defining segment and of the arc radius, in millimetres.
    const double AngularMinimumSeparation = .001;
    // Minimum ordinate coordinate and leader extension, in millimetres.
    const double OrdinateMinimumSpan = .001;
    // Bound on angular and ordinate definition coordinates, in millimetres.
    const double OrdinateDefinitionBound=1E6;
    /// <summary>
    /// Parses angular_3point, angular_2line and ordinate dimensions after the caller has read style
    /// and text. The text must keep its measurement token before any geometry is read. Ordinate
    /// returns early. Both angular kinds then share the checks on segment length, turn and arc
    /// point.
    /// </summary>
    static EntitySpec ParseAngularOrdinate(JsonElement item,string kind,string path,string style,string text,string layer){
        // Point already bounds coordinates to +/-1e9. This local wrapper narrows every dimension
        // definition point to +/-1e6 mm, so the derived lengths and the intersection stay in that
        // range.
        Point2 At(string name){
            var p=Point(item,name,path);
            if(System.Math.Abs(p.X)>OrdinateDefinitionBound||System.Math.Abs(p.Y)>OrdinateDefinitionBound) throw Invalid(path,"Dimension coordinates must be within +/-1000000 mm.","INVALID_GEOMETRY");
            return p;
        }
        if(!DimensionTextContent.PreservesMeasurement(text)) throw Invalid(path,"New dimension types require at most256 plain characters and one <> measurement token; no fields or formatting.");
        // For ordinate, the coordinate is measured along the chosen axis from origin, and the
        // leader runs perpendicular to it. With axis x, origin (0,0), defining point (10,5) and
        // leader end (10,20), the coordinate is 10 and the leader is 15. Both pass the 0.001 mm
        // minimum.
        if(kind=="ordinate"){
            Shape(item,path,"type","kind","layer","dimension_style","text_override","origin","defining_point",
                "leader_end_point","axis");
            var axis=Text(item,"axis",path,1);
            if(axis!="x"&&axis!="y") throw Invalid(path,"Ordinate axis must be x or y.");
            var origin=At("origin");
            var definePoint=At("defining_point");
            var leaderEnd=At("leader_end_point");
            double coordinate=axis=="x"?definePoint.X-origin.X:definePoint.Y-origin.Y;
            double leader=axis=="x"?leaderEnd.Y-definePoint.Y:leaderEnd.X-definePoint.X;
            if(System.Math.Abs(coordinate)<OrdinateMinimumSpan||
                System.Math.Abs(leader)<OrdinateMinimumSpan) throw Invalid(path,"Ordinate coordinate and perpendicular leader extension must be at least0.001 mm.","INVALID_GEOMETRY");
            return new OrdinateDimensionSpec(origin,definePoint,leaderEnd,axis=="x",style,text,layer);
        }
        // For angular_3point both rays start at the center, so first, third and intersection are
        // the same point. For angular_2line the two segments are independent, and the intersection
        // is computed below once the turn check has passed.
        Point2 first,second,third,fourth,intersection;
        if(kind=="angular_3point"){
            Shape(item,path,"type","kind","layer","dimension_style","text_override","center","xline1","xline2",
                "arc_point");
            intersection=At("center");
            first=third=intersection;
            second=At("xline1");fourth=At("xline2");
        }else{
            Shape(item,path,"type","kind","layer","dimension_style","text_override","xline1_start","xline1_end",
                "xline2_start","xline2_end","arc_point");
            first=At("xline1_start");second=At("xline1_end");
            third=At("xline2_start");fourth=At("xline2_end");
            intersection=new Point2(0,0);
        }
        // The direction vectors are end minus start for each segment. The lengths are checked
        // first so that a degenerate segment never reaches Turn or the intersection division.
        var firstDirection=AngularDimensionGeometry.Difference(second,first);
        var secondDirection=AngularDimensionGeometry.Difference(fourth,third);
        double firstLength=AngularDimensionGeometry.Length(first,second);
        double secondLength=AngularDimensionGeometry.Length(third,fourth);
        if(firstLength<AngularMinimumSeparation||secondLength<AngularMinimumSeparation)
            throw Invalid(path,"Angular defining segments must be at least0.001 mm.","INVALID_GEOMETRY");
        // The turn from the first direction to the second must lie strictly between 1e-5 and
        // pi-1e-5. This rejects parallel directions and sectors of pi or more. Because of this
        // check, the intersection denominator below is not zero for a sector that has passed.
        double turn=AngularDimensionGeometry.Turn(firstDirection,secondDirection);
        if(turn < .00001||
            turn > System.Math.PI-.00001)
            throw Invalid(path,"Order rays/line directions counterclockwise with an angle in1e-5..pi-1e-5; parallel and reflex sectors are unsupported.","INVALID_GEOMETRY");
        if(kind=="angular_2line"){
            var offset=AngularDimensionGeometry.Difference(third,first);
            // Solves first + t*d1 = third + s*d2 for t by 2D cross products: t =
            // cross(offset,d2)/cross(d1,d2). For first (0,0) with d1 (1,0), and third (5,-1) with
            // d2 (0,1): offset is (5,-1), the numerator is 5, the denominator is 1, and the
            // intersection is (5,0).
            double distance=(offset.X*secondDirection.Y-offset.Y*secondDirection.X)/
                (firstDirection.X*secondDirection.Y-firstDirection.Y*secondDirection.X);
            intersection=new Point2(first.X+distance*firstDirection.X,first.Y+distance*firstDirection.Y);
            // Nearly parallel lines can give a huge t. This check rejects an intersection that is
            // non-finite or outside +/-1e6 mm before it is used as the arc center.
            if(!double.IsFinite(intersection.X)||!double.IsFinite(intersection.Y)
                ||System.Math.Abs(intersection.X)>OrdinateDefinitionBound
                ||System.Math.Abs(intersection.Y)>OrdinateDefinitionBound)
                throw Invalid(path,"Line intersection exceeds the bounded dimension coordinates.","INVALID_GEOMETRY");
        }
        var arc=At("arc_point");
        // The arc radius is the distance from the vertex to arc_point. It must lie between 0.001
        // mm and 1e6 mm, and InSector must accept the point for the sector that starts on the
        // first direction and spans turn.
        var arcRadius=AngularDimensionGeometry.Length(intersection,arc);
        if(arcRadius<AngularMinimumSeparation||arcRadius>OrdinateDefinitionBound||
            !AngularDimensionGeometry.InSector(intersection,firstDirection,arc,turn))
            throw Invalid(path,"Arc point must be strictly inside the counterclockwise sector, at radius0.001..1000000 mm.","INVALID_GEOMETRY");
        return new AngularDimensionSpec(kind,first,second,third,fourth,arc,intersection,turn,style,text,layer);
    }

    /// <summary>
    /// Reads an array of at least minimum XY pairs, with each coordinate in +/-1e9. Error paths
    /// here name only the field and no element index. An element that is not a two-item array fails
    /// with "Expected XY point."
    /// </summary>
    static Point2[] Points(JsonElement item,string name,string path,int minimum){var values=Required(item,name,path);if(values.ValueKind!=JsonValueKind.Array||values.GetArrayLength()<minimum)throw Invalid(path,$"Expected at least {minimum} points.");return values.EnumerateArray().Select(v=>{if(v.ValueKind!=JsonValueKind.Array||v.GetArrayLength()!=2)throw Invalid(path,"Expected XY point.");return new Point2(Number(v[0],path,-1000000000,Maximum),Number(v[1],path,-1000000000,Maximum));}).ToArray();}
    /// <summary>
    /// Handles MLeader and Table, and both hatch forms. The associative hatch is chosen when
    /// boundary_handle or boundary_groups is present. Otherwise the branch is a literal polygon
    /// hatch with optional holes.
    /// </summary>
    static EntitySpec ParseAnnotation(JsonElement item,string type,string path,string layer){
        if(type=="MLeader"){
            Shape(item,path,"type","layer","vertices","text_position","text","text_height","text_style","mleader_style");
            var vertices=Points(item,"vertices",path,2);
            // Only consecutive leader vertices must differ, so a leader may end where it began.
            for(int i=1;i<vertices.Length;i++)if(Coincident(vertices[i-1],vertices[i]))throw Invalid(path,"Zero-length leader segment.","INVALID_GEOMETRY");
            // text_height must be at least 1e-6. text_style defaults to "Standard" when it is
            // absent, but mleader_style is required.
            return new MLeaderSpec(vertices,Point(item,"text_position",path),Text(item,"text",path,4096),Number(Required(item,"text_height",path),path,.000001,Maximum),Text(item,"text_style",path,255,"Standard"),Text(item,"mleader_style",path,255),layer);
        }
        if(type=="Table"){
            Shape(item,path,"type","layer","position","cells","row_height","column_width","table_style");
            // The table must be rectangular. The first row fixes the column count, because columns
            // starts at -1, and every later row must match it. Rows [["a","b"],["c"]] fail on the
            // second row.
            var rows=Required(item,"cells",path);if(rows.ValueKind!=JsonValueKind.Array||rows.GetArrayLength()<1)throw Invalid(path,"Expected a nonempty table row array.");
            int columns=-1;var values=new List<string[]>();
            // Each cell must be a JSON string of at most 4096 chars, with no control characters
            // and no "%<". An empty string is allowed here, unlike values read through Text.
            foreach(var row in rows.EnumerateArray()){if(row.ValueKind!=JsonValueKind.Array||row.GetArrayLength()<1||columns!=-1&&row.GetArrayLength()!=columns)throw Invalid(path,"Table rows must have the same nonzero column count.");columns=row.GetArrayLength();var cells=new List<string>();foreach(var cell in row.EnumerateArray()){if(cell.ValueKind!=JsonValueKind.String)throw Invalid(path,"Expected literal table text.");var value=cell.GetString();if(value.Length>4096||value.Any(char.IsControl)||value.Contains("%<"))throw Invalid(path,"Unsupported table text or field expression.");cells.Add(value);}values.Add(cells.ToArray());}
            return new TableSpec(Point(item,"position",path),values.ToArray(),Number(Required(item,"row_height",path),path,.000001,Maximum),Number(Required(item,"column_width",path),path,.000001,Maximum),Text(item,"table_style",path,255),layer);
        }
        if(item.TryGetProperty("boundary_handle",out var boundaryValue)||item.TryGetProperty("boundary_groups",out _)){
            Shape(item,path,"type","layer","boundary_handle","boundary_groups","pattern_name","pattern_angle","pattern_scale",
                "origin_ocs","hatch_style");
            // Both keys were already allowed by Shape, so this explicit check is what forbids
            // giving both at once.
            bool grouped=item.TryGetProperty("boundary_groups",out JsonElement groupedValue);
            if(grouped&&item.TryGetProperty("boundary_handle",out _))throw Invalid(path,"Use either boundary_handle or boundary_groups, not both.");
            // seen spans all groups, so a normalized handle may appear only once across the outer
            // loop and all hole loops. Duplicates are compared after NormalizeHandle.
            var groups=new List<string[]>();var seen=new HashSet<string>(StringComparer.Ordinal);
            if(grouped){
                // The first group is the outer loop and any later groups are holes. Each group
                // must be a nonempty array of handle strings.
                if(groupedValue.ValueKind!=JsonValueKind.Array||groupedValue.GetArrayLength()==0)throw Invalid(path+".boundary_groups","Expected a nonempty outer group followed by optional hole groups.");
                foreach(var item2 in groupedValue.EnumerateArray()){
                    if(item2.ValueKind!=JsonValueKind.Array||item2.GetArrayLength()==0)throw Invalid(path+".boundary_groups","Each loop requires a nonempty group of existing curve handles.");
                    var current=new List<string>();
                    foreach(var handle in item2.EnumerateArray()){
                        if(handle.ValueKind!=JsonValueKind.String)throw Invalid(path+".boundary_groups","Expected native hex handles.");
                        var value=Validation.NormalizeHandle(handle.GetString());
                        if(!seen.Add(value))throw Invalid(path,"A source can occur in only one requested loop.");
                        current.Add(value);
                    }
                    groups.Add(current.ToArray());
                }
            }else{
                if(boundaryValue.ValueKind!=JsonValueKind.String)throw Invalid(path,"Expected a source handle.");
                // The single-handle form becomes one group holding one handle. groups[0][0] below
                // is therefore always defined, whichever form was used.
                groups.Add(new[]{Validation.NormalizeHandle(boundaryValue.GetString())});
            }
            var patternName=Text(item,"pattern_name",path,255,"SOLID");
            // Rejects backslash, slash and colon, so the name cannot be a file path. The default
            // is "SOLID".
            if(patternName.IndexOfAny(new[]{'\\','/',':'})>=0)throw Invalid(path+".pattern_name","Use an installed native predefined pattern name, not a file path.");
            // Number allows 2*pi itself, so the next line enforces the half-open range [0, 2*pi).
            var patternAngle=item.TryGetProperty("pattern_angle",out JsonElement patternAngleValue)?Number(patternAngleValue,path+".pattern_angle",0,Math.Tau):0;
            if(patternAngle>=Math.Tau)throw Invalid(path+".pattern_angle","Angle must be below 2pi.");
            // Using double.Epsilon as the lower bound accepts any strictly positive scale up to
            // Maximum. An absent scale means 1.
            var patternScale=item.TryGetProperty("pattern_scale",out JsonElement patternScaleValue)?Number(patternScaleValue,path+".pattern_scale",double.Epsilon,Maximum):1;
            var origin=item.TryGetProperty("origin_ocs",out _)?Point(item,"origin_ocs",path):null;
            var style=Text(item,"hatch_style",path,16,"normal");if(style is not("normal"or"outer"or"ignore"))throw Invalid(path+".hatch_style","Use normal, outer or ignore.");
            // The first handle is passed separately as the primary source. The full group array is
            // passed only for the grouped form and is null otherwise.
            return new AssociativeHatchSpec(groups[0][0],layer,grouped?groups.ToArray():null,patternName,patternAngle,patternScale,origin,style);
        }
        // The literal hatch takes an explicit boundary of at least 3 vertices, which must form a
        // simple polygon with nonzero area.
        Shape(item,path,"type","layer","boundary","holes","pattern_name","pattern_angle","pattern_scale");
        var boundary=Points(item,"boundary",path,3);
        ValidateSimplePolygon(boundary,path);
        // Only SOLID and ANSI31 are allowed. For SOLID the angle must be exactly 0 and the scale
        // exactly 1, which are also the defaults when both are absent.
        var pattern=Text(item,"pattern_name",path,16,"SOLID");if(pattern is not("SOLID"or"ANSI31"))throw Invalid(path,"Only SOLID and bounded predefined ANSI31 are supported.");
        var angle=item.TryGetProperty("pattern_angle",out var a)?Number(a,path+".pattern_angle",0,Math.Tau):0;
        var scale=item.TryGetProperty("pattern_scale",out var s)?Number(s,path+".pattern_scale",.01,100):1;
        if(angle>=Math.Tau||(pattern=="SOLID"&&(angle!=0||scale!=1)))throw Invalid(path,"Angle must be below2pi; SOLID requires angle0 and scale1.");
        // An ANSI31 boundary's bounding box may be at most 100000 mm wide and 100000 mm high. For
        // example, X from -60000 to 60000 spans 120000 and is rejected.
        if(pattern=="ANSI31"&&(boundary.Max(p=>p.X)-boundary.Min(p=>p.X)>100000||boundary.Max(p=>p.Y)-boundary.Min(p=>p.Y)>100000))throw Invalid(path,"Patterned hatch envelope exceeds100000 mm.","INVALID_GEOMETRY");
        HatchHole[]? holes=null;
        if(item.TryGetProperty("holes",out var holesValue)){
            // A present holes array must be nonempty. Each hole is a polygon of at least 3
            // vertices or a circle with a radius of at least 1e-6. Checks of the holes against the
            // boundary are left to HatchRegionValidation.
            if(holesValue.ValueKind!=JsonValueKind.Array||holesValue.GetArrayLength()<1)throw Invalid(path,"Expected at least one hole.");
            holes=holesValue.EnumerateArray().Select(h=>{
                var kind=Text(h,"kind",path,16);
                if(kind=="polygon"){Shape(h,path,"kind","vertices");return new HatchHole(Points(h,"vertices",path,3),null,0);}
                if(kind=="circle"){Shape(h,path,"kind","center","radius");return new HatchHole(null,Point(h,"center",path),Number(Required(h,"radius",path),path,.000001,Maximum));}
                throw Invalid(path,"Hole kind must be polygon or circle.");
            }).ToArray();
            HatchRegionValidation.Validate(boundary, holes);
        }
        return new HatchSpec(boundary,layer,pattern,angle,scale,holes);
    }
    /// <summary>
    /// Rejects repeated consecutive vertices (including the closing edge), edges that cross or
    /// touch, and zero area. It tests every pair of non-adjacent edges, so the cost grows as n
    /// squared, and cancel is invoked inside both loops so that large inputs can be interrupted.
    /// </summary>
    static void ValidateSimplePolygon(Point2[] polygon,string path,Action? cancel=null){
        static double Cross(Point2 o,Point2 a,Point2 b)=>(a.X-o.X)*(b.Y-o.Y)-(a.Y-o.Y)*(b.X-o.X);
        // On is only a bounding-box test. It implies "on the segment" only when paired with a zero
        // cross product, as it is below.
        static bool On(Point2 a,Point2 b,Point2 p)=>p.X>=Math.Min(a.X,b.X)&&p.X<=Math.Max(a.X,b.X)&&p.Y>=Math.Min(a.Y,b.Y)&&p.Y<=Math.Max(a.Y,b.Y);
        double area=0;
        for(int i=0;i<polygon.Length;i++){
            cancel?.Invoke();
            Point2 a=polygon[i],b=polygon[(i+1)%polygon.Length];
            if(Coincident(a,b))throw Invalid(path,"Repeated polygon vertex.","INVALID_GEOMETRY");
            // Shoelace sum giving twice the signed area. For the square (0,0),(1,0),(1,1),(0,1)
            // the terms are 0, 1, 1 and 0, for a sum of 2.
            area+=a.X*b.Y-a.Y*b.X;
            for(int j=i+1;j<polygon.Length;j++){
                cancel?.Invoke();
                // Skips edge pairs that share a vertex: the next edge, and the wrap pair of the
                // first and last edges. These always touch at their shared endpoint.
                if(j==i+1||i==0&&j==polygon.Length-1)continue;
                Point2 c=polygon[j],d=polygon[(j+1)%polygon.Length];
                double d1=Cross(a,b,c),d2=Cross(a,b,d),d3=Cross(c,d,a),d4=Cross(c,d,b);
                // Catches a proper crossing, where both cross-product pairs have opposite signs,
                // and any endpoint lying on the other edge. In the bowtie (0,0),(1,1),(1,0),(0,1),
                // edge 0 and edge 2 cross properly.
                if(d1*d2<0&&d3*d4<0||d1==0&&On(a,b,c)||d2==0&&On(a,b,d)||d3==0&&On(c,d,a)||d4==0&&On(c,d,b))throw Invalid(path,"Self-intersecting polygon boundary.","INVALID_GEOMETRY");
            }
        }
        // Because area is twice the signed area, the threshold is effectively half of 1e-12. The
        // sign, and so the winding direction, is not restricted.
        if(Math.Abs(area)<.000000000001)throw Invalid(path,"Zero-area polygon boundary.","INVALID_GEOMETRY");
    }
    /// <summary>
    /// Every validation error goes through here. The message is the path, ": ", then the text. The
    /// default code is INVALID_ARGUMENT, and the path is also carried as detail data.
    /// </summary>
    static DomainException Invalid(string path,string message,string code="INVALID_ARGUMENT") => new(code,path+": "+message,false,new{path});
    /// <summary>
    /// Requires a JSON object whose property names are each in the allowed list and each appear
    /// only once, compared ordinally. It does not require the allowed fields to be present; callers
    /// use Required or the fallbacks for that.
    /// </summary>
    static void Shape(JsonElement value,string path,params string[] allowed){if(value.ValueKind!=JsonValueKind.Object)throw Invalid(path,"Expected object.");var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var p in value.EnumerateObject())if(!seen.Add(p.Name)||!allowed.Contains(p.Name,StringComparer.Ordinal))throw Invalid(path+"."+p.Name,"Unknown or duplicate field.");}
    /// <summary>
    /// The error path is the parent path plus the field name, for example "$.entities[0].radius".
    /// </summary>
    static JsonElement Required(JsonElement value,string name,string path)=>value.TryGetProperty(name,out var property)?property:throw Invalid(path+"."+name,"Required field is missing.");
    /// <summary>
    /// The fallback applies only when the property is absent. A present empty string still fails.
    /// The result must have 1..max UTF-16 chars and no control characters, and a string that
    /// GetString cannot decode is reported as invalid Unicode.
    /// </summary>
    static string Text(JsonElement value,string name,string path,int max=int.MaxValue,string? fallback=null){if(fallback!=null&&!value.TryGetProperty(name,out _))return fallback;var property=Required(value,name,path);if(property.ValueKind!=JsonValueKind.String)throw Invalid(path+"."+name,"Expected string.");string result;try{result=property.GetString()!;}catch(InvalidOperationException){throw Invalid(path+"."+name,"Invalid Unicode string.");}if(result.Length==0||result.Length>max||result.Any(char.IsControl))throw Invalid(path+"."+name,$"Expected 1–{max} characters without control characters.");return result;}
    /// <summary>
    /// The value must be a JSON number that converts to a finite double within [minimum, maximum],
    /// both ends inclusive. Failures use InputError with the bounds and code INVALID_GEOMETRY. A
    /// negative zero is returned as positive 0.
    /// </summary>
    static double Number(JsonElement value,string path,double minimum=-1000000000,double maximum=1000000000){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var result)||!double.IsFinite(result)||result<minimum||result>maximum)throw InputError.Create(path,"Expected a finite number in the supported range.",new{minimum,maximum},"INVALID_GEOMETRY");return result==0?0:result;}
    /// <summary>
    /// Reads a two-element array, and errors name the component, such as "$.entities[0].start[1]".
    /// Each coordinate is limited to +/-1e9.
    /// </summary>
    static Point2 Point(JsonElement value,string name,string path){var point=Required(value,name,path);path+= "."+name;if(point.ValueKind!=JsonValueKind.Array||point.GetArrayLength()!=2)throw Invalid(path,"Expected XY pair.","INVALID_GEOMETRY");return new(Number(point[0],path+"[0]",-1000000000,Maximum),Number(point[1],path+"[1]",-1000000000,Maximum));}
    /// <summary>
    /// An absent property yields fallback. A present property must be a JSON true or false.
    /// </summary>
    static bool Boolean(JsonElement value,string name,string path,bool fallback){if(!value.TryGetProperty(name,out var property))return fallback;if(property.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid(path+"."+name,"Expected boolean.");return property.GetBoolean();}
    /// <summary>
    /// Compares each axis separately against Minimum, not by Euclidean distance.
    /// </summary>
    static bool Coincident(Point2 a,Point2 b)=>Math.Abs(a.X-b.X)<Minimum&&Math.Abs(a.Y-b.Y)<Minimum;
    /// <summary>
    /// Validates the envelope before the entities. The field set is checked first, then the raw
    /// size, then the identifiers, revision and units. The entities parse with allowDimensions
    /// true, which opens every top-level type.
    /// </summary>
    public static CreateArguments Parse(JsonElement value){
        // Accepts at most 36 chars in the hyphenated "D" layout, and rejects the all-zero GUID.
        // The value is returned in the canonical "D" string form, which is lowercase.
        string Id(string name){if(!Guid.TryParseExact(Text(value,name,"$",36),"D",out var guid)||guid==Guid.Empty)throw Invalid("$."+name,"Expected nonempty UUID.");return guid.ToString("D");}
        Shape(value,"$","bridge_instance_id","document_id","expected_revision","operation_id","units","entities","target_space");
        // The budget is the UTF-8 byte count of the raw request text, capped at 260 KiB.
        if(System.Text.Encoding.UTF8.GetByteCount(value.GetRawText())>260*1024)throw Invalid("$","Create request exceeds the IPC budget.");
        var bridgeInstance=Id("bridge_instance_id");var document=Id("document_id");var operation=Id("operation_id");
        // Only ASCII digits are allowed, at most 20 of them, and the value must fit in a ulong. It
        // is re-serialized below, so "007" becomes "7".
        var revision=Text(value,"expected_revision","$",20);if(revision.Any(c=>c<'0'||c>'9')||!ulong.TryParse(revision,NumberStyles.None,CultureInfo.InvariantCulture,out var parsedRevision))throw Invalid("$.expected_revision","Expected decimal uint64 string.");
        // Only the exact string "Millimeters" is accepted, with its own UNSUPPORTED_UNITS code.
        var units=Text(value,"units","$",32);if(units!="Millimeters")throw InputError.Create("$.units","Expected Millimeters.",new[]{"Millimeters"},"UNSUPPORTED_UNITS");
        // The target space is parsed from the whole request, and WriteSpace.Check then validates
        // it against the assembled result.
        var result=new CreateArguments(bridgeInstance,document,parsedRevision.ToString(CultureInfo.InvariantCulture),operation,units,ParseEntities(Required(value,"entities","$"),"$.entities",true)){TargetSpace=WriteSpace.Parse(value)};
        WriteSpace.Check(result);
        return result;
    }
    /// <summary>
    /// Parses a nonempty entity array for a scope. allowDimensions opens the top-level types;
    /// allowCurves adds Spline and Ellipse; allowBlockMembers adds BlockReference, MText and Hatch.
    /// Region, Helix, literal Line, Circle, Arc, Polyline and Text are accepted in every scope.
    /// </summary>
    public static EntitySpec[] ParseEntities(JsonElement entities,string collectionPath="$.entities",bool allowDimensions=false,bool allowCurves=false,bool allowBlockMembers=false){
        if(entities.ValueKind!=JsonValueKind.Array||entities.GetArrayLength()<1)throw Invalid(collectionPath,"Expected a nonempty entity list.");
        // The serialized size cap is applied to the array. A JsonException raised while doing so
        // is reported as malformed Unicode.
        try{SerializedCapacity357.Check(entities,260*1024);}catch(JsonException){throw Invalid(collectionPath,"Malformed Unicode in entity JSON.");}
        int index=0;var result=new List<EntitySpec>();
        foreach(var element in entities.EnumerateArray()){
            // The element is copied because the workplane branch replaces item with a version that
            // has no frame, and the per-type parsers then see that version.
            var item=element;
            string path=$"{collectionPath}[{index++}]";
            // Size reads a required strictly positive dimension from Minimum to Maximum. Only
            // Text's "height" uses it here.
            double Size(string name)=>Number(Required(item,name,path),path+"."+name,Minimum,Maximum);
            if(item.ValueKind!=JsonValueKind.Object)throw Invalid(path,"Expected object.");
            var type=Text(item,"type",path);
            // Each entity's layer defaults to "0" when absent.
            var layer=Text(item,"layer",path,255,"0");
            SketchPlaneSpec? frame=null;
            // A workplane is refused for snapped Line or Point endpoints and for the native_curve
            // and fit_points_3d constructions, because those resolve in WCS. It is allowed only
            // with allowDimensions and for the listed types. The parsed frame is attached to the
            // result after the switch.
            if(item.TryGetProperty("workplane",out var workplane)){
                bool startSnapped=type=="Line"&&item.TryGetProperty("start_snap",out _);
                bool endSnapped=type=="Line"&&item.TryGetProperty("end_snap",out _);
                bool positionSnapped=type=="Point"&&item.TryGetProperty("position_snap",out _);
                if(positionSnapped) throw Invalid(path+".workplane","position_snap resolves directly in WCS; omit workplane.");
                if(startSnapped||endSnapped) throw Invalid(path+".workplane","Snapped Line endpoints resolve directly in WCS. Omit workplane.");
                bool hasConstruction=item.TryGetProperty("construction",out var construction)&&construction.ValueKind==JsonValueKind.String;
                if(hasConstruction)
                    hasConstruction=construction.GetString() is "native_curve" or "fit_points_3d";
                if(hasConstruction)throw Invalid(path,"This construction uses actual WCS geometry; workplane is not accepted.");
                if(!allowDimensions || type is not("Line" or "Circle" or "Spline" or "Arc" or "Ellipse" or "Wipeout"
                    or "Polyline" or "Point"))
                    throw Invalid(path,"workplane is supported only for top-level Line/Circle/Arc/Ellipse/Spline/Polyline/Point/Wipeout creation.");
                frame=DrawingWorkplane.Parse(workplane);
                item=DrawingWorkplane.WithoutFrame(item);
            }
            // Cases are tried in order. A block-content MLeader is matched before the generic
            // MLeader case, and a Line with snap fields before the plain Line. A type whose guard
            // fails falls to default and is rejected for the scope.
            switch(type){
            case "MLeader" when allowDimensions && item.TryGetProperty("content_type",out var contentType)
                && contentType.ValueKind==JsonValueKind.String && contentType.GetString()=="block":
                result.Add(MLeaderInstanceValidation442.ParseCreate(item,path,layer));break;
            case "Wipeout" when allowDimensions: result.Add(WipeoutValidation431.ParseCreate(item,path,layer));break;
            case "Point" when allowDimensions: result.Add(ParsePoint408(item,path,layer));break;
            case "Xline" or "Ray" when allowDimensions:result.Add(ConstructionCurves443.Parse(item,path,layer));break;
            case "Polyline3d" when allowDimensions:result.Add(ParsePolyline3d441(item,path,layer));break;
            // Construction-based routing needs allowDimensions. native_curve, fit_points_3d and
            // closed_fit_points each have a parser, and any other construction value goes to the
            // fit spline parser, which then rejects it. Without construction, or under allowCurves
            // alone, the control-point parser is used; its Shape rejects a construction field.
            case "Spline" when allowDimensions||allowCurves:
                result.Add(item.TryGetProperty("construction",out var construction) && allowDimensions
                    ? construction.ValueKind==JsonValueKind.String
                        ? construction.GetString() switch{
                            "native_curve"=>ParseCurveSpline408(item,path,layer),
                            "fit_points_3d"=>ParseSpatialFitSpline441(item,path,layer),
                            "closed_fit_points"=>ParsePeriodicFitSpline441(item,path,layer),
                            _=>ParseFitSpline408(item,path,layer)
                        }
                        : ParseFitSpline408(item,path,layer)
                    : ParseSpline(item,path,layer));
                break;
            case "Ellipse" when allowDimensions||allowCurves:result.Add(ParseEllipse(item,path,layer));break;
            case "MText" when allowDimensions||allowBlockMembers:{var mtext=ParseMText(item,path,layer);result.Add(mtext);break;}
            case "Solid3d" when allowDimensions:result.Add(ParseSolid(item,path,layer));break;
            case "BlockReference" when allowBlockMembers:result.Add(BlockTemplateValidation391.ParseReference(item,path,layer));break;
            case "Hatch" when allowDimensions||allowBlockMembers:result.Add(ParseAnnotation(item,type,path,layer));break;
            case "MLeader" or "Table" when allowDimensions:result.Add(ParseAnnotation(item,type,path,layer));break;
            case "Tolerance" when allowDimensions:result.Add(ParseTolerance356(item,path,layer));break;
            case "Dimension" when allowDimensions:result.Add(ParseDimension(item,path,layer));break;
            case "Region":result.Add(ParseRegion(item,path,layer));break;
            case "Helix":result.Add(ParseHelix(item,path,layer));break;
            case "Line" when allowDimensions && (item.TryGetProperty("start_snap",out _)||item.TryGetProperty("end_snap",out _)):
                result.Add(ParseSnappedLine(item,path,layer));break;
            case "Line":
                // A plain Line takes only literal start and end points. A Line with start_snap or
                // end_snap reaches this case only outside the top-level scope, where Shape rejects
                // those fields.
                Shape(item,path,"type","layer","start","end");
                var start=Point(item,"start",path);var end=Point(item,"end",path);
                if(Coincident(start,end))throw Invalid(path,"Line endpoints must differ.","INVALID_GEOMETRY");
                result.Add(new LineSpec(start,end,layer));break;
            case "Circle": result.Add(ParsePlanarCircle(item,path,layer,allowDimensions));break;
            case "Arc": result.Add(ParsePlanarArc(item,path,layer,allowDimensions));break;
            case "Polyline":
                // A Polyline with a construction field is the sampled smooth form, which is
                // allowed only at top level. Otherwise vertices are parsed, with point snaps
                // allowed only when allowDimensions is set.
                if(item.TryGetProperty("construction",out _)){
                    if(!allowDimensions)throw Invalid(path,"Sampled smooth construction is a top-level Polyline branch; inline block members use explicit vertices.");
                    result.Add(ParseSmoothPolyline409(item,path,layer));break;
                }
                result.Add(ParsePlanarPolyline(item,path,layer,allowDimensions));break;
            case "Text":
                Shape(item,path,"type","layer","text","position","height","text_style","format");
                // Field expressions ("%<") are rejected in plain Text. An optional format object
                // is validated separately and stored on the spec.
                string text=Text(item,"text",path,4096);if(text.Contains("%<",StringComparison.Ordinal))throw Invalid(path+".text","Field expressions are outside plain Text creation.");
                result.Add(new TextSpec(text,Point(item,"position",path),Size("height"),Text(item,"text_style",path,255,"Standard"),layer){Format442=item.TryGetProperty("format",out var textFormat)?TextFormatValidation442.Create(textFormat,path+".format"):null});break;
            default:throw Invalid(path+".type","Unsupported entity type for this creation scope.");
            }
            // The workplane frame is applied to the spec that was just appended, using a
            // with-expression on the last element.
            if(frame!=null)result[^1]=result[^1] with{Workplane=frame};
        }
        // A model extrusion, loft or sweep must be the only entity in its request. Such a spec
        // next to any other entity rejects the whole list.
        if(result.Any(spec=>spec is ModelExtrusionSpec or ModelLoftSpec or ModelSweepSpec)&&result.Count!=1)throw Invalid(collectionPath,"A native model extrusion must be the only entity in its request; do not mix native history creation and detached geometry.");
        return result.ToArray();
    }
    /// <summary>
    /// Reads the native_curve construction. The source handle must be 1..16 hexadecimal digits and
    /// is normalized before it is stored.
    /// </summary>
    internal static CurveSplineSpec408 ParseCurveSpline408(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","construction","source_handle");
        if(Text(item,"construction",path,16)!="native_curve")throw Invalid(path+".construction","Expected native_curve construction.");
        string text=Text(item,"source_handle",path,16);
        if(text.Any(c=>!Uri.IsHexDigit(c)))throw Invalid(path+".source_handle","Expected a native hexadecimal Arc/Ellipse handle.");
        return new CurveSplineSpec408(Validation.NormalizeHandle(text),layer);
    }
    /// <summary>
    /// Projected kinds are handled first. Next, snap-capable kinds with any snap field go to the
    /// snap parser. Then come the angular, ordinate and extended kinds, and last the literal
    /// aligned, rotated, radial and diametric kinds.
    /// </summary>
    static EntitySpec ParseDimension(JsonElement item,string path,string layer){
        var kind=Text(item,"kind",path,24);
        if(kind is "projected_aligned" or "projected_diametric" or "projected_radial" or "projected_arc_length" or
            "projected_angular"){
            // Two alternate forms use two integers instead of one index: circle_center_markers for
            // projected_aligned and line_indices for projected_angular. Each pair must be two
            // distinct non-negative Int32 values.
            if(kind=="projected_aligned" && item.TryGetProperty("circle_center_markers",out var centerMarkers)){
                Shape(item,path,"type","kind","layer","view_handle","circle_center_markers","dimline_point");
                if(centerMarkers.ValueKind!=JsonValueKind.Array||centerMarkers.GetArrayLength()!=2 ||
                    centerMarkers[0].ValueKind!=JsonValueKind.Number||!centerMarkers[0].TryGetInt32(out int firstCenter)||firstCenter<0 ||
                    centerMarkers[1].ValueKind!=JsonValueKind.Number||!centerMarkers[1].TryGetInt32(out int secondCenter)||secondCenter<0 || firstCenter==secondCenter)
                    throw Invalid(path+".circle_center_markers","Select two distinct current full-circle GS markers on this view.");
                return new ProjectedCircleCentersSpec(Validation.NormalizeHandle(Text(item,"view_handle",path,16)),firstCenter,secondCenter,Point(item,"dimline_point",path),layer);
            }
            if(kind=="projected_angular" && item.TryGetProperty("line_indices",out var indices)){
                Shape(item,path,"type","kind","layer","view_handle","line_indices","dimline_point");
                if(indices.ValueKind!=JsonValueKind.Array||indices.GetArrayLength()!=2||
                    indices[0].ValueKind!=JsonValueKind.Number||!indices[0].TryGetInt32(out int first)||first<0||
                    indices[1].ValueKind!=JsonValueKind.Number||!indices[1].TryGetInt32(out int second)||second<0||first==second)
                    throw Invalid(path+".line_indices","Select two distinct nonnegative current view line indices.");
                return new ProjectedCornerDimensionSpec(Validation.NormalizeHandle(Text(item,"view_handle",path,16)),first,second,Point(item,"dimline_point",path),layer);
            }
            // projected_aligned uses line_index, and every other projected kind uses arc_index.
            // The view handle is at most 16 chars and is normalized.
            var indexName=kind=="projected_aligned"?"line_index":"arc_index";
            Shape(item,path,"type","kind","layer","view_handle",indexName,"dimline_point");
            var view=Validation.NormalizeHandle(Text(item,"view_handle",path,16));
            var index=Required(item,indexName,path);if(index.ValueKind!=JsonValueKind.Number||!index.TryGetInt32(out int value)||value<0)throw Invalid(path+"."+indexName,"Use the nonnegative current projection geometry index.");
            Point2 clickedWcs=Point(item,"dimline_point",path);
            return kind switch{"projected_aligned"=>new ProjectedAlignedDimensionSpec(view,value,clickedWcs,layer),
                "projected_diametric"=>new ProjectedDiametricDimensionSpec(view,value,clickedWcs,layer),
                "projected_radial"=>new ProjectedRadialDimensionSpec(view,value,clickedWcs,layer),
                "projected_arc_length"=>new ProjectedArcLengthDimensionSpec(view,value,clickedWcs,layer),
                _=>new ProjectedAngularDimensionSpec(view,value,clickedWcs,layer)};
        }
        // A snap-capable kind with any snap field goes entirely to the snap parser, which reads
        // dimension_style itself; both routes require it.
        if(DimensionCreateSnaps.Supports(kind)&&DimensionCreateSnaps.HasSnap(item))
            return ParseSnappedDimension(item,kind,path,layer);
        // dimension_style has no fallback and is required. text_override defaults to "<>", the
        // bare measurement token.
        var style=Text(item,"dimension_style",path,255);
        var text_override=Text(item,"text_override",path,4096,"<>");
        if(kind is "angular_3point" or "angular_2line" or "ordinate")
            return ParseAngularOrdinate(item,kind,path,style,text_override,layer);
        if(kind is "arc_length" or "jogged_radial")
            return ParseExtendedDimension356(item,kind,path,style,text_override,layer);
        Point2 def1,def2;
        Point2? dimline=null;
        double rotation=0,leader=0;
        // aligned and rotated take two extension-line points and a dimension line point. Only
        // rotated reads rotation, so for aligned it stays 0.
        if(kind=="aligned"||kind=="rotated"){
            Shape(item,path,kind=="aligned"
                ? new[]{"type","kind","layer","dimension_style","text_override","xline1","xline2","dimline_point","associations"}
                : new[]{"type","kind","layer","dimension_style","text_override","xline1","xline2","dimline_point","rotation","associations"});
            def1=Point(item,"xline1",path);def2=Point(item,"xline2",path);dimline=Point(item,"dimline_point",path);
            if(kind=="rotated") rotation=Number(Required(item,"rotation",path),path+".rotation",0,Math.Tau);
            if(rotation>=Math.Tau)throw Invalid(path,"Rotation must be less than 2*pi.","INVALID_GEOMETRY");
            // A rotated dimension must have a nonzero projection of def2-def1 onto the rotation
            // direction. For def1 (0,0), def2 (0,5) and rotation 0, the projection is 0 and the
            // dimension is rejected.
            if(kind=="rotated"&&Math.Abs(((def2.X-def1.X)*Math.Cos(rotation)+(def2.Y-def1.Y)*Math.Sin(rotation)))<Minimum)throw Invalid(path,"Rotated dimension has zero projected length.","INVALID_GEOMETRY");
        }else if(kind=="radial"||kind=="diametric"){
            Shape(item,path,kind=="radial"
                ? new[]{"type","kind","layer","dimension_style","text_override","center","chord_point","leader_length","associations"}
                : new[]{"type","kind","layer","dimension_style","text_override","chord_point","far_chord_point","leader_length","associations"});
            // radial uses center and chord_point, and diametric uses chord_point and
            // far_chord_point. leader_length is optional and defaults to 0.
            def1=Point(item,kind=="radial"?"center":"chord_point",path);def2=Point(item,kind=="radial"?"chord_point":"far_chord_point",path);
            if(item.TryGetProperty("leader_length",out var value))leader=Number(value,path+".leader_length",0,Maximum);
        }else throw Invalid(path,"Dimension kind must be aligned, rotated, radial, diametric, angular_3point, angular_2line or ordinate.");
        // The check applies to the literal aligned, rotated, radial and diametric kinds.
        // Associations are parsed only when present and are otherwise null.
        if(Coincident(def1,def2))throw Invalid(path,"Dimension defining points must be distinct.","INVALID_GEOMETRY");
        return new DimensionSpec(kind,def1,def2,dimline,rotation,leader,style,text_override,layer,
            item.TryGetProperty("associations",out var dimensionAssociations)?DimensionAssociationValidation385.ParseBindings(dimensionAssociations,path+".associations"):null);
    }

    /// <summary>
    /// Parses an already resolved dimension body through the regular create validation.
    /// </summary>
    internal static EntitySpec ParseResolvedDimension(JsonElement item,string path,string layer)=>
        ParseDimension(item,path,layer);

    /// <summary>
    /// Parses a dimension whose defining points are given literally or as native
    /// curve snaps, through the <c>point</c>/<c>point_snap</c> alternative pair.
    /// </summary>
    static SnappedDimensionSpec ParseSnappedDimension(
        JsonElement item,string kind,string path,string layer){
        // Builds the allowed field list from the kind's point roles. Each role allows both a
        // literal field and its "_snap" alternative. Kind-specific extras are added before Shape
        // runs.
        var roles=DimensionCreateSnaps.Roles(kind);
        var fields=new List<string>{
            "type","kind","layer","dimension_style","text_override"
        };
        foreach(var role in roles){
            var field=DimensionCreateSnaps.Field(role);
            fields.Add(field);
            fields.Add(field+"_snap");
        }
        if(kind=="rotated")fields.Add("rotation");
        if(kind is "radial" or "diametric")fields.Add("leader_length");
        if(kind is "aligned" or "rotated" or "radial" or "diametric")
            fields.Add("associations");
        if(kind=="ordinate")fields.Add("axis");
        if(kind=="jogged_radial")fields.Add("jog_angle");
        Shape(item,path,fields.ToArray());
        // A null fallback makes dimension_style required on this route too.
        var style=Text(item,"dimension_style",path,255,null);
        var text=Text(item,"text_override",path,4096,"<>");
        // The "is ... or ..." pattern binds tighter than &&, so the token rule applies only to the
        // five newer kinds. Aligned, rotated, radial and diametric may replace the measurement
        // text.
        if(kind is "angular_3point" or "angular_2line" or "ordinate" or
            "arc_length" or "jogged_radial"
            &&!DimensionTextContent.PreservesMeasurement(text))
            throw Invalid(path+".text_override","Retain one <> measurement token with ordinary literal affixes.");
        // Each role's point is read through PlanarPointInput, which accepts the literal or the
        // snap form. The result keeps the role order.
        var points=roles.Select(role=>new DimensionCreatePoint(role,
            PlanarPointInput.Parse(item,DimensionCreateSnaps.Field(role),path))).ToArray();
        double rotation=0,leader=0,jogAngle=0;
        string? axis=null;
        if(kind=="rotated"){
            rotation=Number(Required(item,"rotation",path),path+".rotation",0,Math.Tau);
            if(rotation>=Math.Tau)throw Invalid(path+".rotation","Rotation must be less than 2*pi.","INVALID_GEOMETRY");
        }
        if((kind is "radial" or "diametric")
            && item.TryGetProperty("leader_length",out var leaderProperty))
            leader=Number(leaderProperty,path+".leader_length",0,Maximum);
        if(kind=="ordinate"){
            axis=Text(item,"axis",path,1);
            if(axis is not("x" or"y"))throw Invalid(path+".axis","Ordinate axis must be x or y.");
        }
        if(kind=="jogged_radial"){
            // Number allows 0 and pi, so the next line makes the jog angle strictly exclusive at
            // both ends.
            jogAngle=Number(Required(item,"jog_angle",path),path+".jog_angle",0,Math.PI);
            if(jogAngle<=0||jogAngle>=Math.PI)throw Invalid(path+".jog_angle","Jog angle must be strictly between 0 and pi.");
        }
        var associations=item.TryGetProperty("associations",out var bindingValue)
            ?DimensionAssociationValidation385.ParseBindings(bindingValue,path+".associations")
            :null;
        // The source path is stored on the spec so that later resolution can report errors under
        // this entity's path.
        return new SnappedDimensionSpec(kind,points,rotation,leader,axis,jogAngle,style,text,layer,
            associations) with{SourcePath=path};
    }
    /// <summary>
    /// The source handle is at most 16 chars and normalized. The direction may have any length
    /// above Minimum. Radius and depth are each between 0.001 and 1e6 mm.
    /// </summary>
    static EntitySpec ParseDrilledSolidCopy(JsonElement item,string path,string layer){
        Shape(item,path,"type","kind","layer","source_handle","start","direction","radius","depth");
        string source=Validation.NormalizeHandle(Text(item,"source_handle",path,16));
        var start=TripleValue(item,"start",path);
        var direction=TripleValue(item,"direction",path);
        if(Math.Sqrt(direction.X*direction.X+direction.Y*direction.Y+direction.Z*direction.Z)<Minimum)
            throw Invalid(path+".direction","Drill direction must be nonzero.","INVALID_GEOMETRY");
        var radius=Number(Required(item,"radius",path),path+".radius",.001,1000000);
        var depth=Number(Required(item,"depth",path),path+".depth",.001,1000000);
        return new DrilledSolidCopySpec(source,start,direction,radius,depth,layer);
    }

    /// <summary>
    /// The ratio must be 0.01..1. The start must lie in [0, 2*pi), and the sweep must be at least
    /// 1e-6 and at most 2*pi.
    /// </summary>
    internal static EllipseSpec ParseEllipse(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","center","major_axis","radius_ratio","start_parameter",
            "sweep_parameter");
        var center=Point(item,"center",path);
        var major=Point(item,"major_axis",path);
        double ratio=Number(Required(item,"radius_ratio",path),path+".radius_ratio",.01,1);
        double start=Number(Required(item,"start_parameter",path),path+".start_parameter",0,Math.Tau);
        double sweep=Number(Required(item,"sweep_parameter",path),path+".sweep_parameter",.000001,Math.Tau);
        var majorLength=Math.Sqrt(major.X*major.X+major.Y*major.Y);
        // The half-extents of the full ellipse along X and Y are sqrt(mx^2 + (ratio*my)^2) and
        // sqrt(my^2 + (ratio*mx)^2). For major (3,4) and ratio 0.5, the major length is 5, the
        // minor radius is 2.5, and the extents are about 3.606 and 4.272.
        var majorExtentX=Math.Sqrt(major.X*major.X+major.Y*major.Y*ratio*ratio);
        var majorExtentY=Math.Sqrt(major.Y*major.Y+major.X*major.X*ratio*ratio);
        if(majorLength<.001||majorLength>1000000||majorLength*ratio<.001||
            Math.Abs(center.X)+majorExtentX>Maximum||Math.Abs(center.Y)+majorExtentY>Maximum)
            throw Invalid(path,"Ellipse major radius must be0.001..1e6, minor radius>=0.001, and the full ellipse must stay inside coordinate bounds.","INVALID_GEOMETRY");
        // A full sweep of exactly 2*pi needs start 0. A partial sweep must stay at least 1e-6
        // below 2*pi, so a sweep of 2*pi-3e-7 is rejected.
        if(start>=Math.Tau||sweep==Math.Tau&&start!=0||sweep!=Math.Tau&&Math.Tau-sweep<.000001)throw Invalid(path,"Start parameter must be below2pi; full ellipse requires start0, partial sweep must stay at least1e-6 below2pi.","INVALID_GEOMETRY");
        return new EllipseSpec(center,major,ratio,start,sweep,layer);
    }

    /// <summary>
    /// arc_length and jogged_radial both require the measurement token. The geometric checks are
    /// delegated to ExtendedAnnotationValidation356, and errors from Number on jog_angle are
    /// reported at the entity path.
    /// </summary>
    static EntitySpec ParseExtendedDimension356(JsonElement item,string kind,string path,
        string style,string text,string layer){
        if(!DimensionTextContent.PreservesMeasurement(text))
                throw Invalid(path,"Retain one <> measurement marker with ordinary literal affixes; no fields/formatting.");
        if(kind=="arc_length"){
            Shape(item,path,"type","kind","layer","dimension_style","text_override","center","xline1","xline2","arc_point");
            var center=Point(item,"center",path);var definition1=Point(item,"xline1",path);
            var definition2=Point(item,"xline2",path);var arc=Point(item,"arc_point",path);
            ExtendedAnnotationValidation356.ArcGeometry(center,definition1,definition2,arc,path);
            return new ArcLengthDimensionSpec356(center,definition1,definition2,arc,style,text,layer);
        }
        Shape(item,path,"type","kind","layer","dimension_style","text_override","center","chord_point",
            "override_center","jog_point","jog_angle");
        var radiusCenter=Point(item,"center",path);var chord=Point(item,"chord_point",path);
        var overrideCenter=Point(item,"override_center",path);var jog=Point(item,"jog_point",path);
        var jogAngle=Number(Required(item,"jog_angle",path),path,0,Math.PI);
        ExtendedAnnotationValidation356.JogGeometry(radiusCenter,chord,overrideCenter,jog,jogAngle,path);
        return new JoggedRadiusDimensionSpec356(radiusCenter,chord,overrideCenter,jog,jogAngle,
            style,text,layer);
    }
    /// <summary>
    /// rotation is optional and defaults to 0, within +/-1e9. The tolerance codes are validated by
    /// ExtendedAnnotationValidation356.
    /// </summary>
    static EntitySpec ParseTolerance356(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","codes","position","rotation","dimension_style");
        var rotation=item.TryGetProperty("rotation",out var rotationValue)
            ?Number(rotationValue,path+".rotation")
            :0;
        return new ToleranceSpec356(ExtendedAnnotationValidation356.Codes(Required(item,"codes",path),path+".codes"),Point(item,"position",path),rotation,Text(item,"dimension_style",path,255),layer);
    }
    /// <summary>
    /// Reads an open fitted spline with at least two local XY points. Consecutive points must
    /// differ, and so must the first and last, compared with Point2 equality rather than the
    /// Coincident tolerance.
    /// </summary>
    internal static FitSplineSpec408 ParseFitSpline408(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","construction","fit_points","fit_tolerance","start_tangent","end_tangent");
        if(Text(item,"construction",path,16)!="fit_points")throw Invalid(path+".construction","Expected fit_points construction.");
        var points=Required(item,"fit_points",path);
        if(points.ValueKind!=JsonValueKind.Array||points.GetArrayLength()<2)throw Invalid(path+".fit_points","An open fitted curve requires at least two ordered local XY fit points.","INVALID_GEOMETRY");
        var fit=new Point2[points.GetArrayLength()];
        for(int i=0;i<fit.Length;i++){
            var value=points[i];var local=path+$".fit_points[{i}]";
            if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=2)throw Invalid(local,"Expected local XY pair.","INVALID_GEOMETRY");
            fit[i]=new(Number(value[0],local+"[0]",-1000000000,Maximum),Number(value[1],local+"[1]",-1000000000,Maximum));
            if(i>0&&fit[i]==fit[i-1])throw Invalid(local,"Consecutive fit points must differ.","INVALID_GEOMETRY");
        }
        if(fit[0]==fit[^1])throw Invalid(path+".fit_points","This construction creates an open native cubic Spline; first and last fit points must differ.","INVALID_GEOMETRY");
        // The fit tolerance may be 0. Endpoint tangents come in a pair or not at all.
        double tolerance=Number(Required(item,"fit_tolerance",path),path+".fit_tolerance",0,Maximum);
        bool hasStart=item.TryGetProperty("start_tangent",out _),hasEnd=item.TryGetProperty("end_tangent",out _);
        if(hasStart!=hasEnd)throw Invalid(path,"Supply both endpoint tangents or omit both for native automatic tangents.","INVALID_ARGUMENT");
        Point2? startT=null,endT=null;
        if(hasStart){startT=Point(item,"start_tangent",path);endT=Point(item,"end_tangent",path);
            // Each tangent needs some component with a magnitude of at least 1e-9. (1e-10, 0) is
            // rejected and (0, 1e-9) is accepted.
            foreach(var (name,value) in new[]{("start_tangent",startT),("end_tangent",endT)})
                if(Math.Max(Math.Abs(value.X),Math.Abs(value.Y))<Minimum)throw Invalid(path+"."+name,"Endpoint tangent must be a nonzero local vector with a component of at least 1e-9.","INVALID_GEOMETRY");
        }
        return new FitSplineSpec408(fit,tolerance,startT,endT,layer);
    }
    /// <summary>
    /// Reads a handle of 1..16 chars and normalizes it.
    /// </summary>
    static string CurveHandle(JsonElement o,string n,string p)=>Validation.NormalizeHandle(
        Text(o,n,p,16));
    /// <summary>
    /// The sweep form takes one profile and one path handle with explicit alignment options. The
    /// loft form takes at least two distinct section handles and either guides or a path, never
    /// both.
    /// </summary>
    static EntitySpec ParseCurveSolid(JsonElement item,string path,string layer,string kind){
        if(kind=="sweep"){
            Shape(item,path,"type","kind","layer","profile_handle","path_handle","base_point","align","bank",
                "twist_angle","scale_factor");
            var profile=CurveHandle(item,"profile_handle",path);var pathHandle=CurveHandle(item,"path_handle",path);
            var basePoint=TripleValue(item,"base_point",path);
            // align and bank use the local Boolean declared below. Unlike the class helper, it has
            // no fallback and requires the field.
            var align=Boolean("align");var bank=Boolean("bank");
            double twist=Number(Required(item,"twist_angle",path),path,-1000000000,Maximum);
            double scale=Number(Required(item,"scale_factor",path),path,Minimum,Maximum);
            return new CurveSolidSpec(kind,new[]{profile},pathHandle,Array.Empty<string>(),basePoint,align,bank,twist,scale,false,layer);
        }
        Shape(item,path,"type","kind","layer","section_handles","guide_handles","path_handle","interpolation","closed","normal_option");
        string interp=Text(item,"interpolation",path,16);if(interp is not("smooth"or"ruled"))throw Invalid(path,"Expected smooth or ruled.");
        // Reads a required array of at least min handle strings and normalizes them. It rejects
        // duplicates after normalization, and its errors name only the entity path.
        string[] strings(string name,int min){var v=Required(item,name,path);if(v.ValueKind!=JsonValueKind.Array||v.GetArrayLength()<min)throw Invalid(path,"Insufficient profile/guide handles.");var result=v.EnumerateArray().Select(h=>h.ValueKind==JsonValueKind.String?Validation.NormalizeHandle(
            h.GetString()):throw Invalid(path,"Expected handle string.")).ToArray();if(result.Distinct().Count()!=result.Length)throw Invalid(path,"Duplicate source handles.");return result;}
        bool Boolean(string n){var v=Required(item,n,path);if(v.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid(path,"Expected boolean.");return v.GetBoolean();}
        var sections=strings("section_handles",2);var guides=strings("guide_handles",0);
        // A JSON null path_handle is treated as absent.
        string? directPath=item.TryGetProperty("path_handle",out var pathValue)&&pathValue.ValueKind!=JsonValueKind.Null?CurveHandle(item,"path_handle",path):null;
        if(directPath!=null&&guides.Length!=0)throw Invalid(path,"Choose either guides or a path for the native loft.");
        bool? closed=null;if(item.TryGetProperty("closed",out var closedValue)){if(closedValue.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid(path+".closed","Expected boolean.");closed=closedValue.GetBoolean();}
        string? normalOption=null;if(item.TryGetProperty("normal_option",out var normal)){normalOption=Text(item,"normal_option",path,16);if(normalOption is not("none"or"first"or"last"or"ends"or"all"))throw Invalid(path+".normal_option","Expected none, first, last, ends or all.");}
        // A loft has no base point. It passes align and bank false, twist 0 and scale 1, and
        // records ruled interpolation as a boolean. closed and normal_option stay null unless
        // given.
        return new CurveSolidSpec(kind,sections,directPath,guides,null,false,false,0,1,interp=="ruled",layer){Closed=closed,NormalOption=normalOption};
    }
    /// <summary>
    /// The axis and radial direction must each be longer than Minimum and perpendicular within a
    /// relative tolerance: |dot| &lt;= 1e-8*|axis|*|radial|. Axis (0,0,1) with radial (1,0,1e-9)
    /// gives a dot product of 1e-9 against a limit of 1e-8, so it is accepted.
    /// </summary>
    static EntitySpec ParseHelix(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","axis_origin","axis_direction","radial_direction","base_radius","top_radius","height","turns","right_handed");
        var axis=TripleValue(item,"axis_direction",path);var radial=TripleValue(item,"radial_direction",path);
        double length(Point3 p)=>Math.Sqrt(p.X*p.X+p.Y*p.Y+p.Z*p.Z);
        double axisLength=length(axis),radialLength=length(radial);
        if(axisLength<Minimum||radialLength<Minimum||Math.Abs(axis.X*radial.X+axis.Y*radial.Y+axis.Z*radial.Z)>.00000001*axisLength*radialLength)throw Invalid(path,"Axis and radial direction must be nonzero and perpendicular.");
        var handed=Required(item,"right_handed",path);if(handed.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid(path,"Expected right_handed boolean.");
        // base_radius and height must be at least Minimum. top_radius may be 0, and turns must be
        // positive with no finite upper limit.
        return new HelixSpec(TripleValue(item,"axis_origin",path),axis,radial,Number(Required(item,"base_radius",path),path,Minimum,1000000),Number(Required(item,"top_radius",path),path,0,1000000),Number(Required(item,"height",path),path,Minimum,1000000),Number(Required(item,"turns",path),path,Minimum,double.MaxValue),handed.GetBoolean(),layer);
    }
    /// <summary>
    /// Circular sections must rise strictly in Z by at least 0.001 mm each. The total rise from the
    /// first center is capped at 1e6, as is each adjacent 3D center distance. Centers at Z 0 and
    /// then 0.0005 fail.
    /// </summary>
    static EntitySpec ParseLoft(JsonElement item,string path,string layer){
        Shape(item,path,"type","kind","layer","sections","interpolation");
        var interpolation=Text(item,"interpolation",path,16);
        if(interpolation is not("smooth"or"ruled"))throw Invalid(path+".interpolation","Expected explicit smooth or ruled interpolation.");
        var sections=Required(item,"sections",path);if(sections.ValueKind!=JsonValueKind.Array||sections.GetArrayLength()<2)throw Invalid(path+".sections","Expected at least two circular sections.","INVALID_GEOMETRY");
        var parsedSections=new List<CircularLoftSection>();
        foreach(var value in sections.EnumerateArray()){
            var sectionPath=path+".sections["+parsedSections.Count+"]";
            Shape(value,sectionPath,"center","radius");
            var center=TripleValue(value,"center",sectionPath);
            var radius=Number(Required(value,"radius",sectionPath),sectionPath+".radius",.001,1000000);
            if(parsedSections.Count>0){
                var previous=parsedSections[^1].Center;
                var separation=Math.Sqrt(Math.Pow(center.X-previous.X,2)+Math.Pow(center.Y-previous.Y,2)+Math.Pow(center.Z-previous.Z,2));
                if(center.Z-previous.Z<.001||center.Z-parsedSections[0].Center.Z>1000000||separation>1000000)throw Invalid(sectionPath+".center","Section Z must increase by at least 0.001 mm; total height and adjacent center distance are limited to 1000000 mm.","INVALID_GEOMETRY");
            }
            parsedSections.Add(new(center,radius));
        }
        return new LoftedSolidSpec(interpolation,parsedSections.ToArray(),layer);
    }
    /// <summary>
    /// The plane axes must already be unit length and orthogonal, within 1e-10. After that check,
    /// either the native sketch branch or the profile branch runs. cancel is invoked throughout so
    /// that large profiles can be interrupted.
    /// </summary>
    internal static EntitySpec ParseModelExtrusion(JsonElement item,string path,string layer,
        Action? cancel=null,bool allowNativeGeometry=false){
        Point3 Triple(JsonElement value,string field,string at){
            // This local Triple limits each WCS component to +/-1e6. Its error path is the
            // containing object, with no field or index.
            var point=Required(value,field,at);if(point.ValueKind!=JsonValueKind.Array||point.GetArrayLength()!=3)throw Invalid(at+"."+field,"Expected WCS XYZ triple.");return new Point3(Number(point[0],at,-1000000,1000000),Number(point[1],at,-1000000,1000000),Number(point[2],at,-1000000,1000000));}
        double Dot(Point3 a,Point3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
        // The native_geometry fields are accepted only when allowNativeGeometry is set, which
        // ParseSolid does for kind model_extrusion.
        Shape(item,path,allowNativeGeometry?new[]{"type","kind","layer","plane","profile","distance","direction","name","editable_profile",
            "native_geometry","initial_constraints","region_point","preserve_motion","require_verified_constraints"}:new[]{"type","kind","layer","plane","profile","distance","direction","name","editable_profile"});
        var planeValue=Required(item,"plane",path);var planePath=path+".plane";Shape(planeValue,planePath,"origin","x_axis","y_axis");
        var plane=new SketchPlaneSpec(Triple(planeValue,"origin",planePath),Triple(planeValue,"x_axis",planePath),Triple(planeValue,"y_axis",planePath));
        // x_axis (0.6,0.8,0) passes the length check because its dot product with itself is 1.
        // (1,1,0) fails because no normalization is applied.
        if(Math.Abs(Dot(plane.XAxis,plane.XAxis)-1)>.0000000001||Math.Abs(Dot(plane.YAxis,plane.YAxis)-1)>.0000000001||Math.Abs(Dot(plane.XAxis,plane.YAxis))>.0000000001)throw Invalid(planePath,"Plane axes must be perpendicular unit vectors; no implicit normalization or scaling.","INVALID_GEOMETRY");
        if(item.TryGetProperty("native_geometry",out var nativeGeometry)){
            if(item.TryGetProperty("profile",out _)||item.TryGetProperty("editable_profile",out _))
                throw Invalid(path,"Use native_geometry or the legacy profile/editable_profile branch, not both.");
            var constraints=item.TryGetProperty("initial_constraints",out var suppliedConstraints)
                ?suppliedConstraints:Wire.Element(Array.Empty<object>());
            var sketch=NativeSketchValidation385.Parse(nativeGeometry,constraints,plane,
                path+".native_geometry",null,item.TryGetProperty("preserve_motion",out var motion)
                    ?motion:null,SketchMotionInput.RequireProof(item));
            var regionPoint=Triple(item,"region_point",path);
            // The local coordinates of region_point are discarded. The call is kept only for the
            // checks DrawingWorkplane.Local performs on the point.
            _=DrawingWorkplane.Local(plane,regionPoint);
            var native=Text(item,"direction",path,16);
            if(native is not("positive"or"negative"))throw Invalid(path+".direction","Use positive or negative relative to plane x_axis cross y_axis.");
            return new ModelExtrusionSpec(plane,new ModelProfileSpec("native_sketch",null,0,null,null),
                Number(Required(item,"distance",path),path+".distance",.001,1000000),native,
                Text(item,"name",path,64,"Model"),layer,false,sketch,regionPoint);
        }
        // These fields belong to the native branch. Giving them with a legacy profile rejects the
        // request.
        if(item.TryGetProperty("initial_constraints",out _)||item.TryGetProperty("region_point",out _)
            ||item.TryGetProperty("preserve_motion",out _)||item.TryGetProperty("require_verified_constraints",out _))
            throw Invalid(path,"initial_constraints and region_point belong to the native_geometry branch.");
        var profileValue=Required(item,"profile",path);var profilePath=path+".profile";
        // The first Shape call allows the union of profile fields. Each kind then calls Shape
        // again with only its own fields.
        Shape(profileValue,profilePath,"kind","center","radius","vertices","bulges");
        var kind=Text(profileValue,"kind",profilePath,16);ModelProfileSpec profile;
        if(kind=="circle"){
            Shape(profileValue,profilePath,"kind","center","radius");
            profile=new ModelProfileSpec(kind,Point(profileValue,"center",profilePath),Number(Required(profileValue,"radius",profilePath),profilePath+".radius",.001,1000000),null,null);
        }else if(kind=="polygon"){
            Shape(profileValue,profilePath,"kind","vertices");
            var polygon=Vertices(3);ValidateSimplePolygon(polygon,profilePath,cancel);
            profile=new ModelProfileSpec(kind,null,0,polygon,null);
        }else if(kind=="polycurve"){
            Shape(profileValue,profilePath,"kind","vertices","bulges");
            var polygon=Vertices(2);
            var bulges=Required(profileValue,"bulges",profilePath);
            // A polycurve needs one bulge per vertex, including the closing edge. Three vertices
            // need three bulges, each in +/-1000.
            if(bulges.ValueKind!=JsonValueKind.Array||bulges.GetArrayLength()!=polygon.Length)
                throw Invalid(profilePath,"Supply one bulge per vertex, including the closing edge.");
            var bulgeValues=bulges.EnumerateArray().Select(v=>{
                cancel?.Invoke();return Number(v,profilePath+".bulges",-1000,1000);}).ToArray();
            profile=new ModelProfileSpec(kind,null,0,polygon,bulgeValues);
            DrawingArcContours.Measure(ModelPolycurve.Curves(profile,cancel),1,cancel);
        }else throw Invalid(profilePath+".kind","Use circle, polygon or exact closed Line/Arc polycurve, without holes.");
        ProfileGeometryBudget.Profile(profile,cancel);
        // A circle profile has no vertices, so its center is checked against the +/-1e6 local
        // bound instead.
        if((profile.Vertices??new[]{profile.Center}).Any(p=>{
            cancel?.Invoke();return Math.Abs(p.X)>1000000||Math.Abs(p.Y)>1000000;}))
            throw Invalid(profilePath,"Local profile coordinates are limited to +/-1000000 mm.","INVALID_GEOMETRY");
        // Declared after its callers as a local function. Each vertex is fed to a
        // ProfileGeometryBudget before it is kept, and cancel is invoked on every element.
        Point2[] Vertices(int minimum){
            var value=Required(profileValue,"vertices",profilePath);
            if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()<minimum)throw Invalid(profilePath+".vertices",$"Expected at least {minimum} XY points.");
            var result=new List<Point2>();
            var budget=new ProfileGeometryBudget(cancel);
            foreach(var point in value.EnumerateArray()){
                cancel?.Invoke();
                if(point.ValueKind!=JsonValueKind.Array||point.GetArrayLength()!=2)throw Invalid(profilePath+".vertices","Expected XY point.");
                var local=new Point2(Number(point[0],profilePath+".vertices",-1000000000,Maximum),Number(point[1],profilePath+".vertices",-1000000000,Maximum));
                budget.Add(local);
                result.Add(local);
            }
            return result.ToArray();
        }
        var direction=Text(item,"direction",path,16);if(direction is not("positive"or"negative"))throw Invalid(path+".direction","Use positive or negative relative to plane x_axis cross y_axis.");
        bool editable=false;if(item.TryGetProperty("editable_profile",out var editableValue)){if(editableValue.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid(path+".editable_profile","Expected boolean.");editable=editableValue.GetBoolean();}
        var model=new ModelExtrusionSpec(plane,profile,Number(Required(item,"distance",path),path+".distance",.001,1000000),direction,Text(item,"name",path,64,"Model"),layer,editable,null,null);
        // The measured solid must have a finite volume above 1e-12, and every bounding-box
        // coordinate must be finite and within Maximum.
        var geometry=ModelExtrusionGeometry.Measure(model,cancel);
        if(!double.IsFinite(geometry.Volume)||geometry.Volume<=1e-12||new[]{geometry.Min.X,geometry.Min.Y,
            geometry.Min.Z,geometry.Max.X,geometry.Max.Y,geometry.Max.Z}.Any(v=>!double.IsFinite(v)||
            Math.Abs(v)>Maximum))throw Invalid(path,"Extrusion exceeds finite geometry bounds.","INVALID_GEOMETRY");
        return model;
    }
    /// <summary>
    /// Each section is re-serialized into a synthetic extrusion request with distance 1 and a
    /// positive direction, so plane and profile go through the full extrusion checks. Sections are
    /// named "Section0", "Section1" and so on by default.
    /// </summary>
    static EntitySpec ParseModelLoft(JsonElement item,string path,string layer){
        Shape(item,path,"type","kind","layer","sections","path_handle","guide_handles");
        var sectionValues=Required(item,"sections",path);
        if(sectionValues.ValueKind!=JsonValueKind.Array||sectionValues.GetArrayLength()<2)
            throw Invalid(path,"Loft needs at least two ordered section profiles.","INVALID_ARGUMENT");
        var sections=sectionValues.EnumerateArray().Select((s,i)=>{
            Shape(s,path,"plane","profile","name","editable_profile");
            return (ModelExtrusionSpec)ParseModelExtrusion(JsonSerializer.SerializeToElement(new{
                plane=Required(s,"plane",path),
                profile=Required(s,"profile",path),
                name=Text(s,"name",path,64,"Section"+i),
                editable_profile=s.TryGetProperty("editable_profile",out var editable)&&editable.GetBoolean(),
                distance=1,direction="positive"
            }),path,layer);
        }).ToArray();
        string? pathHandle=item.TryGetProperty("path_handle",out var explicitPath)&&explicitPath.ValueKind!=JsonValueKind.Null
            ?CurveHandle(item,"path_handle",path):null;
        // guide_handles is required but may be an empty array. Each guide chain must be a nonempty
        // array of handle strings. A path handle and guides exclude each other.
        var guideValues=Required(item,"guide_handles",path);
        if(guideValues.ValueKind!=JsonValueKind.Array)throw Invalid(path,"Provide an array of ordered guide chains.","INVALID_ARGUMENT");
        var guides=guideValues.EnumerateArray().Select(g=>{
            if(g.ValueKind!=JsonValueKind.Array||g.GetArrayLength()==0)throw Invalid(path,"A guide chain needs at least one curve.","INVALID_ARGUMENT");
            return g.EnumerateArray().Select(h=>h.ValueKind==JsonValueKind.String
                ?Validation.NormalizeHandle(h.GetString())
                :throw Invalid(path,"Expected handle.","INVALID_ARGUMENT")).ToArray();
        }).ToArray();
        if(pathHandle!=null&&guides.Length!=0)throw Invalid(path,"Choose a center path or guide rails.","INVALID_ARGUMENT");
        return new ModelLoftSpec(sections,pathHandle,guides);
    }
    /// <summary>
    /// The profile is checked the same way as a single loft section, with "Sweep" as the default
    /// name. The path curves must be distinct after normalization, and the taper must lie within
    /// +/-(pi/2-1e-6).
    /// </summary>
    static EntitySpec ParseModelSweep(JsonElement item,string path,string layer){
        Shape(item,path,"type","kind","layer","plane","profile","name","editable_profile","path_handles",
            "orientation","taper_angle");
        var section=(ModelExtrusionSpec)ParseModelExtrusion(JsonSerializer.SerializeToElement(new{
            plane=Required(item,"plane",path),profile=Required(item,"profile",path),
            name=Text(item,"name",path,64,"Sweep"),
            editable_profile=item.TryGetProperty("editable_profile",out var e)&&e.GetBoolean(),
            distance=1,direction="positive"
        }),path,layer);
        var pathValues=Required(item,"path_handles",path);
        if(pathValues.ValueKind!=JsonValueKind.Array||pathValues.GetArrayLength()==0)throw Invalid(path,"Provide the ordered connected path curves.","INVALID_ARGUMENT");
        var pathsValue=pathValues.EnumerateArray().Select(p=>p.ValueKind==JsonValueKind.String
            ?Validation.NormalizeHandle(p.GetString())
            :throw Invalid(path,"Expected curve handle.","INVALID_ARGUMENT")).ToArray();
        if(pathsValue.Distinct().Count()!=pathsValue.Length)throw Invalid(path,"Duplicate path curves.","INVALID_ARGUMENT");
        var orientation=Text(item,"orientation",path,32);
        if(orientation is not("normal_to_path"or"parallel_to_profile"))throw Invalid(path,"Unknown sweep profile orientation.","INVALID_ARGUMENT");
        return new ModelSweepSpec(section,pathsValue,orientation,Number(Required(item,"taper_angle",path),path,-(Math.PI/2-.000001),Math.PI/2-.000001));
    }
    /// <summary>
    /// Paragraphs are plain strings of at most 2048 chars each, with no control characters, "%&lt;"
    /// or "%%". Joined with "\n", they must total at most 4096 chars and contain at least one
    /// non-whitespace char.
    /// </summary>
    static MTextSpec ParseMText(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","paragraphs","position","height","width","text_style");
        var value=Required(item,"paragraphs",path);
        if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()<1)throw Invalid(path+".paragraphs","Expected a nonempty plain paragraph array.");
        var paragraphs=new List<string>();
        foreach(var v in value.EnumerateArray()){
            if(v.ValueKind!=JsonValueKind.String)throw Invalid(path+".paragraphs","Each paragraph must be a string.");
            var paragraph=v.GetString()!;
            if(paragraph.Length>2048||paragraph.Any(char.IsControl)||paragraph.Contains("%<")||paragraph.Contains("%%"))
                throw Invalid(path+".paragraphs","Paragraph exceeds2048 characters or contains controls, fields or CAD percent codes.");
            paragraphs.Add(paragraph);
        }
        // For ["A","B"], raw is "A\nB" with 3 chars, and the encoded form must decode back to
        // exactly that.
        var raw=string.Join("\n",paragraphs);
        if(raw.Length>4096||!raw.Any(c=>!char.IsWhiteSpace(c)))throw Invalid(path+".paragraphs","Expected visible literal content and at most4096 characters including paragraph separators.");
        var encoded=PlainMTextEncoding.Encode(paragraphs);
        if(encoded.Length>8192||MTextContent.PlainText(encoded)!=raw)throw Invalid(path+".paragraphs","Plain paragraph encoding is not reversible.");
        return new MTextSpec(paragraphs.ToArray(),Point(item,"position",path),
            Number(Required(item,"height",path),path+".height",.1,10000),
            Number(Required(item,"width",path),path+".width",1,1000000),
            Text(item,"text_style",path,255),layer);
    }
    /// <summary>
    /// Each endpoint must be exactly one of a literal point or a native snap. Having both, or
    /// neither, for either endpoint is rejected.
    /// </summary>
    static LineFromNativeSnapSpec ParseSnappedLine(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","start","end","start_snap","end_snap");
        var start=Endpoint("start");var end=Endpoint("end");
        return new LineFromNativeSnapSpec(start.Point,end.Point,start.Snap,end.Snap,layer);
        (Point2? Point,NativeCurveSnap? Snap) Endpoint(string field){
            string snapField=field+"_snap";
            bool hasPoint=item.TryGetProperty(field,out _),hasSnap=item.TryGetProperty(snapField,out var snap);
            if(hasPoint==hasSnap)throw Invalid(path,"Choose one "+field+" or "+snapField+".");
            return hasPoint?(Point(item,field,path),null):(null,NativeCurveSnap.Parse(snap,path+"."+snapField));
        }
    }
    /// <summary>
    /// A closed fit needs at least 3 points, consecutive points must differ, and the first must not
    /// repeat as the last. [a,b,a] fails the seam rule, and [a,b,a,b] fails the rule of three
    /// distinct points.
    /// </summary>
    internal static PeriodicFitSplineSpec441 ParsePeriodicFitSpline441(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","construction","fit_points","fit_tolerance");
        if(Text(item,"construction",path,32)!="closed_fit_points")throw Invalid(path+".construction","Expected closed_fit_points construction.");
        var points=Required(item,"fit_points",path);
        if(points.ValueKind!=JsonValueKind.Array||points.GetArrayLength()<3)throw Invalid(path+".fit_points","A closed fitted curve requires at least three ordered local XY fit points.","INVALID_GEOMETRY");
        var fit=new Point2[points.GetArrayLength()];
        var distinct=new HashSet<Point2>();
        for(int i=0;i<fit.Length;i++){
            var value=points[i];var local=path+$".fit_points[{i}]";
            if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=2)throw Invalid(local,"Expected local XY pair.","INVALID_GEOMETRY");
            fit[i]=new(Number(value[0],local+"[0]",-1000000000,Maximum),Number(value[1],local+"[1]",-1000000000,Maximum));
            if(i>0&&fit[i]==fit[i-1])throw Invalid(local,"Consecutive fit points must differ.","INVALID_GEOMETRY");
            distinct.Add(fit[i]);
        }
        if(fit[0]==fit[^1])throw Invalid(path+".fit_points","Closed fit_points must not repeat the first point at the seam; native smooth closure adds the connecting span.","INVALID_GEOMETRY");
        if(distinct.Count<3)throw Invalid(path+".fit_points","A closed fitted curve requires at least three distinct fit points.","INVALID_GEOMETRY");
        double tolerance=Number(Required(item,"fit_tolerance",path),path+".fit_tolerance",0,Maximum);
        return new PeriodicFitSplineSpec441(fit,tolerance,layer);
    }
    /// <summary>
    /// Every vertex is read through PlanarPointInput. point_snap is allowed only when snaps are
    /// allowed. If any vertex uses a snap, resolution is deferred through a snap spec; otherwise
    /// the literal polyline is checked at once.
    /// </summary>
    static EntitySpec ParsePlanarPolyline(JsonElement item,string path,string layer,bool allowSnaps){
        Shape(item,path,"type","layer","vertices","closed");
        bool closed=Boolean(item,"closed",path,false);
        var array=Required(item,"vertices",path);
        if(array.ValueKind!=JsonValueKind.Array||array.GetArrayLength()<2)throw Invalid(path+".vertices","A polyline requires at least two vertices.","INVALID_GEOMETRY");
        var inputs=new List<PlanarVertexInput>(array.GetArrayLength());
        bool usesNativeSnap=false;
        foreach(var value in array.EnumerateArray()){
            string vertexPath=$"{path}.vertices[{inputs.Count}]";
            if(allowSnaps)Shape(value,vertexPath,"point","point_snap","bulge");
            else Shape(value,vertexPath,"point","bulge");
            var point=PlanarPointInput.Parse(value,"point",vertexPath);
            double bulge=value.TryGetProperty("bulge",out var bulgeValue)?Number(bulgeValue,vertexPath+".bulge",-1000,1000):0;
            inputs.Add(new(point,bulge));
            usesNativeSnap |= point.Snap!=null;
        }
        // An open polyline has no segment after its last vertex, so that vertex's bulge must be 0.
        if(!closed&&inputs[^1].Bulge!=0)throw Invalid(path,"The last bulge of an open polyline must be zero.","INVALID_GEOMETRY");
        // Two closed vertices with opposite bulges trace the same curve twice. Bulges 0.5 and -0.5
        // are rejected, and so are 0 and 0.
        if(closed&&inputs.Count==2&&inputs[0].Bulge==-inputs[1].Bulge)throw Invalid(path,"The two closing segments retrace the same locus.","INVALID_GEOMETRY");
        if(usesNativeSnap)return new PolylineFromNativeSnapsSpec(inputs.ToArray(),closed,layer){SourcePath=path};
        return CheckedPolyline(inputs.Select(v=>new Vertex2(v.Position.Point,v.Bulge)).ToArray(),closed,layer,path);
    }
    /// <summary>
    /// Checks a polyline whose vertices are known, whether given literally or resolved. Each
    /// coordinate must be finite and within Maximum, consecutive vertices must not coincide, and a
    /// closed polyline must not repeat its first point.
    /// </summary>
    internal static PolylineSpec CheckedPolyline(Vertex2[] vertices,bool closed,string layer,string path){
        foreach(var vertex in vertices)
            if(!double.IsFinite(vertex.Point.X)||!double.IsFinite(vertex.Point.Y)||
                Math.Abs(vertex.Point.X)>Maximum||Math.Abs(vertex.Point.Y)>Maximum)
                throw Invalid(path+".vertices","Resolved polyline vertex exceeds the supported drawing range.","INVALID_GEOMETRY");
        for(int i=1;i<vertices.Length;i++)if(Coincident(vertices[i-1].Point,vertices[i].Point))throw Invalid($"{path}.vertices[{i}]","Zero-length segment.","INVALID_GEOMETRY");
        if(closed&&Coincident(vertices[0].Point,vertices[^1].Point))throw Invalid(path,"Closed polyline must not repeat its first point.","INVALID_GEOMETRY");
        // A closed all-straight polyline must not have every vertex on the line through its first
        // two. Anything within 1e-18 of that cross product counts as collinear.
        if(closed&&vertices.All(vertex=>vertex.Bulge==0)){var a=vertices[0].Point;var b=vertices[1].Point;if(vertices.Skip(2).All(p=>Math.Abs((b.X-a.X)*(p.Point.Y-a.Y)-(b.Y-a.Y)*(p.Point.X-a.X))<1e-18))throw Invalid(path,"Closed polyline is collinear.","INVALID_GEOMETRY");}
        return new PolylineSpec(vertices,closed,layer);
    }
    internal static Point2 PlanarLiteralPoint(JsonElement item,string field,string path)=>
        Point(item,field,path);
    /// <summary>
    /// Parses a circle whose planar center may be authored literally or resolved
    /// once in the bridge from a supported native curve snap.
    /// </summary>
    internal static EntitySpec ParsePlanarCircle(JsonElement item,string path,string layer,bool allowSnaps){
        // center_snap is recognized only when snaps are allowed. Otherwise Shape rejects it as an
        // unknown field. The radius runs from Minimum to Maximum.
        bool hasSnap=allowSnaps&&item.TryGetProperty("center_snap",out _);
        Shape(item,path,hasSnap
            ?new[]{"type","layer","center","center_snap","radius"}
            :new[]{"type","layer","center","radius"});
        double radius=Number(Required(item,"radius",path),path+".radius",Minimum,Maximum);
        return hasSnap
            ?new CircleFromNativeSnapSpec(PlanarPointInput.Parse(item,"center",path),radius,layer){SourcePath=path}
            :new CircleSpec(Point(item,"center",path),radius,layer);
    }
    /// <summary>Mirrors <see cref="ParsePlanarCircle"/> for the arc center.</summary>
    internal static EntitySpec ParsePlanarArc(JsonElement item,string path,string layer,bool allowSnaps){
        bool hasSnap=allowSnaps&&item.TryGetProperty("center_snap",out _);
        Shape(item,path,hasSnap
            ?new[]{"type","layer","center","center_snap","radius","start_angle","sweep_angle"}
            :new[]{"type","layer","center","radius","start_angle","sweep_angle"});
        // Both angles must be below 2*pi, so a full circle has to be a Circle. The sweep must be
        // at least Minimum.
        double start=Number(Required(item,"start_angle",path),path+".start_angle",0,Math.Tau),
            sweep=Number(Required(item,"sweep_angle",path),path+".sweep_angle",Minimum,Math.Tau);
        if(start>=Math.Tau||sweep>=Math.Tau)throw Invalid(path,"Arc angles must be below 2π; use Circle for a full circle.","INVALID_GEOMETRY");
        double radius=Number(Required(item,"radius",path),path+".radius",Minimum,Maximum);
        return hasSnap
            ?new ArcFromNativeSnapSpec(PlanarPointInput.Parse(item,"center",path),radius,start,sweep,layer){SourcePath=path}
            :new ArcSpec(Point(item,"center",path),radius,start,sweep,layer);
    }
    /// <summary>
    /// Exactly one of position and position_snap must be given. If both are absent, the Required
    /// call for position fails.
    /// </summary>
    internal static EntitySpec ParsePoint408(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","position","position_snap");
        if(item.TryGetProperty("position_snap",out var snap)){
            if(item.TryGetProperty("position",out _))throw Invalid(path,"Choose one position or position_snap.");
            return new PointFromNativeSnapSpec(NativeCurveSnap.Parse(
                snap,path+".position_snap"),layer);
        }
        var v=Required(item,"position",path);
        return new PointSpec408(PointCoordinates408.Parse(v,path+".position"),layer);
    }
    /// <summary>
    /// Extrusion uses direction and taper_angle; revolve uses axis_direction, axis_origin, angle
    /// and start_angle. The vector must be longer than Minimum. Extrusion has a zero axis origin
    /// and a start angle of 0.
    /// </summary>
    static EntitySpec ParseProfileSolid(JsonElement item,string path,string layer,string kind){
        var fields=new[]{"type","kind","layer","profile_handle"}.Concat(kind=="extrusion"
            ?new[]{"direction","taper_angle"}
            :new[]{"axis_origin","axis_direction","angle","start_angle"}).ToArray();
        Shape(item,path,fields);
        var direction=TripleValue(item,kind=="extrusion"?"direction":"axis_direction",path);
        if(Math.Sqrt(direction.X*direction.X+direction.Y*direction.Y+direction.Z*direction.Z)<Minimum)throw Invalid(path,"A nonzero extrusion vector or revolution axis is required.");
        double amount=Number(Required(item,kind=="extrusion"?"taper_angle":"angle",path),path,-1000000000,Maximum);
        // The taper must satisfy |taper| < pi/2. A revolution angle must lie in (0, 2*pi]: 2*pi is
        // accepted, and 0 is rejected.
        if(kind=="extrusion"?Math.Abs(amount)>=Math.PI/2:amount<=0||amount>Math.Tau)throw Invalid(path,"Extrusion taper must be between -pi/2 and pi/2; revolution angle must be positive and no greater than 2pi.");
        return new ProfileSolidSpec(kind,CurveHandle(item,"profile_handle",path),
            direction,kind=="extrusion"?new(0,0,0):TripleValue(item,"axis_origin",path),
            amount,kind=="extrusion"?0:Number(Required(item,"start_angle",path),path,-1000000000,Maximum),layer);
    }
    /// <summary>
    /// The first group holds the outer boundary and each subtract group is added after it.
    /// subtract_boundaries is required but may be empty. Duplicate handles are checked only within
    /// a group.
    /// </summary>
    static RegionSpec ParseRegion(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","boundary_handles","subtract_boundaries");
        string[] Handles(JsonElement a){if(a.ValueKind!=JsonValueKind.Array||a.GetArrayLength()==0)throw Invalid(path,"A closed boundary requires curve handles.");var handles=a.EnumerateArray().Select(v=>v.ValueKind==JsonValueKind.String?Validation.NormalizeHandle(
            v.GetString()):throw Invalid(path,"Expected curve handle.")).ToArray();if(handles.Distinct().Count()!=handles.Length)throw Invalid(path,"Duplicate curve in boundary.");return handles;}
        var groups=new List<string[]>{Handles(Required(item,"boundary_handles",path))};
        var subtract=Required(item,"subtract_boundaries",path);
        if(subtract.ValueKind!=JsonValueKind.Array)throw Invalid(path,"Expected subtract boundary list.");
        foreach(var group in subtract.EnumerateArray())groups.Add(Handles(group));
        return new RegionSpec(groups.ToArray(),layer);
    }
    /// <summary>
    /// The error path names the component, such as "$.entities[0].start[2]". Each coordinate is
    /// limited to +/-1e9.
    /// </summary>
    static Point3 TripleValue(JsonElement owner,string name,string path){
        var value=Required(owner,name,path);
        if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=3)throw Invalid(path+"."+name,"Expected WCS XYZ triple.","INVALID_GEOMETRY");
        return new(Number(value[0],path+"."+name+"[0]",-1000000000,Maximum),Number(value[1],path+"."+name+"[1]",-1000000000,Maximum),Number(value[2],path+"."+name+"[2]",-1000000000,Maximum));
    }
    /// <summary>
    /// Each profile pair is (radius, axial height). The radius must be 0..1e6, |height| at most
    /// 1e6, and the largest radius at least 0.001. The axis origin comes from either base_frame or
    /// axis_origin, never both.
    /// </summary>
    static EntitySpec ParseRevolve(JsonElement item,string path,string layer){
        Shape(item,path,"type","kind","layer","profile","axis_origin","base_frame","angle","start_angle");
        var profile=Points(item,"profile",path,3);ValidateSimplePolygon(profile,path);
        if(profile.Any(p=>p.X<0||p.X>1000000||Math.Abs(p.Y)>1000000)||profile.Max(p=>p.X)<.001)throw Invalid(path+".profile","Profile pairs are nonnegative radius / axial height, bounded to1000000 mm.","INVALID_GEOMETRY");
        double start=item.TryGetProperty("start_angle",out var startValue)?Number(startValue,path+".start_angle",0,Math.Tau):0;
        if(start>=Math.Tau)throw Invalid(path+".start_angle","Start angle must be below2π.","INVALID_GEOMETRY");
        var baseFrame=InlineBaseFrame(item,"axis_origin",path);
        var axisOrigin=baseFrame?.Origin??TripleValue(item,"axis_origin",path);
        return new RevolvedSolidSpec(profile,axisOrigin,
            Number(Required(item,"angle",path),path+".angle",.001,Math.Tau),start,layer)
            {BaseFrame=baseFrame};
    }
    /// <summary>
    /// A line path must be 0.001..1e6 mm long. An arc path's radius must exceed the profile radius
    /// by at least 0.001, so a profile radius of 5 with an arc radius of 5.0005 fails. The arc
    /// sweep runs from 0.001 to pi.
    /// </summary>
    static EntitySpec ParseSweep(JsonElement item,string path,string layer){
        Shape(item,path,"type","kind","layer","radius","path");
        double radius=Number(Required(item,"radius",path),path+".radius",.001,1000000);
        var pathValue=Required(item,"path",path);var pathPath=path+".path";
        if(pathValue.ValueKind!=JsonValueKind.Object)throw Invalid(pathPath,"Expected path object.");
        var kind=Text(pathValue,"kind",pathPath,16);SolidSweepPath parsed;
        if(kind=="line"){
            Shape(pathValue,pathPath,"kind","start","end");var start=TripleValue(pathValue,"start",pathPath);var end=TripleValue(pathValue,"end",pathPath);
            double length=Math.Sqrt(Math.Pow(end.X-start.X,2)+Math.Pow(end.Y-start.Y,2)+Math.Pow(end.Z-start.Z,2));
            if(length<.001||length>1000000)throw Invalid(pathPath,"Path length must be0.001–1000000 mm.","INVALID_GEOMETRY");
            parsed=new SolidSweepPath(kind,start,end,null,0,0,0);
        }else if(kind=="arc"){
            Shape(pathValue,pathPath,"kind","center","radius","start_angle","sweep_angle");
            var center=TripleValue(pathValue,"center",pathPath);double arcRadius=Number(Required(pathValue,"radius",pathPath),pathPath+".radius",.001,1000000);
            if(arcRadius-radius<.001)throw Invalid(pathPath+".radius","Arc radius must exceed profile radius by at least0.001 mm.","INVALID_GEOMETRY");
            double start=Number(Required(pathValue,"start_angle",pathPath),pathPath+".start_angle",0,Math.Tau);
            if(start>=Math.Tau)throw Invalid(pathPath+".start_angle","Start angle must be below2π.","INVALID_GEOMETRY");
            parsed=new SolidSweepPath(kind,null,null,center,arcRadius,start,Number(Required(pathValue,"sweep_angle",pathPath),pathPath+".sweep_angle",.001,Math.PI));
        }else throw Invalid(pathPath+".kind","Expected line or arc path.");
        return new SweptSolidSpec(radius,parsed,layer);
    }
    /// <summary>
    /// The samples need at least 2 points (3 when closed), consecutive samples must differ, and the
    /// first must not equal the last. The tolerance must be strictly positive, even though Number
    /// allows 0.
    /// </summary>
    internal static SmoothPolylineSpec409 ParseSmoothPolyline409(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","construction","source_points","fit_tolerance","closed","corner_indices","start_tangent",
            "end_tangent","include_sample_details");
        if(Text(item,"construction",path,16)!="fit_points")throw Invalid(path+".construction","Expected fit_points.");
        bool closed=Boolean(item,"closed",path,false);
        var points=Required(item,"source_points",path);
        if(points.ValueKind!=JsonValueKind.Array||points.GetArrayLength()<(closed?3:2))throw Invalid(path+".source_points","Supply at least two ordered samples, or three for explicit closure.","INVALID_GEOMETRY");
        var source=new Point2[points.GetArrayLength()];
        for(int i=0;i<source.Length;i++){
            var value=points[i];string at=path+$".source_points[{i}]";if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=2)throw Invalid(at,"Expected a local XY pair.","INVALID_GEOMETRY");
            source[i]=new(Number(value[0],at+"[0]",-1000000000,Maximum),Number(value[1],at+"[1]",-1000000000,Maximum));
            if(i>0&&source[i]==source[i-1])throw Invalid(at,"Consecutive samples must differ.","INVALID_GEOMETRY");
        }
        if(source[0]==source[^1])throw Invalid(path+".source_points","Do not repeat the first sample; closed=true adds the closing span explicitly. Open endpoints must differ.","INVALID_GEOMETRY");
        double tolerance=Number(Required(item,"fit_tolerance",path),path+".fit_tolerance",0,Maximum);
        if(tolerance<=0)throw Invalid(path+".fit_tolerance","A finite positive sample-distance tolerance is required.","INVALID_GEOMETRY");
        var corners=new List<int>();
        // Corner indices must be distinct and within the sample range. When open, they must not be
        // the endpoints: with 4 open samples only 1 and 2 are valid. They are stored in sorted
        // order.
        if(item.TryGetProperty("corner_indices",out var cornerValue)){
            if(cornerValue.ValueKind!=JsonValueKind.Array)throw Invalid(path+".corner_indices","Expected source index array.");
            foreach(var (value,i) in cornerValue.EnumerateArray().Select((p,i)=>(p,i))){
                string at=path+$".corner_indices[{i}]";int corner;
                if(value.ValueKind!=JsonValueKind.Number||!value.TryGetInt32(out corner)||
                    corner<0||corner>=source.Length||!closed&&(corner==0||corner==source.Length-1)||corners.Contains(corner))
                    throw Invalid(at,"Use distinct actual source indices; open endpoints are not internal corners.","INVALID_ARGUMENT");
                corners.Add(corner);
            }
        }
        bool hasStart=item.TryGetProperty("start_tangent",out _),hasEnd=item.TryGetProperty("end_tangent",out _);
        // Endpoint tangents are allowed only for an open fit, and only as a pair.
        if(hasStart!=hasEnd||(closed&&hasStart))throw Invalid(path,"Supply both endpoint directions only for an open fit, or omit both.","INVALID_ARGUMENT");
        Point2? startDirection=null,endDirection=null;
        if(hasStart){startDirection=Point(item,"start_tangent",path);endDirection=Point(item,"end_tangent",path);
            if(Math.Max(Math.Abs(startDirection.X),Math.Abs(startDirection.Y))<Minimum||Math.Max(Math.Abs(endDirection.X),Math.Abs(endDirection.Y))<Minimum)throw Invalid(path,"Endpoint tangent directions need a component of at least1e-9.","INVALID_GEOMETRY");}
        return new SmoothPolylineSpec409(source,tolerance,closed,corners.OrderBy(i=>i).ToArray(),startDirection,endDirection,
            Boolean(item,"include_sample_details",path,false),layer);
    }
    /// <summary>
    /// The operator is union, intersection or subtract, applied to exactly two source handles that
    /// differ after normalization.
    /// </summary>
    static SolidBooleanSpec ParseSolidBoolean(JsonElement item,string path,string layer){
        Shape(item,path,"type","kind","layer","operator","source_handles");
        string operation=Text(item,"operator",path,16);
        if(operation is not("union"or"intersection"or"subtract"))throw Invalid(path+".operator","Expected union, intersection or subtract.");
        var sources=Required(item,"source_handles",path);
        if(sources.ValueKind!=JsonValueKind.Array||sources.GetArrayLength()!=2)throw Invalid(path,"Boolean requires two distinct committed source handles.");
        var references=sources.EnumerateArray().Select(v=>v.ValueKind==JsonValueKind.String
            ?Validation.NormalizeHandle(v.GetString())
            :throw Invalid(path,"Expected source handle.")).ToArray();
        if(references[0]==references[1])throw Invalid(path,"Boolean source handles must differ.");
        return new SolidBooleanSpec(operation,references,layer);
    }
    /// <summary>
    /// Dispatch order matters. A profile_face is checked before a profile_handle, which is checked
    /// before the inline kinds. Kinds not matched in this chain go to the primitive branch, where
    /// an unknown kind is rejected.
    /// </summary>
    static EntitySpec ParseSolid(JsonElement item,string path,string layer){
        // With size true, each component must be 0.001..1e6. Otherwise each is a coordinate in
        // +/-1e9.
        Point3 Triple(string field,bool size){var value=Required(item,field,path);double N(int i)=>Number(
                value[i],path+"."+field+"["+i+"]",size?.001:-1000000000,size?1000000:Maximum);
                if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=3)throw Invalid(path+"."+field,"Expected three WCS XYZ values.","INVALID_GEOMETRY");return new Point3(N(0),N(1),N(2));}
        double SizeValue(string name)=>Number(Required(item,name,path),path+"."+name,.001,1000000);
        var kind=Text(item,"kind",path,16);
        if(kind=="model_extrusion")return ParseModelExtrusion(item,path,layer,null,true);
        if(kind=="boolean")return ParseSolidBoolean(item,path,layer);
        // Profile geometry is resolved through committed native source
        // references later. Branch before the inline-only Solid shape checks.
        if(kind is "extrusion" or "revolve" or "sweep" &&
            item.TryGetProperty("profile_face",out _))return ParseFaceProfileSolid390(item,path,layer,kind);
        if(kind is "extrusion" or "revolve" &&
            item.TryGetProperty("profile_handle",out _))return ParseProfileSolid(item,path,layer,kind);
        if(kind=="revolve")return ParseRevolve(item,path,layer);
        if(kind=="model_loft")return ParseModelLoft(item,path,layer);
        if(kind=="model_sweep")return ParseModelSweep(item,path,layer);
        if(kind=="sweep"&&item.TryGetProperty("profile_handle",out _))return ParseCurveSolid(item,path,layer,kind);
        if(kind=="loft"&&item.TryGetProperty("section_handles",out _))return ParseCurveSolid(item,path,layer,kind);
        if(kind=="sweep")return ParseSweep(item,path,layer);
        if(kind=="loft")return ParseLoft(item,path,layer);
        if(kind=="transform_copy")return ParseSolidTransformCopy(item,path,layer);
        if(kind=="drilled_copy")return ParseDrilledSolidCopy(item,path,layer);
        if(kind is "fillet_copy" or "chamfer_copy" or "shell_copy")return ParseSolidFinishingCopy(item,path,layer,kind);
        // InlineBaseFrame has already required exactly one of base_z and base_frame, so base_z
        // exists whenever there is no frame. A negative height is accepted only with a base frame,
        // and |height| must still be at least 0.001.
        if(kind=="extrusion"){
            Shape(item,path,"type","kind","layer","profile","base_z","base_frame","height");
            var profile=Points(item,"profile",path,3);ValidateSimplePolygon(profile,path);
            var baseFrame=InlineBaseFrame(item,"base_z",path);
            double baseZ=baseFrame is null
                ?Number(item.GetProperty("base_z"),path+".base_z")
                :0;
            double extrusionHeight=Number(Required(item,"height",path),path+".height",
                baseFrame is null?.001:-1000000,1000000);
            if(Math.Abs(extrusionHeight)<.001)throw Invalid(path+".height","Height magnitude must be at least 0.001 mm.","INVALID_GEOMETRY");
            return new ExtrudedSolidSpec(profile,baseZ,extrusionHeight,layer){BaseFrame=baseFrame};
        }
        // The allowed fields are built from the kind. base_frame is allowed only for box,
        // cylinder, frustum, wedge and pyramid, so a sphere or torus must use center.
        Shape(item,path,["type","kind","layer","center",..(kind is "box" or"cylinder"or"frustum"or"wedge"or"pyramid"?[
            "base_frame"]:Array.Empty<string>()),..(kind switch{"box"or"wedge"=>new[]{"size"},"sphere"=>
            new[]{"radius"},"cylinder"=>new[]{"radius","height"},"frustum"=>new[]{"base_radius","top_radius","height"},
            "torus"=>new[]{"major_radius","minor_radius"},"pyramid"=>new[]{"base_radius","top_radius","height","sides"},
            _=>throw Invalid(path+".kind","Expected box, sphere, cylinder, frustum, torus, wedge or pyramid.")})]);
        bool hasWorkplane=item.TryGetProperty("base_frame",out var baseFrameValue);
        // Exactly one placement must be given. An absent center and an absent base_frame fail
        // alike, and so does giving both.
        if(hasWorkplane==item.TryGetProperty("center",out _))
            throw Invalid(path,"Supply exactly one placement: center or base_frame for stock with a flat base.","INVALID_ARGUMENT");
        var workplane=hasWorkplane?DrawingWorkplane.Parse(baseFrameValue):null;
        var center=workplane?.Origin??Triple("center",false);
        int? sides=null;
        if(kind=="pyramid"){
            var sidesValue=Required(item,"sides",path);
            // sides must be a JSON integer that fits in Int32 and is at least 3.
            if(sidesValue.ValueKind!=JsonValueKind.Number||!sidesValue.TryGetInt32(out int sidesCount)||
                sidesCount<3)
                throw Invalid(path+".sides","Expected at least three polygon sides within the native Int32 representation.","INVALID_GEOMETRY");
            sides=sidesCount;
        }
        // radius means base_radius for a frustum or pyramid, major_radius for a torus, 0 for a box
        // or wedge, and radius otherwise.
        double radius=kind switch{"box"or"wedge"=>0,"frustum"or"pyramid"=>SizeValue("base_radius"),
            "torus"=>SizeValue("major_radius"),_=>SizeValue("radius")};
        double? minorRadius=kind=="torus"?SizeValue("minor_radius"):null;
        // A ring torus requires minor_radius strictly less than major_radius.
        if(minorRadius is{} minor&&minor>=radius)throw Invalid(
            path+".minor_radius","A regular ring torus requires minor_radius smaller than major_radius.","INVALID_GEOMETRY");
        // A frustum's top radius must be at least 0.001. A pyramid's may be 0 for an apex or at
        // least 0.001, so 0.0005 is rejected.
        double? topRadius=kind=="frustum"?SizeValue("top_radius"):kind=="pyramid"?
            Number(Required(item,"top_radius",path),path+".top_radius",0,1000000):null;
        if(kind=="pyramid"&&topRadius is{} pyramidTop&&pyramidTop>0&&pyramidTop<.001)
            throw Invalid(path+".top_radius",
                "Use zero for the apex or a positive top radius of at least 0.001 millimeters.","INVALID_GEOMETRY");
        var size=kind is "box"or"wedge"?Triple("size",true):null;
        double height=kind is "cylinder"or"frustum"or"pyramid"?SizeValue("height"):0;
        return new SolidSpec(kind,center,size,radius,height,layer){TopRadius=topRadius,
            MinorRadius=minorRadius,Sides=sides,BaseFrame=workplane};
    }
    /// <summary>Public create aliases accept exactly one placement authority.</summary>
    static SketchPlaneSpec? InlineBaseFrame(JsonElement item,string legacyField,string path)
    {
        // Giving neither field fails in the same way as giving both.
        bool hasBaseFrame=item.TryGetProperty("base_frame",out var baseFrameValue);
        if(hasBaseFrame==item.TryGetProperty(legacyField,out _))
            throw Invalid(path,
                $"Supply exactly one of {legacyField} or base_frame.",
                "INVALID_ARGUMENT");
        return hasBaseFrame?DrawingWorkplane.Parse(baseFrameValue):null;
    }
    /// <summary>
    /// The profile face is identified by a handle, a 64-char uppercase hex topology token and a
    /// canonical positive Int64 native id. The sweep form adds a distinct path curve. Extrusion and
    /// revolve read a vector and an amount, checked with the same rules as ParseProfileSolid.
    /// </summary>
    static EntitySpec ParseFaceProfileSolid390(JsonElement item,string path,string layer,string kind){
        var fields=new List<string>{"type","kind","layer","profile_face"};
        fields.AddRange(kind switch{
            "extrusion"=>new[]{"direction","taper_angle"},
            "revolve"=>new[]{"axis_origin","axis_direction","angle","start_angle"},
            "sweep"=>new[]{"path_handle","path_token","base_point","align","bank","twist_angle","scale_factor"},
            _=>throw Invalid(path+".kind","A face profile supports extrusion, revolve or sweep.","INVALID_ARGUMENT")
        });
        Shape(item,path,fields.ToArray());
        var profile=Required(item,"profile_face",path);
        string profilePath=path+".profile_face";
        Shape(profile,profilePath,"handle","topology_token","native_id");
        string profileHandle=CurveHandle(profile,"handle",profilePath);
        string topologyToken=Text(profile,"topology_token",profilePath,64);
        // The "and" pattern binds tighter than "or", so any char outside 0-9 and A-F is rejected,
        // including lowercase hex.
        if(topologyToken.Length!=64||topologyToken.Any(c=>c is < '0' or > '9'and<'A' or>'F'))
            throw Invalid(profilePath+".topology_token","Expected the exact uppercase topology snapshot token.","INVALID_ARGUMENT");
        string nativeId=Text(profile,"native_id",profilePath,19);
        // A canonical id has no sign, whitespace or leading zeros. "007" parses as 7, but it fails
        // the round-trip comparison.
        if(!long.TryParse(nativeId,NumberStyles.None,CultureInfo.InvariantCulture,out long parsedNativeId)||
            parsedNativeId<=0||nativeId!=parsedNativeId.ToString(CultureInfo.InvariantCulture))
            throw Invalid(profilePath+".native_id","Expected a canonical positive Int64 face ID from the current source topology.","INVALID_ARGUMENT");
        var selection=new SolidFaceProfile390(profileHandle,topologyToken,nativeId);
        var zero=new Point3(0,0,0);
        if(kind=="sweep"){
            string pathHandle=CurveHandle(item,"path_handle",path);
            if(pathHandle==profileHandle)throw Invalid(path+".path_handle","The path must be a distinct native curve.","INVALID_ARGUMENT");
            string? pathToken=null;if(item.TryGetProperty("path_token",out var pathTokenValue)){
                pathToken=Text(item,"path_token",path,64);
                // The optional path token must be exactly 64 uppercase hex digits.
                if(pathToken.Length!=64||pathToken.Any(c=>!Uri.IsHexDigit(c)||char.IsLower(c)))
                    throw Invalid(path+".path_token","Use the exact current uppercase geometry.native_curve.curve_token.","INVALID_ARGUMENT");
            }
            return new FaceProfileSolidSpec390(kind,selection,zero,zero,0,0,pathHandle,TripleValue(item,"base_point",path),
                Boolean("align"),Boolean("bank"),Number(Required(item,"twist_angle",path),path+".twist_angle",-1000000000,Maximum),
                Number(Required(item,"scale_factor",path),path+".scale_factor",Minimum,Maximum),layer,pathToken);
        }
        bool Boolean(string name){
            var value=Required(item,name,path);
            if(value.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid(path+"."+name,"Expected boolean.","INVALID_ARGUMENT");
            return value.GetBoolean();
        }
        string vectorName=kind=="extrusion"?"direction":"axis_direction";
        var vector=TripleValue(item,vectorName,path);
        if(Math.Sqrt(vector.X*vector.X+vector.Y*vector.Y+vector.Z*vector.Z)<Minimum)
            throw Invalid(path+"."+vectorName,"A nonzero extrusion displacement or revolution axis is required.","INVALID_ARGUMENT");
        string amountName=kind=="extrusion"?"taper_angle":"angle";
        double amount=Number(Required(item,amountName,path),path+"."+amountName,-1000000000,Maximum);
        if(kind=="extrusion"?Math.Abs(amount)>=Math.PI/2:amount<=0||amount>Math.Tau)
            throw Invalid(path+"."+amountName,"Extrusion taper must be between -pi/2 and pi/2; revolution angle must be positive and no greater than 2pi.","INVALID_ARGUMENT");
        return new FaceProfileSolidSpec390(kind,selection,vector,
            kind=="extrusion"?zero:TripleValue(item,"axis_origin",path),amount,
            kind=="extrusion"?0:Number(Required(item,"start_angle",path),path+".start_angle",-1000000000,Maximum),null,null,false,false,0,1,layer,null);
    }
    /// <summary>
    /// fillet_copy and chamfer_copy select edges, and shell_copy selects faces to remove; only the
    /// shell list may be empty. IDs are canonical positive Int64 strings without duplicates. The
    /// main scalar and any other distance are 0.001..1e6 mm.
    /// </summary>
    static EntitySpec ParseSolidFinishingCopy(JsonElement item,string path,string layer,string kind){
        string member=kind=="shell_copy"?"remove_faces":"edges";
        var fields=new List<string>{"type","kind","layer","source_handle","topology_token",member};
        fields.AddRange(kind switch{
            "fillet_copy"=>new[]{"radius"},
            "chamfer_copy"=>new[]{"base_face","base_distance","other_distance"},
            _=>new[]{"thickness"}
        });
        if(kind=="shell_copy")fields.Add("side");
        Shape(item,path,fields.ToArray());
        string source=Validation.NormalizeHandle(Text(item,"source_handle",path,16));
        string token=Text(item,"topology_token",path,64);
        if(token.Length!=64||token.Any(c=>c is < '0' or > '9'and<'A' or>'F'))
            throw Invalid(path+".topology_token","Expected the exact uppercase topology snapshot token.","INVALID_ARGUMENT");
        var selections=Required(item,member,path);
        if(selections.ValueKind!=JsonValueKind.Array||(kind!="shell_copy"&&selections.GetArrayLength()<1))
            throw Invalid(path+"."+member,"Select at least one subentity from the current topology snapshot.","INVALID_ARGUMENT");
        string[] values=selections.EnumerateArray().Select(value=>NativeId(value)).ToArray();
        if(values.Distinct(StringComparer.Ordinal).Count()!=values.Length)
            throw Invalid(path+"."+member,"Duplicate subentities.","INVALID_ARGUMENT");
        string scalarName=kind=="fillet_copy"?"radius":kind=="shell_copy"?"thickness":"base_distance";
        return new SolidFinishingCopySpec(kind,source,token,values,
            kind=="chamfer_copy"?NativeId(Required(item,"base_face",path)):null,
            Number(Required(item,scalarName,path),path+"."+scalarName,.001,1000000),
            kind=="chamfer_copy"?Number(Required(item,"other_distance",path),path+".other_distance",.001,1000000):0,layer,
            kind=="shell_copy"?SolidShellSide353.Parse(item,path):"inward");
        string NativeId(JsonElement value){
            if(value.ValueKind!=JsonValueKind.String||!long.TryParse(value.GetString(),NumberStyles.None,CultureInfo.InvariantCulture,out long id)||id<=0||value.GetString()!=id.ToString(CultureInfo.InvariantCulture))
                throw Invalid(path+"."+member,"Native IDs must be canonical positive Int64 decimal strings from the current snapshot.","INVALID_ARGUMENT");
            return value.GetString()!;
        }
    }
    /// <summary>
    /// A translation's displacement length may be at most 1e6. Rotation and mirror need a direction
    /// longer than Minimum. The rotation angle lies within +/-2*pi, and a mirror stores 0.
    /// </summary>
    static EntitySpec ParseSolidTransformCopy(JsonElement item,string path,string layer){
        Shape(item,path,"type","kind","layer","source_handle","transform");
        string source=Validation.NormalizeHandle(Text(item,"source_handle",path,16));
        var transform=Required(item,"transform",path);var transformPath=path+".transform";
        if(transform.ValueKind!=JsonValueKind.Object)throw Invalid(transformPath,"Expected a transform object.");
        string kind=Text(transform,"kind",transformPath,16);SolidCopyTransform parsed;
        if(kind=="translation"){
            Shape(transform,transformPath,"kind","displacement");
            var v=TripleValue(transform,"displacement",transformPath);
            if(Math.Sqrt(v.X*v.X+v.Y*v.Y+v.Z*v.Z)>1000000)throw Invalid(transformPath+".displacement","Translation is limited to 1000000 mm.","INVALID_GEOMETRY");
            parsed=new(kind,v,null,null,0);
        }else if(kind is "rotation" or "mirror"){string originName=kind=="rotation"?"axis_origin":"plane_origin",directionName=kind=="rotation"?"axis_direction":"plane_normal";
            if(kind=="rotation")Shape(transform,transformPath,"kind",originName,directionName,"angle");
            else Shape(transform,transformPath,"kind",originName,directionName);
            var origin=TripleValue(transform,originName,transformPath);
            var direction=TripleValue(transform,directionName,transformPath);
            if(Math.Sqrt(direction.X*direction.X+direction.Y*direction.Y+direction.Z*direction.Z)<Minimum)throw Invalid(transformPath+"."+directionName,"Direction must be a nonzero vector.","INVALID_GEOMETRY");
            parsed=new(kind,null,origin,direction,kind=="rotation"?Number(Required(transform,"angle",transformPath),transformPath+".angle",-Math.Tau,Math.Tau):0);
        }else throw Invalid(transformPath+".kind","Expected translation, rotation or mirror.");
        return new SolidTransformCopySpec(source,parsed,layer);
    }
    /// <summary>
    /// Same bounds as TripleValue, but the caller supplies the full element path.
    /// </summary>
    static Point3 SpatialPoint441(JsonElement value,string path)
    {
        if(value.ValueKind!=JsonValueKind.Array || value.GetArrayLength()!=3)
            throw Invalid(path,"Expected WCS XYZ triple in millimeters.","INVALID_GEOMETRY");
        return new(Number(value[0],path+"[0]",-1000000000,Maximum),
            Number(value[1],path+"[1]",-1000000000,Maximum),
            Number(value[2],path+"[2]",-1000000000,Maximum));
    }
    /// <summary>
    /// Per-axis coincidence in 3D, using the same Minimum resolution as Coincident.
    /// </summary>
    static bool SpatialCoincident441(Point3 first,Point3 second)=>
        Math.Abs(first.X-second.X)<Minimum && Math.Abs(first.Y-second.Y)<Minimum &&
        Math.Abs(first.Z-second.Z)<Minimum;
    /// <summary>
    /// The 3D counterpart of ParseFitSpline408, using tolerant coincidence. Consecutive points and
    /// the two endpoints must differ on some axis by at least 1e-9.
    /// </summary>
    internal static SpatialFitSplineSpec441 ParseSpatialFitSpline441(JsonElement item,string path,string layer)
    {
        Shape(item,path,"type","layer","construction","fit_points","fit_tolerance","start_tangent","end_tangent");
        if(Text(item,"construction",path,32)!="fit_points_3d")
            throw Invalid(path+".construction","Expected fit_points_3d construction.");
        var points=Required(item,"fit_points",path);
        if(points.ValueKind!=JsonValueKind.Array || points.GetArrayLength()<2)
            throw Invalid(path+".fit_points","An open spatial fitted curve requires at least two ordered WCS XYZ fit points.","INVALID_GEOMETRY");
        var fit=new Point3[points.GetArrayLength()];
        for(int i=0;i<fit.Length;i++)
        {
            string local=path+$".fit_points[{i}]";
            fit[i]=SpatialPoint441(points[i],local);
            if(i>0 && SpatialCoincident441(fit[i-1],fit[i]))
                throw Invalid(local,"Consecutive fit points must differ by at least the coordinate resolution 1e-9.","INVALID_GEOMETRY");
        }
        if(SpatialCoincident441(fit[0],fit[^1]))
            throw Invalid(path+".fit_points","fit_points_3d creates an open native cubic Spline; first and last fit points must differ.","INVALID_GEOMETRY");
        double tolerance=Number(Required(item,"fit_tolerance",path),path+".fit_tolerance",0,Maximum);
        bool hasStart=item.TryGetProperty("start_tangent",out _);
        bool hasEnd=item.TryGetProperty("end_tangent",out _);
        if(hasStart!=hasEnd)throw Invalid(path,"Supply both endpoint tangents or omit both for native automatic tangents.");
        Point3? start=null;Point3? end=null;
        if(hasStart)
        {
            start=SpatialPoint441(Required(item,"start_tangent",path),path+".start_tangent");
            end=SpatialPoint441(Required(item,"end_tangent",path),path+".end_tangent");
            foreach(var tangent in new[]{("start_tangent",start),("end_tangent",end)})
                if(Math.Max(Math.Abs(tangent.Item2.X),Math.Max(Math.Abs(tangent.Item2.Y),Math.Abs(tangent.Item2.Z)))<Minimum)
                    throw Invalid(path+"."+tangent.Item1,"Endpoint tangent must be a nonzero WCS vector with a component of at least 1e-9.","INVALID_GEOMETRY");
        }
        return new SpatialFitSplineSpec441(fit,tolerance,start,end,layer);
    }
    /// <summary>
    /// Needs 2 vertices, or 3 when closed. Consecutive vertices must not coincide, and a closed
    /// polyline must not repeat its first vertex, because closing adds the last segment.
    /// </summary>
    internal static Polyline3dSpec441 ParsePolyline3d441(JsonElement item,string path,string layer)
    {
        Shape(item,path,"type","layer","vertices","closed");
        bool closed=Boolean(item,"closed",path,false);
        var value=Required(item,"vertices",path);
        if(value.ValueKind!=JsonValueKind.Array || value.GetArrayLength()<(closed?3:2))
            throw Invalid(path+".vertices",
                "Expected at least two WCS XYZ vertices, at least three for a closed Polyline3d.",
                "INVALID_GEOMETRY");
        var vertices=new Point3[value.GetArrayLength()];
        for(int i=0;i<vertices.Length;i++)
        {
            string local=path+$".vertices[{i}]";
            vertices[i]=SpatialPoint441(value[i],local);
            if(i>0 && SpatialCoincident441(vertices[i-1],vertices[i]))
                throw Invalid(local,"Zero-length 3D segment.","INVALID_GEOMETRY");
        }
        if(closed && SpatialCoincident441(vertices[0],vertices[^1]))
            throw Invalid(path+".vertices","Closed Polyline3d must not repeat its first vertex; closed adds the final segment.","INVALID_GEOMETRY");
        return new Polyline3dSpec441(vertices,closed,layer);
    }

    /// <summary>
    /// Reads a clamped B-spline over [0,1] with a degree of 1..5. It needs degree+1 or more
    /// controls and exactly controls+degree+1 knots. For degree 2 with 4 controls,
    /// [0,0,0,0.5,1,1,1] is valid.
    /// </summary>
    internal static SplineSpec ParseSpline(JsonElement item,string path,string layer){
        Shape(item,path,"type","layer","degree","control_points","knots","weights","closed");
        bool closed=Boolean(item,"closed",path,false);
        double degreeValue=Number(Required(item,"degree",path),path+".degree",1,5);
        if(degreeValue!=Math.Truncate(degreeValue))throw Invalid(path+".degree","Spline degree must be an integer.");
        int degree=(int)degreeValue;
        var controls=Required(item,"control_points",path);
        if(controls.ValueKind!=JsonValueKind.Array||controls.GetArrayLength()<degree+1)throw Invalid(path+".control_points","Expected at least degree+1 XY control points.","INVALID_GEOMETRY");
        var points=new Point2[controls.GetArrayLength()];
        for(int i=0;i<points.Length;i++){var value=controls[i];var local=path+$".control_points[{i}]";if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=2)throw Invalid(local,"Expected XY pair.","INVALID_GEOMETRY");points[i]=new(Number(value[0],local+"[0]",-1000000000,Maximum),Number(value[1],local+"[1]",-1000000000,Maximum));}
        static bool TooClose(Point2 a,Point2 b)=>Math.Pow(a.X-b.X,2)+Math.Pow(a.Y-b.Y,2)<1e-12;
        // Neighboring controls must be at least 1e-6 apart (squared distance 1e-12). A closed
        // spline needs at least 4 controls with the first exactly equal to the last. An open
        // spline's ends must be separated.
        if(points.Zip(points.Skip(1),TooClose).Any(v=>v)||(closed?points.Length<4||points[0]!=points[^1]:TooClose(points[0],points[^1])))throw Invalid(path+".control_points","Neighboring controls must be at least1e-6 mm apart. Closed curves require at least4 controls and exactly repeated first/last control; open endpoints must be separated.","INVALID_GEOMETRY");
        var knotsValue=Required(item,"knots",path);
        if(knotsValue.ValueKind!=JsonValueKind.Array||knotsValue.GetArrayLength()!=points.Length+degree+1)throw Invalid(path+".knots","Knot count must equal control count+degree+1.","INVALID_GEOMETRY");
        double[] knots=knotsValue.EnumerateArray().Select((v,i)=>Number(v,path+$".knots[{i}]",0,1)).ToArray();
        // The first degree+1 knots must be 0. Skip(points.Length) leaves exactly the last degree+1
        // knots, which must all be 1.
        if(!knots.Take(degree+1).All(v=>v==0)||!knots.Skip(points.Length).All(v=>v==1))throw Invalid(path+".knots","Clamped knot vector must have degree+1 endpoint knots at0 and1.","INVALID_GEOMETRY");
        // Interior knots must lie strictly inside (0,1) and be nondecreasing, with no value
        // repeated more than degree times.
        int multiplicity=0;for(int i=degree+1;i<points.Length;i++){if(knots[i]<=0||knots[i]>=1||knots[i]<knots[i-1])throw Invalid(path+".knots","Internal knots must be ordered and strictly within0..1.","INVALID_GEOMETRY");multiplicity=knots[i]==knots[i-1]?multiplicity+1:1;if(multiplicity>degree)throw Invalid(path+".knots","Internal knot multiplicity exceeds degree.","INVALID_GEOMETRY");}
        // Unequal neighboring knots must be at least 1e-6 apart, so 0.5 followed by 0.5000005
        // fails.
        for(int i=1;i<knots.Length;i++)if(knots[i]!=knots[i-1]&&knots[i]-knots[i-1]<.000001)throw Invalid(path+".knots","Distinct knots must be separated by at least1e-6.","INVALID_GEOMETRY");
        var weightsValue=Required(item,"weights",path);
        // An empty weights array means a nonrational spline. Otherwise there is one weight per
        // control, each 0.01..100.
        if(weightsValue.ValueKind!=JsonValueKind.Array||(weightsValue.GetArrayLength()!=0&&weightsValue.GetArrayLength()!=points.Length))throw Invalid(path+".weights","Use empty weights for nonrational, otherwise one weight per control point.","INVALID_GEOMETRY");
        double[] weights=weightsValue.EnumerateArray().Select((v,i)=>Number(v,path+$".weights[{i}]",.01,100)).ToArray();
        return new SplineSpec(degree,points,knots,weights,layer,closed);
    }
}
