using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using WelmeTor.Services.Video;

namespace WelmeTor.Services;

/// Converges the recorders, their file bookkeeping, and the round services'
/// shot reads on a change of the recording stand-down — the grounded actions
/// behind every stand-down edge (#190). Off the dispatcher: each suspend/resume
/// can block for seconds (an in-flight take).
public sealed class RecordingStandDownCoordinator : IDisposable
{
    private const string LogSource = "StandDown";

    private readonly Dispatcher _dispatcher;
    private readonly VideoRecordingManager _video;
    private readonly Func<IReadOnlyList<IRoundService>> _roundServices;
    private readonly Func<bool> _captureInFlight;
    private readonly Action<string> _relinquishBuildWork;
    private readonly Action _abandonRoundRenders;
    private readonly Action _wakeShotImages;

    private readonly SemaphoreSlim _pass = new(1, 1);
    private volatile bool _disposed;

    public RecordingStandDownCoordinator(
        Dispatcher dispatcher,
        VideoRecordingManager video,
        Func<IReadOnlyList<IRoundService>> roundServices,
        Func<bool> captureInFlight,
        Action<string> relinquishBuild,
        Action reassessAbandoned,
        Action reassessLaunchMonitor)
    {
        _dispatcher = dispatcher;
        _video = video;
        _roundServices = roundServices;
        _captureInFlight = captureInFlight;
        _relinquishBuildWork = relinquishBuild;
        _abandonRoundRenders = reassessAbandoned;
        _wakeShotImages = reassessLaunchMonitor;
        StandDownService.Changed += OnStandDownChanged;
    }

    private void OnStandDownChanged(StandDownTransition change)
    {
        if (_disposed) return;
        var edge = RecordingStandDownRules.Edge(change.Before?.Scope, change.After?.Scope);
        if (edge == RecordingStandDownEdge.None) return;
        _ = Task.Run(() => ConvergeAsync(edge));
    }

    private async Task ConvergeAsync(RecordingStandDownEdge edge)
    {
        try { await _pass.WaitAsync().ConfigureAwait(false); }
        catch (ObjectDisposedException) { return; }
        try
        {
            if (_disposed) return;
            // The held state is re-read as the pass's first act: a pass must act
            // on the truth at run time rather than on the edge that triggered it.
            if (RecordingStandDown.Held) await StandDownAsync().ConfigureAwait(false);
            else if (edge == RecordingStandDownEdge.Ended) await ResumeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, $"Recording stand-down pass failed: {ex.Message}");
        }
        finally
        {
            try { _pass.Release(); } catch (ObjectDisposedException) { }
        }
    }

    private async Task StandDownAsync()
    {
        App.LogAlways(LogSource, "Recording stood down: stopping the readers of the simulator's shot and round data, then the recorders");

        // 1. The readers first: the orphaned attempts stop, so the recorders can
        //    never pull a take the office disowned.
        var readers = Task.WhenAll(_roundServices.Invoke().Select(s => HoldReadingAsync(s, true)));

        // 2. Build work gives up its claim, and the course renders and shot
        //    images are told, so nothing keeps drawing while the hardware is
        //    withheld.
        Safely(() => _relinquishBuildWork("recording stood down"), "build work");
        Safely(_abandonRoundRenders, "course renders");
        Safely(_wakeShotImages, "shot images");

        // 3. The recorders: once any camera work in flight has finished — the
        //    services above only stop starting attempts, and an attempt already
        //    accepted runs on its own — or once the capture wait is spent.
        var waited = Stopwatch.StartNew();
        RecorderStopStep step = RecorderStopStep.Wait;
        while (!_disposed)
        {
            step = RecordingStandDownRules.StopStep(
                RecordingStandDown.Held, SafeCaptureInFlight(), waited.Elapsed, BayAppLifecyclePolicy.CaptureWaitLimit);
            if (step != RecorderStopStep.Wait) break;
            await Task.Delay(250).ConfigureAwait(false);
        }

        if (step is RecorderStopStep.Stop or RecorderStopStep.StopExpired)
        {
            var seconds = (int)waited.Elapsed.TotalSeconds;
            var expired = step == RecorderStopStep.StopExpired;
            await _dispatcher.InvokeAsync(() =>
            {
                // Re-checked on the dispatcher: a resume that ran while this
                // stop was waiting for a capture must not lose its recorders to
                // the moment the capture finished afterwards.
                if (_disposed || !RecordingStandDown.Held) return;
                _video.StopForStandDown();
                App.LogAlways(LogSource, expired
                    ? $"Recorders stopped after waiting {seconds}s for a capture that was still in flight"
                    : $"Recorders stopped (waited {seconds}s for a capture in flight)");
            });
        }
        else if (step == RecorderStopStep.Abandon)
        {
            App.LogAlways(LogSource, "Recording no longer stood down before the recorders were stopped: left running");
        }

        await readers.ConfigureAwait(false);
    }

    private async Task ResumeAsync()
    {
        App.LogAlways(LogSource, "Recording no longer stood down: starting the recorders and the readers");
        // Fresh evidence may now say nothing was received during the suspension.
        BayEventOutbox.ResetThrottle("shot_skipped:stood_down");

        await _dispatcher.InvokeAsync(() =>
        {
            if (_disposed || RecordingStandDown.Held) return;
            _video.ResumeAfterStandDown();
        });

        Safely(_wakeShotImages, "shot images");
        await Task.WhenAll(_roundServices.Invoke().Select(s => HoldReadingAsync(s, false))).ConfigureAwait(false);
    }

    private static async Task HoldReadingAsync(IRoundService service, bool held)
    {
        try { await service.SetReadingHeldAsync(held).ConfigureAwait(false); }
        catch (Exception ex) { App.LogError(LogSource, $"{service.GetType().Name} could not {(held ? "stop" : "start")} reading: {ex.Message}"); }
    }

    private bool SafeCaptureInFlight() { try { return _captureInFlight(); } catch { return false; } }

    private static void Safely(Action action, string what)
    {
        try { action(); } catch (Exception ex) { App.LogError(LogSource, $"Stand-down of {what} failed: {ex.Message}"); }
    }

    public void Dispose()
    {
        _disposed = true;
        StandDownService.Changed -= OnStandDownChanged;
    }
}
