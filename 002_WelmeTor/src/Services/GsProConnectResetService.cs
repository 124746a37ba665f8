using System;
using System.Threading;
using System.Threading.Tasks;
using GspTools.Screen;
using WelmeTor.Windows;

namespace WelmeTor.Services;

public sealed record GsProResetOutcome(bool Succeeded, string Detail, bool AlreadyRunning = false);

/// <summary>
/// The button-review fix: presses the same "RESET GSPRO CONNECT" button a human
/// does. WelmeTor never launches GSPro Connect; it talks to the GSPro the
/// operator already started.
/// </summary>
public sealed class GsProConnectResetService
{
    private const string LogSource = "GspConnectReset";
    private const string PressByHand = "press RESET GSPRO CONNECT in GSPro (Settings > Game > System)";

    private const string AlreadyRunningDetail =
        "a reset is already running - wait for it to finish, then try again if shots still don't reach GSPro";

    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    public async Task<GsProResetOutcome> ResetAsync(CancellationToken ct = default)
    {
        if (!await _oneAtATime.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return new GsProResetOutcome(false, AlreadyRunningDetail, AlreadyRunning: true);
        }
        try
        {
            var outcome = await DriveGsProUiAsync().ConfigureAwait(false);
            if (!outcome.Succeeded)
                App.Log(LogSource, $"reset not done: {outcome.Detail} - nothing was restarted");
            return outcome;
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    private static GsProResetOutcome Failed(string why) => new(false, $"{why}; {PressByHand}");

    /// <summary>
    /// Reaches GSPro's own "RESET GSPRO CONNECT" button by driving GSPro through
    /// the mouse (GspTools.Screen.ResetGsProConnect). The operator watches it
    /// happen behind a click-through notice.
    /// </summary>
    private async Task<GsProResetOutcome> DriveGsProUiAsync()
    {
        var gspro = GsProWindow.Find();
        if (gspro == null)
            return new GsProResetOutcome(false,
                "GSPro is not running, and it starts GSPro Connect itself when it launches");

        // When no live session can be had, there is nothing to drive.
        var (sequence, session, unusable) = ResetGsProConnect.TryCreateLive(m => App.Log(LogSource, m));
        if (sequence == null)
            return Failed($"couldn't drive GSPro's UI ({unusable})");

        var curtain = await GsProCurtain.ShowAsync(gspro, LogSource).ConfigureAwait(false);
        try
        {
            // Run off the UI thread.
            // No overlay: the curtain is the notice.
            var steps = await Task.Run(() => sequence.RunAsync(new ResetOptions { ShowOverlay = false }))
                .ConfigureAwait(false);
            foreach (var step in steps.Steps)
                App.Log(LogSource, $"  {step}");
            App.Log(LogSource, $"UI reset: {steps.Outcome} on {steps.Build}");

            if (steps.Outcome == ResetOutcome.AlreadyRunning)
                return new GsProResetOutcome(false,
                    "another program on this machine is already resetting GSPro Connect; " + AlreadyRunningDetail,
                    AlreadyRunning: true);
            if (steps.Outcome != ResetOutcome.Ok)
                return Failed($"couldn't press GSPro's button ({steps.Outcome})");

            // Whether GSPconnect restarted is reported as a fact, not a verdict.
            var connect = steps.ConnectRestarted is { } restarted
                ? (restarted ? "GSPconnect restarted" : "GSPconnect kept the same process")
                : "GSPconnect was not running";
            return new GsProResetOutcome(true, $"pressed GSPro's own button; {connect}");
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, $"UI reset threw: {ex.Message}");
            return Failed($"the UI reset threw ({ex.Message})");
        }
        finally
        {
            // Put the cursor back after the sequence moved it.
            session?.RestoreCursor();
            await GsProCurtain.HideAsync(curtain, LogSource).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Floats a click-through, capture-excluded notice over GSPro while its cursor
/// works, so the operator can tell a slow reset from a dead button.
/// </summary>
public static class GsProCurtain
{
    /// <summary>Null when GSPro's window can't be found — there is nothing to
    /// float over, so the reset proceeds without one.</summary>
    public static Task<GsProReconnectingWindow?> ShowAsync(
        GsProWindow window, string logSource, string? heading = null, string? subtext = null)
    {
        var rect = window.ClientRectOnScreen();
        if (rect is null)
        {
            App.Log(logSource, "no GSPro client rect; running without a curtain");
            return Task.FromResult<GsProReconnectingWindow?>(null);
        }
        var app = System.Windows.Application.Current;
        if (app == null) return Task.FromResult<GsProReconnectingWindow?>(null);
        var (left, top, width, height) = rect.Value;
        return app.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var curtain = new GsProReconnectingWindow(left, top, width, height, heading, subtext);
                curtain.Show();
                // A notice that eats clicks would turn a reset into a second
                // dead-ended click.
                if (!curtain.PassesClicksThrough)
                {
                    App.LogError(logSource, "curtain does not pass clicks through (not layered) — running without it");
                    curtain.Close();
                    return null;
                }
                if (!curtain.ExcludedFromCapture)
                    App.LogError(logSource, "curtain is NOT excluded from capture — it may appear in shot clips");
                App.Log(logSource, $"curtain up: click-through, capture-excluded: {curtain.ExcludedFromCapture}");
                return curtain;
            }
            catch (Exception ex)
            {
                App.LogError(logSource, $"curtain failed to open: {ex.Message}");
                return null;
            }
        }).Task;
    }

    public static Task HideAsync(GsProReconnectingWindow? curtain, string logSource)
    {
        if (curtain == null) return Task.CompletedTask;
        var app = System.Windows.Application.Current;
        return app == null ? Task.CompletedTask : app.Dispatcher.InvokeAsync(() =>
        {
            try { curtain.Close(); }
            catch (Exception ex) { App.LogError(logSource, $"curtain failed to close: {ex.Message}"); }
        }).Task;
    }
}
