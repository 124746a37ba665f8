// Stand-in for SixLabors.ImageSharp.Drawing (its registry release needs a paid licence): only
// RichTextOptions, Pens.Solid and the two DrawText calls of the watermark. The glyph outlines come
// from SixLabors.Fonts; they are filled with the non-zero rule at pixel centres, and a pen's
// outline is the fill grown by half the pen's width.
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>Text layout options for drawing.</summary>
public class RichTextOptions : TextOptions
{
    public RichTextOptions(Font font) : base(font)
    {
    }
}

/// <summary>A solid outline.</summary>
public sealed class Pen
{
    internal Pen(Color color, float width)
    {
        Color = color;
        Width = width;
    }

    public Color Color { get; }
    public float Width { get; }
}

public static class Pens
{
    public static Pen Solid(Color color, float width) => new(color, width);
}

public static class DrawTextExtensions
{
    /// <summary>Fills the text's glyphs.</summary>
    public static IImageProcessingContext DrawText(this IImageProcessingContext source, RichTextOptions options, string text, Color color) =>
        Paint(source, options, text, color, 0f);

    /// <summary>Outlines the text's glyphs.</summary>
    public static IImageProcessingContext DrawText(this IImageProcessingContext source, RichTextOptions options, string text, Pen pen) =>
        Paint(source, options, text, pen.Color, pen.Width / 2f);

    private static IImageProcessingContext Paint(IImageProcessingContext source, RichTextOptions options, string text, Color color, float grow)
    {
        var outlines = new OutlineCollector();
        TextRenderer.RenderTextTo(outlines, text, options);
        var size = source.GetCurrentSize();
        var mask = Fill(outlines.Figures, size.Width, size.Height);
        // The pen path paints the filled glyphs and then widens them, so the interior of each
        // glyph is painted as well. ImageSharp.Drawing strokes only the glyph outlines.
        if (grow > 0) mask = Grow(mask, size.Width, size.Height, grow);
        var paint = color.ToPixel<RgbaVector>();
        var value = new Vector4(paint.R, paint.G, paint.B, paint.A);
        // Covered pixels are overwritten with the colour, with no alpha blending and no
        // antialiasing, because the mask is all-or-nothing per pixel centre. ImageSharp.Drawing
        // blends through the context's graphics options and antialiases edges by default.
        return source.ProcessPixelRowsAsVector4((row, start) =>
        {
            for (int x = 0; x < row.Length; x++)
                if (mask[start.Y * size.Width + start.X + x])
                    row[x] = value;
        });
    }

    /// <summary>Non-zero winding fill of closed figures, sampled at pixel centres.</summary>
    private static bool[] Fill(List<List<Vector2>> figures, int width, int height)
    {
        var mask = new bool[width * height];
        var crossings = new List<(float X, int Dir)>();
        for (int y = 0; y < height; y++)
        {
            float sy = y + 0.5f;
            crossings.Clear();
            foreach (var f in figures)
                for (int i = 0, j = f.Count - 1; i < f.Count; j = i++)
                {
                    Vector2 a = f[j], b = f[i];
                    if ((a.Y <= sy) == (b.Y <= sy)) continue;
                    crossings.Add((a.X + (sy - a.Y) / (b.Y - a.Y) * (b.X - a.X), b.Y > a.Y ? 1 : -1));
                }
            if (crossings.Count == 0) continue;
            crossings.Sort((p, q) => p.X.CompareTo(q.X));
            int winding = 0;
            for (int k = 0; k < crossings.Count - 1; k++)
            {
                winding += crossings[k].Dir;
                if (winding == 0) continue;
                int x0 = Math.Max(0, (int)MathF.Ceiling(crossings[k].X - 0.5f));
                int x1 = Math.Min(width - 1, (int)MathF.Floor(crossings[k + 1].X - 0.5f));
                for (int x = x0; x <= x1; x++) mask[y * width + x] = true;
            }
        }
        return mask;
    }

    private static bool[] Grow(bool[] mask, int width, int height, float radius)
    {
        var grown = (bool[])mask.Clone();
        int r = (int)MathF.Ceiling(radius);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                if (!mask[y * width + x]) continue;
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if (nx >= 0 && ny >= 0 && nx < width && ny < height && dx * dx + dy * dy <= radius * radius)
                            grown[ny * width + nx] = true;
                    }
            }
        return grown;
    }

    /// <summary>Collects glyph outlines as closed polylines, flattening curves.</summary>
    private sealed class OutlineCollector : IGlyphRenderer
    {
        private const int CurveSteps = 8;
        private Vector2 _at;

        public List<List<Vector2>> Figures { get; } = [];

        public void BeginFigure() => Figures.Add([]);
        public void EndFigure() { }
        public void MoveTo(Vector2 point)
        {
            if (Figures.Count == 0 || Figures[^1].Count > 0) Figures.Add([]);
            Figures[^1].Add(_at = point);
        }
        public void LineTo(Vector2 point) => Figures[^1].Add(_at = point);

        public void QuadraticBezierTo(Vector2 control, Vector2 point)
        {
            var from = _at;
            for (int i = 1; i <= CurveSteps; i++)
            {
                float t = i / (float)CurveSteps, u = 1 - t;
                LineTo(u * u * from + 2 * u * t * control + t * t * point);
            }
        }

        public void CubicBezierTo(Vector2 control1, Vector2 control2, Vector2 point)
        {
            var from = _at;
            for (int i = 1; i <= CurveSteps; i++)
            {
                float t = i / (float)CurveSteps, u = 1 - t;
                LineTo(u * u * u * from + 3 * u * u * t * control1 + 3 * u * t * t * control2 + t * t * t * point);
            }
        }

        public void BeginText(in FontRectangle bounds) { }
        public void EndText() { }
        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
        public void EndGlyph() { }
        public TextDecorations EnabledDecorations() => TextDecorations.None;
        public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }
    }
}
