/*
 * Builds the ordered list of coloured pills for the staff console's health strip from one snapshot
 * of facts. Build goes through the facts in a fixed order: enrolment, sync age, then uploads or
 * plan, then recording, then one pill per staff tile. It hands the sync and recording pills to
 * Sync and Recording, and Sync formats its duration with Age. None of these functions reads the
 * clock or any other outside state, because the current time arrives as NowUtc, so the same facts
 * always give the same pills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;

namespace WelmeTor.Services;

/// <summary>
///     The facts the staff console's health strip is built from. Turning them
///     into words is left to the pure functions in <see cref="ConsoleHealthRules" />.
/// </summary>
sealed public record ConsoleHealthFacts(
    bool Enrolled,
    bool Licensed,
    DateTime? LastSyncUtc,
    DateTime NowUtc,
    bool BayReadings,
    string? PlanStatus,
    string? UploadsPausedReason,
    int RecordingSources,
    int RecordingFaults,
    int RecordingWaiting,
    IReadOnlyList<StaffTile> Tiles);

public static class ConsoleHealthRules
{
    /// <summary>
    ///     More than this since the last sync reads as a warning.
    /// </summary>
    public static readonly TimeSpan SyncStaleAfter = TimeSpan.FromMinutes(3);

    public static IReadOnlyList<ConsoleHealthPill> Build(ConsoleHealthFacts facts)
    {
        var pills = new List<ConsoleHealthPill>();
        // An unenrolled console gets exactly one pill, with no sync, plan or recording status.
        if (!facts.Enrolled)
        {
            pills.Add(new ConsoleHealthPill("Not enrolled", ConsoleHealthLevel.Warn));
            return pills;
        }

        pills.Add(facts.Licensed
            ? new ConsoleHealthPill("Enrolled", ConsoleHealthLevel.Good)
            : new ConsoleHealthPill("Enrolled, no bay assigned", ConsoleHealthLevel.Warn));
        pills.Add(Sync(facts.LastSyncUtc, facts.NowUtc));
        // With no bay readings the list stops after the enrolment and sync pills, so the plan,
        // recording and tile pills need BayReadings to be true.
        if (!facts.BayReadings)
        {
            return pills;
        }
        // Paused outranks the plan word.
        if (facts.UploadsPausedReason is not null)
        {
            pills.Add(new ConsoleHealthPill("Uploads paused", ConsoleHealthLevel.Bad));
        }
        else if (facts.PlanStatus is not null)
        {
            // An unrecognised status word is shown as given, so "trial" becomes "Plan trial" at
            // level Off.
            pills.Add(facts.PlanStatus switch
            {
                "active" => new ConsoleHealthPill("Plan active", ConsoleHealthLevel.Good),
                "expired" => new ConsoleHealthPill("Plan expired", ConsoleHealthLevel.Bad),
                "none" => new ConsoleHealthPill("No plan", ConsoleHealthLevel.Off),
                _ => new ConsoleHealthPill("Plan " + facts.PlanStatus, ConsoleHealthLevel.Off)
            });
        }

        pills.Add(Recording(facts.RecordingSources, facts.RecordingFaults, facts.RecordingWaiting));
        foreach (var tile in facts.Tiles)
        {
            // A dot value other than Good, Warn or Bad falls to Off.
            pills.Add(new ConsoleHealthPill(
                tile.Name + ": " + tile.State,
                tile.Dot switch
                {
                    StaffTileDot.Good => ConsoleHealthLevel.Good,
                    StaffTileDot.Warn => ConsoleHealthLevel.Warn,
                    StaffTileDot.Bad => ConsoleHealthLevel.Bad,
                    _ => ConsoleHealthLevel.Off
                }));
        }

        return pills;
    }

    public static ConsoleHealthPill Sync(DateTime? lastSyncUtc, DateTime nowUtc)
    {
        if (lastSyncUtc is null)
        {
            return new ConsoleHealthPill("Not synced yet", ConsoleHealthLevel.Off);
        }

        var age = nowUtc - lastSyncUtc.Value;
        // A last sync time later than now is clamped to zero age, so it reads "Synced 0 s ago" at
        // level Good.
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        // The comparison is strict, so an age of exactly 3:00 is still Good and 3:01 is Warn.
        return new ConsoleHealthPill(
            "Synced " + Age(age) + " ago",
            age > SyncStaleAfter ? ConsoleHealthLevel.Warn : ConsoleHealthLevel.Good);
    }

    public static ConsoleHealthPill Recording(int sources, int faults, int waiting)
    {
        if (sources <= 0)
        {
            return new ConsoleHealthPill("Not recording", ConsoleHealthLevel.Off);
        }

        // Faulted and waiting sources are both subtracted and the result is floored at zero. With
        // 4 sources, 1 fault and 1 waiting the text is "Recording 2 of 4". With 2 sources and 3
        // faults it is "Recording 0 of 2".
        var good = Math.Max(0, sources - faults - waiting);
        var text = $"Recording {good} of {sources}";
        // A fault outranks waiting, so any fault gives Bad whatever the waiting count.
        if (faults > 0)
        {
            return new ConsoleHealthPill(text, ConsoleHealthLevel.Bad);
        }

        return new ConsoleHealthPill(text, waiting > 0 ? ConsoleHealthLevel.Warn : ConsoleHealthLevel.Good);
    }

    public static string Age(TimeSpan age)
    {
        // Each unit is truncated rather than rounded: 59.9 s gives "59 s", 90 min gives "1 h", and
        // 36 h gives "1 d".
        if (age.TotalSeconds < 60)
        {
            return $"{(int)age.TotalSeconds} s";
        }

        if (age.TotalMinutes < 60)
        {
            return $"{(int)age.TotalMinutes} min";
        }

        if (age.TotalHours < 24)
        {
            return $"{(int)age.TotalHours} h";
        }

        return $"{(int)age.TotalDays} d";
    }
}
