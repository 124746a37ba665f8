using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.Services;

/// <summary>
/// How portal could act on a lock (T6298): what a computer sends back about the one command the portal
/// can ask of it - lock this bay. CONTRACT.md 4.33.
///
/// The computer does the closing, because only the computer holds what the bay runs. What it said goes back
/// to the portal as the command's receipt.
/// </summary>
public sealed record LockCommandDecision(LockCommandOutcome Outcome, string? Reason = null, string? Detail = null)
{
    public bool Ok => Outcome != LockCommandOutcome.Refused;
}

/// <summary>What is sent to the tablet and what is kept on the computer, in one shape so the two agree (CONTRACT.md 4.33).</summary>
public sealed record LockCommandLedgerEntry(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("decided_at")] string DecidedAt,
    /// <summary>The tablet has the answer. Before it, the computer still owes it and sends it over again.</summary>
    [property: JsonPropertyName("receipt_sent")] bool ReceiptSent)
{
    [JsonIgnore]
    public bool Ok => Outcome != LockCommandRules.OutcomeRefused;
}

public static class LockCommandRules
{
    /// <summary>The activity-log and metrics event this decision writes under, named like the unlock's so one filter reads the pair.</summary>
    public const string EventName = "sim_lock.lock_command";

    public const string OutcomeLocked = "locked";
    public const string OutcomeAlreadyLocked = "already_locked";
    public const string OutcomeActionsOnly = "actions_only";
    public const string OutcomeRefused = "refused";

    public const string ReasonStoodDown = "stood_down";
    public const string ReasonModuleOff = "module_off";
    public const string ReasonUnlicensed = "unlicensed";
    public const string ReasonUnknownAction = "unknown_action";
    public const string ReasonDidNotOpen = "did_not_open";

    /// <summary>How many times one running session sends an unacknowledged answer before it stops.</summary>
    public const int MaxReceiptAttempts = 3;

    public static string OutcomeToken(LockCommandOutcome outcome)
        => outcome switch
        {
            LockCommandOutcome.Locked => OutcomeLocked,
            LockCommandOutcome.AlreadyLocked => OutcomeAlreadyLocked,
            LockCommandOutcome.ActionsOnly => OutcomeActionsOnly,
            _ => OutcomeRefused,
        };

    /// <summary>
    /// Whether a pending request is one this computer has not decided yet.
    ///
    /// A decision already recorded for the id is answered by sending the answer again, not by calling the
    /// lock again: the portal can carry one request across more than one scan, and the second scan must
    /// still find out what the first came to.
    /// </summary>
    public static bool ShouldDecide(LockCommandLedgerEntry? last, string? requestId)
        => !string.IsNullOrWhiteSpace(requestId) && last?.RequestId != requestId;

    /// <summary>
    /// Whether the stored ledger row still owes the portal an answer that has not been sent.
    /// <paramref name="attemptsThisRun"/> bounds how long one running computer chases a tablet that never
    /// acknowledges.
    /// </summary>
    public static bool ReceiptDue(LockCommandLedgerEntry? last, string? requestId, int attemptsThisRun, bool inFlight)
        => last is not null
           && last.RequestId == requestId
           && !last.ReceiptSent
           && !inFlight
           && attemptsThisRun < MaxReceiptAttempts;

    public static LockCommandLedgerEntry Entry(string requestId, LockCommandDecision decision, DateTime nowUtc)
        => new(requestId, OutcomeToken(decision.Outcome), decision.Reason, decision.Detail, WireTime.Iso(nowUtc), false);

    /// <summary>
    /// What the decision is, as the fields of the row it is written under. A lock that locked has none.
    /// </summary>
    public static Dictionary<string, object?>? RowContext(LockCommandDecision decision, string? requestId)
        => decision.Outcome == LockCommandOutcome.Locked
            ? null
            : new Dictionary<string, object?>
            {
                ["action_id"] = requestId,
                ["outcome"] = OutcomeToken(decision.Outcome),
            };

    /// <summary>The refusal's own words, read as they stand.</summary>
    public static string? RowReason(LockCommandDecision decision)
        => decision.Outcome == LockCommandOutcome.Refused ? decision.Reason : null;
}

/// <summary>
/// The last lock command this computer decided, kept as one file in the settings folder.
/// </summary>
public static class LockCommandLedger
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string Path
        => System.IO.Path.Combine(AppConfigurationService.SettingsDir, "lock-command.json");

    public static LockCommandLedgerEntry? Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }

            var entry = JsonSerializer.Deserialize<LockCommandLedgerEntry>(File.ReadAllText(Path));

            return string.IsNullOrWhiteSpace(entry?.RequestId) ? null : entry;
        }
        catch (Exception ex)
        {
            // A ledger that will not read forgets the last decision.
            App.Log("BookingLock", "Saved lock command could not be read: " + ex.Message);
            return null;
        }
    }

    public static void Save(LockCommandLedgerEntry entry)
    {
        try
        {
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            File.WriteAllText(Path, JsonSerializer.Serialize(entry, Options));
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"Lock command {entry.RequestId} could not be saved: {ex.Message}");
        }
    }
}

/// <summary>Sends the computer's answer to a lock command, on the one channel that exists for it: the receipt.</summary>
public sealed class LockCommandService
{
    readonly SubscriptionService _subscription;

    public LockCommandService(SubscriptionService subscription)
    {
        _subscription = subscription;
    }

    public Task AckAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "ack", null, ct);

    public Task CompleteAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "complete", null, ct);

    public Task FailAsync(string requestId, string? reason, CancellationToken ct = default)
        => PostAsync(requestId, "fail", reason, ct);

    async Task PostAsync(string requestId, string verb, string? reason, CancellationToken ct)
    {
        using var client = _subscription.CreateClient();
        var body = reason is null ? "{}" : JsonSerializer.Serialize(new Dictionary<string, object?> { ["reason"] = reason.Length > 2000 ? reason[..2000] : reason });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");

        var response = await client.PostAsync($"{_subscription.ApiBaseUrl}/api/computer/lock-commands/{requestId}/{verb}", content, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}");
        }
    }
}
