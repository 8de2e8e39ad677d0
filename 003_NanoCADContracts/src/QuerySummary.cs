/*
 * Tallies query candidates by type, by layer and by name-match source, and grows one combined
 * envelope, so the counts do not depend on any entity page cap. Call Add once per candidate, then
 * call Result to copy the current state into a Page record. Page's optional fields are left out of
 * System.Text.Json output when they are null. When a spatial filter is given, candidates whose
 * envelope cannot be judged against it are counted apart and do not enter the total.
 */
namespace NanoCAD.Contracts;

using System.Text.Json.Serialization;

/// <summary>Aggregates candidates without retaining their rows.</summary>
public sealed class QuerySummary {
    private readonly SortedDictionary<string, long> _types = new(StringComparer.Ordinal);
    /// <summary>
    /// Layer keys compare case-insensitively, so "Walls" and "WALLS" add to one count, which is
    /// stored under the spelling seen first.
    /// </summary>
    private readonly SortedDictionary<string, long> _layers = new(StringComparer.OrdinalIgnoreCase);
    private readonly SortedDictionary<string, long> _nameMatches=new(StringComparer.Ordinal);
    private QueryEnvelope? _bounds;
    private long _total,_unavailable,_spatiallyExcluded;

    /// <summary>Counts a candidate independently of an entity page cap. An explicit spatial filter first qualifies every concrete envelope.</summary>
    public void Add(string type, string layer, QueryEnvelope? envelope, QueryBounds407 filter,string? nameMatchSource=null) {
        // With no filter, every candidate is counted, including one with no envelope.
        if (filter is not null) {
            // A missing envelope, or one not usable for this filter, is counted as spatially
            // excluded instead of being added to the total.
            if (envelope is not { } spatial || !spatial.AvailableFor(filter)) {
                _spatiallyExcluded++;
                return;
            }
            // A usable envelope that falls outside the filter is dropped without being counted
            // anywhere.
            if (!spatial.Matches(filter)) return;
        }
        _total++;
        _types[type] = _types.GetValueOrDefault(type) + 1;
        _layers[layer] = _layers.GetValueOrDefault(layer) + 1;
        if (nameMatchSource is not null) _nameMatches[nameMatchSource]=_nameMatches.GetValueOrDefault(nameMatchSource)+1;
        // A candidate with no finite envelope still counts in the total and by type and layer, but
        // only raises the unavailable-bounds count.
        if (envelope is { IsFiniteXYZ: true } e) _bounds = _bounds is null ? e : _bounds.Value.Union(e);
        else _unavailable++;
    }

    /// <summary>
    /// Here "complete" means no next cursor was given. The scope is "entire_query" only when that
    /// holds and this is not a continuation, so a last page reached by continuation reports
    /// "this_page". The name-match breakdown appears only when unavailableBodyNames is supplied.
    /// </summary>
    public object Result(string space,string? nextCursor=null,bool continuation=false,int? unavailableBodyNames=null) {
        var total = _total;
        var byType = _types.Select(count => new { type = count.Key, count = count.Value }).ToArray();
        var byLayer = _layers.Select(count => new { layer = count.Key, count = count.Value }).ToArray();
        var bounds = _bounds is { } envelope
            ? new { min=new[] { envelope.MinX, envelope.MinY, envelope.MinZ },max=new[] { envelope.MaxX, envelope.MaxY, envelope.MaxZ },coordinate_system="WCS",kind="combined_candidate_envelope" }
            : null;
        var unavailable = _unavailable;
        var spatiallyExcluded = _spatiallyExcluded;
        return new Page(true,total,byType,byLayer,bounds,unavailable,spatiallyExcluded,nextCursor is null,nextCursor,nextCursor is null && !continuation ? "entire_query" : "this_page",space,unavailableBodyNames,unavailableBodyNames is null?null:_nameMatches.Select(pair=>new{source=pair.Key,count=pair.Value}).ToArray());
    }
    /// <summary>
    /// Parameter names are the snake_case keys written to JSON.
    /// </summary>
    private sealed record Page(bool summary_only,long total_count,object by_type,object by_layer,object? bounds,long bounds_unavailable_count,long spatial_excluded_unavailable_bounds_count,bool complete,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? next_cursor,string aggregation_scope,string space,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]int? page_solids_excluded_unavailable_name,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]object? by_body_name_match_source);
}
