namespace RenriVex.Core.Imaging;

using System.Linq;

/// <summary>Knobs of the spin-center estimate; none of them is a decision about where the ball is.</summary>
public sealed record SpinPhotometryOptions
{
    /// <summary>The body's shutter in microseconds, or null to read it from the capture.</summary>
    public double? ExposureTimeUs { get; init; }

    /// <summary>How many balls the frame is asked for.</summary>
    public int MaxBalls { get; init; } = 3;

    /// <summary>Smallest blob worth looking in.</summary>
    public int MinArea { get; init; } = 400;

    /// <summary>Largest blob worth looking in.</summary>
    public int MaxArea { get; init; } = 12000;

    /// <summary>Floor of the detection threshold in 8-bit counts; a noise floor, not a tuned level.</summary>
    public double MinThreshold { get; init; } = 4.0;

    /// <summary>How many noise standard deviations above the bias is signal.</summary>
    public double NoiseSigmas { get; init; } = 5.0;

    /// <summary>The default settings.</summary>
    public static SpinPhotometryOptions Default { get; } = new();
}
