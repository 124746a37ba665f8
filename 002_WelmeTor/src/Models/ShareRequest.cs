using System;
using System.Collections.Generic;

namespace WelmeTor.Models;

public record VideoFile(
    string Label,
    string FilePath,
    string SourceType = "screen",
    IReadOnlyList<string>? SourceStableIds = null,
    string? SourceDeviceName = null)
{
    public string ClientMediaId { get; init; } = Guid.NewGuid().ToString();
}

public record ScreenshotFile(
    string Label, byte[] Bytes, string Format, string ContentType,
    IReadOnlyList<string>? SourceStableIds = null, string? SourceDeviceName = null)
{
    public string ClientMediaId { get; init; } = Guid.NewGuid().ToString();
}

public record ArtifactFile(
    string Kind, string FileName, string MimeType, byte[] Bytes,
    int Width, int Height, double? DurationSeconds, IReadOnlyList<string>? ExpectedKinds)
{
    public string ClientMediaId { get; init; } = Guid.NewGuid().ToString();
}

public class ShareRequest
{
    public string GameType { get; init; }
    public string LeagueNight { get; init; }
    public string CourseName { get; init; }
    public string PlayerNames { get; init; }
    public string Notes { get; init; }
    /// <summary>The hole being shared.</summary>
    public int? HoleNumber { get; init; }
    /// <summary>The shot being shared.</summary>
    public int? ShotNumber { get; init; }

    /// <summary>The name of the active player.</summary>
    public string? ActivePlayerName { get; init; }

    /// <summary>The slot of the active player.</summary>
    public int? ActivePlayerSlot { get; init; }

    /// <summary>The code of the rule the shot was taken on.</summary>
    public string? TriggerCode { get; init; }

    /// <summary>The rule the shot was taken on, spelled out.</summary>
    public string? TriggerReason { get; init; }

    /// <summary>The shot's own identity.</summary>
    public string? ShotId { get; init; }

    /// <summary>The round the shot belongs to.</summary>
    public int? RoundId { get; init; }

    /// <summary>The course's own id for the round.</summary>
    public string? SourceRoundId { get; init; }

    /// <summary>The id of this capture of the shot.</summary>
    public string? CaptureId { get; init; }

    /// <summary>The shot's place in the whole run order.</summary>
    public int? GlobalShot { get; init; }

    /// <summary>The trigger rules the shot matched.</summary>
    public IReadOnlyList<string>? MatchedRules { get; init; }

    /// <summary>The shot's title.</summary>
    public string? ShotTitle { get; init; }

    /// <summary>The shot's place in the round's run order.</summary>
    public int? RoundOrder { get; init; }

    /// <summary>Whether the shot belongs to no round.</summary>
    public bool ShotUnbound { get; init; }

    /// <summary>Guest profile ids the shared media is handed to.</summary>
    public List<int> GuestIds { get; init; } = new();

    public List<ScreenshotFile> Screenshots { get; init; } = new();
    public List<VideoFile> VideoFiles { get; init; } = new();
    public List<ArtifactFile> Artifacts { get; init; } = new();
    public bool IsVideoMode => VideoFiles.Count > 0;
}

public static class SimulatorTypeExtensions
{
    private static readonly Dictionary<SimulatorType, string> DisplayNames = new()
    {
        [SimulatorType.GSPro]     = "GSPro",
        [SimulatorType.ZaltaRia]     = "X-Golf",
        [SimulatorType.FullSwing] = "Full Swing",
    };
    public static string DisplayName(this SimulatorType type)
        => DisplayNames.TryGetValue(type, out var name) ? name : type.ToString();
}
