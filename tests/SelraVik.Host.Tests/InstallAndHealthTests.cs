/*
 * Tests install discovery and product health. JalleliaInstallLocator is pointed at a fake data
 * root through XDG_DATA_HOME. JalleliaHealthReader combines the located install, an injected
 * version reader and an injected process probe into a health record per product. InferMode turns
 * that record into a mode. Version comparison, app-name parsing and install-root derivation are
 * checked as pure functions.
 */
using SelraVik.Host;

namespace SelraVik.Host.Tests;

/// <summary>Locating the install, its version and the products' health.</summary>
public class InstallAndHealthTests
{
    /// <summary>
    /// Stands in for the process table: a process counts as running only when its name is in the
    /// list given at construction.
    /// </summary>
    private sealed class Probe(params string[] running) : IJalleliaProcessProbe
    {
        public bool IsRunning(string processName) => running.Contains(processName);
    }

    [Fact]
    public void Locator_finds_the_launcher_under_a_standard_root_and_the_health_reader_reads_both_products()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var launcher = Path.Combine(data, "Jallelia", "Launcher", "JalleliaLauncher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(launcher)!);
        File.WriteAllText(launcher, "");
        // The products' exe paths are Windows-relative (Launcher\JalleliaLauncher.exe): one file by that name stands for them here.
        File.WriteAllText(JalleliaProduct.Launcher.ExePath(Path.Combine(data, "Jallelia")), "");
        // A helper exe sits under Launcher\Tools beside the real launcher. Resolve must still
        // return the launcher itself.
        Directory.CreateDirectory(Path.Combine(data, "Jallelia", "Launcher", "Tools"));
        File.WriteAllText(Path.Combine(data, "Jallelia", "Launcher", "Tools", "helper.exe"), "");
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The locator searches under XDG_DATA_HOME on this platform. The old value is kept and
        // restored in finally so other tests see the environment unchanged.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            var locator = new JalleliaInstallLocator();
            var install = locator.Resolve();
            Assert.NotNull(install);
            Assert.Equal(launcher, install!.ExePath);
            Assert.Equal("JalleliaLauncher", install.ProcessName);
            Assert.Equal("install-root", install.DetectedBy);

            // The version reader returns "v:" plus the path length, so the asserted version shows
            // which exe path the reader was handed. The probe reports the launcher and SwingMx as
            // running.
            var health = new JalleliaHealthReader(locator, exe => "v:" + exe.Length, new Probe("JalleliaLauncher", "SwingMx"));
            var products = health.ReadProducts();
            var l = products.Single(p => p.Product.Token == "jallelia-launcher");
            Assert.True(l.Primary.Installed);
            Assert.True(l.Primary.Running);
            // The launcher's version comes from the exe path that JalleliaProduct.Launcher.ExePath
            // derives from the install root. VIEW has no file, so it reports not installed and
            // gets no version.
            Assert.Equal("v:" + JalleliaProduct.Launcher.ExePath(Path.Combine(data, "Jallelia")).Length, l.Version);
            Assert.Contains(l.Processes, p => p.Process.ProcessName == "SwingMx" && p.Running);
            var view = products.Single(p => p.Product.Token == "jallelia-view");
            Assert.False(view.Primary.Installed);
            Assert.Null(view.Version);
            // No launcher settings here, so no third-party software: the mode stays unknown.
            Assert.Equal(JalleliaMode.Unknown, JalleliaHealthReader.InferMode(health.ReadAll()));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }

    [Fact]
    public void PickBestExe_prefers_the_launcher_then_a_launcher_name_then_a_jallelia_name()
    {
        // The exact launcher name beats any name containing "Launcher", which beats one containing
        // "jallelia". An empty list gives null.
        Assert.Equal("/a/JalleliaLauncher.exe", JalleliaInstallLocator.PickBestExe(["/a/x.exe", "/a/JalleliaLauncher.exe", "/a/MyLauncher.exe"]));
        Assert.Equal("/a/MyLauncher.exe", JalleliaInstallLocator.PickBestExe(["/a/jallelia-tool.exe", "/a/MyLauncher.exe"]));
        Assert.Equal("/a/jallelia-tool.exe", JalleliaInstallLocator.PickBestExe(["/a/x.exe", "/a/jallelia-tool.exe"]));
        Assert.Null(JalleliaInstallLocator.PickBestExe([]));
    }

    [Fact]
    public void Installed_version_is_the_file_version_in_three_parts()
    {
        var dll = typeof(JalleliaInstalledVersion).Assembly.Location;
        // The test assembly's own file version becomes three parts. A path that does not exist
        // gives null instead of throwing.
        Assert.Equal("1.0.0", JalleliaInstalledVersion.Read(dll));
        Assert.Null(JalleliaInstalledVersion.Read(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe")));
    }

    [Fact]
    public void Mode_is_native_with_VIEW_third_party_only_with_a_recognised_software_else_unknown()
    {
        // Health takes the running flags for launcher and VIEW and the software name reported by
        // the launcher settings.
        JalleliaHealth Health(bool launcher, bool view, string? software) => new(
        [
            Product(JalleliaProduct.Launcher, launcher),
            Product(JalleliaProduct.View, view),
        ], software);
        Assert.Equal(JalleliaMode.Native, JalleliaHealthReader.InferMode(Health(true, true, "GSPro")));
        Assert.Equal(JalleliaMode.ThirdParty, JalleliaHealthReader.InferMode(Health(true, false, "GSPro")));
        // Lowercase "gspro" gives Unknown, so the software name is matched with its case. A
        // stopped launcher gives Unknown whatever the software.
        Assert.Equal(JalleliaMode.Unknown, JalleliaHealthReader.InferMode(Health(true, false, "gspro")));
        Assert.Equal(JalleliaMode.Unknown, JalleliaHealthReader.InferMode(Health(false, false, "GSPro")));
    }

    /// <summary>
    /// Builds a product whose primary process is marked installed, running as given, with no extra
    /// processes and no version.
    /// </summary>
    private static JalleliaProductHealth Product(JalleliaProduct product, bool running) =>
        new(product, new JalleliaProcessHealth(new JalleliaProcessInfo(product.Token, null), true, running), [], null);

    [Fact]
    public void Install_root_is_the_folder_above_the_launchers_own()
    {
        // Goes two levels up from the exe: /opt/Jallelia/Launcher/JalleliaLauncher.exe gives
        // /opt/Jallelia.
        Assert.Equal(Path.Combine("/opt", "Jallelia"),
            JalleliaHealthReader.DeriveInstallRoot(Path.Combine("/opt", "Jallelia", "Launcher", "JalleliaLauncher.exe")));
    }

    [Fact]
    public void Versions_compare_by_three_numeric_parts_and_refuse_what_does_not_parse()
    {
        // Parts compare as numbers, so 10 > 9 even though "1.10" sorts before "1.9" as text.
        Assert.True(JalleliaVersions.IsNewer("1.10.0", "1.9.9"));
        Assert.False(JalleliaVersions.IsNewer("1.2.0.7", "1.2"));
        Assert.True(JalleliaVersions.IsNewer("2.0", null));
        Assert.False(JalleliaVersions.IsNewer("beta", "1.0"));
        Assert.True(JalleliaVersions.Same("1.2", "1.2.0.9"));
    }

    [Fact]
    public void Launcher_app_names_parse_case_insensitively_refuse_numbers_and_fall_back_to_the_connector()
    {
        // Names match whatever their case, but a numeric string is refused even though enum
        // parsing would accept it. An unknown name falls back to ThirdPartyConnector with known
        // set to false.
        Assert.Equal(JalleliaLauncherApp.RefineWithView, JalleliaLauncherApps.Parse("refinewithview", out var known));
        Assert.True(known);
        Assert.Equal(JalleliaLauncherApp.ThirdPartyConnector, JalleliaLauncherApps.Parse("7", out known));
        Assert.False(known);
        Assert.Equal("/run \"REFINE+ with VIEW\"", JalleliaLauncherApps.Arguments(JalleliaLauncherApp.RefinePlusWithView));
        Assert.Equal("", JalleliaLauncherApps.Arguments(JalleliaLauncherApp.Launcher));
    }
}
