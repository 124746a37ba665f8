namespace SelraVik.Core;

/// <summary>
/// One parsed <c>imageinfo.xml</c>. It holds the root <c>&lt;guid&gt;</c> and one
/// <see cref="JalleliaCameraBlock"/> per camera, in document order.
/// </summary>
public sealed record JalleliaImageInfo(string Guid, IReadOnlyList<JalleliaCameraBlock> Cameras)
{
    /// <summary>
    /// The earliest positive <c>timetick_unix_us</c> across all frames of all
    /// cameras, as UTC. It is <see cref="DateTime.MinValue"/> when no frame
    /// carries one.
    /// </summary>
    public DateTime InstantUtc
    {
        get
        {
            var best = long.MaxValue;
            foreach (var cam in Cameras)
                foreach (var frame in cam.Frames)
                    if (frame.TimetickUnixUs > 0 && frame.TimetickUnixUs < best)
                        best = frame.TimetickUnixUs;
            return best == long.MaxValue
                ? DateTime.MinValue
                : DateTime.UnixEpoch.AddTicks(best * 10L); // µs → .NET ticks
        }
    }

    /// <summary>The camera ids joined with "&gt;", in the order the XML lists
    /// them; the ids are not sorted.</summary>
    public string CameraOrder => string.Join(">", Cameras.Select(c => c.Id));
}
