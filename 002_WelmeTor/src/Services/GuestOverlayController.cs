/*
 * Keeps one tappable chip window per logical display while the overlay is enabled, not
 * lock-suppressed and not disposed, and closes them all otherwise. Chips are built when visibility
 * turns on and are rebuilt whenever the display monitor reports a new topology. Each chip is
 * placed from saved per-display fractions, falling back to a default position. Tapping a chip
 * opens one shared menu, and tapping the same chip again fades that menu out.
 */
using System.Windows.Forms;

using WelmeTor.Models;
using WelmeTor.Services.Display;
using WelmeTor.Windows;

namespace WelmeTor.Services;

/// <summary>
/// Owns the guest overlay's physical <c>Screen</c> position and visibility.
/// Builds one <see cref="GuestOverlayIconWindow"/> per current
/// <see cref="LogicalDisplayInfo"/> from the current topology, silently rebuilt on
/// topology changes.
/// </summary>
public sealed class GuestOverlayController : IDisposable
{
    private readonly GuestOverlayActions _actions;
    private readonly DisplayChangeMonitor? _displayMonitor;
    private readonly List<GuestOverlayIconWindow> _icons = new();

    /// <summary>
    /// ApplyPositions replaces this list as a whole, and a null Screens list becomes empty so every
    /// lookup falls through to the default.
    /// </summary>
    private List<GuestOverlayScreenPosition> _positions = new();
    private GuestOverlayDefaultPosition? _defaultPosition;
    private GuestOverlayMenuWindow? _menu;
    /// <summary>
    /// Records which chip opened _menu, so a second tap on that same chip closes the menu instead
    /// of reopening it.
    /// </summary>
    private GuestOverlayIconWindow? _menuIcon;

    private bool _enabled = true;
    private bool _lockSuppressed;
    private bool _disposed;

    public GuestOverlayController(GuestOverlayActions actions, DisplayChangeMonitor? displayMonitor)
    {
        _actions = actions;
        _displayMonitor = displayMonitor;
        if (_displayMonitor is not null)
        {
            // Dispose removes this handler again.
            _displayMonitor.DisplayConfigurationChanged += OnDisplayConfigurationChanged;
        }
    }

    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        UpdateVisibility();
    }

    public void SetLockSuppressed(bool suppressed)
    {
        _lockSuppressed = suppressed;
        UpdateVisibility();
    }

    /// <summary>
    /// Applies screen positions + default position. Falls back to the default position,
    /// then to 0.75 X / 0.0 Y, when no matching <see cref="GuestOverlayScreenPosition"/>.
    /// </summary>
    public void ApplyPositions(GuestOverlayOptions options)
    {
        _positions = options.Screens ?? new List<GuestOverlayScreenPosition>();
        _defaultPosition = options.DefaultPosition;
        foreach (GuestOverlayIconWindow icon in _icons)
        {
            // Only existing chips are moved here; none are created or removed.
            var (x, y) = EffectiveFractions(icon.Display);
            icon.Reposition(x, y);
        }
    }

    private (double X, double Y) EffectiveFractions(LogicalDisplayInfo display)
    {
        var liveIds = display.Monitors.Select(m => m.StableId).ToList();
        // The first saved entry that SameDisplay accepts wins, so later entries for the same
        // display are ignored.
        var match = _positions.FirstOrDefault(e =>
            DisplaySourceResolver.SameDisplay(e.MonitorStableIds, e.DeviceName, liveIds, display.DeviceName));
        if (match is not null)
        {
            // Saved fractions are clamped to 0..1, so 1.3 becomes 1.0 and -0.2 becomes 0.0.
            return (Math.Clamp(match.XFraction, 0.0, 1.0), Math.Clamp(match.YFraction, 0.0, 1.0));
        }
        if (_defaultPosition is not null)
        {
            return (Math.Clamp(_defaultPosition.XFraction, 0.0, 1.0), Math.Clamp(_defaultPosition.YFraction, 0.0, 1.0));
        }
        return (0.75, 0.0);
    }

    /// <summary>The chip whose center lies on the given screen, if any.</summary>
    public GuestOverlayIconWindow? ChipOnScreen(Screen screen)
    {
        if (!ShouldShow)
        {
            return null;
        }
        foreach (GuestOverlayIconWindow icon in _icons)
        {
            var r = icon.CurrentPhysicalRect();
            // A chip with an empty rect has no current placement and is skipped rather than given
            // a meaningless center.
            if (r.IsEmpty)
            {
                continue;
            }
            // Match by physical screen containment: a chip belongs to the screen whose physical
            // rect contains its center.
            var center = new System.Drawing.Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
            // Rectangle.Contains includes the left edge and excludes the right. A chip at left
            // 1900 with width 40 has center X 1920, so it belongs to a screen starting at 1920,
            // not to one spanning 0 to 1920.
            if (screen.Bounds.Contains(center))
            {
                return icon;
            }
        }
        return null;
    }

    private bool ShouldShow => _enabled && !_lockSuppressed && !_disposed;

    private void UpdateVisibility()
    {
        // Chips are built only when the overlay is shown and none exist, so repeated enable calls
        // create no duplicates. The topology is queried fresh here.
        if (ShouldShow && _icons.Count == 0)
        {
            BuildIcons(DisplayIdentityService.GetCurrentTopology());
            return;
        }

        if (!ShouldShow)
        {
            CloseAll();
        }
    }

    private void OnDisplayConfigurationChanged(DisplayTopologySnapshot snapshot)
    {
        // While hidden, topology changes are ignored; the next call that shows the overlay queries
        // the topology itself.
        if (!ShouldShow)
        {
            return;
        }
        // The chips are rebuilt as a whole instead of being compared, which also closes any open
        // menu.
        CloseAll();
        BuildIcons(snapshot.LogicalDisplays);
    }

    private void BuildIcons(IReadOnlyList<LogicalDisplayInfo> topology)
    {
        var screens = Screen.AllScreens;
        foreach (LogicalDisplayInfo display in topology)
        {
            // Logical displays are paired with live screens by device name, ignoring case. A
            // display with no matching screen gets no chip.
            Screen? screen = screens.FirstOrDefault(s =>
                string.Equals(s.DeviceName, display.DeviceName, StringComparison.OrdinalIgnoreCase));
            if (screen is null)
            {
                App.Log("Overlay", $"no live Screen matches {display.DeviceName} — skipping chip");
                continue;
            }
            var (x, y) = EffectiveFractions(display);
            var icon = new GuestOverlayIconWindow(display, screen.WorkingArea, x, y);
            // The lambda captures this iteration's screen, so the menu opens on the chip's own
            // screen.
            icon.Tapped += i => OpenMenu(i, screen);
            // The chip is added before Show and removed if Show throws, so _icons holds only chips
            // that did show.
            _icons.Add(icon);
            try
            {
                icon.Show();
            }
            catch (Exception ex)
            {
                App.Log("Overlay", $"failed to show chip on {display.DeviceName}: {ex.Message}");
                _icons.Remove(icon);
            }
        }
    }

    private void OpenMenu(GuestOverlayIconWindow icon, Screen screen)
    {
        if (!ShouldShow)
        {
            return;
        }
        if (ReferenceEquals(_menuIcon, icon))
        {
            _menu?.CloseWithFade();
            return;
        }

        // A menu belonging to a different chip closes at once before the new one is built.
        _menu?.Close();
        var iconRect = icon.CurrentPhysicalRect();
        if (iconRect.IsEmpty)
        {
            // If the chip has no placement, the old menu stays closed and no new one opens.
            return;
        }
        var menu = new GuestOverlayMenuWindow(_actions, screen, iconRect, icon.WorkArea);
        menu.Closed += (_, _) =>
        {
            // The reference check stops a menu that closes late from clearing the fields of a
            // newer menu.
            if (!ReferenceEquals(_menu, menu))
            {
                return;
            }
            _menu = null;
            _menuIcon = null;
        };
        _menu = menu;
        _menuIcon = icon;
        menu.Show();
    }

    private void CloseAll()
    {
        _menu?.Close();
        _menu = null;
        _menuIcon = null;
        foreach (GuestOverlayIconWindow icon in _icons)
        {
            // One chip failing to close does not stop the others, and the list is cleared
            // regardless.
            try
            {
                icon.Close();
            }
            catch
            {
                // best-effort during tear-down
            }
        }
        _icons.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before CloseAll so ShouldShow is false, and any tap or topology callback
        // during teardown does nothing.
        _disposed = true;
        if (_displayMonitor is not null)
        {
            _displayMonitor.DisplayConfigurationChanged -= OnDisplayConfigurationChanged;
        }
        CloseAll();
    }
}
