using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>
/// The ball's flight: a trail of positions, the times they belong to, the velocities beside them and a rotation.
/// </summary>
public sealed class Trajectory
{
    /// <summary>The default simplification tolerance, in metres.</summary>
    public const double ContractToleranceMeters = 0.1;

    /// <summary>The default cap on simplified points.</summary>
    public const int ContractMaxPoints = 400;
    private readonly List<Vector3> _positions = [];
    private readonly List<float> _times = [];
    private readonly List<Vector3> _velocities = [];
    /// <summary>Scalar 1: the trajectory's identifier, empty when the bytes named none.</summary>
    public string Id { get; private set; } = "";
    /// <summary>Scalar 2: the rotation.</summary>
    public Vector3 Rotation { get; private set; }
    /// <summary>Scalar 3: where the ball was.</summary>
    public IReadOnlyList<Vector3> Positions => _positions;
    /// <summary>Scalar 4: when, in seconds.</summary>
    public IReadOnlyList<float> Times => _times;
    /// <summary>Scalar 5: how fast the ball was going, beside where it was.</summary>
    public IReadOnlyList<Vector3> Velocities => _velocities;

    /// <summary>How many points the flight has — the positions' count. Check <see cref="IsParallel"/> before
    /// trusting Times[i] to belong to Positions[i].</summary>
    public int SampleCount => _positions.Count;

    /// <summary>True when positions, times and velocities agree in length.</summary>
    public bool IsParallel => _positions.Count == _times.Count && _times.Count == _velocities.Count;

    /// <summary>Flight time in seconds — the last time — or null where no times were supplied.</summary>
    public float? TimeToRest => _times.Count > 0 ? _times[^1] : null;

    /// <summary>The flight as time and position pairs.</summary>
    /// <remarks>
    /// Shortens to at most <paramref name="maxPoints"/> by evenly spaced index decimation, in ONE pass —
    /// never by per-column <c>Skip</c>. A column-wise strider would pair time[k] with position[j].
    ///
    /// The first and last index are always kept, and each kept source index is
    /// <c>round(k * (count - 1) / (max - 1))</c>.
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxPoints"/> is below 2.</exception>
    public IReadOnlyList<(float TimeSec, Vector3 Position)> Decimate(int maxPoints)
    {
        if (maxPoints < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(maxPoints));
        }

        int pairs = Math.Min(_positions.Count, _times.Count);
        List<(float TimeSec, Vector3 Position)> result = new(Math.Min(pairs, maxPoints));
        if (pairs == 0)
        {
            return result;
        }

        if (pairs <= maxPoints)
        {
            for (int i = 0; i < pairs; i++)
            {
                result.Add((_times[i], _positions[i]));
            }

            return result;
        }

        for (int k = 0; k < maxPoints; k++)
        {
            int index = (int)Math.Round(k * (pairs - 1) / (double)(maxPoints - 1));
            result.Add((_times[index], _positions[index]));
        }

        return result;
    }

    /// <summary>The flight simplified to within <paramref name="toleranceMeters"/>, positions rounded to four decimals.</summary>
    /// <param name="toleranceMeters">Straight-line deviation allowed in metres (e.g. 0.1 m = 10 cm).</param>
    /// <param name="maxPoints">The cap on points; the tolerance doubles until the result is within it.</param>
    /// <returns>Keyframes in order, endpoints kept.</returns>
    public IReadOnlyList<(double X, double Y, double Z)> Simplify(
        double toleranceMeters = ContractToleranceMeters,
        int maxPoints = ContractMaxPoints)
    {
        if (maxPoints < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(maxPoints));
        }

        if (_positions.Count < 2)
        {
            return [];
        }

        var source = new (double X, double Y, double Z)[_positions.Count];
        for (int i = 0; i < source.Length; i++)
        {
            source[i] = (Math.Round(_positions[i].X, 4), Math.Round(_positions[i].Y, 4), Math.Round(_positions[i].Z, 4));
        }

        double tolerance = toleranceMeters;
        var simplified = SimplifyPath(source, tolerance);
        while (simplified.Count > maxPoints)
        {
            tolerance = tolerance > 0.0 ? tolerance * 2.0 : ContractToleranceMeters;
            simplified = SimplifyPath(source, tolerance);
        }

        return simplified;
    }

    /// <summary>
    /// Ramer–Douglas–Peucker over 3D points in an explicit work stack.
    /// </summary>
    /// <remarks>
    /// The explicit stack replaces recursion, so a long trace cannot overflow the call stack. The stack holds
    /// <c>(first, last)</c> ranges still to examine.
    /// </remarks>
    internal static List<(double X, double Y, double Z)> SimplifyPath(
        IReadOnlyList<(double X, double Y, double Z)> points,
        double epsilon)
    {
        int count = points.Count;
        if (count < 3)
        {
            return points.ToList();
        }

        var keep = new bool[count];
        keep[0] = true;
        keep[count - 1] = true;

        double epsilonSquared = epsilon * epsilon;
        var pending = new Stack<(int First, int Last)>();
        pending.Push((0, count - 1));

        while (pending.Count > 0)
        {
            var (first, last) = pending.Pop();
            double ax = points[first].X, ay = points[first].Y, az = points[first].Z;
            double bx = points[last].X, by = points[last].Y, bz = points[last].Z;
            double abx = bx - ax, aby = by - ay, abz = bz - az;
            double abLengthSquared = abx * abx + aby * aby + abz * abz;

            double maxDistanceSquared = epsilonSquared;
            int maxIndex = -1;
            for (int i = first + 1; i < last; i++)
            {
                double px = points[i].X - ax, py = points[i].Y - ay, pz = points[i].Z - az;
                double t = abLengthSquared > 0.0
                    ? (px * abx + py * aby + pz * abz) / abLengthSquared
                    : 0.0;
                t = t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
                double dx = px - t * abx, dy = py - t * aby, dz = pz - t * abz;
                double distanceSquared = dx * dx + dy * dy + dz * dz;
                if (distanceSquared > maxDistanceSquared)
                {
                    maxDistanceSquared = distanceSquared;
                    maxIndex = i;
                }
            }

            if (maxIndex < 0)
            {
                continue;
            }

            keep[maxIndex] = true;
            pending.Push((first, maxIndex));
            pending.Push((maxIndex, last));
        }

        var kept = new List<(double X, double Y, double Z)>();
        for (int i = 0; i < count; i++)
        {
            if (keep[i])
            {
                kept.Add(points[i]);
            }
        }

        return kept;
    }

    /// <summary>Parses a trajectory's bytes; absent scalars are simply never set.</summary>
    public static Trajectory Read(ReadOnlySpan<byte> message)
    {
        Trajectory result = new();
        XgaReader reader = new(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1:
                    result.Id = reader.String();
                    break;
                case 2:
                    result.Rotation = Vector3.Read(reader.Bytes());
                    break;
                case 3:
                    result._positions.Add(Vector3.Read(reader.Bytes()));
                    break;
                case 4:
                    if (reader.WireType == WireType.Fixed32)
                    {
                        result._times.Add(reader.Float());
                    }
                    else
                    {
                        ReadPackedFloats(reader.Bytes(), result._times);
                    }

                    break;
                case 5:
                    result._velocities.Add(Vector3.Read(reader.Bytes()));
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }
        return result;
    }

    private static void ReadPackedFloats(ReadOnlySpan<byte> packed, List<float> into)
    {
        for (int i = 0; i + 4 <= packed.Length; i += 4)
        {
            into.Add(System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(packed.Slice(i, 4)));
        }
    }
}
