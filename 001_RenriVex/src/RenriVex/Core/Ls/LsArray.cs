namespace RenriVex.Core.Ls;

/// <summary>
/// Which array a channel belongs to.
/// </summary>
/// <remarks>
/// <see cref="D"/> and <see cref="I"/> are 32 wide; the four curtains are 64 wide.
/// </remarks>
public enum LsArray
{
    /// <summary>The D array: 32 channels.</summary>
    D,
    /// <summary>The I array: 32 channels — together with <see cref="D"/>, board 1.</summary>
    I,
    /// <summary>The first fence curtain.</summary>
    F1,
    /// <summary>The second fence curtain.</summary>
    F2,
    /// <summary>The first side curtain.</summary>
    L1,
    /// <summary>The second side curtain.</summary>
    L2,
}

/// <summary>One channel's name in each vocabulary — see <see cref="LsChannel.Label"/>.</summary>
public sealed record ArrayLabel(
    string ArrayName,
    string TesterColumn,
    int EsBoard,
    string? PhysicalBoard,
    string PhysicalConfidence);

public static class LsArrays
{
    /// <summary>The raster's span: 2 × 32 + 4 × 64 curtains.</summary>
    public const int TotalChannels = 2 * 32 + 4 * 64;

    public static readonly IReadOnlyList<LsArray> All =
        [LsArray.D, LsArray.I, LsArray.F1, LsArray.F2, LsArray.L1, LsArray.L2];

    /// <summary>How many channels the array has.</summary>
    public static int Width(this LsArray array) => array is LsArray.D or LsArray.I ? 32 : 64;

    /// <summary>Where the array begins in the raster.</summary>
    public static int RasterOffset(this LsArray array) => array switch
    {
        LsArray.D => 0,
        LsArray.I => 32,
        LsArray.F1 => 64,
        LsArray.F2 => 128,
        LsArray.L1 => 192,
        LsArray.L2 => 256,
        _ => throw new ArgumentOutOfRangeException(nameof(array)),
    };

    /// <summary>The tester column label for these channels.</summary>
    public static string TesterColumn(this LsArray array) => array switch
    {
        LsArray.D => "1-B",
        LsArray.I => "1-A",
        LsArray.F1 => "2",
        LsArray.F2 => "3",
        LsArray.L1 => "4",
        LsArray.L2 => "5",
        _ => throw new ArgumentOutOfRangeException(nameof(array)),
    };

    /// <summary>The device-side board: D and I are board 1, and F1..L2
    /// are boards 2..5.</summary>
    public static int EsBoard(this LsArray array) => array switch
    {
        LsArray.D or LsArray.I => 1,
        LsArray.F1 => 2,
        LsArray.F2 => 3,
        LsArray.L1 => 4,
        LsArray.L2 => 5,
        _ => throw new ArgumentOutOfRangeException(nameof(array)),
    };

    public static bool IsCurtain(this LsArray array) => array is LsArray.F1 or LsArray.F2 or LsArray.L1 or LsArray.L2;

    /// <summary>Parses an array's name, case-insensitively.</summary>
    public static LsArray Parse(string name) => name.ToUpperInvariant() switch
    {
        "D" => LsArray.D,
        "I" => LsArray.I,
        "F1" => LsArray.F1,
        "F2" => LsArray.F2,
        "L1" => LsArray.L1,
        "L2" => LsArray.L2,
        _ => throw new FormatException($"not an LS array: '{name}'"),
    };

    public static bool TryParse(string name, out LsArray array)
    {
        try
        {
            array = Parse(name);
            return true;
        }
        catch (FormatException)
        {
            array = default;
            return false;
        }
    }
}
