using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelraVik.Core;

/// <summary>
/// One launch of Jallelia's launcher, measured from its restore: the coordinate scale applied to
/// stored window values at that launch and the size the window had when it opened.
/// </summary>
public sealed record JalleliaWindowMeasurement(double Scale, Size StartSize);

/// <summary>
/// The pure arithmetic behind the Jallelia display policy.
///
/// Jallelia restores its launcher window from Settings.ini entries written as
/// "Setting_Window_&lt;Top|Left|Width|Height|Maximized&gt;". This class derives those values from a
/// display's work area and a coordinate scale, and predicts where a stored placement opens.
///
/// Everything here is platform-free arithmetic; the default scale is 1 and the default maximized
/// start size is 1304 x 792.
/// </summary>
public static class JalleliaWindowPlacement
{
    /// <summary>The INI prefix of every launcher window value Jallelia manages.</summary>
    public const string LauncherPrefix = "Setting_Window_";

    /// <summary>The INI prefix of the connector window's values.</summary>
    public const string ConnectorPrefix = "Setting_Window_ThirdPartyConnector_";

    public const string Top = "Top";
    public const string Left = "Left";
    public const string Width = "Width";
    public const string Height = "Height";
    public const string Maximized = "Maximized";

    /// <summary>
    /// The launcher window's start size when it opens maximized, used unless the caller passes a
    /// measured one.
    /// </summary>
    public static readonly Size MaximizedStartSize = new(1304, 792);

    /// <summary>
    /// Stored values for opening on a display, centred in and no larger than that display's usable
    /// area.
    ///
    /// <paramref name="scale"/> converts a pixel value into Jallelia's coordinate system. It defaults
    /// to 1, so the values are in whole pixels.
    ///
    /// <paramref name="state"/> is stored unchanged as the window's state.
    /// </summary>
    public static JalleliaWindowValues Place(
        Rectangle workArea,
        Size normalSize,
        JalleliaWindowState state,
        double scale = 1.0)
    {
        if (!System.Enum.IsDefined(state))
        {
            throw new ArgumentOutOfRangeException(nameof(state), state, "Not a launcher window state.");
        }

        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(workArea), workArea, "Work area must have a size.");
        }

        if (normalSize.Width <= 0 || normalSize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(normalSize), normalSize, "Window size must be positive.");
        }

        if (!(scale > 0) || double.IsInfinity(scale))
        {
            throw new ArgumentOutOfRangeException(nameof(scale), scale, "Scale must be a positive number.");
        }

        var placedWidth = Math.Min(normalSize.Width, workArea.Width);
        var placedHeight = Math.Min(normalSize.Height, workArea.Height);
        var left = workArea.Left + (workArea.Width - placedWidth) / 2;
        var top = workArea.Top + (workArea.Height - placedHeight) / 2;

        return new JalleliaWindowValues(
            Left: ToDip(left, scale),
            Top: ToDip(top, scale),
            Width: ToDip(placedWidth, scale),
            Height: ToDip(placedHeight, scale),
            State: state);
    }

    /// <summary>Compatibility wrapper for callers that still name the placement by a maximized flag only.</summary>
    public static JalleliaWindowValues Place(Rectangle workArea, Size normalSize, bool maximized, double scale = 1.0)
    {
        return Place(workArea, normalSize, maximized ? JalleliaWindowState.Maximized : JalleliaWindowState.Normal, scale);
    }

    /// <summary>
    /// True when the stored window opens on a display - its centre, scaled by
    /// <paramref name="scale"/>, lies within <paramref name="monitorBounds"/>.
    /// </summary>
    public static bool OpensOn(JalleliaWindowValues values, Rectangle monitorBounds, double scale = 1.0)
    {
        if (values.Width <= 0 || values.Height <= 0)
        {
            return false;
        }

        var centreX = (values.Left + (values.Width / 2.0)) * scale;
        var centreY = (values.Top + (values.Height / 2.0)) * scale;
        return centreX >= monitorBounds.Left && centreX < monitorBounds.Right &&
               centreY >= monitorBounds.Top && centreY < monitorBounds.Bottom;
    }

    /// <summary>
    /// Jallelia's start rectangle for a stored placement, in pixels at the given scale. A stored
    /// Left or Top outside every monitor falls back to 100; a maximized placement uses the start
    /// size rather than the stored Width and Height.
    /// </summary>
    /// <param name="allBounds">Every monitor's pixel bounds.</param>
    public static Rectangle StartRectangle(JalleliaWindowValues values, IReadOnlyList<Rectangle> allBounds, double scale, Size? startSize = null)
    {
        var left = (double)values.Left;
        var top = (double)values.Top;
        if (allBounds.Count > 0)
        {
            if (allBounds.Min(b => b.Left) > left || left >= allBounds.Max(b => b.Right))
            {
                left = 100.0;
            }

            if (allBounds.Min(b => b.Top) > top || top >= allBounds.Max(b => b.Bottom))
            {
                top = 100.0;
            }
        }

        var size = values.State == JalleliaWindowState.Maximized
            ? startSize ?? MaximizedStartSize
            : new Size(values.Width, values.Height);
        return new Rectangle(
            x: (int)Math.Round(left * scale),
            y: (int)Math.Round(top * scale),
            width: (int)Math.Round(size.Width * scale),
            height: (int)Math.Round(size.Height * scale));
    }

    /// <summary>
    /// The display Jallelia's maximized start rectangle shares the most area with, as an index into
    /// <paramref name="allBounds"/> (-1 when it touches none).
    /// </summary>
    public static int MaximizedStartDisplay(JalleliaWindowValues values, IReadOnlyList<Rectangle> allBounds, double scale, Size? startSize = null)
    {
        var start = StartRectangle(
            values with
            {
                State = JalleliaWindowState.Maximized
            },
            allBounds,
            scale,
            startSize);
        var display = -1;
        long most = 0;
        for (var index = 0; index < allBounds.Count; index++)
        {
            var shared = Shared(start, allBounds[index]);
            if (shared > most)
            {
                most = shared;
                display = index;
            }
        }

        return display;
    }

    /// <summary>
    /// The stored top-left corner that places the maximized start rectangle on
    /// <paramref name="target"/> with the largest margin over every other display at the given
    /// scale, or null when no candidate lands on it.
    /// </summary>
    public static (int X, int Y)? MaximizedCorner(Rectangle target, IReadOnlyList<Rectangle> allBounds, double scale, Size? startSize = null)
    {
        return MaximizedCorner(target, allBounds, new[] { scale }, startSize);
    }

    /// <summary>
    /// The <see cref="MaximizedCorner(Rectangle, IReadOnlyList{Rectangle}, double, Size?)"/> placement
    /// decided across a set of scales at once: candidates are centred, far-edge and near-edge corners
    /// at each scale, and each candidate's margin is the smallest it achieves across
    /// <paramref name="scales"/>. The first candidate with the largest positive margin wins.
    /// </summary>
    public static (int X, int Y)? MaximizedCorner(Rectangle target, IReadOnlyList<Rectangle> allBounds, IReadOnlyList<double> scales, Size? startSize = null)
    {
        var size = startSize ?? MaximizedStartSize;
        (int X, int Y)? best = null;
        long bestMargin = 0;
        foreach (var scale in scales)
        {
            var widthPixels = (int)Math.Round(size.Width * scale);
            var heightPixels = (int)Math.Round(size.Height * scale);
            var lefts = new[]
            {
                target.Left + ((target.Width - widthPixels) / 2),
                target.Right - widthPixels,
                target.Left
            };
            var tops = new[]
            {
                target.Top + ((target.Height - heightPixels) / 2),
                target.Bottom - heightPixels,
                target.Top
            };
            foreach (var top in tops)
            {
                foreach (var left in lefts)
                {
                    var values = new JalleliaWindowValues(
                        Left: ToDip(left, scale),
                        Top: ToDip(top, scale),
                        Width: size.Width,
                        Height: size.Height,
                        State: JalleliaWindowState.Maximized);
                    var margin = long.MaxValue;
                    foreach (var eachScale in scales)
                    {
                        margin = Math.Min(margin, Margin(values, target, allBounds, eachScale, size));
                    }

                    if (margin > bestMargin)
                    {
                        bestMargin = margin;
                        best = (values.Left, values.Top);
                    }
                }
            }
        }

        return best;
    }

    /// <summary>
    /// True when Jallelia's start rectangle for these stored values lands on <paramref name="target"/>
    /// with a positive margin at every one of the given scales.
    /// </summary>
    public static bool MaximizedStartLandsOn(JalleliaWindowValues values, Rectangle target, IReadOnlyList<Rectangle> allBounds, IReadOnlyList<double> scales, Size? startSize = null)
    {
        if (scales.Count == 0)
        {
            return false;
        }

        foreach (var scale in scales)
        {
            var maximized = values with
            {
                State = JalleliaWindowState.Maximized
            };
            if (Margin(maximized, target, allBounds, scale, startSize ?? MaximizedStartSize) <= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The area, in pixels, by which Jallelia's maximized start rectangle overlaps
    /// <paramref name="target"/> beyond its largest overlap with any other display.
    /// </summary>
    private static long Margin(JalleliaWindowValues values, Rectangle target, IReadOnlyList<Rectangle> allBounds, double scale, Size size)
    {
        var start = StartRectangle(
            values with
            {
                State = JalleliaWindowState.Maximized
            },
            allBounds,
            scale,
            size);
        long others = 0;
        foreach (var bounds in allBounds)
        {
            if (bounds != target)
            {
                others = Math.Max(others, Shared(start, bounds));
            }
        }

        return Shared(start, target) - others;
    }

    /// <summary>
    /// The measured launch of a maximized stored placement: the scale that maps its stored origin to
    /// the observed rectangle, fitted to one of the candidate scales, and the observed size in that
    /// scale. Null when no consistent measurement can be taken.
    /// </summary>
    /// <param name="restorePixels">The rectangle the window was observed to occupy, in pixels.</param>
    /// <param name="candidateScales">Every scale the placement may have been measured at; a scale more than 5% from the measured one is not accepted.</param>
    public static JalleliaWindowMeasurement? MeasureStart(
        JalleliaWindowValues stored,
        Rectangle restorePixels,
        IReadOnlyList<Rectangle> allBounds,
        IReadOnlyList<double> candidateScales)
    {
        if (stored.State != JalleliaWindowState.Maximized)
        {
            return null;
        }

        if (restorePixels.Width < 200 || restorePixels.Height < 150)
        {
            return null;
        }

        var start = StartRectangle(stored, allBounds, scale: 1.0).Location;
        var scaleFromX = Math.Abs(start.X) >= 50 ? restorePixels.Left / (double)start.X : (double?)null;
        var scaleFromY = Math.Abs(start.Y) >= 50 ? restorePixels.Top / (double)start.Y : (double?)null;
        if (scaleFromX is null && scaleFromY is null)
        {
            return null;
        }

        if (scaleFromX is double x && scaleFromY is double y && Math.Abs(x - y) > 0.05 * Math.Max(x, y))
        {
            return null;
        }

        var scale = scaleFromX is double ex && scaleFromY is double ey
            ? (ex + ey) / 2.0
            : scaleFromX ?? scaleFromY!.Value;
        double? measured = null;
        foreach (var candidate in candidateScales)
        {
            if (candidate > 0 && Math.Abs(scale - candidate) <= 0.05 * candidate &&
                (measured is null || Math.Abs(scale - candidate) < Math.Abs(scale - measured.Value)))
            {
                measured = candidate;
            }
        }

        if (measured is not double fitted)
        {
            return null;
        }

        return new JalleliaWindowMeasurement(fitted, new Size(ToDip(restorePixels.Width, fitted), ToDip(restorePixels.Height, fitted)));
    }

    /// <summary>
    /// A rectangle of the given size, clamped to and centred in the display.
    /// </summary>
    public static Rectangle CentreIn(Rectangle display, Size size)
    {
        var width = Math.Min(size.Width, display.Width);
        var height = Math.Min(size.Height, display.Height);
        return new Rectangle(
            x: display.Left + ((display.Width - width) / 2),
            y: display.Top + ((display.Height - height) / 2),
            width: width,
            height: height);
    }

    private static long Shared(Rectangle a, Rectangle b)
    {
        var c = Rectangle.Intersect(a, b);
        return c.IsEmpty ? 0L : (long)c.Width * c.Height;
    }

    private static int ToDip(int pixels, double scale)
    {
        return (int)Math.Round(pixels / scale, MidpointRounding.AwayFromZero);
    }
}
