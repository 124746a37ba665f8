namespace WelmeTor.Services;

/// <summary>
/// The relaunch watchdog's decision, lifted out of the host's private state so every verdict
/// boundary runs as a plain input/output table. STAFF.md:1576.
/// </summary>
public readonly record struct BayAppRelaunchDecision(
    BayAppRelaunchVerdict Verdict,
    string Detail);

/// <summary>
/// One program the watchdog keeps running: its id, display name, how long it must stay gone
/// before a relaunch, and the event it reports. STAFF.md:1589.
/// </summary>
public sealed record BayAppRelaunchProfile(
    string Id,
    string Name,
    TimeSpan SettleDelay,
    string EventName)
{
    /// <summary>GSPro's. STAFF.md:1594.</summary>
    public static readonly BayAppRelaunchProfile Gspro = new(
        "gspro", "GSPro", TimeSpan.FromSeconds(10), "gspro.relaunched");

    /// <summary>Jallelia's. STAFF.md:1601.</summary>
    public static readonly BayAppRelaunchProfile Jallelia = new(
        "jallelia_launcher", "the Jallelia launcher", TimeSpan.FromSeconds(5), "jallelia.relaunched");

    /// <summary>The detail on the stood-down hold.</summary>
    public string StoodDownDetail =>
        Id == "gspro"
            ? "GSPro start and stop is stood down on this bay; not relaunching GSPro until the stand-down ends"
            : "Jallelia start and stop is stood down on this bay; not relaunching the launcher until the stand-down ends";
}

/// <summary>
/// Everything the watchdog reads this tick. STAFF.md:1612.
/// </summary>
public readonly record struct BayAppRelaunchInput(
    bool KeepRunning,
    bool Managed,
    bool Wanted,
    bool Running,
    DateTime? AbsentSinceUtc,
    DateTime? LastOwnActionUtc,
    DateTime? LastOwnStartUtc,
    bool OwnActionInFlight,
    bool StoppedByWelmeTor,
    bool DeclinedByUnlock,
    bool StoodDown,
    bool HeldForVendorApply,
    bool CouldNotLaunch,
    int RelaunchesThisWindow,
    DateTime? LastAttemptUtc,
    DateTime NowUtc);

/// <summary>
/// The watchdog's rules. STAFF.md:1530.
///
/// A program WelmeTor started is one it restarts. What's left isn't left unguarded: at most 3
/// in a row and at least 2 minutes between tries.
/// </summary>
public static class BayAppRelaunchRules
{
    public const string StatusOff = "off";
    public const string StatusIdle = "idle";
    public const string StatusRunning = "running";
    public const string StatusSucceeded = "succeeded";
    public const string StatusFailed = "failed";

    /// <summary>Three in a row, then nothing more. STAFF.md:1541.</summary>
    public const int MaxRelaunchesPerWindow = 3;

    /// <summary>
    /// Keeping GSPro running is opt-out: a bay that never chose keeps it running. STAFF.md:1622.
    /// </summary>
    public static bool GsproEnabled(bool? keepRunning) => keepRunning ?? true;

    /// <summary>
    /// Keeping the Jallelia launcher running is opt-out as well.
    /// </summary>
    public static bool JalleliaEnabled(bool? keepRunning) => keepRunning ?? true;

    /// <summary>
    /// What the decision reads from the vendor. STAFF.md:1640.
    /// </summary>
    public static (bool Present, string Identity, bool DeclinedByUnlock) Window(
        AppKeepState window,
        bool inUse,
        int useGeneration,
        bool declinedByUnlock) =>
        window.Kind switch
        {
            AppKeepKind.Running => (true, $"window:{window.Identity}", false),
            AppKeepKind.Closed => (false, $"window:{window.Identity}", false),
            AppKeepKind.Pending => (false, "pending", false),
            // Where the vendor owns no window, its in-use flag is the answer.
            _ => (inUse, $"use:{useGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture)}", declinedByUnlock),
        };

    /// <summary>
    /// Wanted only while the window read is known, or once the program has been seen running
    /// since the count began. STAFF.md:1650.
    /// </summary>
    public static bool WantedGivenItRan(
        bool wanted,
        AppKeepState window,
        bool seenRunningSinceCountBegan) =>
        wanted && (window.Kind != AppKeepKind.None || seenRunningSinceCountBegan);

    /// <summary>
    /// Whether WelmeTor having stopped the program still holds the relaunch. STAFF.md:1150.
    /// A window that is running again no longer holds it.
    /// </summary>
    public static bool StoppedByWelmeTorHolds(AppKeepState window, bool stoppedByWelmeTor) =>
        stoppedByWelmeTor && window.Kind != AppKeepKind.Running;

    /// <summary>
    /// "keep the bay's program running". STAFF.md:1530.
    /// </summary>
    public static BayAppRelaunchDecision Decide(BayAppRelaunchProfile app, BayAppRelaunchInput i)
    {
        if (!i.KeepRunning || !i.Managed)
            return new(BayAppRelaunchVerdict.Off, null);
        if (!i.Wanted || i.Running || i.OwnActionInFlight)
            return NotNow;
        if (i.StoodDown)
            // A program the vendor isn't pointed at is one we don't start.
            return Hold(app.StoodDownDetail);
        if (i.HeldForVendorApply)
            // While the vendor is installing, nothing is relaunched.
            return Hold($"{Cap(app.Name)} is being installed; not relaunching until the install ends");
        if (i.StoppedByWelmeTor)
            // WelmeTor itself closed it (STAFF.md:1150); it stays closed until it next runs.
            return Hold($"{Cap(app.Name)} was stopped by WelmeTor; not relaunching until it next runs");
        if (i.DeclinedByUnlock)
            // The unlock that put the bay in use left the program off (STAFF.md:1162).
            return Hold($"the unlock that put the bay in use left {app.Name} off; not relaunching until an unlock turns it on");
        if (i.CouldNotLaunch)
            return Hold(CouldNotLaunchDetail(app));
        if (i.RelaunchesThisWindow >= MaxRelaunchesPerWindow)
            // STAFF.md:1541.
            return Hold($"{Cap(app.Name)} was relaunched {MaxRelaunchesPerWindow} times; not relaunching again until its window changes or staff press Start");
        if (i.LastAttemptUtc is { } attempted && i.NowUtc - attempted < RetryBackoff)
            return NotNow;
        if (i.LastOwnStartUtc is { } started && i.NowUtc - started < AppearsWithin)
            // STAFF.md:1554. A launch we sent may still be coming up; without this a slow
            // launch is sent again once the settle delay passes.
            return NotNow;
        if (i.AbsentSinceUtc is not { } absentSince)
            return NotNow;

        var quietSince = i.LastOwnActionUtc is { } own && own > absentSince ? own : absentSince;
        if (i.NowUtc - quietSince < app.SettleDelay)
            return NotNow;

        return new(BayAppRelaunchVerdict.Fire, null);
    }

    /// <summary>
    /// What one of the watchdog's own starts resolved to. STAFF.md:2313.
    /// </summary>
    public static BayAppStartKind Classify(string outcome) => outcome switch
    {
        "started" => BayAppStartKind.Started,
        "launch_failed" or "not_found" => BayAppStartKind.CouldNotLaunch,
        "already_running" => BayAppStartKind.NotOurs,
        _ => BayAppStartKind.NotCounted,
    };

    /// <summary>
    /// One event outcome, whatever resolved the start. STAFF.md:2327.
    /// </summary>
    public static string EventOutcome(BayAppStartKind kind) =>
        kind == BayAppStartKind.Started ? "started" : StatusFailed;

    /// <summary>
    /// Whether a person, or a restart, started the session. STAFF.md:2241.
    /// </summary>
    public static bool PersonStarted(string? reason) =>
        reason is "staff_unlock" or "remote_unlock" or "guest_unlock" or "staff_controls"
            || AppRestartRules.IsRestart(reason);

    /// <summary>
    /// How long the vendor was gone before this came back. STAFF.md:2254.
    /// </summary>
    public static int DowntimeSeconds(DateTime? lastSeenRunningUtc, DateTime? absentSinceUtc, DateTime nowUtc)
    {
        var from = lastSeenRunningUtc ?? absentSinceUtc ?? nowUtc;
        return (int)Math.Max(0d, (nowUtc - from).TotalSeconds);
    }

    /// <summary>The "detail" on the could-not-launch hold (STAFF.md:1571). Shared with the event
    /// reason the report logs (STAFF.md:2366).</summary>
    public static string CouldNotLaunchDetail(BayAppRelaunchProfile app) =>
        $"{Cap(app.Name)} could not be launched; not relaunching until it next runs";

    /// <summary>The reason when a relaunched program doesn't appear in time
    /// (STAFF.md:1554). Shared with the event reason the report logs (STAFF.md:2391).</summary>
    public static string DidNotAppearDetail(BayAppRelaunchProfile app) =>
        $"{Cap(app.Name)} did not appear within {(int)AppearsWithin.TotalSeconds} s of the relaunch";

    private static BayAppRelaunchDecision Hold(string detail) =>
        new(BayAppRelaunchVerdict.Hold, detail);

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// The least time between two relaunch attempts. STAFF.md:1554.
    /// </summary>
    public static readonly TimeSpan RetryBackoff = TimeSpan.FromMinutes(2);

    /// <summary>
    /// STAFF.md:1554 — the window a launch must produce a program within.
    /// </summary>
    public static readonly TimeSpan AppearsWithin = TimeSpan.FromSeconds(60);

    private static readonly BayAppRelaunchDecision NotNow =
        new(BayAppRelaunchVerdict.NotNow, null);
}
