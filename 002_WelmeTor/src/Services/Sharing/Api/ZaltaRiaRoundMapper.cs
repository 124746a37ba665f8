using System.Collections.Generic;

using RenriVex.Core.Models;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Services;

namespace WelmeTor.Services.Sharing.Api
{
    /// <summary>
    /// Builds the round body from an X-Golf round snapshot.
    /// </summary>
    internal static class ZaltaRiaRoundMapper
    {
        // X-Golf — the source string for rounds uploaded by this client.
        public const string Source = "x-golf";

        // While true the composed game_type label is left to the web side and
        // the body's game_type goes out as null.
        internal const bool WebComposesGameTypeLabel = true;

        // The game_type numbering: the source GameType rank times 100 plus
        // the source GameSubType rank.
        internal static int GameTypeIndex(GameType type, GameSubType sub) =>
            (int)type * 100 + (int)sub;

        // ---- pure mapping, one source-type vocabulary at a time -------------

        internal static string Kind(GameType type, GameSubType sub) =>
            IsDrivingRange(type, sub) ? "driving_range"
            : IsPractice(type, sub) ? "practice"
            : "round";

        internal static int TotalShots(ZaltaRiaRoundSnapshot snap) =>
            snap.Shots.Count(s => !s.IsFiller && !s.IsRemoved);

        /// <summary>
        /// The complete round body. A driving-range or practice session
        /// carries <c>total_shots</c> and no holes list; a course round
        /// carries its holes instead. Players without a name are skipped;
        /// per-hole scores travel only for stroke-scored course rounds.
        /// </summary>
        public static Dictionary<string, object> BuildRoundBody(
            ZaltaRiaRoundSnapshot snap, string hardwareId, string courseSlug, string courseName,
            string sourceVersion, string status, int? openingGameTypeIndex,
            Func<int, SlotGuest> guestForSlot = null)
        {
            var kind = Kind(snap.GameType, snap.GameSubType);
            var notRound = kind != "round";

            var body = new Dictionary<string, object>
            {
                ["hardware_id"] = hardwareId,
                ["source"] = Source,
                ["source_round_id"] = snap.SessionId,
                ["status"] = status,
                ["kind"] = kind,
                // Null while the web side composes the label.
                ["game_type"] = GameTypeWire(snap.GameType, snap.GameSubType, WebComposesGameTypeLabel),
                ["game_type_index"] = GameTypeIndex(snap.GameType, snap.GameSubType),
                // NULL at round creation (the index is learned at the first
                // live shot and resolved against the server's alias table);
                // after resolution a requested corrected value may be sent.
                ["opening_game_type_index"] = openingGameTypeIndex,
                // Course rounds and the match formats are stroke-scored; the
                // 10-shot challenge, every event drill, and XSKILLS challenges
                // are points/score-based.
                ["is_stroke_scored"] = IsStrokeScored(snap.GameType, snap.GameSubType),
                ["metadata"] = new Dictionary<string, object>
                {
                    ["is_practice"] = IsPractice(snap.GameType, snap.GameSubType),
                    ["is_driving_range"] = IsDrivingRange(snap.GameType, snap.GameSubType),
                    ["course_code"] = snap.CourseId,
                    // The source's own game type and sub-type tokens.
                    ["game_type_name"] = GameTypeToken(snap.GameType),
                    ["game_sub_type_name"] = GameSubTypeToken(snap.GameSubType),
                },
            };
            // Identity context diagnostics need (optional, dropped when absent).
            if (courseSlug is not null) body["course_slug"] = courseSlug;
            if (courseName is not null) body["course_name"] = courseName;
            if (sourceVersion is not null) body["source_version"] = sourceVersion;
            if (notRound)
                body["total_shots"] = TotalShots(snap);

            if (!notRound)
            {
                var holes = new List<Dictionary<string, object>>();
                foreach (var h in snap.Holes.OrderBy(x => x.Number))
                {
                    var hole = new Dictionary<string, object>
                    {
                        ["number"] = h.Number,
                        ["par"] = h.Par,
                    };
                    // X-Golf has no course-level pin_pos; the hole's cup
                    // vector is the pin the capture actually knew (omitted
                    // when unset, like course_slug).
                    if (h.Cup.X != 0f || h.Cup.Y != 0f || h.Cup.Z != 0f)
                        hole["pin_pos"] = new { x = h.Cup.X, y = h.Cup.Y, z = h.Cup.Z };
                    holes.Add(hole);
                }
                body["holes"] = holes;
            }

            var players = new List<Dictionary<string, object>>();
            // Stroke-scored course rounds carry per-hole result events (par,
            // holed-out strokes); other contexts carry only the shot stream.
            var scored = !notRound && IsStrokeScored(snap.GameType, snap.GameSubType);
            foreach (var p in snap.Players.OrderBy(x => x.Slot))
            {
                if (string.IsNullOrEmpty(p.Name)) continue;

                var player = new Dictionary<string, object>
                {
                    ["id"] = p.Slot,
                    ["name"] = p.Name,
                    ["tee"] = TeeToken(p.TeeBox),
                };
                if (guestForSlot is not null)
                    guestForSlot(p.Slot).WriteTo(player);
                if (scored)
                {
                    if (p.TotalStrokes > 0) player["total"] = p.TotalStrokes;
                    if (VsParThrough(p) is { } vsPar) player["vs_par"] = vsPar;
                    var scores = new List<Dictionary<string, object>>();
                    foreach (var h in p.Holes.OrderBy(x => x.HoleNumber))
                    {
                        var score = new Dictionary<string, object>
                        {
                            ["hole"] = h.HoleNumber,
                            ["strokes"] = h.Strokes,
                            ["completed"] = h.HoledOut,
                        };
                        if (h.Par is { } par) score["par"] = par;
                        if (h.HoledOut && h.ToPar is { } toPar) score["vs_par"] = toPar;
                        scores.Add(score);
                    }
                    if (scores.Count > 0) player["scores"] = scores;
                }
                if (!notRound)
                {
                    var holed = p.Holes.Count(h => h.HoledOut);
                    if (holed > 0) player["thru"] = holed;
                }
                players.Add(player);
            }
            body["players"] = players;
            return body;
        }

        /// <summary>
        /// The player's total vs par summed over their HOLED-OUT holes — null
        /// when no hole is holed out or when any holed-out hole has no known
        /// vs-par. Never a sum over incomplete holes' premature strokes.
        /// </summary>
        internal static int? VsParThrough(ZaltaRiaPlayerSnapshot p)
        {
            var total = 0;
            var through = 0;
            foreach (var h in p.Holes)
            {
                if (!h.HoledOut) continue;
                if (h.ToPar is not { } toPar) return null;
                total += toPar;
                through++;
            }
            return through > 0 ? total : null;
        }

        // The game_type sent on the wire: null while the web side composes
        // the label, otherwise the composed label.
        internal static string GameTypeWire(GameType type, GameSubType sub, bool webComposes) =>
            webComposes ? null : GameTypeLabel(type, sub);

        // Friendly game_type form "TRAINING (TRAINING_DRIVING_RANGE)"
        // (source token plus sub-type in parentheses).
        internal static string GameTypeLabel(GameType type, GameSubType sub) =>
            sub == GameSubType.STROKE
                ? GameTypeToken(type)
                : GameTypeToken(type) + " (" + GameSubTypeToken(sub) + ")";

        // Each enum maps to its named wire token explicitly rather than
        // through ToString(); an unknown value throws.
        internal static string GameTypeToken(GameType type) => type switch
        {
            GameType.ROUND => "ROUND",
            GameType.TRAINING => "TRAINING",
            GameType.MATCH => "MATCH",
            GameType.SKINS => "SKINS",
            GameType.EVENT => "EVENT",
            GameType.SCRAMBLE => "SCRAMBLE",
            GameType.XSKILLS => "XSKILLS",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type,
                "No wire token for this X-Golf game type."),
        };

        internal static string GameSubTypeToken(GameSubType sub) => sub switch
        {
            GameSubType.STROKE => "STROKE",
            GameSubType.PAR3GAME => "PAR3GAME",
            GameSubType.MATCH_BEST_BALL => "MATCH_BEST_BALL",
            GameSubType.MATCH_ALTERNATE_SHOT => "MATCH_ALTERNATE_SHOT",
            GameSubType.MATCH_SKINS => "MATCH_SKINS",
            GameSubType.EVENT_NEARPIN => "EVENT_NEARPIN",
            GameSubType.EVENT_LONGEST => "EVENT_LONGEST",
            GameSubType.EVENT_PUTTING => "EVENT_PUTTING",
            GameSubType.TRAINING_DRIVING_RANGE => "TRAINING_DRIVING_RANGE",
            GameSubType.TRAINING_COURSE => "TRAINING_COURSE",
            GameSubType.SCRAMBLE => "SCRAMBLE",
            GameSubType.XSKILLS => "XSKILLS",
            GameSubType.CLOSEST_TO_PIN_PAR3 => "CLOSEST_TO_PIN_PAR3",
            GameSubType.TEN_SHOT_CHALLENGE => "TEN_SHOT_CHALLENGE",
            _ => throw new ArgumentOutOfRangeException(nameof(sub), sub,
                "No wire token for this X-Golf game sub-type."),
        };

        // The "Normal"/"Forward" tee boxes go out as "Blue"/"White". Map
        // explicitly rather than letting the enum name leak onto the wire.
        internal static string TeeToken(TeeBox tee) => tee switch
        {
            TeeBox.Blue => "Blue",
            TeeBox.White => "White",
            TeeBox.Red => "Red",
            TeeBox.Yellow => "Yellow",
            TeeBox.Black => "Black",
            TeeBox.Orange => "Orange",
            _ => throw new ArgumentOutOfRangeException(nameof(tee), tee,
                "No wire token for this X-Golf tee box."),
        };

        // ---- vocabulary decisions -------------------------------------------

        internal static bool IsDrivingRange(GameType type, GameSubType sub) =>
            type == GameType.TRAINING && sub == GameSubType.TRAINING_DRIVING_RANGE;

        /// <summary>practice — training that is not the driving range.</summary>
        internal static bool IsPractice(GameType type, GameSubType sub) =>
            type == GameType.TRAINING && sub != GameSubType.TRAINING_DRIVING_RANGE;

        /// <summary>
        /// False for the driving range, XSKILLS challenges, every event drill
        /// (EVENT_PUTTING included), the XSKILLS sub-type and the 10-shot
        /// challenge; true for everything else.
        /// </summary>
        internal static bool IsStrokeScored(GameType type, GameSubType sub) =>
            !IsDrivingRange(type, sub) && type != GameType.XSKILLS &&
            sub is not (GameSubType.EVENT_NEARPIN or GameSubType.EVENT_LONGEST or GameSubType.EVENT_PUTTING or
                       GameSubType.XSKILLS or GameSubType.TEN_SHOT_CHALLENGE);
    }
}
