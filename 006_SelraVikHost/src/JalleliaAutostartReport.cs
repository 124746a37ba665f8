namespace SelraVik.Host;

/// <summary>
/// What would start the launcher at Windows logon: the kind of logon task and its user, the
/// number of Run entries and the number of Startup-folder shortcuts.
/// </summary>
public sealed record JalleliaAutostartReport(
    JalleliaAutostartTaskKind Task,
    string? TaskUser,
    int RunEntries,
    int StartupShortcuts);
