/*
 * Maps a ZaltaRia data root to the files inside it, building every path with Path.Combine without
 * checking the disk. ForProfile and ForCurrentUser both place the root at
 * AppData\LocalLow\ZaltaRia America\ZaltaRia. ForProfile starts from a given profile folder, and
 * ForCurrentUser from the current user's local application-data folder. Per-session paths all hang
 * off gameSessions\<sessionId>.
 */
namespace RenriVex.Core.Configuration;

using System;
using System.IO;

public sealed class ZaltaRiaPaths(string root)
{
    public const string VendorDirectoryName = "ZaltaRia America";
    public const string AppDirectoryName = "ZaltaRia";

    /// <summary>
    /// GetFullPath resolves a relative root against the current directory once, at construction,
    /// and throws on an empty or invalid path.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);

    public static ZaltaRiaPaths ForProfile(string profileDirectory) => new(Path.Combine(
        profileDirectory,
        "AppData", "LocalLow", VendorDirectoryName, AppDirectoryName));

    /// <summary>
    /// Goes from the local application-data folder up to its parent and then into LocalLow; throws
    /// if no parent can be taken.
    /// </summary>
    public static ZaltaRiaPaths ForCurrentUser() => new(Path.Combine(
        Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            ?? throw new InvalidOperationException("cannot resolve AppData from LocalApplicationData"),
        "LocalLow" , VendorDirectoryName, AppDirectoryName));

    public string GameSessions => Path.Combine(Root, "gameSessions");

    public string Metadata => Path.Combine(Root, "metadata.xga");
    public string PlayerLog => Path.Combine(Root, "Player.log");
    public string PlayerPrevLog => Path.Combine(Root, "Player-prev.log");
    public string Configuration => Path.Combine(Root, "configuration.xga");
    public string CourseDtoCache => Path.Combine(Root, "CourseDTOCache.xga");

    public string Session(string sessionId) => Path.Combine(GameSessions, sessionId);
    public string Strokes(string sessionId) => Path.Combine(Session(sessionId), "strokes.xga");
    public string Players(string sessionId) => Path.Combine(Session(sessionId), "players.xga");
    public string SessionInfo(string sessionId) => Path.Combine(Session(sessionId), "session.xga");
    public string Scorecards(string sessionId) => Path.Combine(Session(sessionId), "scorecards.xga");
    public string Holes(string sessionId) => Path.Combine(Session(sessionId), "holes.xga");
    public string SessionState(string sessionId) => Path.Combine(Session(sessionId), "game_session_state.xga");
    public string ReplayDirectory(string sessionId) => Path.Combine(Session(sessionId), "replay");
    public string Replay(string sessionId, string strokeId) => Path.Combine(ReplayDirectory(sessionId), strokeId + ".xga");
    /// <summary>
    /// The session id appears twice: id abc gives gameSessions\abc\events\abc.xga under Root.
    /// </summary>
    public string EventLog(string sessionId) => Path.Combine(Session(sessionId), "events", sessionId + ".xga");
}
