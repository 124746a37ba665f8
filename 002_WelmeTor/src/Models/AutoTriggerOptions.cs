/*
 * Packs auto-trigger tuning into an immutable record built from AppConfiguration. FromSettings
 * copies each setting into its positional parameter, and the player list comes from
 * PlayerProfile.FromAppConfiguration.
 */
using static WelmeTor.Services.SwingTriggerDefaults;

namespace WelmeTor.Models;

/// <summary>
/// Record equality compares Players by reference, so two snapshots holding identical players in
/// different list instances are not equal.
/// </summary>
public sealed record AutoTriggerOptions(
    IReadOnlyList<PlayerProfile> Players,
    bool TrackTempoCandidates,
    double TempoSpikeG,
    bool TrackImpactCandidates,
    double ImpactSpikeG,
    double ImpactClusterG,
    long ThrottleMs,
    bool AllowLowSnr,
    bool DiagnosticsEnabled,
    bool StillnessGateEnabled,
    double MotionSpikeG,
    double ClusterThresholdG,
    double MinimumMotionElevatedG,
    long LandingQuietMs,
    long LandingCheckIntervalMs,
    long LandingMaxWaitMs,
    long StandingStillRequiredMs,
    double BackgroundThresholdG,
    long BackgroundCheckIntervalMs,
    int AxisMaskDefault)
{
    /// <summary>
    /// Arguments are positional, so their order must match the record's parameters. Two names
    /// differ: RecordingThrottleMs feeds ThrottleMs, and AllowLowSnrRecording feeds AllowLowSnr.
    /// </summary>
    public static AutoTriggerOptions FromSettings(AppConfiguration settings) =>
        new(
            PlayerProfile.FromAppConfiguration(settings),
            settings.TrackTempoCandidates,
            settings.TempoSpikeG,
            settings.TrackImpactCandidates,
            settings.ImpactSpikeG,
            settings.ImpactClusterG,
            settings.RecordingThrottleMs,
            settings.AllowLowSnrRecording,
            settings.DiagnosticsEnabled,
            settings.StillnessGateEnabled,
            settings.MotionSpikeG,
            settings.ClusterThresholdG,
            settings.MinimumMotionElevatedG,
            settings.LandingQuietMs,
            settings.LandingCheckIntervalMs,
            settings.LandingMaxWaitMs,
            settings.StandingStillRequiredMs,
            settings.BackgroundThresholdG,
            settings.BackgroundCheckIntervalMs,
            settings.AxisMaskDefault);
}
