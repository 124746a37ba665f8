namespace WelmeTor.Services;

/// <summary>
/// The timestamp format every JSON message WelmeTor writes or reads must
/// use — <c>yyyy-MM-dd'T'HH:mm:ss.fff'Z'</c>, UTC by construction.
///
/// Why <c>CultureInfo.InvariantCulture</c> and not <c>CultureInfo.CurrentCulture</c>:
/// this string goes to another application and is decoded there. The rendering
/// must not change with the recorder computer's regional settings.
/// </summary>
public static class WireTime
{
    public const string Format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>
    /// The instant, rendered in UTC whatever offset the
    /// <see cref="DateTimeOffset"/> carries.
    /// </summary>
    public static string Iso(DateTimeOffset instant) =>
        instant.UtcDateTime.ToString(Format, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A UTC instant is written as it is and a local one is converted.
    /// <see cref="DateTimeKind.Unspecified"/> throws: "unspecified" means nothing
    /// was said about the instant, and guessing a label would be a silent wrong answer.
    /// </summary>
    public static string Iso(DateTime instant)
    {
        return instant.Kind switch
        {
            DateTimeKind.Utc => instant.ToString(Format, System.Globalization.CultureInfo.InvariantCulture),
            // ToUniversalTime rather than a literal "Z" after the same pattern:
            // "...m:ss.fffZ" over a Local value is a wire string that claims to
            // be UTC and is not, and nothing downstream can tell.
            DateTimeKind.Local => instant.ToUniversalTime().ToString(Format, System.Globalization.CultureInfo.InvariantCulture),
            _ => throw new ArgumentException(
                "A DateTime of kind Unspecified cannot be written to the wire: " +
                "nothing says which instant it is, and labelling it UTC would be a " +
                "silent wrong answer. Parse with DateTimeStyles.AssumeUniversal, or " +
                "carry a DateTimeOffset.", nameof(instant)),
        };
    }

    public static string? Iso(DateTime? instant) => instant is { } value ? Iso(value) : null;
}
