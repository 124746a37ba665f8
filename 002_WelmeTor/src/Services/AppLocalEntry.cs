/*
 * Record of a local entry: id, source, string state map, open time and optional expiry.
 */
namespace WelmeTor.Services;

public sealed record AppLocalEntry(
    string Id,
    string Source,
    Dictionary<string, string> State,
    DateTime OpenedUtc,
    DateTime? ExpiresUtc);
