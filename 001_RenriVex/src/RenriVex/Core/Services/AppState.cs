namespace RenriVex.Core.Services;

/// <summary>The simulator's state as <see cref="PlayerLogReader"/> reads it from Player.log.</summary>
public sealed class AppState
{
    /// <summary>Events seen since the last AppStarted.</summary>
    public int Events { get; init; }
    /// <summary>A round is loaded: started and not yet ended or left for the mode menu.</summary>
    public bool RoundLoaded { get; init; }
    /// <summary>The last resume prompt's answer; null when none was asked.</summary>
    public bool? Resumed { get; init; }
    public int? Hole { get; init; }
    public string? Course { get; init; }
    public string? Game { get; init; }
    public string? Page { get; init; }
    public int Mulligans { get; init; }
    public int Unplayable { get; init; }
}
