/*
 * Result records for write operations: CreatedEntities reports created entity references, replay
 * state and undo history, and leaves its optional fit arrays out of JSON when they are null.
 */
namespace NanoCAD.Contracts;
using System.Text.Json.Serialization;

public sealed record CreatedEntities(string operation_id,string status,bool replayed,EntityRef[] created,string undo_history,
 [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]SmoothPolylineFit409[]? polyline_fits=null,
 [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]ModelSketchCreation410[]? model_sketch_creation=null);
public sealed record WriteErrorDetails(string operation_id,string outcome,bool replayed,string undo_history,object cause);
