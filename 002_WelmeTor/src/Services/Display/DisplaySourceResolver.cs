namespace WelmeTor.Services.Display;

/// <summary>
/// Matches a saved display identity (monitor stable ids, GDI device name, monitor
/// model names) against the live logical displays. Stable ids win; the device name
/// is the fallback for a source saved without ids; the model name is the last resort,
/// a like-for-like substitute.
/// </summary>
public static class DisplaySourceResolver
{
    public static DisplayResolution Resolve(
        IReadOnlyList<string>? savedStableIds,
        string? savedDeviceName,
        string? savedFriendlyName,
        IReadOnlyList<LogicalDisplayInfo> topology)
    {
        var ids = (savedStableIds ?? []).Where(id => !string.IsNullOrEmpty(id)).ToList();
        if (ids.Count > 0)
        {
            var byId = topology.Where(d => d.Monitors.Any(m =>
                ids.Contains(m.StableId, StringComparer.OrdinalIgnoreCase))).ToList();
            if (byId.Count > 0) return new DisplayResolution(DisplayMatchRule.StableId, byId);
        }
        else if (!string.IsNullOrEmpty(savedDeviceName))
        {
            var byName = topology.Where(d =>
                string.Equals(d.DeviceName, savedDeviceName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count > 0) return new DisplayResolution(DisplayMatchRule.DeviceName, byName);
        }
        if (!string.IsNullOrWhiteSpace(savedFriendlyName))
        {
            var byModel = topology.Where(d => string.Equals(DisplayIdentityService.ComposeFriendlyName(d),
                savedFriendlyName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byModel.Count > 0) return new DisplayResolution(DisplayMatchRule.FriendlyName, byModel);
        }
        return new DisplayResolution(DisplayMatchRule.None, []);
    }

    /// <summary>Whether a saved source and a live display are the same display: by
    /// shared stable id when both sides carry ids, else by device name.</summary>
    public static bool SameDisplay(IReadOnlyList<string>? savedStableIds, string? savedDeviceName,
        IReadOnlyList<string>? liveStableIds, string? liveDeviceName)
    {
        var saved = (savedStableIds ?? []).Where(id => !string.IsNullOrEmpty(id)).ToList();
        var live = (liveStableIds ?? []).Where(id => !string.IsNullOrEmpty(id)).ToList();
        if (saved.Count > 0 && live.Count > 0)
            return saved.Intersect(live, StringComparer.OrdinalIgnoreCase).Any();
        return !string.IsNullOrEmpty(savedDeviceName)
               && string.Equals(savedDeviceName, liveDeviceName, StringComparison.OrdinalIgnoreCase);
    }
}
