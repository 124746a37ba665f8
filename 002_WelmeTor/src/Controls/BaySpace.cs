using System;
using System.Windows;
using System.Windows.Markup;

namespace WelmeTor.Controls;

/// <summary>
/// The bay's spacing steps as pixel sizes and thicknesses. A theme resource named "BaySpace" plus
/// the step's name wins over the built-in size.
/// </summary>
public static class BaySpace
{
    public static double Size(BayStep step)
    {
        if (step == BayStep.None) return 0;
        if (Application.Current?.TryFindResource("BaySpace" + step) is double size) return size;
        return step switch
        {
            BayStep.Hair => 1,
            BayStep.Micro => 2,
            BayStep.Tight => 4,
            BayStep.Close => 8,
            BayStep.Gap => 12,
            BayStep.Section => 16,
            BayStep.Pad => 24,
            _ => 32,
        };
    }

    public static Thickness Of(BayStep all) => new(Size(all));

    public static Thickness Of(BayStep horizontal, BayStep vertical) =>
        new(Size(horizontal), Size(vertical), Size(horizontal), Size(vertical));

    public static Thickness Of(BayStep left = BayStep.None, BayStep top = BayStep.None, BayStep right = BayStep.None,
        BayStep bottom = BayStep.None) =>
        new(Size(left), Size(top), Size(right), Size(bottom));
}

/// <summary>The bay's corner radii, read from the theme with a built-in fallback.</summary>
public static class BayRadius
{
    public static CornerRadius Small => Read("BayRadiusSmall", 8);
    public static CornerRadius Medium => Read("BayRadiusMedium", 12);
    public static CornerRadius Large => Read("BayRadiusLarge", 16);

    private static CornerRadius Read(string key, double fallback) =>
        Application.Current?.TryFindResource(key) is CornerRadius radius ? radius : new CornerRadius(fallback);
}

/// <summary>A spacing thickness for XAML, built from the bay's steps.</summary>
[MarkupExtensionReturnType(typeof(Thickness))]
public sealed class SpaceExtension : MarkupExtension
{
    private readonly BayStep _left;
    private readonly BayStep _top;
    private readonly BayStep _right;
    private readonly BayStep _bottom;

    public SpaceExtension(BayStep all) : this(all, all, all, all) { }

    public SpaceExtension(BayStep horizontal, BayStep vertical) : this(horizontal, vertical, horizontal, vertical) { }

    public SpaceExtension(BayStep left, BayStep top, BayStep right, BayStep bottom)
    {
        _left = left;
        _top = top;
        _right = right;
        _bottom = bottom;
    }

    public override object ProvideValue(IServiceProvider serviceProvider) => BaySpace.Of(_left, _top, _right, _bottom);
}
