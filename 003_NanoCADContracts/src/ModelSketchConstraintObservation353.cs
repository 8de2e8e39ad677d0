/*
 * Holds the observed constraints of one sketch as raw JSON elements, along with solver status, a
 * completeness flag and warnings.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ModelSketchConstraintObservation353(
    string document_id,
    string sketch_id,
    string scope_id,
    string network,
    string solver_status,
    bool constraints_complete,
    JsonElement[] constraints,
    string unavailable_reason,
    string warning);
