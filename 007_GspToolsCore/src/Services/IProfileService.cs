using GspTools.Core.Models;
using GspTools.Core.Models.Round;

namespace GspTools.Core.Services;

/// <summary>
/// Saves and restores named, whole-settings snapshots of GSPro's settings.json. A profile is the
/// settings file's own content plus a name and a saved-at timestamp.
/// </summary>
public interface IProfileService
{
    /// <summary>
    /// Snapshots the current in-memory <paramref name="settings"/> (not the file on disk) under
    /// <paramref name="name"/>.
    /// </summary>
    /// <param name="settings">The in-memory settings to snapshot (the caller decides whether to flush first).</param>
    /// <param name="name">The profile name.</param>
    /// <param name="description">An optional note stored in the profile file.</param>
    void SaveProfile(GameSettings settings, string name, string? description = null);

    /// <summary>
    /// Reads one profile by name.
    /// </summary>
    /// <param name="name">The profile name to look up.</param>
    /// <returns>The profile, or null when no such profile exists.</returns>
    SettingsProfile? LoadProfile(string name);

    /// <summary>
    /// Lists every profile.
    /// </summary>
    IReadOnlyList<ProfileSummary> ListProfiles();

    /// <summary>
    /// Computes the diff between the given in-memory settings and the stored profile, without
    /// applying anything.
    /// </summary>
    /// <param name="settings">The current in-memory settings to compare against.</param>
    /// <param name="profileName">The profile to diff against.</param>
    /// <returns>One <see cref="FieldDiff"/> per differing path.</returns>
    IReadOnlyList<FieldDiff> DiffProfile(GameSettings settings, string profileName);

    /// <summary>
    /// Applies the named profile to the given in-memory settings (the caller persists via
    /// <see cref="ISettingsService.WriteSettings"/>). An optional <paramref name="onlyFields"/> subset
    /// limits the apply to the named dotted paths.
    /// </summary>
    /// <param name="settings">The live settings document to restore the profile into.</param>
    /// <param name="profileName">The profile to apply.</param>
    /// <param name="onlyFields">Optional dotted paths to restrict the apply to; all differing fields when null.</param>
    void ApplyProfile(GameSettings settings, string profileName, IEnumerable<string>? onlyFields = null);

    /// <summary>
    /// Deletes a profile.
    /// </summary>
    /// <param name="name">The profile name.</param>
    void DeleteProfile(string name);
}
