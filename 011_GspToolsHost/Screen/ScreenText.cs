using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;

namespace GspTools.Screen;

/// <summary>Reads the text lines of a frame with the Windows OCR engine.</summary>
public sealed class ScreenText
{
    private readonly OcrEngine _engine;

    private ScreenText(OcrEngine engine) => _engine = engine;

    /// <summary>The OCR engine for the user's languages, or null when Windows has none.</summary>
    public static ScreenText? TryCreate()
    {
        try
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            return engine is null ? null : new ScreenText(engine);
        }
        catch (Exception)
        {
            // No WinRT here (older Windows, server core): no text reader.
            return null;
        }
    }

    public async Task<IReadOnlyList<TextLine>> ReadAsync(ScreenFrame frame)
    {
        // The engine refuses images above its size limit: read every n-th pixel of larger frames.
        int step = (int)Math.Ceiling(Math.Max(frame.Width, frame.Height) / (double)OcrEngine.MaxImageDimension);
        var (pixels, width, height) = step > 1 ? Shrink(frame, step) : (frame.Pixels, frame.Width, frame.Height);
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            CryptographicBuffer.CreateFromByteArray(pixels),
            BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        var result = await _engine.RecognizeAsync(bitmap);
        step = Math.Max(step, 1);
        var lines = new List<TextLine>();
        foreach (var line in result.Lines)
        {
            if (line.Words.Count == 0)
                continue;
            double left = line.Words.Min(w => w.BoundingRect.X);
            double top = line.Words.Min(w => w.BoundingRect.Y);
            double right = line.Words.Max(w => w.BoundingRect.X + w.BoundingRect.Width);
            double bottom = line.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
            lines.Add(new TextLine(line.Text, (int)(left * step), (int)(top * step),
                (int)((right - left) * step), (int)((bottom - top) * step)));
        }
        return lines;
    }

    private static (byte[] Pixels, int Width, int Height) Shrink(ScreenFrame frame, int step)
    {
        int width = frame.Width / step, height = frame.Height / step;
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                Buffer.BlockCopy(frame.Pixels, ((y * step) * frame.Width + x * step) * 4, pixels, (y * width + x) * 4, 4);
        return (pixels, width, height);
    }
}
