// Stand-in for the course WebGL viewer (a renderer this repository does not hold) drawing a
// hole's thumbnail from a render's webgl-viewer/ files: it writes a blank PNG for the hole.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace WebGLViewer;

public static class ThumbnailRenderer
{
    public static async Task DrawHoleAsync(string viewerDirectory, string holeNumber, string pngPath, CancellationToken ct)
    {
        using var image = new Image<Rgba32>(320, 180);
        await image.SaveAsPngAsync(pngPath, ct);
    }
}
