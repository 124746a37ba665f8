namespace WelmeTor.Services;

/// <summary>A delivered player state: projector, GSPro and Jallelia entries.</summary>
public sealed record EntryStateInfo(string? Projector, string? Gspro, string? Jallelia);
