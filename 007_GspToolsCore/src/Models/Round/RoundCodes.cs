namespace GspTools.Core.Models.Round;

/// <summary>The sim's surface numbers, as the shot rows' Starting/EndingSurface hold them (see <see cref="Surface"/>).</summary>
public static class SurfaceType
{
    public const int Green = (int)Surface.Green;
}

/// <summary>The sim's ShotResult numbers.</summary>
public static class ShotResultCode
{
    public const int Good = 0;
    public const int Mulligan = 1;
    public const int OutOfBounds = 2;
}
