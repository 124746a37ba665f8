using System.Collections.Generic;
using System.Linq;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// A remembered display: the stable ids of the monitors that make up the display, the monitor's
/// friendly name, and the Windows device name.
/// </summary>
public sealed record DisplayRef(IReadOnlyList<string> MonitorStableIds, string MonitorFriendlyName, string DeviceName)
{
    public bool Equals(DisplayRef? other) =>
        other is not null
        && MonitorStableIds.SequenceEqual(other.MonitorStableIds)
        && MonitorFriendlyName == other.MonitorFriendlyName
        && DeviceName == other.DeviceName;

    public override int GetHashCode() =>
        HashCode.Combine(string.Join("\n", MonitorStableIds), MonitorFriendlyName, DeviceName);

    /// <summary>The saved form of this display.</summary>
    public SavedDisplay ToSaved() => new SavedDisplay
    {
        MonitorStableIds = MonitorStableIds.ToList(),
        MonitorFriendlyName = MonitorFriendlyName,
        DeviceName = DeviceName,
    };

    /// <summary>The display described by a saved display, or null when there is none.</summary>
    public static DisplayRef? From(SavedDisplay? saved)
    {
        if (saved is null)
            return null;
        return new DisplayRef([.. saved.MonitorStableIds], saved.MonitorFriendlyName, saved.DeviceName);
    }
}
