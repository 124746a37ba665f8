/*
 * Manages the fixed-size player slots in GameSettings.PlayerData_a: it lists, finds, adds,
 * removes, copies and edits players, and merges club members or single upserts into that array. A
 * slot's position in the array is its slot number, and a slot counts as a player only when it is
 * non-null and flagged valid. Adding never creates a PlayerData; it reuses the first non-null slot
 * whose valid flag is false, so capacity is whatever non-null entries the array already holds.
 * ClearSlot and AddPlayer write the same default values, so a removed slot looks the same as a
 * freshly added one apart from name, valid flag and PlayerID.
 */
using GspTools.Core.Models;

namespace GspTools.Core.Services;

public class PlayerService : IPlayerService
{
    public IReadOnlyList<(int Slot, PlayerData Data)> GetActivePlayers(GameSettings settings)
    {
        // Each tuple pairs the array index with the player, so callers can write back to that
        // exact slot; null entries and slots with valid false are left out.
        var results = new List<(int, PlayerData)>();
        for (var i = 0; i < settings.PlayerData_a.Length; i++)
        {
            var p = settings.PlayerData_a[i];
            if (p is not null && p.valid)
                results.Add((i, p));
        }
        return results;
    }

    public PlayerData? FindPlayer(GameSettings settings, string name)
    {
        // The name match is exact and case-sensitive, and the first valid slot with that name
        // wins.
        return settings.PlayerData_a.FirstOrDefault(p => p is not null && p.valid && p.Name == name);
    }

    public int AddPlayer(GameSettings settings, string name)
    {
        // The name is checked for blank text but stored untrimmed, so " Bob" and "Bob" are
        // different players here.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Player name cannot be empty.", nameof(name));

        if (FindPlayer(settings, name) is not null)
            throw new InvalidOperationException($"A player named '{name}' already exists.");

        for (var i = 0; i < settings.PlayerData_a.Length; i++)
        {
            var p = settings.PlayerData_a[i];
            // Null entries are skipped rather than filled, so a null entry is never a usable slot.
            if (p is not null && !p.valid)
            {
                p.valid = true;
                p.Name = name;
                p.Email = string.Empty;
                // These are the same defaults ClearSlot writes, so a reused slot starts from a
                // known state whatever it held before.
                p.uid = 1234567891234567;
                p.hcp = 0;
                p.prefLength = 5300;
                p.prefTee = 0;
                p.hand = true;
                p.miniMapLocation = 0;
                p.UseGSPHC = false;
                p.Realism = 0;
                p.BallCurvature = 1.0f;
                p.PlayMode = 0;
                p.ShotBoost = 100.0f;
                p.ShootBoostType = 0;
                p.Op36Level = 0;
                p.PlayerID = Guid.NewGuid();
                return i;
            }
        }

        throw new InvalidOperationException("No empty player slots available.");
    }

    public void RemovePlayer(GameSettings settings, string name)
    {
        // Only the first valid slot with an exact name match is cleared, and its PlayerID is left
        // as it is; AddPlayer and CopyPlayer give a reused slot a new one.
        for (var i = 0; i < settings.PlayerData_a.Length; i++)
        {
            var p = settings.PlayerData_a[i];
            if (p is not null && p.valid && p.Name == name)
            {
                ClearSlot(p);
                return;
            }
        }

        throw new InvalidOperationException($"Player '{name}' not found.");
    }

    /// <summary>
    /// Removes many players in one pass — clears matching slots and returns the count
    /// removed.
    /// </summary>
    public int RemovePlayers(GameSettings settings, IReadOnlyList<string> names)
    {
        // Each name can clear at most one slot because a match removes it from the set; repeated
        // names in the input collapse into one.
        var remaining = new HashSet<string>(names);
        var removed = 0;
        // The loop stops early once every requested name has been matched. Names with no match are
        // ignored rather than raising an error. For example, names A, B and Z with only A and B
        // present returns 2.
        for (var i = 0; i < settings.PlayerData_a.Length && remaining.Count > 0; i++)
        {
            var p = settings.PlayerData_a[i];
            if (p is not null && p.valid && remaining.Remove(p.Name))
            {
                ClearSlot(p);
                removed++;
            }
        }
        return removed;
    }

    private static void ClearSlot(PlayerData p)
    {
        p.valid = false;
        p.Name = string.Empty;
        p.Email = string.Empty;
        p.uid = 1234567891234567;
        p.hcp = 0;
        p.prefLength = 5300;
        p.prefTee = 0;
        p.hand = true;
        p.miniMapLocation = 0;
        p.UseGSPHC = false;
        p.Realism = 0;
        p.BallCurvature = 1.0f;
        p.PlayMode = 0;
        p.ShotBoost = 100.0f;
        p.ShootBoostType = 0;
        p.Op36Level = 0;
    }

    public void EditPlayer(GameSettings settings, string name, Action<PlayerData> changes)
    {
        var player = FindPlayer(settings, name)
            ?? throw new InvalidOperationException($"Player '{name}' not found.");
        // The delegate changes the live slot object directly, so its edits take effect at once.
        changes(player);
    }

    public int CopyPlayer(GameSettings settings, string sourceName, string destName)
    {
        if (string.IsNullOrWhiteSpace(destName))
            throw new ArgumentException("Destination name cannot be empty.", nameof(destName));

        var source = FindPlayer(settings, sourceName)
            ?? throw new InvalidOperationException($"Source player '{sourceName}' not found.");

        if (FindPlayer(settings, destName) is not null)
            throw new InvalidOperationException($"A player named '{destName}' already exists.");

        // Every field is copied except the name and PlayerID, so the copy shares the source's uid;
        // lookups by uid in SyncClubMembers and UpsertPlayer then find whichever of the two comes
        // first in the array.
        for (var i = 0; i < settings.PlayerData_a.Length; i++)
        {
            var p = settings.PlayerData_a[i];
            if (p is not null && !p.valid)
            {
                p.valid = true;
                p.Name = destName;
                p.Email = source.Email;
                p.uid = source.uid;
                p.hcp = source.hcp;
                p.prefLength = source.prefLength;
                p.prefTee = source.prefTee;
                p.hand = source.hand;
                p.miniMapLocation = source.miniMapLocation;
                p.UseGSPHC = source.UseGSPHC;
                p.Realism = source.Realism;
                p.BallCurvature = source.BallCurvature;
                p.PlayMode = source.PlayMode;
                p.ShotBoost = source.ShotBoost;
                p.ShootBoostType = source.ShootBoostType;
                p.Op36Level = source.Op36Level;
                p.PlayerID = Guid.NewGuid();
                return i;
            }
        }

        throw new InvalidOperationException("No empty player slots available.");
    }

    public SyncResult SyncClubMembers(GameSettings settings, IReadOnlyList<SgtClubMember> members)
    {
        var log = new List<string>();
        var added = 0;
        var skipped = 0;

        // Track UIDs that already have active internal slots.
        var existingUids = new HashSet<long>();
        // The set is built once and then grows as members are added. A member list that repeats a
        // uid therefore adds it once, and the second copy is logged as skipped.
        for (var i = 0; i < settings.PlayerData_a.Length; i++)
        {
            var p = settings.PlayerData_a[i];
            if (p is not null && p.valid)
                existingUids.Add(p.uid);
        }

        foreach (var member in members)
        {
            if (existingUids.Contains(member.Uid))
            {
                log.Add($"Skipped '{member.UserName}': UID {member.Uid} already active");
                skipped++;
                continue;
            }

            // Find first empty slot.
            PlayerData? emptySlot = null;
            // The search for a free slot runs again for each member because the previous member
            // may have taken the slot found last time.
            for (var i = 0; i < settings.PlayerData_a.Length; i++)
            {
                var p = settings.PlayerData_a[i];
                if (p is not null && !p.valid)
                {
                    emptySlot = p;
                    break;
                }
            }

            if (emptySlot is null)
            {
                log.Add("No empty player slots remaining");
                // Once the slots run out the loop stops; later members are neither added nor
                // counted as skipped, and only this single log line marks them.
                break;
            }

            // Only the valid flag, name, hand, uid and PlayerID are set; every other field keeps
            // whatever the reused slot already held. The name is not checked against existing
            // players.
            emptySlot.valid = true;
            emptySlot.Name = member.UserName;
            emptySlot.hand = true;
            emptySlot.uid = member.Uid;
            emptySlot.PlayerID = Guid.NewGuid();

            existingUids.Add(member.Uid);
            log.Add($"Added '{member.UserName}' (UID={member.Uid})");
            added++;
        }

        return new SyncResult(added, skipped, log);
    }

    public UpsertResult UpsertPlayer(GameSettings settings, PlayerUpsert player)
    {
        if (string.IsNullOrWhiteSpace(player.Name))
            throw new ArgumentException("Player name cannot be empty.", nameof(player));

        // The trimmed name is used both for matching and as the stored name, so an upsert of " Bob
        // " finds or creates "Bob".
        var name = player.Name.Trim();
        var log = new List<string>();

        // Validated SGT uid — invalid ids are dropped with a note.
        long? uid = player.Uid.HasValue && PlayerEncodings.IsValidSgtUid(player.Uid.Value)
            ? player.Uid.Value
            : null;
        if (player.Uid.HasValue && uid is null)
            log.Add($"Ignoring uid {player.Uid}: not a valid SGT uid (placeholder or wrong id space)");

        // 1. uid first; 2. name fallback.
        var slot = -1;
        // A validated uid is the stronger key and is tried first; the normalized-name search runs
        // only when there is no usable uid or no valid slot holds it.
        if (uid is not null)
        {
            for (var i = 0; i < settings.PlayerData_a.Length; i++)
            {
                var p = settings.PlayerData_a[i];
                if (p is not null && p.valid && p.uid == uid)
                {
                    slot = i;
                    break;
                }
            }
        }
        if (slot < 0)
        {
            var normalized = PlayerEncodings.NormalizeName(name);
            for (var i = 0; i < settings.PlayerData_a.Length; i++)
            {
                var p = settings.PlayerData_a[i];
                // Both sides go through NormalizeName, so a stored name that differs only in ways
                // that function ignores still matches, and the exact-name check below then renames
                // it to the incoming spelling.
                if (p is not null && p.valid && PlayerEncodings.NormalizeName(p.Name) == normalized)
                {
                    slot = i;
                    break;
                }
            }
        }

        bool wasNew = false;
        PlayerData target;
        if (slot >= 0)
        {
            target = settings.PlayerData_a[slot];
        }
        else
        {
            // AddPlayer throws when no free slot remains, so the upsert fails rather than
            // returning a result. For a new slot, the uid step below compares against the default
            // uid AddPlayer wrote.
            slot = AddPlayer(settings, name);
            target = settings.PlayerData_a[slot];
            wasNew = true;
            log.Add($"Added '{name}' at slot {slot}");
        }

        var changed = false;

        if (target.Name != name)
        {
            log.Add($"Renamed '{target.Name}' -> '{name}'");
            target.Name = name;
            changed = true;
        }

        // Only a uid that IsValidSgtUid rejects on the matched record is replaced; a conflicting
        // valid uid is kept and only logged.
        if (uid is not null && target.uid != uid)
        {
            // Never silently clobber a DIFFERENT valid uid on a matched record — only upgrade
            // placeholders/invalid ids.
            if (PlayerEncodings.IsValidSgtUid(target.uid))
                log.Add($"uid conflict on '{name}': existing {target.uid} kept, not overwritten with {uid}");
            else
            {
                target.uid = uid.Value;
                changed = true;
            }
        }

        if (player.Handicap is { } hcpDecimal)
        {
            // The handicap is compared in its encoded form, so a decimal that encodes to the
            // stored value counts as no change.
            var encoded = PlayerEncodings.EncodeHandicap(hcpDecimal);
            if (target.hcp != encoded)
            {
                target.hcp = encoded;
                changed = true;
            }
        }

        if (player.TeeLabel is not null)
        {
            var tee = PlayerEncodings.TeeLabelToPrefTee(player.TeeLabel);
            // An unrecognised tee label or handedness is logged and skipped instead of throwing,
            // and it does not mark the record as changed.
            if (tee is null)
                log.Add($"Unknown tee label '{player.TeeLabel}' — prefTee left alone");
            else if (target.prefTee != tee.Value)
            {
                target.prefTee = tee.Value;
                changed = true;
            }
        }

        if (player.Handedness is not null)
        {
            var hand = PlayerEncodings.HandednessToHand(player.Handedness);
            if (hand is null)
                log.Add($"Unknown handedness '{player.Handedness}' — hand left alone");
            else if (target.hand != hand.Value)
            {
                target.hand = hand.Value;
                changed = true;
            }
        }

        // Added takes precedence over Updated, so a new slot reports Added even though later steps
        // may also have set fields.
        return new UpsertResult(
            wasNew ? UpsertOutcome.Added : changed ? UpsertOutcome.Updated : UpsertOutcome.Unchanged,
            slot,
            log);
    }
}
