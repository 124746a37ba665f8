using System.Drawing;

using Microsoft.Win32;

using WelmeTor.Models;
using WelmeTor.Services.Display;

using SelraVik.Core;
using SelraVik.Host;

namespace WelmeTor.Services.Jallelia;

// Applies the [windows] settings to the launcher's saved window values and view monitor in
// the registry. Nothing is written when the stored values already match, and a running
// launcher gets no write (status deferred_running). The run log records one line per status
// change; the report built here feeds the summary's windows block.
public sealed class JalleliaWindowApplier
{
    private const string LogSource = "JalleliaWindows";

    // Supplies the launcher's applied status and reason when the block is built; both are
    // merged into the launcher entry.
    public Func<(string? Applied, string? Reason)>? LiveProvider { get; set; }

    // Measures the launcher's start size at a system scale. Null, or a null result, leaves
    // the placement to its assumed size.
    public Func<double, JalleliaWindowMeasurement?>? Measured { get; set; }

    // Called before converging, so a run with the displays still settling defers instead
    // of writing values the settling displays would shift seconds later. True defers; the
    // next tick retries with settled displays.
    public Func<bool>? DisplaysSettling { get; set; }

    private readonly object _gate = new();
    private Dictionary<string, object?>? _report;
    private string _reportKey = "";
    private readonly Dictionary<string, string> _lastLogged = new();

    public void Converge(JalleliaWindowsOptions? windows, bool launcherRunning)
    {
        lock (_gate)
        {
            try
            {
                var hive = Registry.CurrentUser;
                if (!JalleliaWindowStore.HasLauncherKey(hive))
                {
                    _report = null;
                    _reportKey = "";
                    return;
                }
                if (DisplaysSettling?.Invoke() == true)
                {
                    return;
                }
                var tick = DisplayIdentityService.GetCurrentTopology();
                _report = new Dictionary<string, object?>
                {
                    ["launcher"] = ConvergeWindow("launcher", "Setting_Window_", windows?.Launcher, launcherRunning, tick, hive),
                    ["view"] = ConvergeView(windows?.View, tick, hive),
                };
                _reportKey = System.Text.Json.JsonSerializer.Serialize(_report);
            }
            catch (Exception ex)
            {
                App.LogError(LogSource, "converge failed: " + ex.Message);
            }
        }
    }

    // The `windows` block handed to the writer, or nulls when the launcher's settings key
    // is absent (the writer then leaves the file untouched).
    public (Dictionary<string, object?>? Block, string Key) BuildBlock()
    {
        lock (_gate)
        {
            if (_report == null)
            {
                return (null, "");
            }
            var (applied, reason) = LiveProvider?.Invoke() ?? (null, null);
            var copy = new Dictionary<string, object?>(_report);
            if (copy["launcher"] is Dictionary<string, object?> l)
            {
                var live = new Dictionary<string, object?>(l) { ["applied"] = applied };
                if (reason != null && live["reason"] == null)
                {
                    live["reason"] = reason;
                }
                copy["launcher"] = live;
            }
            return (copy, _reportKey + "|launcher:" + applied + ":" + reason);
        }
    }

    private Dictionary<string, object?> ConvergeWindow(string name, string prefix,
        JalleliaWindowOptions? cfg, bool launcherRunning,
        IReadOnlyList<LogicalDisplayInfo> topology, RegistryKey hive)
    {
        var current = JalleliaWindowStore.ReadWindow(hive, prefix);
        var measured = Measured?.Invoke(DisplayPlacementResolver.LiveSystemScale());
        var systemScale = DisplayPlacementResolver.LiveSystemScale();
        DisplayPlacementTarget? target = null;
        string? targetReason = null;
        if (cfg?.Display is { } display)
        {
            target = DisplayPlacementResolver.ResolveLive(display.MonitorStableIds, display.DeviceName,
                display.MonitorFriendlyName, out targetReason);
        }
        else if (JalleliaWindowRules.Effective(cfg, out _) is not null && current is not null)
        {
            // No chosen display: the display under the saved position is the target the
            // working-area fit is checked against.
            target = DisplayUnder(current, topology, systemScale);
        }

        var decision = DecideWindow(cfg, current, target, launcherRunning, measured);
        // A not-connected reason names the Display rule's monitors.
        if (decision.Status == "not_connected")
        {
            decision = decision with { Reason = targetReason ?? decision.Reason };
        }
        if (decision.Write is { } values)
        {
            if (JalleliaWindowStore.WriteWindow(hive, prefix, values))
            {
                App.Log(LogSource, $"{name}: wrote {values}" +
                    (target is null ? "" :
                     $" (display {target.Display.DeviceName} {target.Display.Bounds.X},{target.Display.Bounds.Y} {target.Display.Bounds.Width}x{target.Display.Bounds.Height}, rule={target.Rule}, " +
                     $"{(measured is null ? $"the launcher's window assumed {JalleliaWindowPlacement.MaximizedStartSize.Width} x {JalleliaWindowPlacement.MaximizedStartSize.Height}" : $"the launcher's window measured {measured.StartSize.Width} x {measured.StartSize.Height}")}, " +
                     $"for scales {string.Join("/", target.LauncherScales.Select(s => s.ToString("0.##")))})"));
                current = values;
            }
            else
            {
                decision = decision with { Status = "error", Reason = "the launcher's settings key could not be written" };
            }
        }
        LogOnChange(name, decision);

        // Which display the stored values open the launcher on. This reports the effect of
        // the values the next launch reads, so it runs regardless of which rule wrote them.
        LogicalDisplayInfo? now = null;
        if (current?.State == JalleliaWindowState.Maximized)
        {
            var all = topology.Select(t => t.Bounds).ToList();
            // When the launcher scales disagree on the display, the window reports none.
            var opened = (target?.LauncherScales ?? new[] { systemScale })
                .Select(s => JalleliaWindowPlacement.MaximizedStartDisplay(current, all, s, measured?.StartSize))
                .Distinct().ToList();
            if (opened.Count == 1 && opened[0] >= 0)
            {
                now = topology[opened[0]];
            }
        }
        else if (current is not null)
        {
            now = topology.FirstOrDefault(t => JalleliaWindowPlacement.OpensOn(current, t.Bounds, systemScale));
        }
        var report = new Dictionary<string, object?>
        {
            ["status"] = decision.Status,
            ["display"] = DisplayBlock(now),
            ["maximized"] = current is { State: JalleliaWindowState.Maximized },
            ["window"] = current is null ? null : JalleliaWindowRules.StoredStateName(current.State),
            ["applied"] = null,
            ["reason"] = decision.Reason,
        };
        return report;
    }

    // Which topology display holds the centre of the saved rect at the system scale.
    // Null when none does.
    private static DisplayPlacementTarget? DisplayUnder(JalleliaWindowValues current,
        IReadOnlyList<LogicalDisplayInfo> topology, double systemScale)
    {
        var cx = (current.Left + current.Width / 2d) * systemScale;
        var cy = (current.Top + current.Height / 2d) * systemScale;
        var under = topology.FirstOrDefault(t =>
            cx >= t.Bounds.Left && cx < t.Bounds.Right && cy >= t.Bounds.Top && cy < t.Bounds.Bottom);
        return under is null
            ? null
            : DisplayPlacementResolver.ResolveLive(under.Monitors.Select(m => m.StableId).ToList(),
                under.DeviceName, null, out _);
    }

    private Dictionary<string, object?> ConvergeView(JalleliaWindowOptions? cfg, IReadOnlyList<LogicalDisplayInfo> topology, RegistryKey hive)
    {
        var current = JalleliaWindowStore.ReadViewMonitor(hive);
        var list = JalleliaDisplayList.Build(topology.Select(t => (t.Bounds, t.Bounds.Size)).ToList());
        string? target = null;
        string? targetReason = null;
        if (cfg?.Display is { } display)
        {
            var dt = DisplayPlacementResolver.ResolveLive(display.MonitorStableIds, display.DeviceName,
                display.MonitorFriendlyName, out targetReason);
            if (dt is not null)
            {
                var index = topology.ToList().FindIndex(t =>
                    string.Equals(t.DeviceName, dt.Display.DeviceName, StringComparison.OrdinalIgnoreCase));
                target = list.FirstOrDefault(e => e.InputIndex == index)?.Text;
            }
        }
        var (status, setTo) = DecideView(cfg, current, target);
        string? reasonV = status == "not_connected" ? targetReason ?? "the chosen display is not connected" : null;
        if (setTo is not null)
        {
            if (JalleliaWindowStore.WriteViewMonitor(hive, setTo))
            {
                App.Log(LogSource, $"view: DisplayMonitor '{current}' -> '{setTo}'");
                current = setTo;
            }
            else
            {
                status = "error";
                reasonV = "the launcher's settings key could not be written";
            }
        }
        LogOnChange("view", new JalleliaWindowDecision(status, null, reasonV));
        var number = JalleliaDisplayList.NumberOf(current);
        var entry = list.FirstOrDefault(e => e.Number == number);
        return new Dictionary<string, object?>
        {
            ["status"] = status,
            ["display"] = DisplayBlock(entry is null ? null : topology[entry.InputIndex]),
            ["display_monitor"] = current,
            ["reason"] = reasonV,
        };
    }

    public static JalleliaWindowDecision DecideWindow(JalleliaWindowOptions? cfg, JalleliaWindowValues? current,
        DisplayPlacementTarget? target, bool launcherRunning, JalleliaWindowMeasurement? measured = null)
    {
        var effective = JalleliaWindowRules.Effective(cfg, out var unknown);
        if (unknown)
        {
            return new JalleliaWindowDecision("error", null, $"Window '{cfg!.Window}' is not a value this build knows; the window is left alone");
        }
        var hasValue = effective is not null;
        if (cfg is null || (cfg.Display is null && !hasValue))
        {
            return new JalleliaWindowDecision("not_configured", null, null);
        }
        if (cfg.Display is not null && target is null)
        {
            return new JalleliaWindowDecision("not_connected", null, "the chosen display is not connected");
        }
        JalleliaWindowValues merged;
        if (target is not null)
        {
            var scale = target.SystemScale;
            var assumed = measured?.StartSize;
            var effectiveState = effective is { } eff ? JalleliaWindowRules.StoredState(eff) :
                (current is { State: JalleliaWindowState.Maximized } ? JalleliaWindowState.Maximized : JalleliaWindowState.Normal);
            var currentFits = current is not null && Fits(current, target.WorkingArea, scale);
            var size = currentFits
                ? new Size((int)Math.Round(current!.Width * scale), (int)Math.Round(current.Height * scale))
                : DefaultNormalSize;
            var maximized = effectiveState == JalleliaWindowState.Maximized;

            // The values already open on the target: maximized, where the opened window
            // lands; otherwise, whether the saved position opens on the target display.
            bool StateMatches(JalleliaWindowValues v)
                => maximized
                    ? LandsOn(v, target, assumed)
                    : JalleliaWindowPlacement.OpensOn(v, target.Display.Bounds, scale);

            if (currentFits && current!.State == effectiveState && StateMatches(current))
            {
                return new JalleliaWindowDecision("ok", null, null);
            }
            // With no display chosen, a saved position that fits is kept and only its state
            // changes; otherwise the window is placed in the target's working area.
            merged = cfg.Display is null && currentFits
                ? current! with { State = effectiveState }
                : JalleliaWindowPlacement.Place(target.WorkingArea, size, effectiveState, scale);
            if (maximized && (cfg.Display is not null || !LandsOn(merged, target, assumed)))
            {
                // Maximized: move to a corner whose opening lands on the target display,
                // and refuse when this layout has none.
                if (JalleliaWindowPlacement.MaximizedCorner(target.Display.Bounds, target.AllBounds,
                        target.LauncherScales, assumed) is not ({ } cl, { } ct))
                {
                    return new JalleliaWindowDecision("error", null, "no saved position opens the launcher maximized on the chosen display in this layout; the window is left alone");
                }
                merged = merged with { Left = cl, Top = ct };
            }
        }
        else
        {
            // No chosen display: the merged values are the live state with the configured
            // window state applied.
            if (current is null)
            {
                return new JalleliaWindowDecision("error", null, "the launcher has not saved this window yet; it will be set after its first close");
            }
            var state = JalleliaWindowRules.StoredState(effective!.Value);
            if (current.State == state)
            {
                return new JalleliaWindowDecision("ok", null, null);
            }
            // A minimized-sized value on no display is the launcher's bad shutdown value; a
            // write would persist a size the launcher then opens at.
            if (current.Width < 200 || current.Height < 150)
            {
                return new JalleliaWindowDecision("error", null, "the saved window is minimized-sized and on no display; it will be set after the launcher's next normal close");
            }
            merged = current with { State = state };
        }
        return launcherRunning
            ? new JalleliaWindowDecision("deferred_running", null, null)
            : new JalleliaWindowDecision("ok", merged, null);
    }

    // Whether the maximized opening of these values lands on this target's display,
    // measured at the target's launcher scales.
    private static bool LandsOn(JalleliaWindowValues v, DisplayPlacementTarget target, Size? startSize)
        => JalleliaWindowPlacement.MaximizedStartLandsOn(v, target.Display.Bounds, target.AllBounds,
            target.LauncherScales, startSize);

    // setTo is the row text to write, or null when nothing changes.
    public static (string Status, string? SetTo) DecideView(JalleliaWindowOptions? cfg, string? currentText, string? targetText)
    {
        if (cfg?.Display is null)
        {
            return ("not_configured", null);
        }
        if (targetText is null)
        {
            return ("not_connected", null);
        }
        return string.Equals(currentText, targetText, StringComparison.Ordinal)
            ? ("ok", null)
            : ("ok", targetText);
    }

    private static bool Fits(JalleliaWindowValues v, Rectangle workArea, double scale)
        => v.Width >= 200 && v.Height >= 150 && v.Width * scale <= workArea.Width && v.Height * scale <= workArea.Height;

    private static Dictionary<string, object?>? DisplayBlock(LogicalDisplayInfo? display)
        => display is null ? null : new Dictionary<string, object?>
        {
            ["device_name"] = display.DeviceName,
            ["stable_ids"] = display.Monitors.Select(m => m.StableId).ToList(),
        };

    // One log line per change in the status (a no-op convergence tick stays silent).
    private void LogOnChange(string name, JalleliaWindowDecision decision)
    {
        var line = decision.Status + (decision.Reason is null ? "" : ": " + decision.Reason);
        if (_lastLogged.TryGetValue(name, out var last) && last == line)
        {
            return;
        }
        _lastLogged[name] = line;
        App.Log(LogSource, name + ": " + line);
    }

    // The size placed when the saved window does not fit the target's working area.
    public static readonly Size DefaultNormalSize = new(1304, 734);
}
