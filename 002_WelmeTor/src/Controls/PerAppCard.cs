/*
 * Staff card that edits a single PerAppValues record. It starts from PerAppRules.PresetOf the
 * current mode, and every control replaces the record with a "with" copy through Set, which
 * redraws every control and raises Changed. Mode and Summary are worked out from the values on
 * each read through PerAppRules, so the card never stores a mode of its own. Facts about screens
 * and windows come from the offer's PerApp callback. When the offer has none, they come from facts
 * with no screens. The holder is used only to word the line shown for a closed app.
 */
using System.Windows;
using System.Windows.Controls;
using SelraVik.Host;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// The per-app card of the staff app-mode choice: each program on its own — runs or closed, on which
/// screen and how its window stands. What the values mean as a mode is read from
/// <see cref="PerAppRules"/>.
/// </summary>
public sealed class PerAppCard : StackPanel
{
    private readonly StaffModeOffer _offer;
    private readonly PerAppHolder _holder;
    private readonly PerAppFacts _facts;
    private PerAppValues _values;

    private readonly OutcomeRow _gspro = new() { Title = "GSPro" };
    private readonly StackPanel _gsproDetails = new();
    private readonly TwoWayChoice _gsproWindow = new() { FirstLabel = "Full screen", SecondLabel = "Windowed", Uniform = true };
    private readonly ChipGroup _gsproScreen = new() { Size = ChipSize.Small };
    private readonly CheckBox _gsproFront = new() { Content = PerAppRules.GsproFrontLabel };
    private readonly OutcomeRow _jallelia = new() { Title = "Jallelia" };
    private readonly StackPanel _jalleliaDetails = new();
    private readonly ChipGroup _jalleliaApp = new() { Size = ChipSize.Small };
    private readonly ChipGroup _launcherScreen = new() { Size = ChipSize.Small };
    private readonly ChipGroup _launcherWindow = new() { Size = ChipSize.Small };
    private readonly CheckBox _launcherKeep = new() { Content = PerAppRules.LauncherKeepLabel };
    private readonly StackPanel _viewDetails = new();
    private readonly ChipGroup _viewScreen = new() { Size = ChipSize.Small };

    public PerAppCard(AppMode current, StaffModeOffer offer, PerAppHolder holder)
    {
        _offer = offer;
        _holder = holder;
        // Without a PerApp source, the facts list no screens, take each mode's windows or a new
        // AppModeWindows, and return null for the last lookup.
        _facts = offer.PerApp?.Invoke()
            ?? new PerAppFacts(Array.Empty<AppScreenChoice>(), m => m.Windows ?? new AppModeWindows(), _ => null);
        _values = PerAppRules.PresetOf(current, _facts);

        // One screen list feeds all three screen pickers: each shows the label and stores the
        // token in the values.
        var screens = _facts.Screens.Select(s => (s.Label, s.Token)).ToList();
        foreach (var group in new[] { _gsproScreen, _launcherScreen, _viewScreen }) group.SetItems(screens);
        _launcherWindow.SetItems(PerAppRules.LauncherStates.Select(s => (s, s)));
        // The app choices are the distinct launcher apps among the listed modes, labelled by their
        // run name or enum name. The token is the enum's integer as text, which is parsed back
        // into a JalleliaLauncherApp when an app is chosen.
        _jalleliaApp.SetItems(offer.Listed
            .Where(m => m.Jallelia is not null)
            .Select(m => m.Jallelia!.Value)
            .Distinct()
            .Select(app => (JalleliaLauncherApps.RunName(app) ?? app.ToString(), ((int)app).ToString())));

        // Each handler copies the current values with one field changed; Set is the only place the
        // values are replaced.
        _gspro.Chosen += runs => Set(_values with { GsproRunning = runs });
        // The first side is "Full screen", so choosing it stores GsproWindowed as false.
        _gsproWindow.Chosen += full => Set(_values with { GsproWindowed = !full });
        _gsproScreen.Chosen += token => Set(_values with { GsproScreen = token });
        _gsproFront.Click += (_, _) => Set(_values with { GsproFront = _gsproFront.IsChecked == true });
        _jallelia.Chosen += runs => Set(_values with { JalleliaRunning = runs });
        _jalleliaApp.Chosen += token => Set(_values with { Jallelia = (JalleliaLauncherApp)int.Parse(token) });
        _launcherScreen.Chosen += token => Set(_values with { LauncherScreen = token });
        _launcherWindow.Chosen += token => Set(_values with { LauncherWindow = token });
        _launcherKeep.Click += (_, _) => Set(_values with { LauncherKeep = _launcherKeep.IsChecked == true });
        _viewScreen.Chosen += token => Set(_values with { ViewScreen = token });

        _gsproDetails.Children.Add(Section(PerAppRules.GsproWindowHead));
        _gsproDetails.Children.Add(_gsproWindow);
        // The screen pickers are added only when at least one screen is known; otherwise their
        // rows are left out entirely.
        if (screens.Count > 0) _gsproDetails.Children.Add(_gsproScreen);
        _gsproDetails.Children.Add(_gsproFront);
        _jalleliaDetails.Children.Add(Section(PerAppRules.AppLabel.ToUpperInvariant()));
        _jalleliaDetails.Children.Add(_jalleliaApp);
        _jalleliaDetails.Children.Add(Section(PerAppRules.LauncherWindowHead));
        _jalleliaDetails.Children.Add(_launcherWindow);
        if (screens.Count > 0) _jalleliaDetails.Children.Add(_launcherScreen);
        _jalleliaDetails.Children.Add(_launcherKeep);
        _viewDetails.Children.Add(Section(PerAppRules.ViewWindowHead));
        _viewDetails.Children.Add(_viewScreen);

        Children.Add(_gspro);
        Children.Add(_gsproDetails);
        Children.Add(_jallelia);
        Children.Add(_jalleliaDetails);
        Children.Add(_viewDetails);
        // Rendering once here makes the controls show the preset before any tap.
        Render();
    }

    public event Action? Changed;

    /// <summary>The mode the card's values mean; null when they leave every app alone.</summary>
    public AppMode? Mode => PerAppRules.Build(_values, _offer.Listed, _facts);

    public string Summary => PerAppRules.Summary(_values, _facts.Screens);

    /// <summary>Puts the card in the state a review asks for, as taps would.</summary>
    public void SetForPreview(Func<PerAppValues, PerAppValues> change) => Set(change(_values));

    private void Set(PerAppValues values)
    {
        _values = values;
        Render();
        Changed?.Invoke();
    }

    private void Render()
    {
        // GsproRunning can be null, and only true counts as running. Null and false both show the
        // closed line, and the last argument tells ClosedLine whether closing was chosen
        // explicitly.
        var gsproRuns = _values.GsproRunning == true;
        _gspro.Render(gsproRuns ? "" : PerAppRules.ClosedLine(AppWindowRules.Gspro, _holder, _values.GsproRunning == false),
            "Runs", "Closed", gsproRuns);
        _gsproDetails.Visibility = gsproRuns ? Visibility.Visible : Visibility.Collapsed;
        // "Full screen" is checked unless GsproWindowed is true, so a null value shows as full
        // screen.
        _gsproWindow.Render(_values.GsproWindowed != true);
        _gsproScreen.Render(_values.GsproScreen);
        _gsproFront.IsChecked = _values.GsproFront;

        // The Jallelia row is hidden when the values have no Jallelia at all, and its details show
        // only when the app is both present and running.
        var jalleliaRuns = _values.HasJallelia && _values.JalleliaRunning;
        _jallelia.Visibility = _values.HasJallelia ? Visibility.Visible : Visibility.Collapsed;
        _jallelia.Render(jalleliaRuns ? "" : PerAppRules.ClosedLine(AppWindowRules.Jallelia, _holder, true),
            "Runs", "Closed", jalleliaRuns);
        _jalleliaDetails.Visibility = jalleliaRuns ? Visibility.Visible : Visibility.Collapsed;
        // Selects the chip by the same integer-as-text token that the app picker was filled with.
        _jalleliaApp.Render(((int)_values.Jallelia).ToString());
        _launcherWindow.Render(_values.LauncherWindow);
        _launcherScreen.Render(_values.LauncherScreen);
        _launcherKeep.IsChecked = _values.LauncherKeep;
        // The view's screen section needs both RunsView and at least one known screen.
        _viewDetails.Visibility = _values.RunsView && _facts.Screens.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _viewScreen.Render(_values.ViewScreen);
    }

    private static TextBlock Section(string text)
    {
        var label = new TextBlock { Text = text };
        label.SetResourceReference(StyleProperty, "TouchSectionLabel");
        return label;
    }
}
