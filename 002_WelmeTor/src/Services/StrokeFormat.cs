using System.Globalization;
using WelmeTor.Models;

namespace WelmeTor.Services
{
    // The stroke-play overlay is <= 1080 px wide and partly transparent, so it says one figure and
    // nothing else (ADR-022): the number, its sign, nothing beside it. Every overlay surface
    // formats through here so there is one routine, not one per page (ADR-008).
    // Common file: the overlay's compiled binary is also built for the customer build profile
    // (ADR-020), which shares these sources rather than CommonWin.
    public static class StrokeFormat
    {
        /// <summary>Shown where a figure is due but was not recorded (ADR-016). Never written into the pick (ADR-008).</summary>
        public const string Absent = "—";

        /// <summary>
        /// The figure as a sentence. <c>n</c> is the receipt's <c>strokes</c>, signed: positive is
        /// more strokes, negative is strokes given back, zero is an even pass.
        /// </summary>
        public static string Sentence(int n) => n switch
        {
            > 0 => n == 1 ? "1 stroke" : $"{n} strokes",
            -1 => "gives back 1 stroke",
            0 => "0 strokes",
            _ => $"gives back {-n} strokes",
        };

        /// <summary>The figure as a sentence, marking a team receipt's pick (ADR-020 — team gets 0 strokes).</summary>
        public static string Sentence(int n, bool isTeam) => isTeam
            ? n switch
            {
                > 0 => n == 1 ? "team gets 1 stroke" : $"team gets {n} strokes",
                -1 => "team gives back 1 stroke",
                0 => "team gets 0 strokes",
                _ => $"team gives back {-n} strokes",
            }
            : Sentence(n);

        /// <summary>
        /// The compact form for the small band: the number alone when it is not negative.
        /// </summary>
        public static string Compact(int n) => n >= 0
            ? n.ToString(CultureInfo.InvariantCulture)
            : $"gives {-n}";

        /// <summary>The compact form, marking a team receipt's pick (ADR-020).</summary>
        public static string Compact(int n, bool isTeam) =>
            isTeam ? $"{Compact(n)} (team)" : Compact(n);

        /// <summary>
        /// The receipt's allowance as the one line the overlay shows (ADR-020): the event's own
        /// <c>label</c>, then its percentage. The percentage stands beside the text and is never
        /// derived from it, so an event's wording cannot put a false rate on screen.
        /// </summary>
        public static string Allowance(StrokeAllowance? a)
        {
            if (a == null) return Absent;
            string? name = !string.IsNullOrWhiteSpace(a.Label) ? a.Label
                : !string.IsNullOrWhiteSpace(a.Noun) ? a.Noun : null;
            string? pct = a.Rate is double r
                ? (r * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%" : null;
            return name != null && pct != null ? $"{name} {pct}" : name ?? pct ?? Absent;
        }

        /// <summary>
        /// The event the round was played in, as one line: its name, then its stroke-play wording.
        /// Either half alone stands on its own — naming "event" when neither is known says nothing
        /// true, so an unnamed event is simply not named (ADR-021).
        /// </summary>
        public static string? LeagueLine(StrokeLeague? league)
        {
            if (league == null) return null;
            string? name = string.IsNullOrWhiteSpace(league.Name) ? null : league.Name;
            string? format = string.IsNullOrWhiteSpace(league.EventName) ? null : league.EventName;
            return name != null && format != null ? $"{name} · {format}" : name ?? format;
        }

        /// <summary>
        /// The overlay's one-line heading for a receipt: the event first (ADR-021), then which
        /// format was played in it — <c>Spring Stroke Play Series · Individual Stroke Play</c>.
        /// Either half alone is honest; neither known is a round logged with no ledger behind it,
        /// which says nothing rather than guessing (ADR-033).
        /// </summary>
        public static string? LeagueHeading(StrokeLeague? league)
        {
            string? line = LeagueLine(league);
            // A receipt lands with the format byte-identical (ADR-024 / OBS-071), so the resolved
            // display name — the vocabulary the scoring sheet and the recorder speak in — is the
            // one the round carries.
            string? format = league?.FormatDisplay;
            if (string.IsNullOrWhiteSpace(format)) return line;
            string? name = string.IsNullOrWhiteSpace(league?.Name) ? null : league!.Name;
            return name != null ? $"{name} · {format}" : format;
        }

        /// <summary>
        /// What the recorder is told about a full-width entry this calculation could not take
        /// (ADR-022): the same sentences Convert_Handicap already says at the screen, so a round
        /// scored through the tablet says precisely what the simulator would have said. The entry
        /// words are the player record's own (ADR-014).
        /// </summary>
        public static string? MissingNote(string? playerName, string? entry) => entry switch
        {
            "index" => $"{playerName} — no handicap index on file yet.",
            "tee" => $"{playerName} — no tee declared for this round.",
            "figures" => $"{playerName} — no course rating or slope on file.",
            "par" => $"{playerName} — no par on file.",
            "stroke_index" => $"{playerName} — no stroke index on file.",
            _ => null,
        };
    }
}
