namespace GspTools.Screen;

/// <summary>
/// One capture of the simulator's client area: 32-bit BGRA pixels, top row first, and where
/// the area sat on the screen when it was taken.
/// </summary>
public sealed class ScreenFrame(int left, int top, int width, int height, byte[] pixels)
{
    public int Left { get; } = left;
    public int Top { get; } = top;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[] Pixels { get; } = pixels;
}

/// <summary>One line of text read off a frame, with its box in frame pixels.</summary>
public sealed record TextLine(string Text, int X, int Y, int Width, int Height)
{
    public int CenterX => X + Width / 2;
    public int CenterY => Y + Height / 2;
}
