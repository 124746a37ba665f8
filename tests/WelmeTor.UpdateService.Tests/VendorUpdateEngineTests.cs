/*
 * Drives VendorUpdateEngine through check, stage and apply against a file-backed vendor whose
 * package is a text file holding a version. Results are read from the JSON that follows Status's
 * OK prefix. Check, Stage and Apply leave work running in the background, so each test polls
 * Settled until the state leaves checking, staging and applying before asserting. The record lives
 * in a JSON file through VendorUpdateStore, which lets tests reopen an engine or seed an
 * interrupted apply. The last tests cover the product catalog and the verb handler's error
 * replies.
 */
using System.Text.Json;
using WelmeTor.UpdateService.Vendor;

namespace WelmeTor.UpdateService.Tests;

/// <summary>The vendor verbs: check, stage, apply and their state record.</summary>
public class VendorUpdateEngineTests
{
    /// <summary>A vendor whose "install" copies the staged package's text into its version file.</summary>
    private sealed class FileVendor(string dir) : IVendorUpdate
    {
        /// <summary>
        /// Holds the installed version as plain text, which ReadInstalled returns.
        /// </summary>
        public string VersionFile => Path.Combine(dir, "installed.txt");
        /// <summary>
        /// Returned by CheckAsync unless CheckFails is set, in which case the check faults with
        /// that exception.
        /// </summary>
        public VendorAvailable? Offer { get; set; }
        /// <summary>
        /// When false, ApplyAsync leaves the version file alone, so the apply finishes without
        /// changing the installed version.
        /// </summary>
        public bool Lands { get; set; } = true;
        public Exception? CheckFails { get; set; }
        /// <summary>
        /// Takes the jallelia-view token, so every verb addresses this vendor by that name.
        /// </summary>
        public string Token => "jallelia-view";
        public string DisplayName => "Test product";
        public bool ApplySupported => true;
        public IReadOnlyList<string> ProcessNames => [];
        public string? TreeRoot => dir;
        public bool IsPresent() => File.Exists(VersionFile);
        public VendorInstalled ReadInstalled() => new(File.ReadAllText(VersionFile));
        public Task<VendorAvailable?> CheckAsync(VendorInstalled installed, CancellationToken ct) =>
            CheckFails is { } e ? Task.FromException<VendorAvailable?>(e) : Task.FromResult(Offer);
        /// <summary>
        /// Same due date for every offer.
        /// </summary>
        public string? Due(VendorAvailable available) => "2027-01-01T00:00:00.0000000Z";
        public void Verify(VendorAvailable available, IReadOnlyList<VendorStagedFile> files)
        {
            // Verification passes only when the first staged file's text equals the offered
            // version.
            if (File.ReadAllText(files[0].Path) != available.Version)
                throw new VendorUpdateException("verify", "verify_failed", "package is not " + available.Version);
        }
        public Task ApplyAsync(VendorAvailable available, IReadOnlyList<VendorStagedFile> files, string workDir,
            Action<string> log, Action<int>? onProcessStarted, CancellationToken ct)
        {
            // Installing copies the package text over the version file, so the installed version
            // becomes the package's content.
            if (Lands) File.Copy(files[0].Path, VersionFile, overwrite: true);
            return Task.CompletedTask;
        }
        public bool IsAtVersion(VendorInstalled installed, string targetVersion) => installed.Version == targetVersion;
    }

    /// <summary>
    /// Fresh temp folder with 1.0.0 installed and the state file in a state subfolder.
    /// </summary>
    private static (VendorUpdateEngine Engine, FileVendor Vendor, string Dir) Make()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var vendor = new FileVendor(dir);
        File.WriteAllText(vendor.VersionFile, "1.0.0");
        return (new VendorUpdateEngine([vendor], new VendorUpdateStore(Path.Combine(dir, "state", "vendor-update-state.json"))), vendor, dir);
    }

    private static string Package(string dir, string text)
    {
        // The package is named after its text and holds it, so its content is the version Verify
        // compares.
        var path = Path.Combine(dir, "pkg-" + text + ".exe");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The status once the background work has settled.</summary>
    private static async Task<JsonElement> Settled(VendorUpdateEngine engine, string token)
    {
        // Polls up to 200 times, 25 ms apart, roughly five seconds, before throwing.
        for (var i = 0; i < 200; i++)
        {
            // Skips the three characters of the OK prefix before parsing.
            var root = JsonDocument.Parse(engine.Status(token)[3..]).RootElement;
            if (root.GetProperty("state").GetString() is not ("checking" or "staging" or "applying")) return root;
            await Task.Delay(25);
        }
        throw new TimeoutException();
    }

    [Fact]
    public async Task Check_stage_apply_lands_the_new_version_and_reports_every_key_the_app_reads()
    {
        var (engine, vendor, dir) = Make();
        // The package holds 1.1.0, matching the offer, so verification will pass.
        vendor.Offer = new VendorAvailable("1.1.0", new Dictionary<string, string> { ["package"] = Package(dir, "1.1.0") });

        Assert.StartsWith("OK ", engine.Check("jallelia-view"));
        var s = await Settled(engine, "jallelia-view");
        Assert.Equal("idle", s.GetProperty("state").GetString());
        Assert.Equal("1.1.0", s.GetProperty("available").GetString());
        Assert.Equal("1.0.0", s.GetProperty("installed").GetString());
        // These keys must be present even when their value is null.
        foreach (var key in new[] { "product", "staged", "due", "checked_at", "applied_at", "last_failure", "attempts", "apply_supported", "components", "folder" })
            Assert.True(s.TryGetProperty(key, out _), key);

        // Apply before any Stage is refused with nothing_staged.
        Assert.StartsWith("ERROR nothing_staged", engine.Apply("jallelia-view"));
        engine.Stage("jallelia-view");
        s = await Settled(engine, "jallelia-view");
        Assert.Equal("staged", s.GetProperty("state").GetString());
        Assert.Equal("1.1.0", s.GetProperty("staged").GetString());

        engine.Apply("jallelia-view");
        s = await Settled(engine, "jallelia-view");
        Assert.Equal("idle", s.GetProperty("state").GetString());
        Assert.Equal("1.1.0", s.GetProperty("installed").GetString());
        // After a successful apply, available is cleared, applied_at is set and attempts is back
        // to zero.
        Assert.Equal(JsonValueKind.Null, s.GetProperty("available").ValueKind);
        Assert.Equal(JsonValueKind.String, s.GetProperty("applied_at").ValueKind);
        Assert.Equal(0, s.GetProperty("attempts").GetInt32());

        // The record survives a restart.
        var again = new VendorUpdateEngine([vendor], new VendorUpdateStore(Path.Combine(dir, "state", "vendor-update-state.json")));
        Assert.Equal(JsonValueKind.String, (await Settled(again, "jallelia-view")).GetProperty("applied_at").ValueKind);
    }

    [Fact]
    public async Task An_apply_that_leaves_the_version_unchanged_fails_and_counts_the_attempt()
    {
        var (engine, vendor, dir) = Make();
        vendor.Offer = new VendorAvailable("1.1.0", new Dictionary<string, string> { ["package"] = Package(dir, "1.1.0") });
        // With Lands off the apply leaves 1.0.0 in place, so the check after it finds the version
        // unchanged.
        vendor.Lands = false;
        engine.Check("jallelia-view");
        await Settled(engine, "jallelia-view");
        engine.Stage("jallelia-view");
        await Settled(engine, "jallelia-view");
        engine.Apply("jallelia-view");
        var s = await Settled(engine, "jallelia-view");
        Assert.Equal("failed", s.GetProperty("state").GetString());
        Assert.Equal("version_unchanged", s.GetProperty("last_failure").GetProperty("kind").GetString());
        Assert.Equal(1, s.GetProperty("attempts").GetInt32());
        // A second Apply without restaging runs again and raises attempts to 2.
        engine.Apply("jallelia-view");
        Assert.Equal(2, (await Settled(engine, "jallelia-view")).GetProperty("attempts").GetInt32());
    }

    [Fact]
    public async Task A_package_that_fails_verification_is_not_staged()
    {
        var (engine, vendor, dir) = Make();
        // The package says 0.9.0 while the offer says 1.1.0, so Verify throws verify_failed and
        // nothing is staged.
        vendor.Offer = new VendorAvailable("1.1.0", new Dictionary<string, string> { ["package"] = Package(dir, "0.9.0") });
        engine.Check("jallelia-view");
        await Settled(engine, "jallelia-view");
        engine.Stage("jallelia-view");
        var s = await Settled(engine, "jallelia-view");
        Assert.Equal("failed", s.GetProperty("state").GetString());
        Assert.Equal("verify_failed", s.GetProperty("last_failure").GetProperty("kind").GetString());
        Assert.Equal(JsonValueKind.Null, s.GetProperty("staged").ValueKind);
    }

    [Fact]
    public async Task A_check_failure_keeps_the_adapters_kind()
    {
        var (engine, vendor, _) = Make();
        // The adapter's own stage and kind are expected to reach last_failure unchanged.
        vendor.CheckFails = new VendorUpdateException("check", "version_query_auth", "bad key");
        engine.Check("jallelia-view");
        var failure = (await Settled(engine, "jallelia-view")).GetProperty("last_failure");
        Assert.Equal("check", failure.GetProperty("stage").GetString());
        Assert.Equal("version_query_auth", failure.GetProperty("kind").GetString());
    }

    [Fact]
    public async Task An_apply_cut_off_by_a_restart_is_judged_by_the_installed_version()
    {
        var (_, vendor, dir) = Make();
        var store = new VendorUpdateStore(Path.Combine(dir, "state.json"));
        var state = new VendorStateFile();
        // Seeds a record left applying from 1.0.0 to 2.0.0, as if the service stopped mid-apply.
        state.Products["jallelia-view"] = new VendorProductState
        {
            State = VendorStates.Applying,
            Apply = new VendorApplyRecord { Version = "2.0.0", FromVersion = "1.0.0" },
        };
        store.Save(state);
        var engine = new VendorUpdateEngine([vendor], store);
        // The loaded record alone makes IsApplying true until RecoverAfterStart settles it; the
        // installed version is still 1.0.0, not 2.0.0, so the failure is apply_interrupted.
        Assert.True(engine.IsApplying);
        engine.RecoverAfterStart();
        Assert.False(engine.IsApplying);
        Assert.Equal("apply_interrupted", (await Settled(engine, "jallelia-view")).GetProperty("last_failure").GetProperty("kind").GetString());
    }

    [Fact]
    public void The_catalog_serves_the_four_products_the_app_names()
    {
        // The catalog yields these four tokens in this order.
        Assert.Equal(["jallelia-launcher", "jallelia-view", "gspro", "gspro-beta"], VendorCatalog.Create().Select(v => v.Token));
        var engine = new VendorUpdateEngine(VendorCatalog.Create(), new VendorUpdateStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.json")));
        // A product with no saved record reports idle.
        var status = JsonDocument.Parse(engine.Status("gspro-beta")[3..]).RootElement;
        Assert.Equal("gspro-beta", status.GetProperty("product").GetString());
        Assert.Equal("idle", status.GetProperty("state").GetString());
        Assert.True(status.GetProperty("apply_supported").GetBoolean());
    }

    [Fact]
    public void Verbs_refuse_unknown_tokens_and_answer_the_lock_verbs_not_supported()
    {
        var (engine, _, _) = Make();
        // A token the engine lacks gives unknown_token with that token, as does a missing token;
        // the lock verbs give not_supported, and staging before any check gives nothing_available.
        Assert.Equal("ERROR unknown_token gspro", VendorUpdateVerbs.Handle(engine, SessionProtocol.VendorVerbStatus, ["VENDOR_UPDATE_STATUS", "gspro"]));
        Assert.StartsWith("ERROR unknown_token", VendorUpdateVerbs.Handle(engine, SessionProtocol.VendorVerbCheck, ["VENDOR_UPDATE_CHECK"]));
        Assert.StartsWith("ERROR not_supported", VendorUpdateVerbs.Handle(engine, SessionProtocol.VendorVerbLockStatus, ["VENDOR_LOCK_STATUS", "gspro"]));
        Assert.StartsWith("ERROR nothing_available", VendorUpdateVerbs.Handle(engine, SessionProtocol.VendorVerbStage, ["VENDOR_UPDATE_STAGE", "jallelia-view"]));
    }
}
