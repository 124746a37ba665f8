using System.Windows;
using GspTools.Host;
using WelmeTor.Controls;
using WelmeTor.Services.Scorecard;
using WelmeTor.Services.Sharing.Api;

namespace WelmeTor.Services;

/// <summary>
/// Production scorecard driver over the GSP host's
/// <see cref="GspTools.Host.IRoundSession"/>. Callers gate on
/// <see cref="IsAvailable"/> so the Scorecard menu entry only appears when a
/// session is running.
/// </summary>
public sealed class GspScorecardService : IScorecardService
{
    private readonly GspRoundService _roundService;
    private readonly IHandicapStrokesProvider? _strokes;

    public GspScorecardService(GspRoundService roundService,
        IHandicapStrokesProvider? strokes = null)
    {
        _roundService = roundService;
        _strokes = strokes;
    }

    public bool IsAvailable => _roundService.Session?.IsRunning == true;

    public FrameworkElement? CreateScorecardView()
    {
        var session = _roundService.Session;
        if (session == null) return null;

        var vm = new ScorecardViewModel(new GspScorecardSource(session),
            _strokes ?? RoundHandicapStrokesService.Instance);
        return new ScorecardControl { DataContext = vm };
    }
}
