/*
 * Checks GsProScreenReader's screen classification and its label lookup on text lines built by
 * Lines. Each case decides the screen from which labels appear, and lookups return the matching
 * line with its centre.
 */
namespace GspTools.Screen.Tests;

public class ScreenRecognitionTests
{
    /// <summary>
    /// Line i is placed at x 100, y 40·i, with width 80 and height 20, so the second line's centre
    /// is (140, 50).
    /// </summary>
    private static TextLine[] Lines(params string[] texts) =>
        texts.Select((t, i) => new TextLine(t, 100, 40 * i, 80, 20)).ToArray();

    [Fact]
    public void Screens_AreToldApartByTheLabelsShowing()
    {
        Assert.Equal(GsProScreen.Settings, GsProScreenReader.Classify(Lines("Audio", "Reset  GSPro Connect.")));
        Assert.Equal(GsProScreen.Settings, GsProScreenReader.Classify(Lines("settings", "Players", "Graphics")));
        Assert.Equal(GsProScreen.Menu, GsProScreenReader.Classify(Lines("Resume", "SETTINGS", "Quit")));
        Assert.Equal(GsProScreen.Play, GsProScreenReader.Classify(Lines("142 yds", "MENU")));
        // A label word inside a longer sentence does not identify a screen, and an empty set of
        // lines gives Unknown.
        Assert.Equal(GsProScreen.Unknown, GsProScreenReader.Classify(Lines("Loading course", "Settings saved automatically")));
        Assert.Equal(GsProScreen.Unknown, GsProScreenReader.Classify([]));
    }

    [Fact]
    public void FindLine_MatchesWholeLabelsUnlessAskedForPart()
    {
        var lines = Lines("PLAYERS LIST", "Players:");
        // Exact matching ignores case and the trailing colon but not extra words, so PLAYERS LIST
        // is skipped and Players: is returned.
        var found = GsProScreenReader.FindLine(lines, "players", exact: true)!;

        Assert.Equal("Players:", found.Text);
        Assert.Equal((140, 50), (found.CenterX, found.CenterY));
        Assert.Equal("PLAYERS LIST", GsProScreenReader.FindLine(lines, "players", exact: false)!.Text);
        Assert.Null(GsProScreenReader.FindLine(lines, "Settings", exact: false));
    }
}
