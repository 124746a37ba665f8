using System.Windows;
using System.Windows.Controls;

namespace WelmeTor.Controls;

/// <summary>
/// Two children per row: a fixed-width label and a field that fills what is left.
///
/// A Grid with a star column is the wrong tool here. In a right-to-left thumbnail panel a Grid hands
/// the star column more room than it should take, a left-aligned text field's caret lands to the
/// right of the editable, and the label wraps. Giving the field only the space that is actually left
/// over puts every label on one line and every field where it was asked to be.
/// </summary>
public sealed class FieldGrid : Panel
{
    public static readonly DependencyProperty LabelWidthProperty = DependencyProperty.Register(
        nameof(LabelWidth), typeof(double), typeof(FieldGrid),
        new FrameworkPropertyMetadata(96.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ColumnGapProperty = DependencyProperty.Register(
        nameof(ColumnGap), typeof(double), typeof(FieldGrid),
        new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty RowGapProperty = DependencyProperty.Register(
        nameof(RowGap), typeof(double), typeof(FieldGrid),
        new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double LabelWidth
    {
        get => (double)GetValue(LabelWidthProperty);
        set => SetValue(LabelWidthProperty, value);
    }

    public double ColumnGap
    {
        get => (double)GetValue(ColumnGapProperty);
        set => SetValue(ColumnGapProperty, value);
    }

    public double RowGap
    {
        get => (double)GetValue(RowGapProperty);
        set => SetValue(RowGapProperty, value);
    }

    private IEnumerable<(UIElement Label, UIElement Field)> Rows()
    {
        var children = InternalChildren;
        for (var i = 0; i + 1 < children.Count; i += 2)
        {
            var field = children[i + 1];
            if (field.Visibility == Visibility.Collapsed) continue;
            yield return (children[i], field);
        }
    }

    protected override Size MeasureOverride(Size available)
    {
        var width = double.IsInfinity(available.Width) ? LabelWidth + ColumnGap + 240 : available.Width;
        var fieldWidth = Math.Max(0, width - LabelWidth - ColumnGap);

        double height = 0;
        var rows = 0;
        foreach (var (label, field) in Rows())
        {
            label.Measure(new Size(LabelWidth, double.PositiveInfinity));
            field.Measure(new Size(fieldWidth, double.PositiveInfinity));
            height += Math.Max(label.DesiredSize.Height, field.DesiredSize.Height);
            rows++;
        }

        // A pair hidden at runtime (the upload password) reports its earlier size until remeasured.
        var children = InternalChildren;
        for (var i = 0; i + 1 < children.Count; i += 2)
            if (children[i + 1].Visibility == Visibility.Collapsed)
                children[i].Measure(new Size(0, 0));

        if (rows > 1) height += (rows - 1) * RowGap;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var fieldX = LabelWidth + ColumnGap;
        var fieldWidth = Math.Max(0, final.Width - fieldX);

        double y = 0;
        foreach (var (label, field) in Rows())
        {
            var rowHeight = Math.Max(label.DesiredSize.Height, field.DesiredSize.Height);
            label.Arrange(new Rect(0, y, LabelWidth, rowHeight));
            // A hosted control that arranges nothing is one that does not show.
            field.Arrange(new Rect(fieldX, y, fieldWidth, rowHeight));
            y += rowHeight + RowGap;
        }

        var children = InternalChildren;
        for (var i = 0; i + 1 < children.Count; i += 2)
            if (children[i + 1].Visibility == Visibility.Collapsed)
                children[i].Arrange(new Rect(0, 0, 0, 0));

        return final;
    }
}
