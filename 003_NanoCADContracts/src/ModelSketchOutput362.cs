/*
 * Reports a native sketch lifecycle request's entity changes, undo history and per-sketch changes.
 */
namespace NanoCAD.Contracts;
public sealed record ModelSketchOutput362(string operation_id,string status,bool replayed,EntityRef[] modified,EntityRef[] erased,EntityRef[] created,CopyMapping[] copies,string undo_history,ModelSketchChange362[] model_sketch_lifecycle);
