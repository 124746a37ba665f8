/*
 * Runs vendor product updates for the session protocol and keeps them in a JSON state file.
 * VendorUpdateVerbs checks the verb and product token, then hands them to VendorUpdateEngine.
 * Under one lock, the engine refuses or no-ops if the product is busy, sets it to checking,
 * staging or applying, saves, and returns the status JSON at once. A background task then does the
 * slow work and writes its success or failure back under the same lock. VendorUpdateStore persists
 * each save by writing a temp file and moving it over the real one. RecoverAfterStart settles any
 * states a previous process left in flight.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Net.Http;

namespace WelmeTor.UpdateService.Vendor;

/// <summary>
/// <c>vendor-update-state.json</c>: the durable machine record.
/// Snake-case keys + null omission.
/// </summary>
internal sealed class VendorUpdateStore
{
    /// <summary>
    /// Property names are written in snake_case, but DictionaryKeyPolicy is null, so product tokens
    /// and file names are kept verbatim as keys. Null sub-records are left out of the file
    /// entirely.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    public VendorUpdateStore(string path) { Path = path; }

    public string Path { get; }

    /// <summary>
    /// Best-effort read. An unreadable or corrupt file restarts from the
    /// defaults.
    /// </summary>
    public VendorStateFile Load()
    {
        // Any exception, including malformed JSON, gives empty defaults. A file that holds the
        // JSON literal null also gives defaults. The bad file stays on disk until the next Save
        // overwrites it.
        try
        {
            if (!File.Exists(Path)) return new VendorStateFile();
            var text = File.ReadAllText(Path);
            return JsonSerializer.Deserialize<VendorStateFile>(text, Json) ?? new VendorStateFile();
        }
        catch (Exception e)
        {
            ServiceLog.Write($"vendor state unreadable ({e.Message}) - starting empty");
            return new VendorStateFile();
        }
    }

    public void Save(VendorStateFile state)
    {
        // The whole file goes to a sibling .tmp file first and is then moved over the target. A
        // crash during the write leaves the previous file intact instead of a half-written one.
        // Any exceptions reach the caller.
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
        File.Move(tmp, Path, overwrite: true);
    }
}

/// <summary>
/// The vendor half of the session protocol. One adapter per vendor product,
/// one common state machine driving them: a verb against a vendor token can
/// never reach the SRadmin state machine — <see cref="VendorUpdateEngine.Knows"/>
/// is the gate consulted for the state-machine verbs.
/// </summary>
internal static class VendorUpdateVerbs
{
    /// <summary>
    /// Route a verb addressed to a vendor product and return the one
    /// response-grammar line.
    /// </summary>
    public static string Handle(VendorUpdateEngine engine, string verb, string[] parts)
    {
        // The two lock verbs are a later rollout; they are admitted to the
        // parser and answered with "not_supported".
        if (verb == SessionProtocol.VendorVerbLockStatus ||
            verb == SessionProtocol.VendorVerbLockApply)
            return "ERROR not_supported the folder lock is a later rollout";

        // parts[0] is the verb, so "check" with no token, or with two tokens, is refused here.
        if (parts.Length != 2)
            return "ERROR unknown_token exactly one product token is required";

        var token = parts[1];
        // This gate must come before the switch, because the engine methods index _vendors
        // directly and would throw for a token they do not know.
        if (!engine.Knows(token))
            return $"ERROR unknown_token {token}";

        try
        {
            return verb switch
            {
                SessionProtocol.VendorVerbStatus => engine.Status(token),
                SessionProtocol.VendorVerbCheck => engine.Check(token),
                SessionProtocol.VendorVerbStage => engine.Stage(token),
                SessionProtocol.VendorVerbApply => engine.Apply(token),
                // Any other verb against a vendor token is refused here,
                // never forwarded.
                _ => "ERROR unknown command",
            };
        }
        catch (Exception e)
        {
            // Synchronous failures from the engine, such as a vendor probe that throws, become one
            // "io" error line. The line endings are flattened so the reply stays on a single line.
            ServiceLog.Write($"vendor {verb} {token} failed - {e.Message}");
            return $"ERROR io {e.Message.ReplaceLineEndings(" ")}";
        }
    }
}

/// <summary>
/// The one state machine behind every vendor adapter:
/// idle/failed -&gt; checking -&gt; idle (nothing newer) or idle with an available version;
/// staging -&gt; staged (downloaded, hashed and verified); applying -&gt; idle (landed) or failed.
/// A verb starts the slow part in the background and answers at once with the status, which
/// the app polls. The record survives restarts in <c>vendor-update-state.json</c>.
/// </summary>
internal sealed class VendorUpdateEngine
{
    /// <summary>How long an apply waits for the product's own processes to exit.</summary>
    private static readonly TimeSpan ProcessExitWait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// One static client serves every stage download, with a 30-minute timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    private readonly Dictionary<string, IVendorUpdate> _vendors;
    private readonly VendorUpdateStore _store;
    private readonly string _workRoot;
    /// <summary>
    /// Guards _state and every save. Methods whose names end in Locked expect the caller to already
    /// hold this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Loaded once in the constructor and treated as the truth from then on. The file is written
    /// again after each change, but never re-read.
    /// </summary>
    private readonly VendorStateFile _state;

    public VendorUpdateEngine(IReadOnlyList<IVendorUpdate> vendors, VendorUpdateStore? store)
    {
        // ToDictionary throws if two vendors share the same token.
        _vendors = vendors.ToDictionary(v => v.Token, StringComparer.Ordinal);
        _store = store ?? new VendorUpdateStore(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelmeTor", "vendor-update-state.json"));
        // Downloads are staged under this folder next to the state file, laid out as
        // token/version.
        _workRoot = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_store.Path)!, "VendorUpdates");
        _state = _store.Load();
    }

    /// <summary>True while any product's apply runs.</summary>
    public bool IsApplying
    {
        get { lock (_gate) return _state.Products.Values.Any(p => p.State == VendorStates.Applying); }
    }

    public bool Knows(string token) => _vendors.ContainsKey(token);

    /// <summary>
    /// Settles what a previous process left in flight: a check is dropped, a download counts as
    /// failed, and an apply is judged by the version now installed.
    /// </summary>
    public void RecoverAfterStart()
    {
        lock (_gate)
        {
            foreach (var (token, p) in _state.Products)
            {
                // Records for tokens with no registered vendor are left as they are, but they are
                // still saved.
                if (!_vendors.TryGetValue(token, out var vendor)) continue;
                switch (p.State)
                {
                    case VendorStates.Checking:
                        // An interrupted check goes back to staged if a staged record exists, and
                        // to idle otherwise. Available is kept.
                        p.State = p.Staged is null ? VendorStates.Idle : VendorStates.Staged;
                        break;
                    case VendorStates.Staging:
                        FailLocked(p, "stage", "download_failed", "the download was interrupted by a service restart");
                        break;
                    case VendorStates.Applying:
                        var target = p.Apply?.Version ?? "";
                        // If the vendor now reports the target version, the apply is recorded as
                        // landed. For example, with target "2.1" and an installed "2.1",
                        // LandedLocked clears the record to idle. An unreadable or different
                        // version is recorded as apply_interrupted.
                        if (SafeInstalled(vendor) is { } now && vendor.IsAtVersion(now, target)) LandedLocked(p, now);
                        else FailLocked(p, "apply", "apply_interrupted", $"the apply of {target} was interrupted by a service restart");
                        break;
                }
            }
            // Saves even when nothing changed.
            SaveLocked();
        }
    }

    public string Status(string token)
    {
        // ProductLocked creates an empty record for a token seen for the first time. That record
        // is not written until some later save.
        lock (_gate) return "OK " + StatusJson(token);
    }

    /// <summary>Asks the vendor for its newest version.</summary>
    public string Check(string token)
    {
        var vendor = _vendors[token];
        lock (_gate)
        {
            var p = ProductLocked(token);
            // A busy product gets its current status with OK, not an error, so repeating a verb
            // while work runs acts as a poll.
            if (IsBusy(p)) return "OK " + StatusJson(token);
            if (!vendor.IsPresent()) return $"ERROR not_installed {vendor.DisplayName} is not installed";
            // The state is set and saved before the task starts. The returned status then already
            // reads checking, and a restart during the check is found by RecoverAfterStart.
            p.State = VendorStates.Checking;
            SaveLocked();
        }
        // The task is not awaited. RunCheckAsync catches its own exceptions and records them.
        _ = Task.Run(() => RunCheckAsync(token, vendor));
        // This takes the lock again, and the background task may already have finished, so the
        // reply can show checking or its outcome.
        return Status(token);
    }

    /// <summary>Downloads, hashes and verifies the available version's files.</summary>
    public string Stage(string token)
    {
        var vendor = _vendors[token];
        VendorAvailable available;
        lock (_gate)
        {
            var p = ProductLocked(token);
            // && binds tighter than ||, so staging is also a no-op when the staged version already
            // equals the available one.
            if (IsBusy(p) || p.Staged is { } s && s.Version == p.Available?.Version) return "OK " + StatusJson(token);
            if (p.Available is null) return "ERROR nothing_available no version to stage; check first";
            // The snapshot is taken under the lock. A later check replaces p.Available with a new
            // record and does not alter this one.
            available = p.Available.ToAvailable();
            p.State = VendorStates.Staging;
            SaveLocked();
        }
        _ = Task.Run(() => RunStageAsync(token, vendor, available));
        return Status(token);
    }

    /// <summary>Installs the staged version and judges it by the version installed afterwards.</summary>
    public string Apply(string token)
    {
        var vendor = _vendors[token];
        VendorAvailable available;
        IReadOnlyList<VendorStagedFile> files;
        lock (_gate)
        {
            var p = ProductLocked(token);
            if (IsBusy(p)) return "OK " + StatusJson(token);
            if (!vendor.ApplySupported) return $"ERROR apply_unsupported {vendor.DisplayName} cannot be applied by this service";
            // Available and staged must name the same version. A check that finds a newer version
            // drops the old staged record, so a stage is needed again.
            if (p.Available is null || p.Staged is null || p.Staged.Version != p.Available.Version)
                return "ERROR nothing_staged stage the available version first";
            available = p.Available.ToAvailable();
            files = p.Staged.ToFiles();
            // Example: the first apply of 3.0 gives count 1, and applying 3.0 again after a
            // failure gives 2. A first apply of 3.1 resets the count to 1.
            p.Attempts = p.Attempts is { } a && a.Version == available.Version
                ? new VendorAttemptsRecord { Version = a.Version, Count = a.Count + 1 }
                : new VendorAttemptsRecord { Version = available.Version, Count = 1 };
            p.Apply = new VendorApplyRecord
            {
                Version = available.Version,
                FromVersion = SafeInstalled(vendor)?.Version,
                StartedAt = DateTime.UtcNow,
            };
            p.State = VendorStates.Applying;
            SaveLocked();
        }
        _ = Task.Run(() => RunApplyAsync(token, vendor, available, files));
        return Status(token);
    }

    private async Task RunCheckAsync(string token, IVendorUpdate vendor)
    {
        try
        {
            // ReadInstalled runs inside the try, so its exceptions are recorded as check_failed.
            var available = await vendor.CheckAsync(vendor.ReadInstalled(), CancellationToken.None).ConfigureAwait(false);
            lock (_gate)
            {
                var p = ProductLocked(token);
                p.CheckedAt = DateTime.UtcNow;
                p.Available = available is null ? null : VendorAvailableRecord.From(available);
                // The staged record is kept only when it matches the new answer. If nothing is
                // available, available?.Version is null and any staged record is dropped.
                if (p.Staged is { } s && s.Version != available?.Version) p.Staged = null;
                p.State = p.Staged is null ? VendorStates.Idle : VendorStates.Staged;
                // A successful check clears the last failure, so the status no longer shows it.
                p.LastFailure = null;
                SaveLocked();
            }
            ServiceLog.Write($"vendor {token}: checked - {(available is null ? "nothing newer" : available.Version + " available")}");
        }
        catch (Exception e)
        {
            Fail(token, e, "check", "check_failed");
        }
    }

    private async Task RunStageAsync(string token, IVendorUpdate vendor, VendorAvailable available)
    {
        try
        {
            var dir = System.IO.Path.Combine(_workRoot, token, available.Version);
            if (OperatingSystem.IsWindows()) SecuredDirectory.Ensure(_workRoot);
            // Deleting first means files from an earlier or partial stage of the same version
            // cannot mix with the new download.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Directory.CreateDirectory(dir);
            var files = new List<VendorStagedFile>();
            foreach (var (name, source) in available.Files)
            {
                // Files are fetched one at a time, and the first failure stops the stage. Errors
                // other than VendorUpdateException are rewrapped as stage/download_failed and
                // prefixed with the file name. Files fetched before the failure stay in the folder
                // until the next stage of this version deletes it.
                try { files.Add(await FetchAsync(name, source, dir).ConfigureAwait(false)); }
                catch (Exception e) when (e is not VendorUpdateException)
                {
                    throw new VendorUpdateException("stage", "download_failed", $"{name}: {e.Message}");
                }
            }
            // Verify runs only after every file is downloaded. If it throws, the catch below
            // records a failure and nothing is marked staged.
            vendor.Verify(available, files);
            lock (_gate)
            {
                var p = ProductLocked(token);
                p.Staged = new VendorStagedRecord
                {
                    Version = available.Version,
                    VerifiedAt = DateTime.UtcNow,
                    Files = files.Select(f => new VendorStagedFileRecord { Name = f.Name, Path = f.Path, Length = f.Length, Sha256 = f.Sha256 }).ToList(),
                };
                p.State = VendorStates.Staged;
                p.LastFailure = null;
                SaveLocked();
            }
            ServiceLog.Write($"vendor {token}: {available.Version} staged ({files.Count} file(s), verified)");
        }
        catch (Exception e)
        {
            // Fail prefers the stage and kind carried by a VendorUpdateException over these
            // defaults.
            Fail(token, e, "stage", "download_failed");
        }
    }

    private async Task RunApplyAsync(string token, IVendorUpdate vendor, VendorAvailable available,
        IReadOnlyList<VendorStagedFile> files)
    {
        try
        {
            // The install starts only after the vendor's own processes have exited, or fails once
            // the wait runs out.
            await WaitForProcessesAsync(vendor).ConfigureAwait(false);
            // Every staged file was written to the same per-version folder, so the first file's
            // directory is that folder.
            var workDir = System.IO.Path.GetDirectoryName(files[0].Path)!;
            await vendor.ApplyAsync(available, files, workDir, msg => ServiceLog.Write($"vendor {token}: {msg}"),
                pid => { lock (_gate) { if (ProductLocked(token).Apply is { } a) a.Pid = pid; SaveLocked(); } },
                CancellationToken.None).ConfigureAwait(false);
            var now = vendor.ReadInstalled();
            lock (_gate)
            {
                var p = ProductLocked(token);
                // Throwing here leaves the lock block first, and then Fail takes the lock again to
                // record version_unchanged.
                if (!vendor.IsAtVersion(now, available.Version))
                    throw new VendorUpdateException("apply", "version_unchanged",
                        $"still at {now.Version ?? "no version"} after installing {available.Version}");
                LandedLocked(p, now);
                SaveLocked();
            }
            // Removes every staged version for this token. A failure here is ignored and does not
            // undo the landed result.
            try { Directory.Delete(System.IO.Path.Combine(_workRoot, token), recursive: true); } catch { /* cleaned on the next stage */ }
            ServiceLog.Write($"vendor {token}: {available.Version} applied");
        }
        catch (Exception e)
        {
            Fail(token, e, "apply", "apply_failed");
        }
    }

    /// <summary>Downloads (or copies a local path) into the staging folder and hashes it.</summary>
    private static async Task<VendorStagedFile> FetchAsync(string name, string source, string dir)
    {
        // Only absolute http or https URIs are downloaded. File URIs and plain paths are copied
        // from disk.
        var isRemote = Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
        // The file takes the product file name plus the source's extension. For a URI, the
        // extension comes from its path, so a query string does not affect it. For example, name
        // "installer" with source "drop/setup.msi" gives "installer.msi".
        var path = System.IO.Path.Combine(dir, name + System.IO.Path.GetExtension(isRemote ? uri!.AbsolutePath : source));
        // FileMode.Create truncates any earlier file of that name. The block closes the target
        // before hashing, so the hash reads the complete file.
        await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            if (isRemote)
            {
                // ResponseHeadersRead streams the body to disk instead of buffering it all in
                // memory.
                using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await body.CopyToAsync(target).ConfigureAwait(false);
                // The length check runs only when the server sent Content-Length. For example,
                // 1000 bytes received of 1200 expected throws, and the caller records that as
                // download_failed.
                if (response.Content.Headers.ContentLength is { } expected && target.Length != expected)
                    throw new IOException($"truncated download ({target.Length} of {expected} bytes)");
            }
            else
            {
                await using var local = File.OpenRead(uri is { IsFile: true } ? uri.LocalPath : source);
                await local.CopyToAsync(target).ConfigureAwait(false);
            }
        }
        await using var read = File.OpenRead(path);
        // Lowercase hex SHA-256 of the file as written to disk. The length reported is the length
        // of that same file.
        var sha = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(read).ConfigureAwait(false)).ToLowerInvariant();
        return new VendorStagedFile(name, path, read.Length, sha);
    }

    private static async Task WaitForProcessesAsync(IVendorUpdate vendor)
    {
        var waited = System.Diagnostics.Stopwatch.StartNew();
        // Polls once a second and names the first listed process that still has a running
        // instance. It returns at once if none are running.
        while (vendor.ProcessNames.FirstOrDefault(IsRunning) is { } running)
        {
            // The 60-second limit is checked only while some process is still running.
            if (waited.Elapsed > ProcessExitWait)
                throw new VendorUpdateException("apply", "apply_failed", $"{running} is still running");
            await Task.Delay(1000).ConfigureAwait(false);
        }
    }

    private static bool IsRunning(string processName)
    {
        var procs = System.Diagnostics.Process.GetProcessesByName(processName);
        // The Process objects are disposed at once, because only how many there are matters.
        foreach (var p in procs) p.Dispose();
        return procs.Length > 0;
    }

    private void Fail(string token, Exception e, string stage, string kind)
    {
        var (s, k) = e is VendorUpdateException v ? (v.Stage, v.Kind) : (stage, kind);
        ServiceLog.Write($"vendor {token}: {s} failed ({k}) - {e.Message}");
        lock (_gate)
        {
            FailLocked(ProductLocked(token), s, k, e.Message);
            SaveLocked();
        }
    }

    private static void FailLocked(VendorProductState p, string stage, string kind, string message)
    {
        p.State = VendorStates.Failed;
        // The message is flattened to one line, so the status JSON and the protocol reply stay on
        // a single line.
        p.LastFailure = new VendorFailureRecord { At = DateTime.UtcNow, Stage = stage, Kind = kind, Message = message.ReplaceLineEndings(" ") };
    }

    private static void LandedLocked(VendorProductState p, VendorInstalled now)
    {
        // The version prefers the apply target, then the installed version, then an empty string.
        // Components with null versions are dropped.
        p.LastApplied = new VendorAppliedRecord
        {
            Version = p.Apply?.Version ?? now.Version ?? "",
            FromVersion = p.Apply?.FromVersion,
            At = DateTime.UtcNow,
            Components = now.Components?.Where(c => c.Value is not null).ToDictionary(c => c.Key, c => c.Value!),
            Folder = now.Folder,
        };
        // Clearing these returns the product to a clean idle state, so a new check is needed
        // before the next stage.
        p.Available = null;
        p.Staged = null;
        p.Apply = null;
        p.Attempts = null;
        p.LastFailure = null;
        p.State = VendorStates.Idle;
    }

    /// <summary>
    /// Idle, staged and failed are not busy, so a verb may start new work from any of them.
    /// </summary>
    private static bool IsBusy(VendorProductState p) =>
        p.State is VendorStates.Checking or VendorStates.Staging or VendorStates.Applying;

    private VendorProductState ProductLocked(string token)
    {
        // Creates the record on first use. It is not saved by this method.
        if (!_state.Products.TryGetValue(token, out var p)) _state.Products[token] = p = new VendorProductState();
        return p;
    }

    private void SaveLocked()
    {
        try
        {
            // The folder is recreated on every save in case it was removed. Save errors are logged
            // and swallowed, so memory stays correct while the file may fall behind.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_store.Path)!);
            _store.Save(_state);
        }
        catch (Exception e) { ServiceLog.Write("vendor state not saved - " + e.Message); }
    }

    private static VendorInstalled? SafeInstalled(IVendorUpdate vendor)
    {
        // An absent product, or a read that throws, both give null, so status and recovery keep
        // working.
        try { return vendor.IsPresent() ? vendor.ReadInstalled() : null; }
        catch { return null; }
    }

    /// <summary>The status object the app's <c>VendorUpdateServiceClient</c> reads.</summary>
    private string StatusJson(string token)
    {
        var vendor = _vendors[token];
        var p = ProductLocked(token);
        var installed = SafeInstalled(vendor);
        var available = p.Available?.ToAvailable();
        string? due = null;
        // If Due throws, the status simply shows no due value.
        try { due = available is null ? null : vendor.Due(available); } catch { /* no due */ }
        Dictionary<string, object?>? components = null;
        // Components appear only when the installed product reports them. The staged column shows
        // the available digest for each component whose name matches a staged file.
        if (installed?.Components is { } installedComponents)
        {
            components = new Dictionary<string, object?>();
            foreach (var (name, version) in installedComponents)
                components[name] = new Dictionary<string, object?>
                {
                    ["installed"] = version,
                    ["available"] = available?.Components?.GetValueOrDefault(name),
                    ["staged"] = p.Staged is not null && p.Staged.Files.Any(f => f.Name == name)
                        ? available?.Components?.GetValueOrDefault(name) : null,
                };
        }
        var status = new Dictionary<string, object?>
        {
            ["product"] = token,
            ["state"] = p.State,
            ["installed"] = installed?.Version,
            ["available"] = available?.Version,
            ["staged"] = p.Staged?.Version,
            ["due"] = due,
            ["checked_at"] = p.CheckedAt?.ToString("o"),
            ["applied_at"] = p.LastApplied?.At.ToString("o"),
            ["last_failure"] = p.LastFailure is { } f
                ? new Dictionary<string, object?> { ["stage"] = f.Stage, ["kind"] = f.Kind, ["message"] = f.Message, ["at"] = f.At.ToString("o") }
                : null,
            ["attempts"] = p.Attempts is { } a && a.Version == (available?.Version ?? a.Version) ? a.Count : 0,
            ["apply_supported"] = vendor.ApplySupported,
            ["components"] = components,
            ["folder"] = available?.Folder ?? installed?.Folder,
        };
        // Serialized with the default options, so the keys are exactly the literal strings written
        // above.
        return JsonSerializer.Serialize(status);
    }
}
