/*
 * Describes desired GSPro state: sync toggles, raw game and graphics settings kept as JsonElement,
 * data-panel layouts, launch and round defaults, a roster and guest-overlay positions. Properties
 * marked JsonIgnore are never filled by deserialization and must be set in code.
 * HasAnyDesiredState and the HasAny members report whether anything usable is present. ToDesired
 * and TryReadResolution turn raw values into normalized forms.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GspTools.Core.Services;

namespace WelmeTor.Models;

/// <summary>
/// In-memory deserialize target for the cloud-provided gspro settings.
/// </summary>
public class GsproOptions
{
    public int SchemaVersion { get; set; } = 1;

    // Per-category sync toggles.
    public bool? SettingsSyncEnabled { get; set; }
    public bool? RosterSyncEnabled { get; set; }

    public bool? RemoveUnmanagedPlayers { get; set; }

    /// <summary>
    /// Kept as raw JSON elements, so setting values of any JSON kind pass through without a fixed
    /// type.
    /// </summary>
    public Dictionary<string, JsonElement>? GameData { get; set; }
    public Dictionary<string, JsonElement>? GraphicsData { get; set; }

    public GsproDataPanelsOptions? DataPanels { get; set; }

    [JsonIgnore] public GsproLaunchOptions? Launch { get; set; }
    public GsproRoundDefaultsOptions? RoundDefaults { get; set; }
    /// <summary>
    /// Starts as an empty list, so HasAnyDesiredState can read Count without a null check.
    /// </summary>
    public List<GsproRosterPlayer> Players { get; set; } = new();
    public string? Track { get; set; }

    [JsonIgnore] public GsproConnectOptions? Connect { get; set; }

    [JsonIgnore] public bool? BringToFront { get; set; }
    [JsonIgnore] public bool? KeepRunning { get; set; }
    [JsonIgnore] public bool? OneCopy { get; set; }

    public GsproRunOptions? Run { get; set; }

    public GsproLaunchOptions? Startup { get; set; }
    public GsproWindowsOptions? Windows { get; set; }

    /// <summary>True when any settings, roster, data-panel, launch or round-default
    /// state is present.</summary>
    public bool HasAnyDesiredState =>
        (GameData is { Count: > 0 })
        || (GraphicsData is { Count: > 0 })
        || (DataPanels?.Gameplay is not null)
        || (DataPanels?.Practice is not null)
        || Players.Count > 0
        || RemoveUnmanagedPlayers == true
        || (Launch?.HasAny ?? false)
        || (RoundDefaults?.HasAny ?? false);
}

public class GsproRoundDefaultsOptions
{
    public string? Gimmes { get; set; }
    public int? Stimp { get; set; }
    public string? Putting { get; set; }
    public string? Wind { get; set; }
    public string? FairwayFirmness { get; set; }
    public string? GreenFirmness { get; set; }
    public string? Pins { get; set; }
    public bool? Mulligans { get; set; }

    /// <summary>
    /// Whitespace-only strings count as absent, matching Blank in ToDesired. Any Stimp or Mulligans
    /// value, even 0 or false, counts as present.
    /// </summary>
    public bool HasAny =>
        !string.IsNullOrWhiteSpace(Gimmes)
        || Stimp.HasValue
        || !string.IsNullOrWhiteSpace(Putting)
        || !string.IsNullOrWhiteSpace(Wind)
        || !string.IsNullOrWhiteSpace(FairwayFirmness)
        || !string.IsNullOrWhiteSpace(GreenFirmness)
        || !string.IsNullOrWhiteSpace(Pins)
        || Mulligans.HasValue;

    public RoundDefaultsDesired ToDesired() => new(
        Blank(Gimmes), Stimp, Blank(Putting), Blank(Wind),
        Blank(FairwayFirmness), Blank(GreenFirmness), Blank(Pins), Mulligans);

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, otherwise the trimmed text: "  Firm "
    /// becomes "Firm".
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

public class GsproLaunchOptions
{
    public bool? SkipScreenSelector { get; set; }
    public SavedDisplay? Display { get; set; }
    public bool? Windowed { get; set; }

    /// <summary>Raw JSON value for "Resolution": either the string "Native"
    /// or an object { "Width":W,"Height":H }.</summary>
    public JsonElement? Resolution { get; set; }

    public string? Quality { get; set; }

    /// <summary>
    /// A Resolution token counts only when it is not JSON null, so an explicit null in the payload
    /// adds no launch state. Quality counts only when it has non-whitespace text.
    /// </summary>
    public bool HasAny => SkipScreenSelector.HasValue || Display is not null
        || Windowed.HasValue
        || Resolution is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) }
        || !string.IsNullOrWhiteSpace(Quality);

    /// <summary>Interprets the raw Resolution token if present, otherwise
    /// leaves valid=false.</summary>
    public bool TryReadResolution(out bool native, out int width, out int height, out bool valid)
    {
        // Every output is reset first, so callers see zeros and false on each early return.
        native = false; width = 0; height = 0; valid = false;
        // Returns false only when there is no token or the token is JSON null. Every other kind
        // returns true, and valid alone says whether the value is usable.
        if (Resolution is not { } r || r.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return false;
        if (r.ValueKind == JsonValueKind.String)
        {
            // Any string other than Native, compared case-insensitively, returns true with valid
            // false, e.g. "1080p".
            native = string.Equals(r.GetString(), "Native", StringComparison.OrdinalIgnoreCase);
            valid = native;
            return true;
        }
        if (r.ValueKind == JsonValueKind.Object)
        {
            int? w = null, h = null;
            // Only integer-valued number properties are read. Names match case-insensitively, a
            // repeated name keeps its last value, and unknown names are ignored.
            foreach (var p in r.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var n))
                {
                    if (string.Equals(p.Name, "Width", StringComparison.OrdinalIgnoreCase)) w = n;
                    else if (string.Equals(p.Name, "Height", StringComparison.OrdinalIgnoreCase)) h = n;
                }
            // Both sides must be positive: {"Width":1920,"Height":1080} sets valid. A zero,
            // missing or fractional side such as 1920.5 leaves width and height at 0.
            if (w is > 0 && h is > 0) { width = w.Value; height = h.Value; valid = true; }
        }
        // Numbers, arrays and booleans fall through to here, returning true with valid still
        // false.
        return true;
    }
}

public class GsproConnectOptions
{
    public string? Window { get; set; }
    public bool? KeepWindow { get; set; }
    public bool? KeepRunning { get; set; }
}

public class SavedDisplay
{
    public string? MonitorFriendlyName { get; set; }
    public string? DeviceName { get; set; }
    public List<string> MonitorStableIds { get; set; } = new();
}

/// <summary>
/// Data-panel desired-state config. Each panel is three parallel arrays.
/// </summary>
public class GsproDataPanelsOptions
{
    public GsproPanelLayout? Gameplay { get; set; }
    public GsproPanelLayout? Practice { get; set; }
}

public class GsproPanelLayout
{
    public int[] Sources { get; set; } = Array.Empty<int>();
    public bool[] Metric { get; set; } = Array.Empty<bool>();
    public bool[] Enabled { get; set; } = Array.Empty<bool>();

    /// <summary>
    /// Requires exactly 12 sources, 12 metric flags and 11 enabled flags. The empty defaults fail
    /// this check, so a panel missing any array has no valid shape.
    /// </summary>
    public bool HasValidShape => Sources.Length == 12 && Metric.Length == 12 && Enabled.Length == 11;
}

public class GsproRosterPlayer
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to an empty string when JSON omits the name.
    /// </summary>
    public string Name { get; set; } = "";
    public decimal? Handicap { get; set; }
    public string? Tee { get; set; }
    public string? Handedness { get; set; }
    public string? SgtId { get; set; }
    public int? GuestId { get; set; }
}

public class GuestOverlayOptions
{
    public bool? Enabled { get; set; }

    public GuestOverlayDefaultPosition? DefaultPosition { get; set; }

    public List<GuestOverlayScreenPosition> Screens { get; set; } = new();
}

public class GuestOverlayDefaultPosition
{
    /// <summary>
    /// Initialized from the per-screen constants, so the default and per-screen positions start at
    /// the same point: x 0.75, y 0.0.
    /// </summary>
    public double XFraction { get; set; } = GuestOverlayScreenPosition.DefaultXFraction;
    public double YFraction { get; set; } = GuestOverlayScreenPosition.DefaultYFraction;
}

/// <summary>
/// Per-screen default position in normalized (0–1) monitor-relative coords.
/// </summary>
public class GuestOverlayScreenPosition
{
    public const double DefaultXFraction = 0.75;
    public const double DefaultYFraction = 0.0;

    public string? MonitorFriendlyName { get; set; }
    public string? DeviceName { get; set; }
    public List<string> MonitorStableIds { get; set; } = new();
    public double XFraction { get; set; } = DefaultXFraction;
    public double YFraction { get; set; } = DefaultYFraction;
}

/// <summary>
/// Rate is nullable, so an allowance may carry only its kind and labels with no numeric rate.
/// </summary>
public sealed record StrokeAllowance(string Kind, string Noun, string Label, double? Rate);
