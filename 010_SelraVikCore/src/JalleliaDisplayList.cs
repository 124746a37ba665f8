/*
 * Numbers displays for selection: the one at origin (0,0) becomes #1 Primary, and the rest are
 * numbered from 2 in left-then-top order and labelled Left, Center or Right relative to the
 * primary's width. NumberOf reads the number back from such a label.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelraVik.Core;

public sealed record JalleliaDisplayEntry(int InputIndex, int Number, string Text);

public static class JalleliaDisplayList
{
    public static IReadOnlyList<JalleliaDisplayEntry> Build(
        IReadOnlyList<(Rectangle Bounds, Size PixelSize)> displays)
    {
        var order = Enumerable.Range(0, displays.Count)
            .OrderBy(i => displays[i].Bounds.Left)
            .ThenBy(i => displays[i].Bounds.Top)
            .ToList();

        var entries = new List<JalleliaDisplayEntry>();
        // This is -1 when no display sits at (0,0). There is then no #1 entry, rightEdge stays 0,
        // and numbering still starts at 2.
        var primary = order.FirstOrDefault(i => displays[i].Bounds.Left == 0 && displays[i].Bounds.Top == 0, -1);
        int rightEdge = 0;

        if (primary >= 0)
        {
            var size = displays[primary].PixelSize;
            entries.Add(new JalleliaDisplayEntry(primary, 1, $"#1: {size.Width} x {size.Height} Primary"));
            rightEdge = size.Width;
        }

        int number = 2;
        foreach (var index in order)
        {
            if (index == primary)
                continue;
            var (bounds, pixelSize) = displays[index];
            // Example: with a 1920-wide primary, a display at Left -1280 is Left, one whose Right
            // is at most 1920 is Center, and one spanning 1920–3840 is Right.
            string position = bounds.Left < 0 ? "Left" : bounds.Right <= rightEdge ? "Center" : "Right";
            entries.Add(new JalleliaDisplayEntry(index, number, $"#{number}: {pixelSize.Width} x {pixelSize.Height} {position}"));
            number++;
        }
        return entries;
    }

    /// <summary>"#2: 3840 x 2160 Center" → 2.</summary>
    public static int? NumberOf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Example: "Display 3 (X)" splits into "3" and "X)", which gives 3.
        var parts = text.Replace("Display", "").Replace("#", "").Split(['(', ':', ' '], System.StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 && int.TryParse(parts[0].Trim(), out var number) ? number : null;
    }
}
