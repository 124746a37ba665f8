namespace GspTools.Core.Models.Round;

/// <summary>A point in the sim's world, in metres.</summary>
public class Position3D(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
}
