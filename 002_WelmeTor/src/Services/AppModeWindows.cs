namespace WelmeTor.Services;

/// <summary>
/// The windows remembered for one app mode: GSPro's (<see cref="GsproWindows"/>) and JalleLia's
/// (<see cref="JalleliaWindows"/>).
/// </summary>
public sealed record AppModeWindows(GsproWindows? Gspro = null, JalleliaWindows? Jallelia = null)
{
    /// <summary>True when there is nothing remembered to apply.</summary>
    public bool IsEmpty => (Gspro is null || Gspro.IsEmpty) && (Jallelia is null || Jallelia.IsEmpty);
}

/// <summary>One mode's remembered windows, with the mode alongside.</summary>
public sealed record AppModeWindowsEntry(AppMode Apps, AppModeWindows Windows);
