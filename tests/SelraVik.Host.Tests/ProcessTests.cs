/*
 * Tests the process controllers against real processes. Each product is faked by a copy of
 * /bin/sleep named like its process, so the controllers find it by name, stop it and report on it.
 * The tests also check the window filter and drive JalleliaSilentInstaller with shell scripts that
 * play the installer, write its log and exit with chosen codes.
 */
using System.Diagnostics;
using SelraVik.Host;

namespace SelraVik.Host.Tests;

/// <summary>Starting, checking and ending the products' processes, and the silent install.</summary>
public class ProcessTests
{
    /// <summary>
    /// Copies a binary under a process name and sets the owner's read, write and execute bits so it
    /// can be started. SetUnixFileMode ties these tests to Unix.
    /// </summary>
    private static string Copy(string dir, string name, string source)
    {
        var path = Path.Combine(dir, name);
        File.Copy(source, path);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task View_controller_sees_a_running_VIEW_and_ends_its_tree()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The sleep runs for 60 seconds, long enough to outlast the test. The process stays up
        // until StopAsync ends it or it times out.
        using var view = Process.Start(Copy(dir, "VIEW", "/bin/sleep"), "60");
        var controller = new JalleliaViewController();
        Assert.True(controller.IsRunning());
        Assert.True(await controller.StopAsync());
        Assert.True(view.WaitForExit(5000));
        Assert.False(controller.IsRunning());
        Assert.False(await controller.StopAsync());
    }

    [Fact]
    public async Task Leftover_controller_ends_only_the_helper_processes()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var helper = Process.Start(Copy(dir, "SwingMx", "/bin/sleep"), "60");
        var leftovers = new JalleliaLeftoverController();
        Assert.Contains("SwingMx", leftovers.Running());
        // VIEW is absent from the helper list, so stopping leftovers cannot end VIEW. StopAsync
        // returns the names it stopped.
        Assert.DoesNotContain("VIEW", JalleliaLeftoverController.ProcessNames);
        Assert.Equal(["SwingMx"], await leftovers.StopAsync());
        Assert.True(helper.WaitForExit(5000));
    }

    [Fact]
    public async Task Launcher_controller_and_window_finder_see_the_running_launcher()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var launcher = Process.Start(Copy(dir, "JalleliaLauncher", "/bin/sleep"), "60");
        var controller = new JalleliaLauncherController();
        Assert.True(controller.IsRunning());
        Assert.Contains(launcher.Id, JalleliaLauncherWindow.LauncherPids());
        // Start returns false while the launcher already runs, even with a valid exe path and app.
        Assert.False(controller.Start(launcher.StartInfo.FileName, JalleliaLauncherApp.View)); // already running
        Assert.True(await controller.StopAsync());
        Assert.True(launcher.WaitForExit(5000));
        Assert.Empty(JalleliaLauncherWindow.LauncherPids());
    }

    [Fact]
    public void Main_windows_are_titled_and_not_the_helper_windows_every_process_owns()
    {
        // A window counts as main only with a non-empty title and not the IME class, which every
        // process owns.
        Assert.True(JalleliaLauncherWindow.IsMainWindow("Jallelia Launcher", "Chrome_WidgetWin_1"));
        Assert.False(JalleliaLauncherWindow.IsMainWindow("", "Chrome_WidgetWin_1"));
        Assert.False(JalleliaLauncherWindow.IsMainWindow("Default IME", "IME"));
    }

    [Fact]
    public void Launcher_start_is_skipped_without_the_exe()
    {
        Assert.False(new JalleliaLauncherController().Start(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe"),
            JalleliaLauncherApp.View));
    }

    private static string Script(string dir, string body)
    {
        // Writes an executable sh script standing in for the installer. Its body decides what log
        // it writes and which exit code it returns.
        var path = Path.Combine(dir, "setup.sh");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// Scans the arguments for /LOG=path and writes $LINE to that path. An installer that never
    /// sets LINE and never runs this loop writes no log.
    /// </summary>
    private const string WriteLog = "for a in \"$@\"; do case \"$a\" in /LOG=*) printf '%s\\n' \"$LINE\" > \"${a#/LOG=}\";; esac; done";

    [Theory]
    [InlineData("LINE='Setup finished'; " + WriteLog + "; exit 0", true, null)]
    [InlineData("LINE='Setup finished'; " + WriteLog + "; exit 5", false, "installer exit code 5")]
    [InlineData("LINE='Message box (Abort/Retry/Ignore): suppressed message box'; " + WriteLog + "; exit 0", false, "answered Ignore")]
    [InlineData("exit 0", false, "installer wrote no log")]
    public async Task Silent_install_is_ok_only_with_exit_0_a_log_and_no_suppressed_box(string body, bool ok, string? problem)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var lines = new List<string>();
        // Each run needs exit code 0, a log file and no suppressed message box line in the log.
        // The reporting callback must also show the command line with /VERYSILENT.
        var outcome = await JalleliaSilentInstaller.RunAsync(JalleliaProduct.Launcher, Script(dir, body),
            Path.Combine(dir, "setup.log"), lines.Add, TimeSpan.FromMinutes(1));
        Assert.Equal(ok, outcome.Ok);
        if (problem is not null) Assert.Contains(outcome.Problems, p => p.Contains(problem));
        Assert.Contains(lines, l => l.Contains("/VERYSILENT"));
    }
}
