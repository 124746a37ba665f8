using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// The chip row the restart dialog offers so a visitor chooses how much
/// to restart - and the scope it opens on - in the one place a restart
/// is decided.
public sealed class RestartChoice : ChipGroup
{
    private readonly Func<AppRestartScope, AppRestartOffer> _offer;

    public RestartChoice(
        Func<AppRestartScope, AppRestartOffer> offer,
        AppRestartScope opensOn)
    {
        _offer = offer;
        Balanced = true;
        HorizontalAlignment = HorizontalAlignment.Center;
        if (!AppRestartRules.Asks(offer(AppRestartScope.All).Plan))
        {
            // When no restart can be asked for, the chip row collapses
            // rather than offering a restart that would fail.
            Scope = AppRestartScope.Nothing;
            Visibility = Visibility.Collapsed;
            return;
        }
        Scope = opensOn;
        SetItems(AppRestartRules.Scopes.Select(
            scope => (AppRestartRules.ScopeLabel(scope),
                AppRestartRules.ScopeToken(scope))));
        Render(AppRestartRules.ScopeToken(Scope), false);
        Chosen += token =>
        {
            Scope = AppRestartRules.Scopes.First(scope =>
                AppRestartRules.ScopeToken(scope) == token);
            Render(token, false);
            Changed?.Invoke();
        };
    }

    /// The restart scope the pick chose.
    public AppRestartScope Scope { get; private set; }

    /// The full offer behind the pick - plan and presentation both.
    public AppRestartOffer Offer => _offer(Scope);

    public event Action? Changed;

    /// The preview's hook: shows a chosen restart scope without a
    /// visitor's press.
    public void ChooseForPreview(AppRestartScope scope)
    {
        if (Visibility != Visibility.Visible)
        {
            return;
        }
        Scope = scope;
        Render(AppRestartRules.ScopeToken(scope), false);
        Changed?.Invoke();
    }
}
