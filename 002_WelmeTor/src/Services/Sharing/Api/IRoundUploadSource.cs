/*
 * Per-source adapter for round uploads. It raises state, completion and leave events, resolves the
 * course, builds the round body, reads shot tails and rounds by id, and accepts results.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelmeTor.Services.Sharing.Api;

public interface IRoundUploadSource
{
    string Source { get; }
    event Action<UploadRoundState>? StateChanged;
    event Action? RoundCompleted;
    event Action? RoundLeft;
    bool UploadsSuppressed { get; }
    bool UploadsPracticeSessions { get; }
    Task<UploadCourse?> ResolveCourseAsync(UploadRoundState state);
    /// <summary>
    /// guestForSlot maps a slot number to its SlotGuest, and the body is a string-keyed map of
    /// nullable values.
    /// </summary>
    Dictionary<string, object?> BuildRoundBody(UploadRoundState state, UploadCourse course,
        string status, Func<int, SlotGuest> guestForSlot);
    Task<IReadOnlyList<UploadShotRow>> GetShotTailAsync(UploadRoundState state);
    Task<DetachedRound?> ReadRoundByIdAsync(string sourceRoundId);
    void OnRoundAccepted(UploadCourse course, JsonElement round);
    void Detach();
}
