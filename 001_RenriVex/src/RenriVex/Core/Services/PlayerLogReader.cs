/*
 * Read loads the log through a shared read, decodes it as UTF-8 and passes the text to Parse.
 * Parse pulls every event object out with a regex, keeps those from the last AppStarted on, and
 * folds them in order into flags, last-seen values and counters that become one AppState. Param
 * and IntParam pull single values out of an event's params text.
 */
using System.Text.RegularExpressions;
using RenriVex.Core.Io;

namespace RenriVex.Core.Services;

/// <summary>
/// Read-only reader of the GSPro <b>Player.log</b>: the latest scope (after the most recent AppStarted),
/// the current round (GameInitialize/GameStart until GameEnd/AllHolesFinished or the return to the
/// mode menu), and the last resume prompt answer.
/// </summary>
public static partial class PlayerLogReader
{
    /// <summary>
    /// A page_view or screen_view whose page_location equals this value also ends the round.
    /// </summary>
    private const string BackToMenu = "/sim/select_mode";

    private static readonly HashSet<string> StartsRound = ["GameInitialize", "GameStart"];
    private static readonly HashSet<string> EndsRound = ["GameEnd", "AllHolesFinished"];

    /// <summary>
    /// Group 1 is the event name and group 2 the params body; the lazy match ends the params at the
    /// first "}}" after them.
    /// </summary>
    [GeneratedRegex("\\{\"name\":\"([A-Za-z0-9_]+)\",\"params\":\\{(.*?)\\}\\}")]
    private static partial Regex EventPattern();

    /// <summary>Reads and parses the log at the given path; null when missing or empty.</summary>
    public static AppState? Read(string playerLogPath)
    {
        if (!File.Exists(playerLogPath))
        {
            return null;
        }

        byte[] bytes = SharedRead.AllBytes(playerLogPath);
        // An empty file gives null, not a state with zero events.
        return bytes.Length == 0 ? null : Parse(System.Text.Encoding.UTF8.GetString(bytes));
    }

    /// <summary>Parses log contents into an application state.</summary>
    public static AppState Parse(string log)
    {
        List<(string Name, string Params)> events = EventPattern().Matches(log)
            .Select(m => (Name: m.Groups[1].Value, Params: m.Groups[2].Value)).ToList();

        // Only the latest session is considered.
        int scopeStart = events.FindLastIndex(e => e.Name == "AppStarted");
        // At -1 (no AppStarted) or 0, every event is kept. The slice keeps the AppStarted itself:
        // for [X, AppStarted, Y, AppStarted, Z], index 3 leaves [AppStarted, Z], so Events is 2.
        if (scopeStart > 0)
        {
            events = events.Slice(scopeStart, events.Count - scopeStart);
        }

        bool roundLoaded = false;
        bool? resumed = null;
        int? hole = null;
        string? course = null;
        string? game = null;
        string? page = null;
        int mulligans = 0;
        int unplayable = 0;
        foreach ((string name, string p) in events)
        {
            if (StartsRound.Contains(name))
            {
                roundLoaded = true;
                // A start event without the key keeps the earlier value, so the course from
                // GameInitialize survives a bare GameStart.
                course = Param(p, "courseName") ?? course;
                game = Param(p, "gameName") ?? game;
            }
            else if (EndsRound.Contains(name))
            {
                roundLoaded = false;
            }
            else if (name == "GamePlayHole")
            {
                hole = IntParam(p, "holeNumber") ?? hole;
            }
            else if (name == "GameResumeConfirm")
            {
                resumed = true;
            }
            else if (name is "GameResumeCancel" or "GameResumeRemoveFile")
            {
                resumed = false;
            }
            else if (name == "Mulligan")
            {
                // Counts run over the whole scope and are never reset when a round ends.
                mulligans++;
            }
            else if (name == "UnplayableLie")
            {
                unplayable++;
            }
            else if (name is "page_view" or "screen_view")
            {
                string? location = Param(p, "page_location");
                // Page becomes null when the event has no page_location.
                page = location;
                if (location == BackToMenu)
                {
                    roundLoaded = false;
                }
            }
        }

        return new AppState
        {
            Events = events.Count,
            RoundLoaded = roundLoaded,
            Resumed = resumed,
            Hole = hole,
            Course = course,
            Game = game,
            Page = page,
            Mulligans = mulligans,
            Unplayable = unplayable,
        };
    }

    private static string? Param(string p, string key)
    {
        // Matches only a quoted string value that contains no quote character.
        Match m = Regex.Match(p, "\"" + Regex.Escape(key) + "\":\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    private static int? IntParam(string p, string key)
    {
        Match m = Regex.Match(p, "\"" + Regex.Escape(key) + "\":(-?\\d+)");
        // A digit run too large for int makes int.Parse throw.
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }
}
