namespace WelmeTor.Services;

/// <summary>
/// The remembered GSPro windows: the display they are on, whether GSPro runs windowed, and whether
/// it is brought to the front.
/// </summary>
public sealed record GsproWindows(DisplayRef? Display = null, bool? Windowed = null, bool? BringToFront = null)
{
    /// <summary>True when there is nothing remembered to apply.</summary>
    public bool IsEmpty => Display is null && Windowed is null && BringToFront is null;
}
