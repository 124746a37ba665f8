using System;

namespace WelmeTor.Services;

/// <summary>
/// The bay-facing maintenance-holder rules for a stand-down.
/// </summary>
public static class StandDownMaintenanceRules
{
    /// <summary>
    /// Does a stand-down hold the install? It does whenever one is standing,
    /// whatever its scope and whether or not <paramref name="deadlinePassed"/>.
    /// </summary>
    public static bool HoldsInstall(bool standDownStanding, bool deadlinePassed) =>
        standDownStanding;

    /// <summary>
    /// May this maintenance request clean the disk? Only while a stand-down
    /// stands and the action is "clean".
    /// </summary>
    public static bool HoldsDiskCleanupRequest(string? action, bool standDownStanding) =>
        standDownStanding
            && string.Equals(action?.Trim(), "clean", StringComparison.OrdinalIgnoreCase);
}
