namespace WelmeTor.Services;

/// <summary>
/// What the staff menu is being offered — the modes an entry may be <see cref="Listed"/> in, which one is
/// <see cref="Default"/>, and what holds now. The Host reasons from this; the window only presents the outcome.
/// </summary>
public sealed record StaffModeOffer(
    IReadOnlyList<AppMode> Offered,
    AppMode Default,
    AppMode InForce,
    IReadOnlySet<string>? StoodDown = null,
    Func<AppMode, bool>? GsproRestarts = null,
    Func<PerAppFacts>? PerApp = null,
    Func<AppMode, bool>? JalleliaRestarts = null)
{
    /// <summary>The modes the list offers — the configured set, plus the bare line for this offer when it isn't already among them.</summary>
    public IReadOnlyList<AppMode> Listed
    {
        get
        {
            var none = AppModeRules.NoneFor(this);
            return none is not null && !Offered.Any(o => o.SameApps(none))
                ? [..Offered, none]
                : Offered;
        }
    }

    /// <summary>
    /// The footnote while a stood-down app is on: which apps these are, and that they're left as they are whatever
    /// is chosen here. Empty when none is stood down.
    /// </summary>
    public string StoodDownNote => StoodDown is { Count: > 0 }
        ? $"{string.Join(" and ", StoodDown.Select(AppWindowRules.Name))}"
            + $" {(StoodDown.Count == 1 ? "is" : "are")} stood down and left as {(StoodDown.Count == 1 ? "it is" : "they are")}, whatever is chosen here."
        : "";
}

/// <summary>
/// What the staff menu chose — the mode with its restart decisions resolved, or <see cref="Leave"/> to own the
/// choice and change nothing.
/// </summary>
public sealed record StaffModeChoice(AppMode Mode, bool Leave)
{
    /// <summary>True to restart GSPro onto <see cref="Mode"/>, false to stop it, null to leave it be.</summary>
    public bool? Gspro => Leave ? null : Mode?.GsproRunning;

    /// <summary>True to restart Jallelia onto <see cref="Mode"/>, false to close it, null to leave it be.</summary>
    public bool? Jallelia => !Leave && Mode is { HasJallelia: true } ? !Mode.JalleliaClosed : null;
}
