/*
 * Lays children out left to right in rows, starting a new row whenever the next child would pass
 * the available width, and centres each row horizontally. Measure gives children unbounded height
 * and reports the widest row and the sum of row heights. Arrange repeats the same wrapping over
 * each child's DesiredSize, so it relies on Measure having run first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace WelmeTor.Controls;

public class CenteredWrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double currentLineWidth = 0;
        double currentLineHeight = 0;
        double maxWidth = 0;
        double totalHeight = 0;

        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            Size childSize = child.DesiredSize;

            // The currentLineWidth > 0 check keeps a child on a row that is still empty even when
            // it alone is too wide, so no empty row is counted.
            if (currentLineWidth + childSize.Width > availableSize.Width && currentLineWidth > 0)
            {
                maxWidth = Math.Max(maxWidth, currentLineWidth);
                totalHeight += currentLineHeight;
                currentLineWidth = 0;
                currentLineHeight = 0;
            }

            currentLineWidth += childSize.Width;
            currentLineHeight = Math.Max(currentLineHeight, childSize.Height);
        }

        // The loop never closes the last row, so it is added here; with no children the result is
        // 0 by 0.
        maxWidth = Math.Max(maxWidth, currentLineWidth);
        totalHeight += currentLineHeight;

        // Example: available width 300 with rows 200 and 250 wide gives 250; an infinite width
        // also reports the widest row.
        double finalWidth = double.IsInfinity(availableSize.Width) ? maxWidth : Math.Min(maxWidth, availableSize.Width);
        return new Size(finalWidth, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        List<UIElement> currentLine = new List<UIElement>();
        double currentLineWidth = 0;
        double currentLineHeight = 0;
        double y = 0;

        void ArrangeLine()
        {
            // Example: width 500 and a row 300 wide start at x = 100; a row wider than the panel
            // starts at 0 rather than going negative.
            double x = Math.Max(0, (finalSize.Width - currentLineWidth) / 2);
            foreach (UIElement lineChild in currentLine)
            {
                // Every child gets the full height of its row, not only its own height.
                lineChild.Arrange(new Rect(x, y, lineChild.DesiredSize.Width, currentLineHeight));
                x += lineChild.DesiredSize.Width;
            }
            y += currentLineHeight;
            currentLine.Clear();
            currentLineWidth = 0;
            currentLineHeight = 0;
        }

        foreach (UIElement child in InternalChildren)
        {
            Size childSize = child.DesiredSize;
            // Same wrapping rule as Measure, but checked against the arranged width, which can
            // differ from the width measured.
            if (currentLineWidth + childSize.Width > finalSize.Width && currentLine.Count > 0)
            {
                ArrangeLine();
            }

            currentLine.Add(child);
            currentLineWidth += childSize.Width;
            currentLineHeight = Math.Max(currentLineHeight, childSize.Height);
        }

        if (currentLine.Count > 0)
        {
            ArrangeLine();
        }

        return finalSize;
    }
}
