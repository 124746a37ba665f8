using System.Diagnostics;
using SelraVik.Core;

namespace SelraVik.Host;

/// <summary>
/// Which application the vendor launcher brings up once it is running.
/// </summary>
/// <remarks>
/// <see cref="ThirdPartyConnector"/> is the default, used when no value is configured.
/// </remarks>
public enum JalleliaLauncherApp
{
    ThirdPartyConnector = 0,
    View = 1,
    Refine = 2,
    RefinePlus = 3,
    RefineWithView = 7,
    RefinePlusWithView = 8,
    GameDay = 9,
    /// <summary>The launcher on its own, with no application to run.</summary>
    Launcher,
}

/// <summary>
/// The application names passed to the vendor launcher. The spaces in
/// <see cref="JalleliaLauncherApp.RefineWithView"/> and <see cref="JalleliaLauncherApp.RefinePlusWithView"/>
/// have to be sent exactly as written below.
/// </summary>
public static class JalleliaLauncherApps
{
    public const JalleliaLauncherApp Default = JalleliaLauncherApp.ThirdPartyConnector;

    /// <summary>The program name the launcher knows each application by; null for an unknown value.</summary>
    public static string? RunName(JalleliaLauncherApp app) => app switch
    {
        JalleliaLauncherApp.ThirdPartyConnector => "Third-party Connector",
        JalleliaLauncherApp.View => "VIEW",
        JalleliaLauncherApp.Refine => "REFINE",
        JalleliaLauncherApp.RefinePlus => "REFINE+",
        JalleliaLauncherApp.RefineWithView => "REFINE with VIEW",
        JalleliaLauncherApp.RefinePlusWithView => "REFINE+ with VIEW",
        JalleliaLauncherApp.GameDay => "GameDay",
        _ => null,
    };

    /// <summary>
    /// The <c>/run "NAME"</c> command line, with the name double-quoted, or an empty string when
    /// the application has no name.
    /// </summary>
    public static string Arguments(JalleliaLauncherApp app) =>
        RunName(app) is { } name ? $"/run \"{name}\"" : "";

    /// <summary>Parse a configured name, falling back to the default on any other value. <paramref name="known"/> is false when it did.</summary>
    /// <remarks>
    /// Names are matched case-insensitively; numbers are not accepted. An empty value is the default
    /// and counts as known.
    /// </remarks>
    public static JalleliaLauncherApp Parse(string? value, out bool known)
    {
        known = true;
        if (string.IsNullOrWhiteSpace(value)) return Default;
        if (Enum.TryParse<JalleliaLauncherApp>(value.Trim(), true, out var parsed)
            && Enum.IsDefined(parsed)
            && !int.TryParse(value.Trim(), out _))
            return parsed;
        known = false;
        return Default;
    }
}

/// <summary>
/// Starts and stops the vendor's application launcher.
/// </summary>
public sealed class JalleliaLauncherController
{
    private const string LogSource = "JalleliaLauncher";
    private const string ProcessName = "JalleliaLauncher";

    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(15);

    private readonly IJalleliaProcessProbe _probe;

    public JalleliaLauncherController(IJalleliaProcessProbe? probe = null) =>
        _probe = probe ?? new JalleliaProcessProbe();

    public bool IsRunning() => _probe.IsRunning(ProcessName);

    public bool Start(string launcherPath, JalleliaLauncherApp app)
    {
        if (IsRunning()) return false;
        if (!File.Exists(launcherPath))
        {
            JalleliaLog.Error(LogSource, "start skipped: launcher not found at " + launcherPath);
            return false;
        }
        var args = JalleliaLauncherApps.Arguments(app);
        var info = new ProcessStartInfo
        {
            FileName = launcherPath,
            Arguments = args,
            WorkingDirectory = Path.GetDirectoryName(launcherPath) ?? "",
            UseShellExecute = true,
        };
        using var started = Process.Start(info);
        JalleliaLog.Info(LogSource, ("started " + launcherPath + " " + args).TrimEnd());
        return started is not null;
    }

    public Task<bool> StopAsync(CancellationToken ct = default) =>
        JalleliaProcessTree.KillAndWaitAsync(ProcessName, ProcessName, _probe, ExitWait, ct);
}
