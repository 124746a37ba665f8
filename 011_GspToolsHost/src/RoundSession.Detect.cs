using System.Text.Json;
using GspTools.Core.Models.Round;

namespace GspTools.Host;

public partial class RoundSession
{
    private RoundSnapshot? _detectSnapshot;

    /// <summary>
    /// Diff this poll's round data against the previous poll's: count the new
    /// structural-sibling rows, detect the round events and emit each one with
    /// its rule matches.
    /// </summary>
    private async Task DetectRoundChangesAsync(PollResult result)
    {
        var snapshot = result.Snapshot!;
        var data = result.RawData!.Value;
        if (snapshot.Settings is { } settings)
            _settingsGameType = settings.GameModeIndex;

        // The first frame only seeds the seen rows; their siblings belong to deducts already counted.
        var adjustments = await ClassifyNewShotsAsync(result.RoundId);
        if (_prevData != null)
            MergeSiblingAdjustments(adjustments);

        var events = RoundEventDetector.DetectChanges(_prevData, data, _reader.GetPlayerPars,
            _emittedCompletions, _pendingCompletions, _siblingCarry, _settingsGameType);
        _prevData = data;
        _detectSnapshot = snapshot;
        foreach (var evt in events)
            await EmitEventWithRulesAsync(evt, snapshot);
    }

    /// <summary>
    /// Before leaving a round: holes still waiting for their saved score are
    /// announced from the round's last stored data.
    /// </summary>
    private async Task EmitFinalEventsAsync()
    {
        if (!_pendingCompletions.HasAny || _prevData is not JsonElement last)
        {
            _pendingCompletions.Clear();
            return;
        }

        JsonElement final = last;
        if (_prevRoundId is int roundId)
        {
            try
            {
                final = await _reader.FetchRoundDataByIdAsync(roundId) ?? last;
            }
            catch
            {
                // The last polled frame stands in for the stored round.
            }
        }

        var events = RoundEventDetector.DetectChanges(last, final, _reader.GetPlayerPars,
            _emittedCompletions, _pendingCompletions, _siblingCarry, _settingsGameType);
        _pendingCompletions.Clear();
        foreach (var evt in events.Where(e => e.Type == RoundEventType.HoleComplete))
            await EmitEventWithRulesAsync(evt, _detectSnapshot!);
    }
}
