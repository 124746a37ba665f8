using System.Reflection;

namespace WelmeTor.Services;

/// <summary>
/// How a version is written on a wire shared with another application.
/// </summary>
public static class WireVersion
{
    /// The running build as three integers separated by periods.
    public static string Current { get; } = ThreePart(
        typeof(WireVersion).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>
    /// The three-part form of <paramref name="version"/>. Build is clamped to
    /// zero rather than guarded for -1.
    /// </summary>
    public static string ThreePart(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);
        return $"{version.Major}.{version.Minor}." + Math.Max(version.Build, 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
