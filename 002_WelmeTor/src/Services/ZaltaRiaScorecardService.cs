/*
 * Presents the round service's session as a scorecard: it counts as available only while that
 * session holds a snapshot, and each view request builds a new source, view model and control over
 * it.
 */
using System.Windows;
using WelmeTor.Controls;
using WelmeTor.Services.Scorecard;

namespace WelmeTor.Services;

public sealed class ZaltaRiaScorecardService : IScorecardService
{
    private readonly ZaltaRiaRoundService _roundService;

    public ZaltaRiaScorecardService(ZaltaRiaRoundService roundService)
    {
        _roundService = roundService;
    }

    public bool IsAvailable => _roundService.Session.Snapshot is not null;

    public FrameworkElement CreateScorecardView()
    {
        var source = new ZaltaRiaScorecardSource(_roundService.Session);
        var vm = new ScorecardViewModel(source, null);
        var control = new ScorecardControl { DataContext = vm };
        return control;
    }
}
