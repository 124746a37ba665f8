using GspTools.Core.Configuration;
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>The versions recorded in GSPro's version files and the track of the installed GSPro.</summary>
public sealed record GsProInstalledVersions(string? Gspro, string? Gspconnect, string? Launcher, GsProTrack? Track)
{
    public string? Of(GsProComponent component) => component switch
    {
        GsProComponent.Gspro => Gspro,
        GsProComponent.Gspconnect => Gspconnect,
        _ => Launcher,
    };
}

/// <summary>One verified component archive to apply, the version it brings and GSPro's folder for it.</summary>
public sealed record GsProComponentUpdate(GsProComponent Component, string ArchivePath, string Version, string? Folder);

/// <summary>
/// Applies component archives into a GSPro install the way its launcher lays it out: GSPro into
/// <c>Core\&lt;folder&gt;</c>, GSPconnect into <c>Core\GSPC</c>, the launcher into the root; each
/// component's version is then recorded in its version file (<c>GSProV1.dat</c>,
/// <c>GSProV1Connect.dat</c>, <c>GSProV1core.dat</c>).
/// </summary>
public static class GsProUpdateApplier
{
    private static string VersionFile(string root, GsProComponent component) => Path.Combine(root, Path.GetFileName(component switch
    {
        GsProComponent.Gspro => GsProPaths.GetAppVersionFilePath(),
        GsProComponent.Gspconnect => GsProPaths.GetConnectVersionFilePath(),
        _ => GsProPaths.GetCoreVersionFilePath(),
    }));

    public static GsProInstalledVersions ReadInstalled(string root)
    {
        var gspro = Read(VersionFile(root, GsProComponent.Gspro));
        return new GsProInstalledVersions(gspro, Read(VersionFile(root, GsProComponent.Gspconnect)),
            Read(VersionFile(root, GsProComponent.Launcher)), gspro is null ? null : GsProUpdateTrack.TrackOf(gspro));
    }

    /// <summary>The one version string for the three components together.</summary>
    public static string Composite(string? gspro, string? gspconnect, string? launcher) =>
        $"{gspro ?? "-"}/{gspconnect ?? "-"}/{launcher ?? "-"}";

    /// <summary>
    /// The folder the installed GSPro of <paramref name="track"/> lives in: the folder the server
    /// last called current, else the track's usual folder when it is on disk; null otherwise.
    /// </summary>
    public static string? InstalledFolder(string root, GsProTrack track, string? currentFolder)
    {
        if (!string.IsNullOrWhiteSpace(currentFolder)) return currentFolder;
        var gspro = ReadInstalled(root).Gspro;
        var folder = track == GsProTrack.Stable && gspro is not null
            ? GsProUpdateTrack.StableFolderOf(gspro)
            : GsProUpdateTrack.ExpectedFolder(track);
        return folder is not null && Directory.Exists(Path.Combine(root, "Core", folder)) ? folder : null;
    }

    /// <summary>Where a component's archive is extracted.</summary>
    public static string Destination(string root, GsProComponent component, string? folder) => component switch
    {
        GsProComponent.Gspro => Path.Combine(root, "Core", string.IsNullOrWhiteSpace(folder)
            ? throw new InvalidOperationException("no folder for gspro") : folder),
        GsProComponent.Gspconnect => Path.Combine(root, "Core", "GSPC"),
        _ => root,
    };

    /// <summary>Extracts each archive (escape, link and hard-link checked) and records its version.</summary>
    public static void Apply(string root, IReadOnlyList<GsProComponentUpdate> updates, Action<string>? log)
    {
        foreach (var update in updates)
        {
            var destination = Destination(root, update.Component, update.Folder);
            var count = GsProUpdatePackage.ExtractChecked(update.ArchivePath, destination, log);
            File.WriteAllText(VersionFile(root, update.Component), update.Version);
            log?.Invoke($"{GsProUpdateClient.WireName(update.Component)} {update.Version}: {count} entries into {destination}");
        }
    }

    private static string? Read(string path)
    {
        try
        {
            var text = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            return text is not null && GsProUpdateTrack.IsInstalledVersion(text) ? text : null;
        }
        catch { return null; }
    }
}
