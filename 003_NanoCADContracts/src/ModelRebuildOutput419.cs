/*
 * Result of one operation: its id, status, replay flag, modified, erased and created entities,
 * copies, undo history and model rebuilds.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ModelRebuildOutput419(
    string operation_id,
    string status,
    bool replayed,
    EntityRef[] modified,
    EntityRef[] erased,
    EntityRef[] created,
    CopyMapping[] copies,
    string undo_history,
    ModelRebuildChange419[] model_rebuilds);
