/*
 * Runs the built watchdog as a child process with XDG_CONFIG_HOME set to a temp folder, so its
 * settings, log and restart history land there. The app it relaunches is a shell script that
 * writes its arguments to a marker file. Each run gives the watchdog a sleep process as the parent
 * to watch. It then waits until the watchdog has started its own code, kills the parent and checks
 * the exit code and the files left behind. Dispose removes the whole temp folder.
 */
using System.Diagnostics;
using System.Text.Json;

namespace WelmeTor.Watchdog.Tests;

public class WatchdogTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("watchdog-").FullName;
    private string SettingsDir => Path.Combine(_root, "WelmeTor");
    private string Marker => Path.Combine(_root, "relaunched.txt");

    public void Dispose() => Directory.Delete(_root, true);

    private string WriteApp()
    {
        var app = Path.Combine(_root, "app.sh");
        // The script writes its arguments to the marker, so a relaunch shows up as the marker's
        // content.
        File.WriteAllText(app, $"#!/bin/sh\necho \"$@\" > '{Marker}'\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return app;
    }

    private int RunWatchdog(params string[] args)
    {
        // The parent lives until the watchdog runs its own code, however long the watchdog takes to start.
        using var parent = Process.Start(new ProcessStartInfo("sleep", "60"))!;
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WelmeTor.Watchdog.dll"));
        // With one argument the parent's pid is put before it; two arguments are passed as given,
        // which is how the bad-argument case reaches the watchdog.
        if (args.Length == 1) start.ArgumentList.Add(parent.Id.ToString());
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["XDG_CONFIG_HOME"] = _root;
        using var watchdog = Process.Start(start)!;
        // The watchdog counts as started once its memory map lists the Process assembly; an
        // unreadable map also counts as started.
        bool Running() { try { return File.ReadAllText($"/proc/{watchdog.Id}/maps").Contains("System.Diagnostics.Process.dll"); } catch (IOException) { return true; } }
        SpinWait.SpinUntil(() => watchdog.HasExited || Running(), 30_000);
        Thread.Sleep(500); // Main is running: a few calls on, it is waiting on the parent
        parent.Kill();
        Assert.True(watchdog.WaitForExit(30_000));
        Thread.Sleep(300); // the relaunched script writes its marker
        return watchdog.ExitCode;
    }

    [Fact]
    public void CrashedAppIsLoggedAndRelaunchedWithRestarted()
    {
        // A crash relaunches the app with --restarted, logs the death and records exactly one
        // restart.
        Assert.Equal(0, RunWatchdog(WriteApp()));

        Assert.Equal("--restarted", File.ReadAllText(Marker).Trim());
        Assert.Contains("died unexpectedly", File.ReadAllText(Path.Combine(SettingsDir, "app.log")));
        var history = JsonSerializer.Deserialize<List<DateTime>>(File.ReadAllText(Path.Combine(SettingsDir, "restart-history.json")));
        Assert.Single(history!);
    }

    [Fact]
    public void CleanExitFlagMeansNoRelaunch()
    {
        Directory.CreateDirectory(SettingsDir);
        // A clean-exit flag means no relaunch, and the watchdog deletes the flag.
        File.WriteAllText(Path.Combine(SettingsDir, "clean-exit.flag"), "");

        Assert.Equal(0, RunWatchdog(WriteApp()));

        Assert.False(File.Exists(Marker));
        Assert.False(File.Exists(Path.Combine(SettingsDir, "clean-exit.flag")));
    }

    [Fact]
    public void ThreeRestartsInFiveMinutesGiveUp()
    {
        Directory.CreateDirectory(SettingsDir);
        // Three restarts within the last three minutes fall inside the five-minute window, so the
        // watchdog gives up and logs it.
        var recent = Enumerable.Range(1, 3).Select(i => DateTime.UtcNow.AddMinutes(-i)).ToList();
        File.WriteAllText(Path.Combine(SettingsDir, "restart-history.json"), JsonSerializer.Serialize(recent));

        Assert.Equal(0, RunWatchdog(WriteApp()));

        Assert.False(File.Exists(Marker));
        Assert.Contains("giving up", File.ReadAllText(Path.Combine(SettingsDir, "app.log")));
    }

    [Fact]
    public void WrongArgumentsExitWithOne()
    {
        // A pid that is not a number makes the watchdog exit with code 1.
        Assert.Equal(1, RunWatchdog("not-a-pid", "app"));
    }
}
