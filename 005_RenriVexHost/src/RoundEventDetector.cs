/*
 * Diffs two successive round snapshots. DetectChanges matches shots by Id with ordinal comparison
 * and turns new shots, newly set mulligan or removed flags and a changed current hole into event
 * records. HasChanged gives a cheap yes/no on whether anything displayed differs. Both accept a
 * null previous snapshot for the first snapshot of a session: DetectChanges then emits no shot
 * events, and HasChanged returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenriVex.Core.Models.Round;

namespace RenriVex.Host;

public enum ZaltaRiaRoundEventType
{
    RoundStarted,
    RoundEnded,
    ShotTaken,
    HoleComplete,
    HoleAdvance,
    Mulligan,
    StrokeRemoved,
    RoundEnd,
    /// <summary>A new live session was picked up; its snapshot follows.</summary>
    OpenNewRound,
    /// <summary>The first snapshot of a newly picked-up session.</summary>
    NewRoundStarted,
    /// <summary>A new shot is in the snapshot.</summary>
    ShotRecorded,
    /// <summary>The followed round is no longer live; see EndReason.</summary>
    RoundCompleted
}

/// <summary>
/// Only Type is required; the other fields depend on the event kind. For example, HoleAdvance sets
/// Snapshot and Hole but no Shot or PlayerId.
/// </summary>
public sealed class ZaltaRiaRoundEventArgs : EventArgs
{
    public required ZaltaRiaRoundEventType Type { get; init; }
    public ZaltaRiaRoundSnapshot? Snapshot { get; init; }
    public ZaltaRiaShot? Shot { get; init; }
    public int? Hole { get; init; }
    public string? PlayerId { get; init; }
    public RoundEndReason? EndReason { get; init; }
}

/// <summary>
/// Compares two successive session snapshots and emits high-level events.
/// </summary>
public static class RoundEventDetector
{
    public static List<ZaltaRiaRoundEventArgs> DetectChanges(
        ZaltaRiaRoundSnapshot? previous,
        ZaltaRiaRoundSnapshot current)
    {
        var events = new List<ZaltaRiaRoundEventArgs>();
        // With no previous snapshot the lookup is empty, so every current shot is treated as new.
        // ToDictionary throws if the previous snapshot holds two shots with the same Id.
        var prevById = previous?.Shots.ToDictionary(s => s.Id, StringComparer.Ordinal)
                       ?? new Dictionary<string, ZaltaRiaShot>(StringComparer.Ordinal);

        foreach (ZaltaRiaShot s in current.Shots)
        {
            if (!prevById.TryGetValue(s.Id, out ZaltaRiaShot? old))
            {
                // New stroke row
                if (previous is not null)
                {
                    events.Add(new ZaltaRiaRoundEventArgs
                    {
                        Type = ZaltaRiaRoundEventType.ShotTaken,
                        Snapshot = current,
                        Shot = s,
                        Hole = s.HoleNumber,
                        PlayerId = s.PlayerId
                    });

                    // A new scoring shot that holes out (HoleOut or HoleIn) adds HoleComplete
                    // right after its ShotTaken, so handlers receive both in that order.
                    if (s.CountsForScore && (s.HoleOut || s.HoleIn))
                    {
                        events.Add(new ZaltaRiaRoundEventArgs
                        {
                            Type = ZaltaRiaRoundEventType.HoleComplete,
                            Snapshot = current,
                            Shot = s,
                            Hole = s.HoleNumber,
                            PlayerId = s.PlayerId
                        });
                    }
                }
                continue;
            }

            // Existing shot; check flags
            if (s.IsMulligan && !old.IsMulligan)
            {
                events.Add(new ZaltaRiaRoundEventArgs
                {
                    Type = ZaltaRiaRoundEventType.Mulligan,
                    Snapshot = current,
                    Shot = s,
                    Hole = s.HoleNumber,
                    PlayerId = s.PlayerId
                });
            }
            if (s.IsRemoved && !old.IsRemoved)
            {
                events.Add(new ZaltaRiaRoundEventArgs
                {
                    Type = ZaltaRiaRoundEventType.StrokeRemoved,
                    Snapshot = current,
                    Shot = s,
                    Hole = s.HoleNumber,
                    PlayerId = s.PlayerId
                });
            }
        }

        // Fires only when the current hole has a value. A change from 3 to null is ignored, while
        // a change from null to 3 counts as an advance.
        if (previous is not null && current.CurrentHole is int curHole &&
            curHole != previous.CurrentHole)
        {
            events.Add(new ZaltaRiaRoundEventArgs
            {
                Type = ZaltaRiaRoundEventType.HoleAdvance,
                Snapshot = current,
                Hole = curHole
            });
        }

        return events;
    }

    /// <summary>
    /// True when something the UI shows changed: shot rows and their stroke
    /// types, current hole, current player, player count or hole completion.
    /// </summary>
    public static bool HasChanged(
        ZaltaRiaRoundSnapshot? previous,
        ZaltaRiaRoundSnapshot current)
    {
        if (previous is null)
            return true;
        // The count checks come first, so the index loop below can read previous.Shots[i] without
        // going out of range.
        if (previous.Shots.Count != current.Shots.Count)
            return true;
        if (previous.CurrentHole != current.CurrentHole ||
            previous.CurrentPlayerId != current.CurrentPlayerId)
            return true;
        if (previous.Players.Count != current.Players.Count)
            return true;

        for (int i = 0; i < current.Shots.Count; i++)
        {
            ZaltaRiaShot a = previous.Shots[i];
            ZaltaRiaShot b = current.Shots[i];
            // The comparison is positional, so the same shots in a new order count as a change.
            // Only the number of stroke types is compared, not their values.
            if (a.Id != b.Id || a.StrokeTypes.Count != b.StrokeTypes.Count)
                return true;
        }

        // The loop is bounded by both lists, so a change in the hole count alone is not detected
        // here.
        for (int i = 0; i < current.Holes.Count && i < previous.Holes.Count; i++)
        {
            if (previous.Holes[i].Finished != current.Holes[i].Finished)
                return true;
        }

        return false;
    }
}
