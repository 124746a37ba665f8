using Google.Protobuf;
using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Serialization;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Services;

/// <summary>
/// Opens one session directory and returns a snapshot of everything in it.
///
/// Missing files read as absent, not as errors: not every session has a
/// scorecard, replays or dynamics, and a session may have no strokes.
/// Single reader of the disk layout.
/// </summary>
public static class SessionReader
{
    public static SessionData Read(string sessionDirectory)
    {
        string sessionId = Path.GetFileName(Path.TrimEndingDirectorySeparator(sessionDirectory));

        byte[] sessionBytes = ReadOptional("session.xga");
        byte[] stateBytes = ReadOptional("game_session_state.xga");
        byte[] dynamicsBytes = ReadOptional("dynamics_config.xga");
        byte[] playersBytes = ReadOptional("players.xga");

        string replayDir = Path.Combine(sessionDirectory, "replay");
        HashSet<string> replayIds = Directory.Exists(replayDir)
            ? Directory.EnumerateFiles(replayDir, "*.xga")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>().ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

        return new SessionData
        {
            SessionId = sessionId,
            Path = sessionDirectory,
            Session = sessionBytes.Length == 0 ? null : SessionFile.Read(sessionBytes),
            Players = playersBytes.Length == 0
                ? new PlayersFileContent() : PlayersFile.Read(playersBytes),
            Strokes = StrokesFile.Read(ReadOptional("strokes.xga")),
            Scorecards = ScorecardsFile.Read(ReadOptional("scorecards.xga")),
            Holes = HolesFile.Read(ReadOptional("holes.xga")),
            Teams = TeamsFile.Read(ReadOptional("teams.xga")),
            State = stateBytes.Length == 0 ? null : SessionStateFile.Read(stateBytes),
            Dynamics = dynamicsBytes.Length == 0 ? null : DynamicsFile.Read(dynamicsBytes),
            ReplayIds = replayIds,
        };

        // A file under the session directory, or no bytes if it is absent.
        byte[] ReadOptional(string name)
        {
            string file = Path.Combine(sessionDirectory, name);
            return File.Exists(file) ? SharedRead.AllBytes(file) : [];
        }
    }
}
