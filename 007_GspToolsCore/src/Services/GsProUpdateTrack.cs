namespace GspTools.Core.Services;

/// <summary>
/// Maps between release identifiers and GSPro's updater request tokens.
/// </summary>
/// <remarks>
/// The request token is the track selector. A numeric token keeps its
/// existing meaning: install-root selector for stable and ordinal for an
/// already selected beta root.
/// </remarks>
public static class GsProUpdateTrack
{
    public const string BetaToken = "BETA";
    public const string StableToken = "FORCE";
    public const string PublicBetaPrefix = "public-beta-";
    public const string UnstablePrefix = "unstable-";
    /// <summary>GSPro's current stable v4 install folder.</summary>
    public const string StableFolder = "GSPv4";
    /// <summary>
    /// Any stable version below this major uses the "GSP" folder, while
    /// this major and later use "GSPv4".
    /// </summary>
    public const int FirstStableFolderMajor = 4;
    public const string PublicBetaFolder = "GSProPublicBeta";
    public const string UnstableFolder = "GSP35unstable";

    /// <summary>
    /// Classifies a release label by its marker prefix. Labels without a
    /// beta or unstable marker refer to the stable install root.
    /// </summary>
    public static GsProTrack TrackOf(string version)
    {
        var value = version?.Trim() ?? "";
        return
            value.Equals(BetaToken, StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith(PublicBetaPrefix, StringComparison.OrdinalIgnoreCase)
                ? GsProTrack.PublicBeta
                : value.StartsWith(UnstablePrefix, StringComparison.OrdinalIgnoreCase)
                    ? GsProTrack.Unstable
                    : GsProTrack.Stable;
    }

    /// <summary>
    /// True for a concrete installed build rather than a selector or the
    /// GSPro database-initialisation sentinels.
    /// </summary>
    public static bool IsInstalledVersion(string version)
    {
        var value = version?.Trim() ?? "";
        return value.Length > 0 &&
               !value.Equals(BetaToken, StringComparison.OrdinalIgnoreCase) &&
               !value.Equals(StableToken, StringComparison.OrdinalIgnoreCase) &&
               !value.Equals("Init", StringComparison.OrdinalIgnoreCase) &&
               value != "000" && value != "-1";
    }

    /// <summary>
    /// Chooses the request token. A same-track installed version is kept;
    /// a cross-track change requests that track's token.
    /// </summary>
    public static string RequestVersion(GsProTrack track, string installedVersion)
    {
        var token = track switch
        {
            GsProTrack.Stable => StableToken,
            GsProTrack.PublicBeta => BetaToken,
            _ => throw new ArgumentOutOfRangeException(
                nameof(track), track, "Only the stable and public-beta tracks are requested.")
        };
        return IsInstalledVersion(installedVersion) && TrackOf(installedVersion) == track
            ? installedVersion.Trim()
            : token;
    }

    /// <summary>
    /// The default install folder an updater request is expected to resolve to.
    /// </summary>
    public static string ExpectedFolder(GsProTrack track) => track switch
    {
        GsProTrack.Stable => StableFolder,
        GsProTrack.PublicBeta => PublicBetaFolder,
        GsProTrack.Unstable => UnstableFolder,
        _ => throw new ArgumentOutOfRangeException(nameof(track), track, null)
    };

    /// <summary>
    /// Derives the "GSPv4" / "GSP" folder for an installed stable version by
    /// reading its leading major number. Returns null for non-stable versions,
    /// GSPro init sentinels and versions without a readable major number.
    /// </summary>
    public static string StableFolderOf(string installedVersion)
    {
        if (!IsInstalledVersion(installedVersion) ||
            TrackOf(installedVersion) != GsProTrack.Stable)
            return null;
        var value = installedVersion.Trim();
        var digitStart = 0;
        while (digitStart < value.Length && !char.IsDigit(value[digitStart]))
            digitStart++;
        var digitEnd = digitStart;
        while (digitEnd < value.Length && char.IsDigit(value[digitEnd]))
            digitEnd++;
        if (digitEnd == digitStart
            || !int.TryParse(value.AsSpan(digitStart, digitEnd - digitStart), out var major))
            return null;
        return major >= FirstStableFolderMajor
            ? StableFolder
            : "GSP";
    }
}
