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
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            CryptographicBuffer.CreateFromByteArray(frame.Pixels),
            BitmapPixelFormat.Bgra8, frame.Width, frame.Height, BitmapAlphaMode.Premultiplied);
        var result = await _engine.RecognizeAsync(bitmap);
        var lines = new List<TextLine>();
        foreach (var line in result.Lines)
        {
            if (line.Words.Count == 0)
                continue;
            double left = line.Words.Min(w => w.BoundingRect.X);
            double top = line.Words.Min(w => w.BoundingRect.Y);
            double right = line.Words.Max(w => w.BoundingRect.X + w.BoundingRect.Width);
            double bottom = line.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
            lines.Add(new TextLine(line.Text, (int)left, (int)top, (int)(right - left), (int)(bottom - top)));
        }
        return lines;
    }
}
