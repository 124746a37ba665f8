namespace GspTools.Screen;

/// <summary>The simulator screens the menu drive knows how to start from.</summary>
public enum GsProScreen
{
    /// <summary>Nothing known is readable: starting, loading, or a screen the drive has no labels for.</summary>
    Unknown,
    /// <summary>Play view with its MENU button.</summary>
    Play,
    /// <summary>The menu is open and offers SETTINGS.</summary>
    Menu,
    /// <summary>The settings pages: the PLAYERS tab or the connector's reset button is showing.</summary>
    Settings,
}

public sealed record ScreenObservation(GsProScreen State, IReadOnlyList<TextLine> Lines);

/// <summary>Tells which screen a frame shows from the text lines read off it.</summary>
public sealed class GsProScreenReader(ScreenText ocr)
{
    public const string MenuLabel = "MENU";
    public const string SettingsLabel = "SETTINGS";
    public const string PlayersLabel = "PLAYERS";
    public const string ResetConnectLabel = "RESET GSPRO CONNECT";

    public async Task<ScreenObservation> ObserveAsync(ScreenFrame frame)
    {
        var lines = await ocr.ReadAsync(frame).ConfigureAwait(false);
        return new ScreenObservation(Classify(lines), lines);
    }

    public static GsProScreen Classify(IReadOnlyList<TextLine> lines)
    {
        if (FindLine(lines, ResetConnectLabel, exact: false) is not null)
            return GsProScreen.Settings;
        bool settings = FindLine(lines, SettingsLabel, exact: true) is not null;
        if (settings && FindLine(lines, PlayersLabel, exact: true) is not null)
            return GsProScreen.Settings;
        if (settings)
            return GsProScreen.Menu;
        return FindLine(lines, MenuLabel, exact: true) is not null ? GsProScreen.Play : GsProScreen.Unknown;
    }

    /// <summary>
    /// The line that reads <paramref name="label"/> (whole line when <paramref name="exact"/>,
    /// else anywhere in it), ignoring case, spacing and trailing punctuation.
    /// </summary>
    public static TextLine? FindLine(IReadOnlyList<TextLine> lines, string label, bool exact)
    {
        string wanted = Normalize(label);
        foreach (var line in lines)
        {
            string text = Normalize(line.Text);
            if (exact ? text == wanted : text.Contains(wanted, StringComparison.Ordinal))
                return line;
        }
        return null;
    }

    internal static string Normalize(string text) =>
        string.Join(' ', text.ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .TrimEnd('.', ':', '>', '|');
}
