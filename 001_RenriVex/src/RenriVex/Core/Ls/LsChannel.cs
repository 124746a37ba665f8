namespace RenriVex.Core.Ls;

/// <summary>One channel, by the array it belongs to and its position within that array.</summary>
/// <remarks>
/// Every label below — raster column, tester column, board — is derived from these two values.
/// </remarks>
/// <param name="Array">The array the channel belongs to.</param>
/// <param name="Element">Zero-based within the array, which numbers each of its channels independently from zero.</param>
public readonly record struct LsChannel(
    LsArray Array,
    int Element)
{
    /// <summary>
    /// Where the channel lands in the raster: the array's offset plus the element.
    /// </summary>
    public int Raster => Array.RasterOffset() + Element;

    /// <summary>The tester column label for this channel.</summary>
    public string TesterColumn => Array.TesterColumn();

    /// <summary>The device-side board (1 for D and I, 2–5 for the curtains).</summary>
    public int EsBoard => Array.EsBoard();

    /// <summary>
    /// The physical board; not known, so always null.
    /// </summary>
    public string? PhysicalBoard => null;

    public override string ToString() => $"{Array}:{Element}";

    /// <summary>This channel's labels at once.</summary>
    public ArrayLabel Label => new(
        Array.ToString(),
        TesterColumn,
        EsBoard,
        PhysicalBoard,
        PhysicalConfidence);

    /// <summary>The confidence in <see cref="PhysicalBoard"/>.</summary>
    public const string PhysicalConfidence = "unknown";

    /// <summary>The channel one raster column contains. <paramref name="column"/> is 0 to 319.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="column"/> is outside 0…319.</exception>
    public static LsChannel FromRaster(int column)
    {
        foreach (var array in LsArrays.All)
        {
            int offset = array.RasterOffset();
            if (column >= offset && column < offset + array.Width())
            {
                return new LsChannel(array, column - offset);
            }
        }
        throw new ArgumentOutOfRangeException(nameof(column), column, "not a raster column");
    }

    /// <summary>Parses <c>F2:58</c>. The element number is range-checked against the array's width.</summary>
    public static LsChannel Parse(string text)
    {
        int separator = text.IndexOf(':');
        if (separator <= 0 || !int.TryParse(text.AsSpan(separator + 1), out int element))
        {
            throw new FormatException($"a channel is ARRAY:ELEMENT, e.g. F2:58; got '{text}'");
        }

        var array = LsArrays.Parse(text[..separator]);
        if (element < 0 || element >= array.Width())
        {
            throw new FormatException($"{array} has {array.Width()} channels; got {element}");
        }

        return new LsChannel(array, element);
    }
}
