namespace RenriVex.Core.Imaging;

/// <summary>Measured constants of the gauge photometry domain — symbolic names for the literals
/// the gauge routines set against these figures</summary>
public static class SpinPhotometryReference {
    /// <summary>The spinH/D window, in sensor rows (194-688 at W=656) — the 494-row output sensor</summary>
    public const int SensorRows = 494;

    /// <summary>The preview frame width the reference was built at</summary>
    public const int FrameWidth = 656;

    /// <summary>The shot-recorded shutter, in µs — the exposure every level is rescaled to</summary>
    public const double ShotShutterUs = 48.2;

    /// <summary>Duration of one shutter tick, in µs</summary>
    public const double TickUs = 15.614;

    /// <summary>The ms-to-tick conversion the run logs use (ticks = ms x 64.047)</summary>
    public const double TicksPerMs = 64.047;

    /// <summary>Settled ball fill in the reference corpus, in DN</summary>
    public const double BallPeakDn = 24.0;

    /// <summary>The 200 µs preview-frame background's typical value, in DN</summary>
    public const double PreviewBackgroundAt200UsDn = 2.9;

    /// <summary>Positional dimming toward the viewing window's left edge, as a fraction of level</summary>
    public const double PositionalDimmingFraction = 0.125;

    /// <summary>Measured ball level range (16-19 DN; the settled reference is 24 DN)</summary>
    public static (double Low, double High) BallLevelDn => (16.0, 19.0);

    /// <summary>Measured disc radius range, in px (26-29 px)</summary>
    public static (double Low, double High) BallRadiusPx => (26.0, 29.0);

    /// <summary>Background levels by coverage class, in DN</summary>
    public static IReadOnlyList<double> BackgroundByCoverageDn { get; } = [1.4, 1.9, 2.3];
}
