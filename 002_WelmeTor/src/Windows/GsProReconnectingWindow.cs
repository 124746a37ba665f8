/*
 * Covers a given screen rectangle with a dark, partly transparent layer that shows a heading and a
 * subtext, with default wording for either one when it is null. The rectangle is stored and
 * applied once the native handle exists. At that point OnSourceInitialized adds the click-through,
 * layered and no-activate extended styles. It also asks Windows to leave the window out of
 * captures, records whether that worked, and moves the window topmost onto the stored rectangle.
 * PassesClicksThrough and ExcludedFromCapture report the result of that step.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WelmeTor.Helpers;

namespace WelmeTor.Windows;

/// <summary>
/// A see-through notice over GSPro's window while its reset runs. Clicks pass through it to
/// GSPro, and it is kept out of screen captures so it never shows in a shot's clip.
/// </summary>
public sealed class GsProReconnectingWindow : Window
{
    /// <summary>
    /// These are kept for SetWindowPos, which applies them to the native window as they are rather
    /// than through WPF's Left and Top.
    /// </summary>
    private readonly int _left;
    private readonly int _top;
    private readonly int _width;
    private readonly int _height;

    public GsProReconnectingWindow(int left, int top, int width, int height, string? heading, string? subtext)
    {
        _left = left;
        _top = top;
        _width = width;
        _height = height;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // Black with 0x99 alpha, so the game stays visible under the text.
        Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Showing the window does not take focus from GSPro; WS_EX_NOACTIVATE does the same on the
        // native side.
        ShowActivated = false;
        Topmost = true;
        // This stops only WPF's own hit testing; clicks reach the window below through
        // WS_EX_TRANSPARENT.
        IsHitTestVisible = false;
        WindowStartupLocation = WindowStartupLocation.Manual;

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = heading ?? "Reconnecting GSPro…",
            FontSize = 32,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = subtext ?? "This takes a few seconds. Please wait.",
            FontSize = 18,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        });
        Content = stack;
        SourceInitialized += (_, _) => OnSourceInitialized();
    }

    /// <summary>Whether the window is layered and transparent to the mouse.</summary>
    public bool PassesClicksThrough
    {
        get
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Before the handle exists, this reports false.
            if (hwnd == IntPtr.Zero) return false;
            var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            return (ex & WS_EX_TRANSPARENT) != 0 && (ex & WS_EX_LAYERED) != 0;
        }
    }

    /// <summary>Whether Windows leaves the window out of screen captures.</summary>
    public bool ExcludedFromCapture { get; private set; }

    private void OnSourceInitialized()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // OR-ing keeps the existing extended styles and adds click-through, layering and
        // no-activation to them.
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE);
        // SetWindowDisplayAffinity returns false when Windows refuses the affinity, and the window
        // then stays visible in captures.
        ExcludedFromCapture = SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
        // Positions and sizes the window in one call without activating it.
        SetWindowPos(hwnd, HWND_TOPMOST, _left, _top, _width, _height, SWP_NOACTIVATE);
        OverlayTopmostGuard.Attach(this);
    }

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const uint SWP_NOACTIVATE = 0x0010;
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
}
