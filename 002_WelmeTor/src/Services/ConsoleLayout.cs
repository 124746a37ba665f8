namespace WelmeTor.Services;

/// <summary>
/// Responsive layout rules for the console. Extracted so the WPF window code stays a
/// thin binding layer and the decisions stay unit-testable without a Dispatcher.
/// </summary>
public static class ConsoleColumnRules
{
    /// <summary>
    /// How many columns <c>width</c> supports, where each column needs <c>minColumn</c>
    /// plus its gap. Floors at 1 so there's always somewhere to draw, caps at
    /// <paramref name="max"/> so the lanes the console knows about are the most it splits.
    /// </summary>
    public static int Count(double width, double minColumn, double gap, int max)
    {
        if (max < 1)
        {
            return 1;
        }

        if (double.IsInfinity(width) || double.IsNaN(width))
        {
            return max;
        }

        if (minColumn <= 0)
        {
            return max;
        }

        return Math.Clamp((int)Math.Floor((width + gap) / (minColumn + gap)), 1, max);
    }

    /// <summary>
    /// Which column a new timeline group lands in: stateless round-robin over the
    /// available columns.
    /// </summary>
    public static int Slot(int column, int count)
    {
        return count >= 1 ? Math.Max(0, column) % count : 0;
    }
}

/// <summary>Window sizing rules — how first-run defaults relate to the work area.</summary>
public static class ConsoleWindowRules
{
    public const double DefaultWidth = 1180;
    public const double DefaultHeight = 760;
    public const double MinWidth = 760;
    public const double MinHeight = 520;

    /// <summary>
    /// The size to open at. Remembered sizes win when valid; otherwise the defaults apply.
    /// Either way the size is raised to the floor and then capped to the work area, so the
    /// window opens fitting onscreen.
    /// </summary>
    public static (double Width, double Height) Fit(
        double? rememberedWidth,
        double? rememberedHeight,
        double workWidth,
        double workHeight)
    {
        // A remembered size that is missing, zero, negative, NaN or infinite falls back to the default.
        static double One(double? remembered, double fallback, double floor, double work)
        {
            double value = remembered is > 0 and < double.PositiveInfinity ? remembered.Value : fallback;
            value = Math.Max(value, floor);
            return work > 0 ? Math.Min(value, work) : value;
        }

        return (
            One(rememberedWidth, DefaultWidth, MinWidth, workWidth),
            One(rememberedHeight, DefaultHeight, MinHeight, workHeight));
    }
}
