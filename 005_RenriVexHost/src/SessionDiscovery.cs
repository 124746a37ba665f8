using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenriVex.Core.Configuration;
using RenriVex.Core.Services;

namespace RenriVex.Host;

/// <summary>
/// One-shot session discovery result: ZaltaRia.exe process state plus Player.log
/// round state combined with the open sessions in metadata.xga.
/// </summary>
public sealed record DiscoveryResult(
    SessionEntry? Live,
    AppState? AppState,
    bool AppRunning,
    IReadOnlyList<SessionEntry> Candidates,
    string Reason);

/// <summary>
/// Shared file/process discovery of the live ZaltaRia session.
/// </summary>
public sealed class SessionDiscovery
{
    private readonly SessionCatalog _catalog;
    private readonly IXGolfProcessDetector _process;
    private readonly Func<AppState?> _appState;

    public SessionDiscovery(
        ZaltaRiaPaths paths,
        IXGolfProcessDetector? process = null,
        Func<AppState?>? appState = null)
    {
        _catalog = new SessionCatalog(paths);
        _process = process ?? new ZaltaRiaProcessDetector();
        _appState = appState ?? (() => PlayerLogReader.Read(paths.PlayerLog));
    }

    /// <summary>
    /// Discovers the latest open ZaltaRia session. requireProcess and
    /// requireAppState decide whether a missing ZaltaRia.exe process or a
    /// missing/idle Player.log round ends the discovery early.
    /// </summary>
    public DiscoveryResult Discover(
        bool requireProcess = true,
        bool requireAppState = true)
    {
        IReadOnlyList<SessionEntry> candidates = _catalog.Open();
        bool appRunning = _process.IsRunning();

        if (requireProcess && !appRunning)
        {
            return new DiscoveryResult(
                null,
                null,
                false,
                candidates,
                "ZaltaRia.exe is not running");
        }

        AppState? appState = _appState();
        if (requireAppState)
        {
            if (appState is null)
            {
                return new DiscoveryResult(
                    null,
                    null,
                    appRunning,
                    candidates,
                    "no Player.log");
            }
            if (!appState.RoundLoaded)
            {
                return new DiscoveryResult(
                    null,
                    appState,
                    appRunning,
                    candidates,
                    "Player.log shows no round loaded");
            }
        }

        if (candidates.Count == 0)
        {
            return new DiscoveryResult(
                null,
                appState,
                appRunning,
                candidates,
                "no open session in metadata.xga");
        }

        // Pick the open session whose data changed most recently,
        // tie-breaking by save timestamp.
        SessionEntry chosen = candidates
            .OrderByDescending(c => LastWrite(c.Path))
            .ThenByDescending(c => c.Metadata.SavedAtUnixMs)
            .First();
        return new DiscoveryResult(
            chosen,
            appState,
            appRunning,
            candidates,
            $"newest-written open session of {candidates.Count}");
    }

    /// <summary>The latest of a session directory and its data files, UTC.</summary>
    public static DateTime LastWrite(string sessionDir)
    {
        DateTime latest = Directory.Exists(sessionDir)
            ? Directory.GetLastWriteTimeUtc(sessionDir)
            : DateTime.MinValue;
        foreach (string file in new[]
                 {
                     "players.xga", "strokes.xga",
                     "game_session_state.xga", "holes.xga"
                 })
        {
            string path = Path.Combine(sessionDir, file);
            if (!File.Exists(path))
                continue;
            DateTime written = File.GetLastWriteTimeUtc(path);
            if (written > latest)
                latest = written;
        }

        return latest;
    }
}
