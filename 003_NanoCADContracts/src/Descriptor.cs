/*
 * Immutable record describing a bridge instance: protocol version, pipe name, process id with
 * start ticks, session, host and bridge versions, and creation time as text.
 */
namespace NanoCAD.Contracts
{
    public sealed record Descriptor(string protocol_version, string bridge_instance_id, string pipe_name, int process_id, long process_start_utc_ticks, int session_id, string host_version, string bridge_version, string created_at_utc);
}
