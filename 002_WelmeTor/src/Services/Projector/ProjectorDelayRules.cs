#pragma warning disable CS1591
using System;

#nullable disable

namespace WelmeTor.Services.Projector;

/// <summary>
/// Pure delayed-alert policy: how long a projector intent is allowed to run,
/// how the next delivery attempt is paced, whether the one alert is due, and
/// when an open contact-outage episode has recovered. Pure so callers drive it
/// through injected timestamps and settings.
/// </summary>
public static class ProjectorDelayRules
{
    /// <summary>Default minutes a delayed projector alert waits after the
    /// attempt's first command.</summary>
    public const int DefaultAlertAfterMinutes = 4;
    /// <summary>One to sixty minutes, whole minutes.</summary>
    public const int MinAlertAfterMinutes = 1;
    public const int MaxAlertAfterMinutes = 60;

    /// <summary>The slow ten-minute attempt cadence.</summary>
    public static readonly TimeSpan SlowCadence = TimeSpan.FromMinutes(10);

    /// <summary>The two-tone vocabulary of delayed outcomes: the command
    /// reached its target, or contact returned.</summary>
    public const string HowReachedTarget = "reached_target";
    public const string HowContactReturned = "contact_returned";

    /// <summary>Causes recorded with a delayed outcome.</summary>
    public const string CauseTargetGone = "target_gone";
    public const string CauseStoodDown = "stood_down";
    public const string CauseModuleOff = "module_off";

    /// <summary>
    /// The delayed-alert horizon: the operator's minute setting (clamped to
    /// the allowed range) but never inside the retry window — the transition
    /// interval plus one full poll.
    /// </summary>
    public static TimeSpan AlertAfter(int? settingMinutes, int transitionSeconds, TimeSpan longestPoll)
    {
        var configured = TimeSpan.FromMinutes(Math.Clamp(
            settingMinutes ?? DefaultAlertAfterMinutes, MinAlertAfterMinutes, MaxAlertAfterMinutes));
        var retryFloor = TimeSpan.FromSeconds(Math.Max(0, transitionSeconds)) + longestPoll;
        return configured > retryFloor ? configured : retryFloor;
    }

    /// <summary>
    /// How long to wait before the next attempt. While unreachable: one poll
    /// until the alert has been raised, then the slow cadence. Otherwise: the
    /// normal spacing until the normal attempts are used up, then the slow
    /// cadence.
    /// </summary>
    public static TimeSpan NextAttemptIn(
        int attemptsCounted, bool unreachable, bool alertRaised,
        TimeSpan normalSpacing, TimeSpan longestPoll, int normalAttempts)
    {
        if (unreachable)
            return alertRaised ? SlowCadence : longestPoll;
        return attemptsCounted >= normalAttempts
            ? SlowCadence
            : normalSpacing;
    }

    /// <summary>
    /// Whether the one delayed alert is due: an attempt with a first command,
    /// not yet alerted and not suspended, whose alert horizon has elapsed
    /// since that first command.
    /// </summary>
    public static bool DelayedDue(
        DateTime? firstCommandUtc, bool alreadyRaised, bool suspended,
        DateTime nowUtc, TimeSpan alertAfter)
        => firstCommandUtc is { } start && !alreadyRaised && !suspended
           && nowUtc - start >= alertAfter;

    /// <summary>
    /// Whether an open contact-outage episode has recovered: there is an
    /// outage and the reported health is ok again.
    /// </summary>
    public static bool IdleEpisodeRecovered(bool contactOutage, ProjectorReachability health)
        => contactOutage && health == ProjectorReachability.Ok;
}
