using System.Globalization;
using System.IO;
using System.Text.Json;
using GspTools.Core.Configuration;
using GspTools.Core.Services;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>Writes the round defaults document into GSPro's own CourseRoundSettings table when GSPro's executable starts, before GSPro reads it for the round the player is about to see, and reports what GSPro is defaulted to.</summary>
public sealed class GsproRoundDefaultsApplier
{
    private const string Category = "GsproRoundDefaults";

    private readonly GspLauncherSettingsService _launcher;
    private readonly string _coreDirectory;
    private readonly CourseRoundSettingsStore _store;
    private readonly object _gate = new();

    private GsproRoundDefaultsOptions? _desired;
    private bool _syncEnabled = true;

    private string _status = "applied";
    private string? _reason;
    private string _reportKey = "";
    private DateTime? _lastResetAtUtc;
    private string _lastLogged = "";
    private Dictionary<string, object?>? _report;

    /// <summary>Set when a refresh was held off while a launch was rewriting the row, so the next sweep knows a rebuild is owed.</summary>
    private bool _refreshSkipped;

    /// <summary>Whether the report has been built since the service started — distinct from <see cref="_report"/> being null, which is also what a report built while GSPro was missing from the bay leaves it.</summary>
    private bool _reportBuilt;

    public GsproRoundDefaultsApplier(GspLauncherSettingsService? launcher = null, string? coreDirectory = null, CourseRoundSettingsStore? store = null)
    {
        _launcher = launcher ?? new GspLauncherSettingsService();
        _coreDirectory = coreDirectory ?? Path.Combine("C:\\GSProV1", "Core");
        _store = store ?? new CourseRoundSettingsStore();
    }

    /// <summary>The report the service serializes onto the heartbeat, or null when it has not been built yet or the GSPro folder the launcher resolves is not on this machine.</summary>
    public Dictionary<string, object?>? Report
    {
        get { lock (_gate) { return _report; } }
    }

    /// <summary>The serialized report, so the heartbeat can tell whether the report changed.</summary>
    public string ReportKey
    {
        get { lock (_gate) { return _reportKey; } }
    }

    /// <summary>Stores the document the heartbeat handler pushes; it is applied on the next launch.</summary>
    /// <param name="roundDefaults">Null when the bay had not reported one yet, which applies nothing rather than clearing what was made before.</param>
    /// <param name="settingsSyncEnabled">GSPro's own "Sync settings" toggle. When off, nothing is written.</param>
    public void SetDesired(GsproRoundDefaultsOptions? roundDefaults, bool settingsSyncEnabled)
    {
        lock (_gate)
        {
            _desired = roundDefaults;
            _syncEnabled = settingsSyncEnabled;
        }
    }

    /// <summary>GSPro's executable is starting. This is the one moment the row is rewritten.</summary>
    public void Apply() => Run(write: true);

    /// <summary>Checks and reports without rewriting the row.</summary>
    public void MarkDeferred() => Run(write: false);

    /// <summary>Rebuilds the report from the database as it stands, for the periodic sweeps.</summary>
    public void Refresh()
    {
        lock (_gate)
        {
            if (SimulatorStatusReads.Held)
            {
                // A launch is writing this row and the report is built from reading it; the next sweep takes this.
                _refreshSkipped = true;
                return;
            }
            try
            {
                RebuildReport();
            }
            catch (Exception ex)
            {
                App.LogError(Category, $"Refresh failed: {ex.Message}");
            }
        }
    }

    /// <summary>Whether a refresh was held off while a launch rewrote the row and a rebuild is still owed.</summary>
    public bool RefreshOwed
    {
        get { lock (_gate) return _refreshSkipped; }
    }

    /// <summary>Whether a refresh was held off before any report had been built, so a missing report does not mean GSPro is missing.</summary>
    public bool ReportWithheld
    {
        get { lock (_gate) return _refreshSkipped && !_reportBuilt; }
    }

    /// <summary>One pass, under the lock both a heartbeat tick and the sweeps arrive on.</summary>
    /// <param name="write">True from <see cref="Apply"/>, false from <see cref="MarkDeferred"/>, which reports the outcome and writes nothing.</param>
    void Run(bool write)
    {
        // Checked before taking the lock, so nothing here waits while GSPro start and stop is stood down.
        if (SimulatorStandDown.Held)
        {
            App.Log(Category, $"{(write ? "apply" : "deferral check")} skipped: GSPro start and stop is stood down");
            return;
        }
        lock (_gate)
        {
            try
            {
                RunLocked(write);
            }
            catch (Exception ex)
            {
                // A broken row is reportable, not a crash: the status names what went wrong.
                SetOutcome("error", ex.Message);
                App.LogError(Category, $"Apply failed: {ex.Message}");
            }
            try
            {
                RebuildReport();
            }
            catch (Exception ex)
            {
                App.LogError(Category, $"Report failed: {ex.Message}");
            }
        }
    }

    /// <summary>The layout the GSPro build names the row's course key by.</summary>
    /// <returns><c>null</c> when the build is neither the Unity 2018 build nor one with v4 round settings.</returns>
    public static RoundDefaultsLayout? LayoutOf(GsProBuildFacts facts)
    {
        if (facts.UnityMajor is 2018) return RoundDefaultsLayout.Unity2018;
        return facts.RoundSettingsV4 ? RoundDefaultsLayout.V4 : null;
    }

    /// <remarks>Reads the launcher file once and decides against the build facts of the folder it starts.</remarks>
    void RunLocked(bool write)
    {
        var folder = GspLauncherSettingsService.ResolveStartFolder(_coreDirectory, _launcher.Read()?.ActiveFolder);
        var facts = GsProBuildFacts.Read(Path.Combine(_coreDirectory, folder));
        var launchesOnV4 = LayoutOf(facts);
        if (launchesOnV4 is not { } layout)
        {
            SetOutcome("not_applicable",
                $"the launcher starts {folder}{(facts.UnityMajor is { } version ? $" (Unity {version})" : " (Unity version unreadable)")}; round defaults are managed on GSPro v4 and on its Unity 2018 build (3.x)");
            return;
        }
        if (!_syncEnabled)
        {
            SetOutcome("not_applicable", "GSPro settings sync is off");
            return;
        }

        var desired = _desired;
        // Nothing to make a default from: no document, or one with every value null.
        if (desired is null || !desired.HasAny)
        {
            SetOutcome("applied", null);
            return;
        }

        var plan = RoundDefaults.Build(desired.ToDesired(), _store.ReadAll(), CultureInfo.CurrentCulture, layout);
        var ignored = plan.Ignored.Count > 0
            ? $"not offered by this GSPro build, left as they were: {string.Join(", ", plan.Ignored)}"
            : null;

        switch (plan.Kind)
        {
            case RoundDefaultsPlanKind.UpToDate:
                SetOutcome("applied", ignored);
                return;

            case RoundDefaultsPlanKind.WaitingForFirstRound:
                SetOutcome("waiting_for_first_round",
                    "GSPro has never saved a round on this bay, so there is no row to carry the unmanaged settings from");
                return;
        }

        if (!write)
        {
            SetOutcome("deferred_gspro_running", null);
            return;
        }

        _store.ReplaceAll(plan.Row);
        _lastResetAtUtc = DateTime.UtcNow;
        App.Log(Category, $"Reset CourseRoundSettings to one managed row ({layout} layout, carried from {plan.CarriedFrom}): {plan.Row.ToJsonString()}");
        SetOutcome("applied", ignored);
    }

    /// <summary>Records the outcome and logs it once per change, so a tick that does nothing does not grow the log.</summary>
    void SetOutcome(string status, string? reason)
    {
        _status = status;
        _reason = reason;
        var reported = $"{status}: {reason}";
        if (reason is not null && reported != _lastLogged) App.Log(Category, reported);
        _lastLogged = reported;
    }

    /// <summary>Builds the report onto the wire: null while the GSPro folder the launcher starts is not on this machine, otherwise the outcome and what GSPro is defaulted to.</summary>
    void RebuildReport()
    {
        _reportBuilt = true;
        // A rebuild clears what a held-off refresh owed.
        _refreshSkipped = false;
        var folder = GspLauncherSettingsService.ResolveStartFolder(_coreDirectory, _launcher.Read()?.ActiveFolder);
        if (!Directory.Exists(Path.Combine(_coreDirectory, folder)))
        {
            _report = null;
            _reportKey = "";
            return;
        }
        RoundDefaultsFallback fallback;
        // An unreadable GSPro.db is reported as unmanaged with no rows.
        try
        {
            var layout = LayoutOf(GsProBuildFacts.Read(Path.Combine(_coreDirectory, folder))).GetValueOrDefault();
            fallback = RoundDefaults.Describe(_store.ReadAll(), layout);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            App.Log(Category, $"GSPro.db unreadable for the report: {ex.Message}");
            fallback = new RoundDefaultsFallback(false, null, 0, 0);
        }
        var report = new Dictionary<string, object?>
        {
            ["status"] = _status,
            ["reason"] = _reason,
            ["managed"] = fallback.Managed,
            ["fallback"] = fallback.Values,
            ["course_rows"] = fallback.CourseRows,
            ["last_reset_at"] = WireTime.Iso(_lastResetAtUtc),
        };
        _report = report;
        _reportKey = JsonSerializer.Serialize(report);
    }
}
