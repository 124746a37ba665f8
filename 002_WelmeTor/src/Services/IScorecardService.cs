/*
 * Supplies a WPF FrameworkElement for a scorecard, plus an IsAvailable flag.
 */
using System.Windows;
using System.Windows.Threading;

namespace WelmeTor.Services;

public interface IScorecardService
{
    FrameworkElement CreateScorecardView();
    bool IsAvailable { get; }
}
