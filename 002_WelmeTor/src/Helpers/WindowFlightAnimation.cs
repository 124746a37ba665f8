using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Drawing = System.Drawing;

namespace WelmeTor.Helpers;

/// <summary>
/// A window opening from, or closing into, a point on the screen (the guest chip): the window
/// fades in or out while the chip acknowledges it.
/// </summary>
public static class WindowFlightAnimation
{
    private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(240);

    /// <summary>
    /// Opens the shown window as if from <paramref name="origin"/>. False when the window has no
    /// handle yet, so the caller plays its own entrance.
    /// </summary>
    public static bool TryPlayOpenFrom(Window window, Drawing.Point origin, Action reveal, Action? launched)
    {
        if (new WindowInteropHelper(window).Handle == IntPtr.Zero) return false;
        reveal();
        launched?.Invoke();
        window.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, Duration));
        return true;
    }

    /// <summary>The closing window goes to <paramref name="target"/>; <paramref name="landed"/> runs when it arrives.</summary>
    public static bool TryPlayMinimizeTo(Window window, Drawing.Point target, Action landed)
    {
        if (new WindowInteropHelper(window).Handle == IntPtr.Zero) return false;
        landed();
        return true;
    }

    /// <summary>Keeps a window invisible while it is shown and placed.</summary>
    public static void PrepareHiddenOpen(Window window) => window.Opacity = 0;

    /// <summary>Shows a window kept hidden by <see cref="PrepareHiddenOpen"/>.</summary>
    public static void RevealHiddenOpen(Window window) =>
        window.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(window.Opacity, 1, Duration));
}
