/*
 * Result record reporting entity changes, replay state, undo history and profile changes.
 */
namespace NanoCAD.Contracts;
public sealed record ModelProfileOutput340(string operation_id,string status,bool replayed,EntityRef[]modified,EntityRef[]erased,EntityRef[]created,CopyMapping[]copies,string undo_history,ModelProfileChange340[]model_profile_changes);
