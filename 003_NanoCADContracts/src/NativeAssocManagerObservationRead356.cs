/*
 * Positional record holding one observation of a native association manager's handles, runtime
 * type and completeness.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record NativeAssocManagerObservationRead356(string subject_scope, string mcs_owner_document_id, string manager_handle, string owner_handle, string runtime_type, bool private_state_complete, string observation_scope);
