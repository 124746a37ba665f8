using System;
using System.Collections.Generic;
using GspTools.Core;
using SelraVik.Host;

namespace WelmeTor.Services;

/// <summary>
/// Builds the heartbeat's launch-monitor readout: whether Jallelia is installed, where, whether
/// it is running and which mode its health reader infers. RAW facts only: the site interprets.
/// Detection goes through <see cref="JalleliaInstallLocator"/> and the health reader.
/// </summary>
public sealed class LaunchMonitorService
{
    private const string LogSource = "LaunchMonitor";

    private readonly JalleliaInstallLocator _locator;
    private readonly JalleliaHealthReader _health;
    private readonly IJalleliaProcessProbe _probe;

    // Last logged detection state, so detection is logged only when it changes.
    private string? _lastLoggedState;

    public LaunchMonitorService(JalleliaInstallLocator locator, JalleliaHealthReader health,
        IJalleliaProcessProbe? probe = null)
    {
        _locator = locator;
        _health = health;
        _probe = probe ?? new JalleliaProcessProbe();
    }

    /// <summary>
    /// Optional autostart observation: its block and sentence fragment are added under "jallelia"
    /// when the block is not null.
    /// </summary>
    public Func<(Dictionary<string, object?> Block, string SentenceFragment)>? AutostartProvider { get; set; }

    /// <summary>The Windows item's observation provider.</summary>
    public Func<(Dictionary<string, object?> Block, string SentenceFragment)>? WindowsProvider { get; set; }

    /// <summary>The Relaunch item's observation provider.</summary>
    public Func<(Dictionary<string, object?> Block, string SentenceFragment)>? RelaunchProvider { get; set; }

    /// <summary>
    /// Builds the heartbeat's "launch_monitor" fragment. May be null.
    /// Returns the sentence fragment too so the caller can detect a change.
    /// </summary>
    public (Dictionary<string, object?>? Block, string SentenceFragment) BuildBlock()
    {
        var install = _locator.Resolve();
        if (install is null)
            return (null, "none");

        var running = _probe.IsRunning(install.ProcessName);

        string mode;
        switch (JalleliaHealthReader.InferMode(_health.ReadAll()))
        {
            case JalleliaMode.Native: mode = "native"; break;
            case JalleliaMode.ThirdParty: mode = "third-party"; break;
            default: mode = "unknown"; break;
        }

        // Built fresh on every call.
        var block = new Dictionary<string, object?>
        {
            ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
            ["jallelia"] = new Dictionary<string, object?>
            {
                ["installed"] = true,
                ["running"] = running,
                ["path"] = install.ExePath,
                ["process"] = install.ProcessName,
                ["detected_by"] = install.DetectedBy,
                ["mode"] = mode,
            },
        };
        var sentence = $"jallelia:{running}:{install.ExePath}:{mode}";
        if (AutostartProvider is not null)
        {
            var (autostartBlock, autostartSentence) = AutostartProvider();
            if (autostartBlock is not null)
            {
                ((Dictionary<string, object?>)block["jallelia"]!)["autostart"] = autostartBlock;
                sentence += ":" + autostartSentence;
            }
        }

        // The Windows item: a null block is left out.
        if (WindowsProvider is not null)
        {
            var (windowsBlock, windowsSentence) = WindowsProvider();
            if (windowsBlock is not null)
            {
                ((Dictionary<string, object?>)block["jallelia"]!)["windows"] = windowsBlock;
                sentence += ":" + windowsSentence;
            }
        }

        if (RelaunchProvider is not null)
        {
            var (relaunchBlock, relaunchSentence) = RelaunchProvider();
            ((Dictionary<string, object?>)block["jallelia"]!)["relaunch"] = relaunchBlock;
            sentence += ":" + relaunchSentence;
        }

        // Edge-logged: only when the detected state changes.
        var state = $"{install.ExePath}|{install.DetectedBy}|{running}|{mode}";
        if (state != _lastLoggedState)
        {
            App.Log(LogSource, $"Jallelia detected via {install.DetectedBy}: {install.ExePath} (process={install.ProcessName}, running={running}, mode={mode})");
            _lastLoggedState = state;
        }
        return (block, sentence);
    }

    /// <summary>
    /// The Jallelia executable path the locator resolves, or null when no install is found.
    /// </summary>
    public string? ResolveJalleliaExePath() => _locator.Resolve()?.ExePath;
}
