/*
 * Builds a borderless topmost popup of tile buttons for one practice chip, filled by chip kind:
 * the round's players plus an optional check-in entry, "Any" plus each club category, or the clubs
 * of the current category (every club when none is set). Each tile's click marks the window
 * picked, starts the fade-out close and then runs its pick action. The window opens at the work
 * area's corner and, once loaded and sized, moves under the chip, or above it when it would run
 * past the bottom. Losing focus closes it unless a selection is required and none is made yet;
 * Escape always closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;
using Drawing = System.Drawing;

namespace WelmeTor.Windows;

/// <summary>
/// The picker under a practice chip: the round's players, the club categories, or the clubs (of
/// the chosen category when there is one). A pick goes to the selection service and closes it.
/// </summary>
public sealed class PracticeChipPickerWindow : Window
{
    private readonly PracticeSelectionService _selection;
    private readonly Drawing.Rectangle _chipRect;
    private readonly Drawing.Rectangle _workArea;
    /// <summary>
    /// When true, losing focus leaves the picker open until a tile has been picked.
    /// </summary>
    private readonly bool _requireSelection;
    private bool _picked;
    /// <summary>
    /// Set on the first close request, so a later one during the fade (a tile click followed by
    /// Deactivated, say) starts no second fade.
    /// </summary>
    private bool _fading;

    public PracticeChipPickerWindow(
        PracticeChipKind kind,
        PracticeSelection current,
        IReadOnlyList<RoundPlayerSlot> players,
        PracticeSelectionService selection,
        Drawing.Rectangle chipRect,
        Drawing.Rectangle workArea,
        Action? openCheckIn,
        Action? openClubPicker,
        bool requireSelection)
    {
        _selection = selection;
        _chipRect = chipRect;
        _workArea = workArea;
        _requireSelection = requireSelection;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Starting at the work area's corner puts the first frame on the target screen;
        // PlaceUnderChip sets the real position once the size is known.
        Left = workArea.Left;
        Top = workArea.Top;

        // Tiles wrap onto a new row past 560 units of width.
        var items = new WrapPanel { MaxWidth = 560 };
        switch (kind)
        {
            case PracticeChipKind.Player:
                foreach (var player in players)
                    Add(items, player.Name, current.PlayerSlot == player.Slot, () => selection.SelectPlayer(player.Slot, player.Name));
                // The check-in entry is never shown as chosen and runs openCheckIn as its pick.
                if (openCheckIn is not null)
                    Add(items, "Check in players…", false, openCheckIn);
                break;
            case PracticeChipKind.Category:
                Add(items, "Any", current.Category is null, () => selection.SelectCategory(null));
                foreach (var category in ClubCatalog.Categories)
                {
                    Add(items, ClubCatalog.DisplayName(category), current.Category == category, () =>
                    {
                        selection.SelectCategory(category);
                        // A category with more than one club goes on to pick the club.
                        if (ClubCatalog.InCategory(category).Count > 1) openClubPicker?.Invoke();
                    });
                }
                break;
            default:
                // Without a category every club in the catalog is listed; a club counts as chosen
                // by matching Key, not by being the same instance.
                var clubs = current.Category is { } chosen ? ClubCatalog.InCategory(chosen) : ClubCatalog.All;
                foreach (var club in clubs)
                    Add(items, club.ShortLabel, current.Club?.Key == club.Key, () => selection.SelectClub(club));
                break;
        }

        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(8), BorderThickness = new Thickness(1), Child = items };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBg");
        card.SetResourceReference(Border.BorderBrushProperty, "ControlBorder");
        Content = card;

        Loaded += (_, _) => PlaceUnderChip();
        SourceInitialized += (_, _) => OverlayTopmostGuard.Attach(this);
        // Once a tile is picked, _picked is true and losing focus closes the window even when a
        // selection is required.
        Deactivated += (_, _) => { if (!_requireSelection || _picked) CloseWithFade(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) CloseWithFade(); };
    }

    public void CloseWithFade()
    {
        if (_fading) return;
        _fading = true;
        // Close is passed to UiAnimations.FadeOutThen to run after the fade rather than at once.
        UiAnimations.FadeOutThen(this, Close);
    }

    private void Add(Panel items, string label, bool chosen, Action pick)
    {
        var button = new Button { Content = label, Margin = new Thickness(4) };
        // The current value's tile takes the primary style so it stands out from the rest.
        button.SetResourceReference(StyleProperty, chosen ? "TouchTilePrimaryButton" : "TouchTileButton");
        button.Click += (_, _) =>
        {
            // _picked is set before the pick runs, so if the pick opens another window and this
            // one loses focus, Deactivated still closes it.
            _picked = true;
            CloseWithFade();
            pick();
        };
        items.Children.Add(button);
    }

    private void PlaceUnderChip()
    {
        var rect = ScreenPlacement.PhysicalRect(this);
        // An empty rect means no physical size yet, and the window stays where it is.
        if (rect.IsEmpty) return;
        // The upper bound keeps the popup inside the work area; Math.Max stops it falling below
        // the left edge when the popup is wider than the area. Work area 0..1920, width 500, chip
        // left 1600: clamp(1600, 0, 1420) = 1420.
        int x = Math.Clamp(_chipRect.Left, _workArea.Left, Math.Max(_workArea.Left, _workArea.Right - rect.Width));
        int below = _chipRect.Bottom + 8;
        // Below the chip if it fits, else above it, never above the work area's top. Chip top 940,
        // bottom 1000, height 200, work bottom 1040: 1208 > 1040, so y = 940 - 8 - 200 = 732.
        int y = below + rect.Height <= _workArea.Bottom ? below : Math.Max(_workArea.Top, _chipRect.Top - 8 - rect.Height);
        ScreenPlacement.MoveToPhysical(this, x, y);
    }

}
