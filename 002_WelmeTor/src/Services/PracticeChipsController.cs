using WelmeTor.Services.Display;
using WelmeTor.Windows;

namespace WelmeTor.Services;

/// <summary>
/// The three stacked guest-session chips pinned to the angled-face
/// overlay monitor's session icon chip (PRD US-003). It owns the chip
/// windows and the single picker, mirrors the shared selection into the
/// chip labels, and applies one positioning rule for every chip: sit in
/// the horizontal gutter beside the anchor chip, on the side facing the
/// work area's center, falling back to the other side when only that
/// side keeps the strip inside the monitor's work area.
/// </summary>
public sealed class PracticeChipsController : IDisposable
{
    private const double ChipMarginDip = 8;
    private const double VisibleGapDip = 8;
    // Negative = chip edges overlap by a few physical pixels; the
    // window's transparency margins close the visible gap.
    private const double GutterDip = -8;

    private readonly PracticeSelectionService _selection;
    private readonly GuestOverlayController _overlay;
    private readonly DisplayChangeMonitor? _displayMonitor;
    private readonly Func<IReadOnlyList<RoundPlayerSlot>> _getPlayers;
    private readonly Action? _openCheckIn;

    private readonly List<Strip> _strips = new();

    private PracticeChipPickerWindow? _picker;
    private PracticeChipWindow? _pickerChip;

    // Visibility inputs — chips show while a guest session is live.
    private bool _sessionActive;
    private bool _lockSuppressed;
    private bool _disposed;

    public PracticeChipsController(
        PracticeSelectionService selection,
        GuestOverlayController overlay,
        DisplayChangeMonitor? displayMonitor,
        Func<IReadOnlyList<RoundPlayerSlot>> slots,
        Action? onEdit = null)
    {
        _selection = selection;
        _overlay = overlay;
        _displayMonitor = displayMonitor;
        _getPlayers = slots;
        _openCheckIn = onEdit;

        _selection.Changed += OnSelectionChanged;
        if (_displayMonitor is not null)
        {
            _displayMonitor.DisplayConfigurationChanged += OnDisplayConfigurationChanged;
        }
    }

    /// <summary>Whether a guest session is live. Chips stay hidden
    /// otherwise — lobby alone is not enough (PRD US-003).</summary>
    public void SetSessionActive(bool active)
    {
        if (_sessionActive == active)
        {
            return;
        }

        _sessionActive = active;
        UpdateVisibility();
    }

    /// <summary>Press-and-hold toggle suppression (PRD US-005).</summary>
    public void SetLockSuppressed(bool suppressed)
    {
        if (_lockSuppressed == suppressed)
        {
            return;
        }

        _lockSuppressed = suppressed;
        UpdateVisibility();
    }

    /// <summary>Re-derive the layout after the anchor icon moved — drag
    /// release, screen change, or the glyph crossing the angled face.</summary>
    public void Reanchor()
    {
        if (ShouldShow)
        {
            Rebuild();
        }
    }

    private bool ShouldShow => _sessionActive && !_lockSuppressed && !_disposed;

    private void UpdateVisibility()
    {
        if (ShouldShow)
        {
            Rebuild();
        }
        else
        {
            CloseAll();
        }
    }

    // ------ window lifecycle & positioning -----------------------------

    private void OnDisplayConfigurationChanged(DisplayTopologySnapshot snapshot)
    {
        if (!ShouldShow)
        {
            return;
        }

        System.Windows.Application.Current?.Dispatcher.BeginInvoke(Rebuild);
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshLabels);
    }

    private void Rebuild()
    {
        CloseAll();
        if (!ShouldShow)
        {
            return;
        }

        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var anchor = _overlay.ChipOnScreen(screen);
            if (anchor is null)
            {
                continue;
            }

            var chips = new List<PracticeChipWindow>();
            foreach (var kind in new[] { PracticeChipKind.Player, PracticeChipKind.Category, PracticeChipKind.Club })
            {
                var chip = new PracticeChipWindow(kind, CaptionFor(kind));
                chip.Tapped += c => OpenPicker(c, anchor);
                // Width arrives once glyphs+labels are measured — reflow
                // the gutter stack.
                chip.ContentResized += _ => LayoutStrip(screen);
                chips.Add(chip);
            }

            var strip = new Strip(screen, anchor, chips);
            _strips.Add(strip);

            foreach (var chip in chips)
            {
                try
                {
                    chip.Show();
                }
                catch (Exception ex)
                {
                    App.Log("Overlay", $"failed to show practice chip on {screen.DeviceName}: {ex.Message}");
                }
            }
        }

        RefreshLabels();

        // ActualWidth reads 0 until the windows are loaded; layout once
        // that has happened.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            LayoutAll);
    }

    private void LayoutAll()
    {
        foreach (var strip in _strips)
        {
            LayoutStrip(strip.Screen);
        }
    }

    private void LayoutStrip(System.Windows.Forms.Screen screen)
    {
        var strip = _strips.FirstOrDefault(s => s.Screen.DeviceName == screen.DeviceName);
        if (strip is null)
        {
            return;
        }

        var anchorRect = strip.Anchor.CurrentPhysicalRect();
        if (anchorRect.IsEmpty)
        {
            return;
        }

        var work = strip.Anchor.WorkArea;
        var dpi = strip.Anchor.DpiScale();
        var gutter = (int)Math.Round(GutterDip * dpi);

        var rects = strip.Chips.Select(c => c.CurrentPhysicalRect()).ToList();
        if (rects.Any(r => r.IsEmpty))
        {
            return;
        }

        var stackWidth = rects.Sum(r => r.Width) + gutter * (rects.Count - 1);
        var anchorCenterY = anchorRect.Top + anchorRect.Height / 2;

        // Nearer-face rule for every chip in the set (PRD US-003): the
        // strip sits on the anchor's work-area-center side and slips to
        // the other side only when that side keeps it on-screen.
        var anchorCenterX = anchorRect.Left + anchorRect.Width / 2d;
        var workCenterX = work.X + (double)work.Width / 2;
        var facesLeft = anchorCenterX > workCenterX;
        var onLeft = anchorRect.Left - gutter - stackWidth;
        var onRight = anchorRect.Right + gutter;
        var fitsLeft = onLeft >= work.X;
        var fitsRight = onRight + stackWidth <= work.Right;
        var stackX = facesLeft
            ? fitsLeft ? onLeft : fitsRight ? onRight : Math.Max(work.X, onLeft)
            : fitsRight ? onRight : fitsLeft ? onLeft : Math.Max(work.X, Math.Min(onRight, work.Right - stackWidth));

        var x = stackX;
        for (var i = 0; i < strip.Chips.Count; i++)
        {
            var rect = rects[i];
            // Vertically center-aligned with the anchor chip, clamped to
            // the work area (PRD US-003).
            var y = Math.Clamp(
                anchorCenterY - rect.Height / 2,
                work.Y,
                Math.Max(work.Y, work.Bottom - rect.Height));
            strip.Chips[i].MoveTo(x, y);
            x += rect.Width + gutter;
        }
    }

    private static string CaptionFor(PracticeChipKind kind) => kind switch
    {
        PracticeChipKind.Player => "Player",
        PracticeChipKind.Category => "Type",
        _ => "Club"
    };

    // ------ selection mirror -------------------------------------------

    private void RefreshLabels()
    {
        var selection = _selection.Current;
        var chips = _strips.SelectMany(s => s.Chips);
        foreach (var chip in chips)
        {
            switch (chip.Kind)
            {
                case PracticeChipKind.Player:
                    chip.SetValue(selection.PlayerName, "—");
                    break;
                case PracticeChipKind.Category:
                    chip.SetValue(selection.Category is { } category
                        ? WelmeTor.Models.ClubCatalog.DisplayName(category)
                        : null, "Any");
                    break;
                default:
                    chip.SetValue(selection.Club?.ShortLabel, "—");
                    break;
            }
        }
    }

    // ------ picker -------------------------------------------------------

    /// <summary>Public trigger for tests: open the picker for a chip kind.</summary>
    public void OpenPickerFor(PracticeChipKind kind)
    {
        var strip = _strips.FirstOrDefault();
        var chip = strip?.Chips.FirstOrDefault(c => c.Kind == kind);
        if (strip is not null && chip is not null)
        {
            OpenPicker(chip, strip.Anchor);
        }
    }

    private void OpenPicker(PracticeChipWindow chip, GuestOverlayIconWindow anchor, bool requireSelection = false)
    {
        if (!ShouldShow)
        {
            return;
        }

        // Tapping the open chip again closes — exactly one picker open.
        if (ReferenceEquals(_pickerChip, chip))
        {
            _picker?.CloseWithFade();
            return;
        }

        try
        {
            _picker?.Close();
        }
        catch (Exception ex)
        {
            App.Log("Overlay", $"picker close failed: {ex.Message}");
        }

        var chipRect = chip.CurrentPhysicalRect();
        if (chipRect.IsEmpty)
        {
            return;
        }

        // The category picker can hand off to the club picker of the same strip.
        Action? openClubPicker = null;
        if (chip.Kind == PracticeChipKind.Category)
        {
            var strip = _strips.FirstOrDefault(s => s.Chips.Contains(chip));
            var clubChip = strip?.Chips.FirstOrDefault(c => c.Kind == PracticeChipKind.Club);
            if (strip is not null && clubChip is not null)
            {
                openClubPicker = () => OpenPicker(clubChip, strip.Anchor, true);
            }
        }

        var picker = new PracticeChipPickerWindow(
            chip.Kind,
            _selection.Current,
            _getPlayers(),
            _selection,
            chipRect,
            anchor.WorkArea,
            _openCheckIn,
            openClubPicker,
            requireSelection);

        picker.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_picker, picker))
            {
                return;
            }
            _picker = null;
            _pickerChip = null;
        };

        _picker = picker;
        _pickerChip = chip;
        picker.Show();
    }

    // ------ teardown -----------------------------------------------------

    private void CloseAll()
    {
        try
        {
            _picker?.Close();
        }
        catch (Exception ex)
        {
            App.Log("Overlay", $"picker close failed: {ex.Message}");
        }

        _picker = null;
        _pickerChip = null;

        foreach (var chip in _strips.SelectMany(s => s.Chips))
        {
            try
            {
                chip.Close();
            }
            catch
            {
                // best-effort
            }
        }

        _strips.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _selection.Changed -= OnSelectionChanged;
        if (_displayMonitor is not null)
        {
            _displayMonitor.DisplayConfigurationChanged -= OnDisplayConfigurationChanged;
        }

        CloseAll();
    }

    private sealed record Strip(
        System.Windows.Forms.Screen Screen,
        GuestOverlayIconWindow Anchor,
        List<PracticeChipWindow> Chips);
}
