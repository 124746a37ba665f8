using Microsoft.Win32;

namespace GspTools.Core.Configuration;

/// <summary>
/// The raw per-user Unity display settings GSPro persists: <c>Screenmanager Resolution Width_h…</c>,
/// <c>Screenmanager Resolution Height_h…</c>, <c>Screenmanager Resolution Use Native_h…</c>,
/// <c>Screenmanager Fullscreen mode_h…</c>, <c>UnityGraphicsQuality_h…</c> and
/// <c>UnitySelectMonitor_h…</c> under <c>HKCU\Software\GSPro\GSPro</c>. Any field can be absent,
/// so every one is nullable and new values are merged in one at a time, never derived from the others.
/// </summary>
/// <param name="Width">Horizontal playing-area size in pixels.</param>
/// <param name="Height">Vertical playing-area size in pixels.</param>
/// <param name="UseNative">Unity's "use native resolution" flag.</param>
/// <param name="FullscreenMode">Display mode. <see cref="UnityScreenValues.WindowedMode"/> (3) is windowed, <see cref="UnityScreenValues.FullScreenWindowMode"/> (1) borderless.</param>
/// <param name="QualityLevel">Unity graphics quality, an index into <see cref="GspTools.Core.Models.GsProQualityLevels.Stable"/>.</param>
/// <param name="MonitorIndex">Unity monitor index. Zero-based.</param>
public sealed record UnityScreenValues(
    int? Width,
    int? Height,
    bool? UseNative,
    int? FullscreenMode,
    int? QualityLevel,
    int? MonitorIndex)
{
    /// <summary>Unity's windowed display mode.</summary>
    public const int WindowedMode = 3;

    /// <summary>Unity's borderless full-screen window mode.</summary>
    public const int FullScreenWindowMode = 1;

    /// <summary>True when the display mode is windowed (3), null when no mode is stored.</summary>
    public bool? Windowed => FullscreenMode is { } mode ? mode == WindowedMode : null;
}

/// <summary>
/// What the switcher is going to ask for: any subset of its modes, each carrying the
/// settings that mode needs. <see cref="Windowed"/> covers both windowed and borderless.
/// </summary>
/// <param name="Windowed">Windowed when true, borderless when false, untouched when null.</param>
/// <param name="NativeResolution">Use Unity's "use native resolution".</param>
/// <param name="Width">Resolution to run at; required, and only meaningful, when <paramref name="NativeResolution"/> is false.</param>
/// <param name="Height">Resolution to run at; required, and only meaningful, when <paramref name="NativeResolution"/> is false.</param>
/// <param name="QualityLevel">Unity quality index into <see cref="GspTools.Core.Models.GsProQualityLevels.Stable"/>.</param>
/// <param name="MonitorIndex">Monitor to put GSPro on. Zero-based Unity indexing.</param>
public sealed record UnityScreenTarget(
    bool? Windowed = null,
    bool? NativeResolution = null,
    int Width = 0,
    int Height = 0,
    int? QualityLevel = null,
    int? MonitorIndex = null);
