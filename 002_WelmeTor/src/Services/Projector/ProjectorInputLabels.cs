#pragma warning disable CS1591
using System;

#nullable disable

namespace WelmeTor.Services.Projector;

/// <summary>
/// Operator-facing labels for the wire input actions — what an activation
/// line names instead of the raw action string.
/// </summary>
public static class ProjectorInputLabels
{
    private static readonly (string Action, string Label)[] Known =
    {
        ("input_hdmi1", "HDMI 1"),
        ("input_hdmi2", "HDMI 2"),
        ("input_rgb", "RGB / PC"),
        ("input_dp", "DisplayPort"),
        ("input_hdbaset", "HDBaseT"),
    };

    /// <summary>Display name for a wire action; unknown actions pass through
    /// unchanged.</summary>
    public static string For(string action)
        => Array.Find(Known, known => known.Action == action).Label ?? action;
}
