/*
 * Turns scorecard cards pushed by a source into observable rows for a WPF view: par, index and
 * distance header rows, per-player score, mulligan and stats rows, handicap stroke rows, and a
 * live status panel. Source and provider events arrive off the UI thread, and each handler
 * marshals onto the application dispatcher before touching state. The last non-null card is cached
 * so display toggles and stroke-provider changes can rebuild at once. Hole-completion events are
 * kept per player and hole and fill cells the card still shows as unfinished while live scoring is
 * on; a round-start event drops them. Every rebuild ends by bumping ScorecardVersion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using WelmeTor.Models;
using WelmeTor.Services.Scorecard;

namespace WelmeTor.Services;

public sealed class ScorecardViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Keyed by player name and zero-based hole index, matching the cell loop in UpdateScorecard.
    /// Written by OnHoleCompleted, emptied by OnRoundStarted, and read only for holes the card has
    /// not yet marked completed.
    /// </summary>
    private readonly Dictionary<(string Player, int HoleIndex), (int Score, int Par, int VsPar, string Result)> _eventCompletions = new();
    /// <summary>
    /// A null card leaves this unchanged, so Refresh after a round ends rebuilds from the last card
    /// received.
    /// </summary>
    private ScorecardCard? _latestCard;
    private string _statusText = "Connected";
    private string _courseText = "";
    private ScorecardSettings? _roundSettings;
    private bool _showMulligans = false;
    private string _strokesHeading = "";
    private string _strokesNotice = "";
    private string _strokesFootnotes = "";
    private bool _liveScoring = true;
    private bool _zoomScorecard = true;
    private bool _darkTheme = true;
    /// <summary>
    /// Incremented after each rebuild and when the round completes.
    /// </summary>
    private int _scorecardVersion = 0;

    public ObservableCollection<ScorecardRowVm> ScorecardRows { get; } = new();
    public ObservableCollection<StatsRowVm> StatsRows { get; } = new();
    public ObservableCollection<StatusRowVm> StatusRows { get; } = new();
    public ObservableCollection<StrokeRowVm> StrokeRows { get; } = new();

    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
    public string CourseText { get => _courseText; set => SetField(ref _courseText, value); }
    public ScorecardSettings? RoundSettings { get => _roundSettings; set => SetField(ref _roundSettings, value); }
    public bool ShowMulligans
    {
        get => _showMulligans;
        // SetField returns true only on a real change, so setting the same value again does not
        // rebuild the rows.
        set { if (SetField(ref _showMulligans, value)) Refresh(); }
    }

    public bool LiveScoring
    {
        get => _liveScoring;
        set { if (SetField(ref _liveScoring, value)) Refresh(); }
    }

    /// <summary>
    /// These only raise PropertyChanged; unlike the two toggles above, they never trigger a
    /// rebuild.
    /// </summary>
    public bool ZoomScorecard { get => _zoomScorecard; set => SetField(ref _zoomScorecard, value); }
    public bool DarkTheme { get => _darkTheme; set => SetField(ref _darkTheme, value); }
    public int ScorecardVersion { get => _scorecardVersion; set => SetField(ref _scorecardVersion, value); }

    /// <summary>Heading over the strokes section, e.g. "League Strokes — Wednesday Extra".</summary>
    public string StrokesHeading { get => _strokesHeading; private set => SetField(ref _strokesHeading, value); }

    /// <summary>Shown instead of the columns when there is nothing to render.</summary>
    public string StrokesNotice { get => _strokesNotice; private set => SetField(ref _strokesNotice, value); }

    /// <summary>Per-player caveats (no index, needs verification) under the columns.</summary>
    public string StrokesFootnotes { get => _strokesFootnotes; private set => SetField(ref _strokesFootnotes, value); }

    /// <summary>
    /// All handlers are attached before Start, so nothing the source raises once started goes
    /// unhandled. With no strokes provider, the stroke columns fall back to the empty set.
    /// </summary>
    public ScorecardViewModel(IScorecardSource source, IHandicapStrokesProvider? strokes = null)
    {
        _source = source;
        _strokes = strokes;
        _source.CardChanged += OnCardChanged;
        _source.HoleCompleted += OnHoleCompleted;
        _source.RoundStarted += OnRoundStarted;
        if (_strokes != null) _strokes.Changed += OnStrokesChanged;
        _source.Start();
    }

    private readonly IScorecardSource _source;
    private readonly IHandicapStrokesProvider? _strokes;

    private void OnStrokesChanged(object? sender, EventArgs e)
    {
        // The provider calls this from its own thread; the view model's
        // observable collections belong to the UI dispatcher.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(Refresh);
    }

    // Read the current value rather than caching it: the view model is built
    // once for the whole app, not per round.
    private static bool StrokesEnabled => AppConfigurationService.GetSettings().HandicapStrokes.ScorecardEnabled;

    /// <summary>
    /// A null card means the round is over: only the status text and status panel change, and the
    /// score rows stay as last built.
    /// </summary>
    private void OnCardChanged(ScorecardCard? card)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            if (card != null)
            {
                _latestCard = card;
                ApplyCard(card);
            }
            else
            {
                StatusText = "Round complete";
                StatusRows.Clear();
                ScorecardVersion++;
            }
        });
    }

    /// <summary>
    /// The event's hole number is one-based; subtracting one lines it up with the zero-based cell
    /// index used when rebuilding.
    /// </summary>
    private void OnHoleCompleted(ScorecardHoleCompletion done)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            _eventCompletions[(done.Player, done.Hole - 1)] =
                (done.Score, done.Par, done.VsPar, done.Result));
    }

    private void OnRoundStarted()
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(_eventCompletions.Clear);
    }

    /// <summary>
    /// Example: GameType "Stroke", CurrentHole 5, Status "in_progress" gives "Stroke | Hole 5 | in
    /// progress"; a driving range card with no ShotCount gives "Driving Range | 0 shots".
    /// </summary>
    private void ApplyCard(ScorecardCard card)
    {
        CourseText = card.CourseName;
        RoundSettings = card.Settings;

        if (card.IsDrivingRange)
            StatusText = $"Driving Range | {card.ShotCount ?? 0} shots";
        else if (card.IsPractice)
            StatusText = $"Practice | {card.ShotCount ?? 0} shots";
        else
            StatusText = $"{card.GameType} | Hole {card.CurrentHole} | {card.Status.Replace("_", " ")}";

        UpdateScorecard(card);
    }

    /// <summary>
    /// Scorecard, stats and stroke rows are cleared and rebuilt from scratch, while StatusRows is
    /// updated in place further down so existing rows keep their identity and last-shot text.
    /// </summary>
    private void UpdateScorecard(ScorecardCard card)
    {
        ScorecardRows.Clear();
        StatsRows.Clear();
        StrokeRows.Clear();

        // With the gate off the stroke columns stay empty.
        var strokes = StrokesEnabled ? _strokes?.Current ?? RoundHandicapStrokes.Empty : RoundHandicapStrokes.Empty;
        var footnotes = new List<string>();

        // Hole indexes must be unique; ToDictionary throws on a duplicate key.
        var holeMap = card.Holes.ToDictionary(h => h.Index);
        {
            var parCells = new List<ScorecardCell>();
            int outPar = 0, inPar = 0;
            // The card always has 18 columns, indexes 0 to 17; the first nine sum into Out and the
            // rest into In. Missing holes show "-" and add nothing, so a nine-hole card with a
            // front par of 36 shows Out "36", In "" and Tot "36".
            for (int i = 0; i < 18; i++)
            {
                int par = holeMap.TryGetValue(i, out var hole) ? hole.Par : 0;
                parCells.Add(new ScorecardCell { Display = par > 0 ? par.ToString() : "-" });
                if (i < 9) outPar += par; else inPar += par;
            }
            ScorecardRows.Add(new ScorecardRowVm
            {
                Name = "Par", Cells = parCells, IsHeader = true,
                Out = outPar > 0 ? outPar.ToString() : "",
                In = inPar > 0 ? inPar.ToString() : "",
                Tot = (outPar + inPar) > 0 ? (outPar + inPar).ToString() : "",
            });
        }

        // Stroke Index row — only if we have the course handicap data.
        if (card.Holes.Any(h => h.StrokeIndex > 0))
        {
            var siCells = new List<ScorecardCell>();
            for (int i = 0; i < 18; i++)
                siCells.Add(new ScorecardCell
                {
                    Display = holeMap.TryGetValue(i, out var h) && h.StrokeIndex > 0 ? h.StrokeIndex.ToString() : "-",
                });
            ScorecardRows.Add(new ScorecardRowVm { Name = "Index", Cells = siCells, IsHeader = true });
        }

        // Yardage row — only when at least one hole carries a distance.
        if (card.Holes.Any(h => h.DistanceYards is > 0))
        {
            var ydCells = new List<ScorecardCell>();
            double outYd = 0, inYd = 0;
            for (int i = 0; i < 18; i++)
            {
                if (holeMap.TryGetValue(i, out var h) && h.DistanceYards is > 0)
                {
                    // Each hole is rounded before it is summed, so the totals match the displayed
                    // cells: 401.6 and 350.6 give 402 + 351 = 753, where the raw sum would show
                    // 752.
                    var yards = (int)Math.Round(h.DistanceYards!.Value);
                    ydCells.Add(new ScorecardCell { Display = yards.ToString() });
                    if (i < 9) outYd += yards; else inYd += yards;
                }
                else
                {
                    ydCells.Add(new ScorecardCell { Display = "-" });
                }
            }
            var totYd = outYd + inYd;
            ScorecardRows.Add(new ScorecardRowVm
            {
                Name = "Distance", Cells = ydCells, IsHeader = true,
                Out = outYd > 0 ? ((int)outYd).ToString() : "",
                In = inYd > 0 ? ((int)inYd).ToString() : "",
                Tot = totYd > 0 ? ((int)totYd).ToString() : "",
            });
        }

        // Per-player score rows with vs-par totals.
        foreach (var player in card.Players)
        {
            var cells = new List<ScorecardCell>();
            // Player scores use one-based hole numbers and are shifted to zero-based here; a
            // repeated hole number makes ToDictionary throw.
            var holeScoreMap = player.HoleScores.ToDictionary(h => h.Hole - 1);
            // Slot is null when the provider has nothing for this player, which leaves stroke
            // adjustments empty and adds no stroke row.
            var slot = strokes.ForSlot(player.Slot);
            var figures = slot is { CanRenderFigures: true };
            // Team-shaped allocations still get a summary in the stroke row but no per-hole
            // adjustments on the cells.
            var figuresPerHole = figures && !slot!.IsTeamShape;
            int totalStrokes = 0, totalPar = 0, outStrokes = 0, inStrokes = 0;

            for (int i = 0; i < 18; i++)
            {
                // StrokesByHole is keyed by one-based hole number, hence i + 1.
                var adjust = figuresPerHole && slot!.StrokesByHole.TryGetValue(i + 1, out var hs) ? hs : (int?)null;
                if (!holeScoreMap.TryGetValue(i, out var hs2))
                {
                    cells.Add(new ScorecardCell { Display = "-", StrokeAdjust = adjust });
                    continue;
                }
                // With live scoring on, a hole the card still shows unfinished but for which a
                // completion event arrived is drawn from the event and counted into the totals;
                // the continue skips the completed-only totals below so it is not counted twice.
                if (LiveScoring && !hs2.Completed)
                {
                    if (_eventCompletions.TryGetValue((player.Name, i), out var evt))
                    {
                        cells.Add(new ScorecardCell { Display = evt.Score.ToString(), VsPar = evt.VsPar, Completed = true, StrokeAdjust = adjust });
                        totalStrokes += evt.Score;
                        totalPar += evt.Par;
                        if (i < 9) outStrokes += evt.Score; else inStrokes += evt.Score;
                        continue;
                    }
                    // Unfinished holes get a trailing "*", so 3 strokes in progress show as "3*".
                    cells.Add(new ScorecardCell { Display = hs2.Strokes + (hs2.Completed ? "" : "*"), VsPar = hs2.VsPar, Completed = hs2.Completed, StrokeAdjust = adjust });
                }
                else
                {
                    cells.Add(new ScorecardCell { Display = hs2.Strokes + (hs2.Completed ? "" : "*"), VsPar = hs2.VsPar, Completed = hs2.Completed, StrokeAdjust = adjust });
                }
                // Only completed holes feed the totals; strokes on an unfinished hole are
                // displayed but not counted.
                if (hs2.Completed) { totalStrokes += hs2.Strokes; totalPar += hs2.Par; if (i < 9) outStrokes += hs2.Strokes; else inStrokes += hs2.Strokes; }
            }

            // No par collected means no completed holes, shown as "-". Otherwise 40 strokes
            // against par 36 show "+4", 34 show "-2", and equal totals show "E".
            var vsPar = totalPar > 0 ? totalStrokes - totalPar : (int?)null;
            var vsParStr = vsPar switch
            {
                null => "-",
                0    => "E",
                > 0  => $"+{vsPar}",
                _    => vsPar.ToString()!,
            };

            ScorecardRows.Add(new ScorecardRowVm
            {
                Name = player.Name, Cells = cells,
                Out = outStrokes > 0 ? outStrokes.ToString() : "",
                In = inStrokes > 0 ? inStrokes.ToString() : "",
                Tot = totalStrokes > 0 ? totalStrokes.ToString() : "",
                VsParStr = vsParStr, VsPar = vsPar,
                Slot = player.Slot,
            });

            // Without renderable figures the strokes column shows "—"; Full18 appears only when
            // the full allocation differs from what is actually received.
            if (slot != null)
            {
                StrokeRows.Add(new StrokeRowVm
                {
                    Name = player.Name,
                    Index = slot.HandicapIndexDisplay ?? "—",
                    Tee = slot.Tee ?? "—",
                    Allowance = StrokeFormat.Allowance(slot.Allowance),
                    Strokes = figures ? StrokeFormat.Compact(slot.Received, slot.IsTeamShape) : "—",
                    Full18 = figures && slot.Strokes != slot.Received ? StrokeFormat.Compact(slot.Strokes) : "",
                });
                // MissingNote may return null for a reason, in which case no footnote is added.
                foreach (var reason in slot.Missing)
                    if (StrokeFormat.MissingNote(player.Name, reason) is { } note)
                        footnotes.Add(note);
            }

            // Mulligan row — shows which holes have mulligans, only when enabled.
            if (ShowMulligans && player.Mulligans.Count > 0)
            {
                var mCells = new List<ScorecardCell>();
                for (int i = 0; i < 18; i++)
                {
                    var m = player.Mulligans.TryGetValue(i, out var v) ? v : 0;
                    mCells.Add(new ScorecardCell { Display = m > 0 ? $"{m}M" : "", IsMulligan = m > 0 });
                }
                ScorecardRows.Add(new ScorecardRowVm { Name = $"  {player.Name} mulls", Cells = mCells, IsMulliganRow = true });
            }

            // Stats row
            if (player.Stats is { } s)
            {
                StatsRows.Add(new StatsRowVm
                {
                    Name = player.Name,
                    Hio = s.HolesInOne, Alb = s.Albatrosses, Eag = s.Eagles,
                    Bir = s.Birdies, Bog = s.Bogeys, Dbog = s.DoubleBogeys, Putts = s.TotalPutts,
                    Fw = s.FairwayAttempts > 0 ? $"{s.FairwaysHit}/{s.FairwayAttempts}" : "-",
                    Gir = s.Gir.ToString(),
                });
            }
        }

        // A null league label leaves the plain heading.
        var leagueLabel = StrokeFormat.LeagueHeading(strokes.League);
        StrokesHeading = leagueLabel is null ? "League Strokes" : $"League Strokes — {leagueLabel}";
        // The notice shows only when no player produced a stroke row, so it never appears
        // alongside the columns.
        StrokesNotice = StrokeRows.Count == 0 ? (strokes.Notice ?? "") : "";
        StrokesFootnotes = string.Join("  ", footnotes);

        // Game status panel
        if (card.Status == "in_progress")
        {
            // Status rows are matched by player name; two rows with the same name would make
            // ToDictionary throw.
            var existing = StatusRows.ToDictionary(r => r.Name);
            var activePlayers = new HashSet<string>(card.Players.Select(p => p.Name));
            // Walking backwards keeps the indexes of rows not yet visited stable as rows are
            // removed.
            for (int i = StatusRows.Count - 1; i >= 0; i--)
                if (!activePlayers.Contains(StatusRows[i].Name)) StatusRows.RemoveAt(i);
            foreach (var player in card.Players)
            {
                var st = player.State;
                // A holed-out player wins over being active; among active players a shot in the
                // air wins over "Up next".
                var state = st.CurrentHoleComplete ? "Holed out"
                          : st.IsActive ? (st.ShotInProgress ? "Ball in flight" : "Up next")
                          : "Waiting";
                var yards = st.DistanceToPinYards;
                // Yards from 100 out, feet inside that.
                var toPin = "";
                // Distance is hidden once the hole is complete or when it is zero; 150.4 yards
                // shows "150yd", while 45 yards becomes "135ft".
                if (yards > 0 && !st.CurrentHoleComplete)
                    toPin = yards >= 100 ? $"{yards:F0}yd" : $"{yards * 3:F0}ft";
                // Blank before the first stroke rather than showing 0.
                var stroke = st.CurrentHoleStrokes > 0 && !st.CurrentHoleComplete
                    ? st.CurrentHoleStrokes.ToString()
                    : "";
                if (existing.TryGetValue(player.Name, out var row))
                {
                    row.State = state;
                    row.Surface = st.SurfaceLabel;
                    row.ToPin = toPin;
                    row.Stroke = stroke;
                    // A null last-shot text keeps the previous one rather than blanking it between
                    // shots.
                    if (st.LastShotText is not null) row.LastShot = st.LastShotText;
                }
                else
                {
                    StatusRows.Add(new StatusRowVm { Name = player.Name, State = state, Surface = st.SurfaceLabel, ToPin = toPin, Stroke = stroke, LastShot = st.LastShotText ?? "" });
                }
            }
        }
        else
        {
            // Any status other than in_progress empties the panel.
            StatusRows.Clear();
        }

        // Bumped once per rebuild, after every collection and text property has been updated.
        ScorecardVersion++;
    }

    /// <summary>
    /// Reapplies the current card — for the display toggles and for the
    /// provider, so a change shows at once rather than waiting for the next card.
    /// </summary>
    private void Refresh()
    {
        // Does nothing until a first non-null card has arrived.
        if (_latestCard != null) UpdateScorecard(_latestCard);
    }

    /// <summary>
    /// Handlers are removed before the source is disposed, so events raised while it shuts down no
    /// longer reach the view model.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _source.CardChanged -= OnCardChanged;
        _source.HoleCompleted -= OnHoleCompleted;
        _source.RoundStarted -= OnRoundStarted;
        if (_strokes != null) _strokes.Changed -= OnStrokesChanged;
        await _source.DisposeAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value is equal under the default comparer; the
    /// toggles use that result to rebuild only on real changes.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
