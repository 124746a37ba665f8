/*
 * Holds one read-only status entry: level, text and optional detail, set once by the constructor.
 */
namespace UiTools.Status;

public sealed class StatusLine
{
    public StatusLine(StatusLevel level, string text, string? detail = null)
    {
        Level = level;
        Text = text;
        Detail = detail;
    }

    public StatusLevel Level { get; }
    public string Text { get; }
    public string? Detail { get; }

    /// <summary>
    /// Treats empty detail the same as null.
    /// </summary>
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
}
