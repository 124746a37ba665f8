using GspTools.Core.Services;

namespace GspTools.Screen;

public enum ResetOutcome
{
    Ok,
    /// <summary>Another program is driving the simulator's menus.</summary>
    AlreadyRunning,
    /// <summary>The settings pages could not be reached from the screen shown.</summary>
    ScreenUnknown,
    /// <summary>The settings pages showed no reset button.</summary>
    ButtonNotFound,
}

public sealed class ResetOptions
{
    /// <summary>Draw a notice of the drive's own over the window. This build has none; the caller shows its own.</summary>
    public bool ShowOverlay { get; init; }
}

/// <param name="ConnectRestarted">Null when the connector ran neither before nor after the press.</param>
public sealed record ResetResult(ResetOutcome Outcome, IReadOnlyList<string> Steps, string Build, bool? ConnectRestarted);

/// <summary>
/// Presses the simulator's own "reset connect" button: opens its settings through the menus and
/// clicks the button, then watches whether the connector came back as a new process.
/// </summary>
public sealed class ResetGsProConnect
{
    private static readonly TimeSpan RestartWatch = TimeSpan.FromSeconds(15);
    private readonly MenuDrive _drive;
    private readonly IGsProProcessDetector _detector = new GsProProcessDetector();

    private ResetGsProConnect(MenuDrive drive) => _drive = drive;

    public static (ResetGsProConnect? Sequence, ScreenSession? Session, string? Unusable) TryCreateLive(Action<string>? log = null)
    {
        var (drive, session, unusable) = MenuDrive.TryCreateLive(log);
        return drive is null ? (null, null, unusable) : (new ResetGsProConnect(drive), session, null);
    }

    public async Task<ResetResult> RunAsync(ResetOptions? options = null)
    {
        var outcome = ResetOutcome.AlreadyRunning;
        bool? restarted = null;
        bool ran = await MenuDrive.ExclusiveAsync(async () =>
        {
            if (await _drive.OpenSettingsAsync().ConfigureAwait(false) != GsProScreen.Settings)
            {
                outcome = ResetOutcome.ScreenUnknown;
                return;
            }
            var before = ConnectIds();
            if (!await _drive.ClickAsync(GsProScreenReader.ResetConnectLabel, exact: false).ConfigureAwait(false))
            {
                outcome = ResetOutcome.ButtonNotFound;
                return;
            }
            outcome = ResetOutcome.Ok;
            restarted = await WatchRestartAsync(before).ConfigureAwait(false);
        }).ConfigureAwait(false);
        if (!ran)
            _drive.Step("another drive holds the menus");
        return new ResetResult(outcome, _drive.Steps, _drive.Build, restarted);
    }

    private async Task<bool?> WatchRestartAsync(HashSet<int> before)
    {
        var deadline = DateTime.UtcNow + RestartWatch;
        HashSet<int> now;
        do
        {
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            now = ConnectIds();
            if (now.Count > 0 && !now.IsSubsetOf(before))
                return true;
        }
        while (DateTime.UtcNow < deadline);
        return before.Count == 0 && now.Count == 0 ? null : false;
    }

    private HashSet<int> ConnectIds()
    {
        var ids = new HashSet<int>();
        foreach (var process in _detector.GetConnectProcesses())
        {
            using (process)
                ids.Add(process.Id);
        }
        return ids;
    }
}
