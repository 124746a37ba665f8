using System.Diagnostics;
using System.Text;

namespace SelraVik.Host;

/// <summary>What a silent installer run came to.</summary>
public sealed record JalleliaInstallOutcome(
    int? ExitCode,

    /// <summary>True when no problem was found.</summary>
    bool Ok,

    /// <summary>Human-readable reasons, empty when Ok.</summary>
    IReadOnlyList<string> Problems,

    /// <summary>Dialogs this host clicked for the installer.</summary>
    IReadOnlyList<string> DialogsAnswered,

    TimeSpan Duration);

/// <summary>
/// Running a stock Jallelia installer SILENTLY with that product's
/// switches — no wizard and no Setup windows for the operator to wave
/// through. Any setup dialog that still comes up is answered by
/// JalleliaSetupDialogs.
/// </summary>
public static class JalleliaSilentInstaller
{
    /// <summary>
    /// /VERYSILENT — no wizard. /SUPPRESSMSGBOXES — message boxes are not
    /// shown. /NORESTART /NORESTARTAPPLICATIONS — no reboot or
    /// restart-manager prompt mid-install. /SP- — no slide-in intro.
    /// </summary>
    public const string InnoSilentArguments =
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NORESTARTAPPLICATIONS /SP-";

    public const string NsisSilentArguments = "/S";

    public static string Arguments(JalleliaProduct product, string logPath) =>
        product.Installer switch
        {
            JalleliaInstallerKind.InnoSetup =>
                InnoSilentArguments + " /LOG=\"" + logPath + "\"",
            // NSIS takes no log switch, and none is passed.
            JalleliaInstallerKind.Nsis => NsisSilentArguments,
            _ => throw new ArgumentOutOfRangeException(
                 nameof(product), product.Installer, null),
        };

    /// <summary>How often a running installer is looked at for a dialog.</summary>
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Run the stock installer silently and wait for it. /LOG= writes
    /// Inno's log to the path given; NSIS writes no log at all.
    /// </summary>
    public static async Task<JalleliaInstallOutcome> RunAsync(
        JalleliaProduct product, string packagePath, string logPath,
        Action<string> log, TimeSpan timeout,
        /// <summary>
        /// Called with the installer's pid the moment it is up.
        /// </summary>
        Action<int>? onStarted = null,
        CancellationToken ct = default)
    {
        var started = DateTime.UtcNow;
        var problems = new List<string>();
        var answered = new List<string>();
        var stem = Path.GetFileNameWithoutExtension(packagePath);

        // A leftover log must not let an earlier failure read as this one.
        try { File.Delete(logPath); } catch { }

        var psi = new ProcessStartInfo
        {
            FileName = packagePath,
            Arguments = Arguments(product, logPath),
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(packagePath) ?? "",
        };
        log($"{product.DisplayName}: starting {Path.GetFileName(packagePath)} {psi.Arguments}");

        using var process = Process.Start(psi);
        if (process is null)
        {
            return new JalleliaInstallOutcome(
                null, false, ["installer failed to start"], answered,
                DateTime.UtcNow - started);
        }

        log($"{product.DisplayName}: installer pid {process.Id}");

        // The pid is reported before the first dialog sweep; a failing
        // callback is ignored.
        try { onStarted?.Invoke(process.Id); } catch { }

        int seenBoxes = 0;
        var deadline = started + timeout;

        while (!process.HasExited)
        {
            if (DateTime.UtcNow > deadline)
            {
                problems.Add($"installer still running after {timeout.TotalMinutes:0} min; killed");
                try { process.Kill(true); }
                catch { /* race */ }
                break;
            }

            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                problems.Add("cancelled; installer killed");
                try { process.Kill(true); }
                catch { }
                break;
            }

            // Inno logs every message box, so a sweep runs when a new one
            // shows up. NSIS writes no log and is swept on every poll.
            var boxes = product.Installer == JalleliaInstallerKind.InnoSetup
                ? CountLines(logPath, MessageBoxMarker)
                : 0;
            if (boxes > seenBoxes || product.Installer == JalleliaInstallerKind.Nsis)
            {
                foreach (var action in JalleliaSetupDialogs.AnswerAll(stem))
                {
                    answered.Add(action);
                    log($"{product.DisplayName}: {action}");
                }
                seenBoxes = boxes;
            }
        }

        // Give the installer a moment to flush its writes and release the
        // exe before the caller relaunches it.
        if (!process.HasExited)
        {
            try { process.WaitForExit(5000); }
            catch { }
        }

        int? exit = null;
        try { exit = process.HasExited ? process.ExitCode : (int?)null; }
        catch { }
        if (exit is { } code && code != 0)
            problems.Add($"installer exit code {code}");

        if (product.Installer == JalleliaInstallerKind.InnoSetup)
        {
            foreach (var line in SuppressedBoxLines(logPath))
                problems.Add("a step failed and was answered Ignore: " + line);

            // Inno writes the log itself; a missing one means the installer
            // ended without ever running.
            if (!File.Exists(logPath))
                problems.Add("installer wrote no log");
        }

        var result = new JalleliaInstallOutcome(
            exit, problems.Count == 0, problems, answered,
            DateTime.UtcNow - started);

        log($"{product.DisplayName}: {(result.Ok ? "installed" : "failed")} in {result.Duration.TotalSeconds:0} s, " +
            $"exit {exit?.ToString() ?? "none"}" +
            (problems.Count > 0 ? ": " + string.Join("; ", problems) : ""));

        return result;
    }

    /// <summary>Inno Setup's own log line for a step that raised a message
    /// box under /SUPPRESSMSGBOXES — it was NOT shown and took Ignore.</summary>
    public const string MessageBoxMarker = "Message box (";
    public const string SuppressedBoxMarker = "suppressed message box";

    /// <summary>
    /// Every suppressed-box line in an Inno log, trimmed.
    /// </summary>
    public static IReadOnlyList<string> SuppressedBoxLines(IEnumerable<string> logLines) =>
        logLines.Where(l => l.Contains(SuppressedBoxMarker, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Trim())
                .ToList();

    /// <summary>
    /// The number of message-box lines in an Inno log.
    /// </summary>
    public static int CountMessageBoxes(IEnumerable<string> logLines) =>
        logLines.Count(l => l.Contains(MessageBoxMarker, StringComparison.Ordinal));

    private static IReadOnlyList<string> SuppressedBoxLines(string logPath)
    {
        try
        {
            return File.Exists(logPath)
                ? SuppressedBoxLines(ReadShared(logPath))
                : [];
        }
        catch
        {
            return [];
        }
    }

    private static int CountLines(string logPath, string marker)
    {
        try
        {
            return File.Exists(logPath)
                ? ReadShared(logPath).Count(l => l.Contains(marker, StringComparison.Ordinal))
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// A shared-read view of a file that is still being written by another
    /// process. Read once per poll against a file that keeps changing, so
    /// FileShare.ReadWrite, not a plain File.ReadAllLines.
    /// </summary>
    private static IEnumerable<string> ReadShared(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        var lines = new List<string>();
        while (reader.ReadLine() is { } l)
            lines.Add(l);
        return lines;
    }
}
