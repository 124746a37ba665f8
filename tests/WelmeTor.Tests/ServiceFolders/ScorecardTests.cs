/*
 * Tests how the scorecard sources turn game snapshots into one card shape. The GspScorecardSource
 * test pads to 18 hole slots, merging pars, stroke indexes, mulligans and last-shot text. The
 * ZaltaRia test sorts and filters players and scores against par only once a hole is complete. A
 * final test checks the league heading format.
 */
using GspTools.Core.Models.Round;
using RenriVex.Core.Models;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Services;
using WelmeTor.Models;
using WelmeTor.Services.Scorecard;

namespace WelmeTor.Tests.ServiceFolders;

public class ScorecardTests
{
    [Fact]
    public void Gspro_snapshot_seats_on_eighteen_slots_with_mulligans_and_last_shot_text()
    {
        var snap = new RoundSnapshot
        {
            CourseName = "Links", Status = "in_progress", CurrentHole = 1,
            Pars = new Dictionary<int, int> { [0] = 4, [1] = 3 },
            Holes = [new HoleSnapshot { Index = 1, Par = 3, StrokeIndex = 17 }],
            Mulligans = new Dictionary<string, IReadOnlyDictionary<int, int>> { ["Ann"] = new Dictionary<int, int> { [0] = 2 } },
            Players =
            [
                new PlayerSnapshot { Index = 0, Name = "Ann", IsActive = true, DistanceToPin = 142, SurfaceLabel = "Fairway",
                    HoleScores = [new HoleScoreEntry { Hole = 0, Strokes = 5, Par = 4, VsPar = 1, Completed = true }] },
                new PlayerSnapshot { Index = 1, Name = "Bo" },
            ],
        };

        var card = GspScorecardSource.Build(snap, new Dictionary<string, string> { ["Ann"] = "250yd carry 231" });

        // The card is padded to 18 slots. Pars come from the zero-based Pars map (slot 0 gives 4),
        // the stroke index only from Holes (Index 1 gives 17), and slots with no data get par 0.
        Assert.Equal(18, card.Holes.Count);
        Assert.Equal((4, 0), (card.Holes[0].Par, card.Holes[0].StrokeIndex));
        Assert.Equal((3, 17), (card.Holes[1].Par, card.Holes[1].StrokeIndex));
        Assert.Equal(0, card.Holes[17].Par);
        var ann = card.Players[0];
        Assert.Equal(new ScorecardHoleScore(0, 5, 4, 1, true), ann.HoleScores[0]);
        // Mulligans are looked up by player name and hole index. The second player has no entry,
        // so they get an empty map and no last-shot text.
        Assert.Equal(2, ann.Mulligans[0]);
        Assert.Equal(("250yd carry 231", 142d, true), (ann.State.LastShotText, ann.State.DistanceToPinYards, ann.State.IsActive));
        Assert.Null(card.Players[1].State.LastShotText);
        Assert.Empty(card.Players[1].Mulligans);
        // This source leaves Settings null.
        Assert.Null(card.Settings);
    }

    /// <summary>A two-hole ZaltaRia round: Cy holed out hole 1 in 3 (par 4) and is on hole 2, Ann took 6 on hole 1, slot 3 has no name.</summary>
    internal static ZaltaRiaRoundSnapshot ZaltaRiaRound(GameType type = GameType.ROUND, GameSubType sub = GameSubType.STROKE)
    {
        ZaltaRiaPlayerSnapshot Player(int slot, string id, string name, params HoleResult[] holes) => new()
        {
            Slot = slot, Id = id, Name = name, ScorecardId = "sc" + slot, TeeBox = TeeBox.White,
            Handedness = Handedness.Right, TeeHeightMm = 0, IsAuthenticated = false, Holes = holes,
        };
        // Players are listed out of slot order, and slot 3 has an empty name.
        return new ZaltaRiaRoundSnapshot
        {
            SessionId = "S", CourseId = 7, GameType = type, GameSubType = sub,
            PlayableHoles = [1, 2], Shots = [], CurrentHole = 2, CurrentPlayerId = "p2", ReadAtUtc = DateTimeOffset.UtcNow,
            Holes = [new ZaltaRiaHoleSnapshot(1, 4, true, false, new Vector3(1, 0, 2)), new ZaltaRiaHoleSnapshot(2, 5, false, false, default)],
            Players =
            [
                Player(2, "p2", "Cy", new HoleResult(1, 4, 3, true, []), new HoleResult(2, 5, 2, false, [])),
                Player(1, "p1", "Ann", new HoleResult(1, 4, 6, true, [])),
                Player(3, "p3", ""),
            ],
        };
    }

    [Fact]
    public void ZaltaRia_snapshot_skips_unnamed_players_and_scores_to_par_only_once_holed_out()
    {
        var snap = ZaltaRiaRound();
        // Players come out in slot order, and the unnamed slot is skipped. Holes beyond the two
        // playable ones get par 0.
        var card = ZaltaRiaScorecardSource.Build(snap, "Old Course");

        Assert.Equal(("Old Course", 2, false), (card.CourseName, card.CurrentHole, card.IsDrivingRange));
        Assert.Equal([4, 5, 0], card.Holes.Take(3).Select(h => h.Par));
        Assert.Equal(["Ann", "Cy"], card.Players.Select(p => p.Name));
        var cy = card.Players[1];
        // The slot-2 player's 3 on par 4 gives -1. Hole 2 is not complete, so it has no VsPar
        // despite 2 strokes taken. That player is active because CurrentPlayerId is p2.
        Assert.Equal([(int?)-1, null], cy.HoleScores.Select(h => h.VsPar));
        Assert.Equal((true, false, 2), (cy.State.IsActive, cy.State.CurrentHoleComplete, cy.State.CurrentHoleStrokes));
        Assert.False(card.Players[0].State.IsActive);
    }

    [Fact]
    public void League_heading_names_the_event_then_the_format_once()
    {
        // The event name already contains "Stroke Play", yet the format name is still appended
        // after a middle dot.
        var league = new StrokeLeague("Spring Stroke Play Series", "Stroke Play", "stroke", "Individual Stroke Play", null!);
        Assert.Equal("Spring Stroke Play Series · Individual Stroke Play", WelmeTor.Services.StrokeFormat.LeagueHeading(league));
    }
}
