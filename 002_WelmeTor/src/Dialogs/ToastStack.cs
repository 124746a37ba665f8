using System.Windows;
using System.Windows.Forms;
using WelmeTor.Helpers;

namespace WelmeTor.Dialogs;

/// <summary>
/// Shared per-monitor stacking for small toast windows (share toast, trigger toast,
/// upload notification). Each toast registers here; the primitive stacks vertically
/// per anchor per monitor, and on add/close all anchored toasts on that monitor
/// reposition together so the stack stays tight.
/// </summary>
internal sealed class ToastStack
{
    private const double EdgeMarginDip = 16.0;
    private const double ToastGapDip = 8.0;

    /// <summary>Top-right corner stacking: Share + Trigger toasts.</summary>
    public static readonly ToastStack RightEdge = new(Anchor.TopRight);

    /// <summary>Left-center vertical stacking: Upload toasts.</summary>
    public static readonly ToastStack LeftEdge = new(Anchor.LeftCenter);

    public enum Anchor { TopRight, LeftCenter }

    private readonly Anchor _anchor;

    // Insertion order is newest-first (index 0). For top-right, each new toast goes above
    // existing ones. For left-center the stack is vertically centered anyway.
    private readonly List<(Window Toast, Screen Screen)> _open = [];

    private ToastStack(Anchor anchor) => _anchor = anchor;

    public void Add(Window toast, Screen? screen = null)
    {
        screen ??= Screen.PrimaryScreen ?? Screen.AllScreens[0];
        _open.Insert(0, (toast, screen));
        toast.SizeChanged += OnToastSizeChanged;
        RepositionAll();
    }

    public void Remove(Window toast)
    {
        toast.SizeChanged -= OnToastSizeChanged;
        _open.RemoveAll(e => ReferenceEquals(e.Toast, toast));
        RepositionAll();
    }

    private void OnToastSizeChanged(object sender, SizeChangedEventArgs e) => RepositionAll();

    private void RepositionAll()
    {
        // Group open toasts by monitor so each screen reflows independently.
        foreach (var group in _open.GroupBy(e => e.Screen.DeviceName))
        {
            var byScreen = group.ToList();
            var monitor = byScreen[0].Screen.WorkingArea;
            var live = byScreen
                .Select(e => (e.Toast, Size: ScreenPlacement.PhysicalRect(e.Toast)))
                .Where(e => !e.Size.IsEmpty)
                .ToList();
            if (live.Count == 0) continue;

            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(live[0].Toast);
            double scale = dpi.DpiScaleY;
            int edge = (int)Math.Round(EdgeMarginDip * scale);
            int gap = (int)Math.Round(ToastGapDip * scale);
            int startY = _anchor == Anchor.LeftCenter
                ? monitor.Top + (monitor.Height - (live.Sum(p => p.Size.Height) + (live.Count - 1) * gap)) / 2
                : monitor.Top + edge;

            int y = startY;
            foreach (var (t, size) in live)
            {
                int x = _anchor == Anchor.LeftCenter
                    ? monitor.Left + edge
                    : monitor.Right - size.Width - edge;
                ScreenPlacement.MoveToPhysical(t, x, y);
                y += size.Height + gap;
            }
        }
    }
}
