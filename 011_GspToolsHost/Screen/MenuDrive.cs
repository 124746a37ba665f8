namespace GspTools.Screen;

/// <summary>
/// Walks the simulator's menus by reading its screen and clicking the labels it finds. One drive
/// at a time per machine: the named lock keeps two programs from clicking the same menus.
/// </summary>
internal sealed class MenuDrive(GsProWindow window, ScreenText ocr, ScreenSession session, Action<string>? log)
{
    private const string LockName = @"Local\GspTools.Screen.MenuDrive";
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(800);
    private readonly List<string> _steps = [];
    private readonly GsProScreenReader _reader = new(ocr);

    public IReadOnlyList<string> Steps => _steps;
    public string Build => window.Build();

    /// <summary>The live parts, or why the screen can't be driven here.</summary>
    public static (MenuDrive? Drive, ScreenSession? Session, string? Unusable) TryCreateLive(Action<string>? log)
    {
        var window = GsProWindow.Find();
        if (window is null)
            return (null, null, "GSPro has no window");
        var ocr = ScreenText.TryCreate();
        if (ocr is null)
            return (null, null, "Windows has no text recognition for the user's languages");
        var session = new ScreenSession();
        return (new MenuDrive(window, ocr, session, log), session, null);
    }

    /// <summary>Runs <paramref name="body"/> holding the machine-wide drive lock; false when another drive holds it.</summary>
    public static async Task<bool> ExclusiveAsync(Func<Task> body)
    {
        // A named semaphore, unlike a mutex, may be released from whichever thread the body ends on.
        using var gate = new Semaphore(1, 1, LockName);
        if (!gate.WaitOne(0))
            return false;
        try
        {
            await body().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
        return true;
    }

    public void Step(string text)
    {
        _steps.Add(text);
        log?.Invoke(text);
    }

    public async Task<(ScreenFrame Frame, ScreenObservation Seen)?> LookAsync()
    {
        if (!window.IsForeground)
            window.BringToFront();
        await Task.Delay(SettleDelay).ConfigureAwait(false);
        var frame = window.Capture();
        if (frame is null)
        {
            Step("no capture (window gone or not in front)");
            return null;
        }
        var seen = await _reader.ObserveAsync(frame).ConfigureAwait(false);
        Step($"screen: {seen.State}");
        return (frame, seen);
    }

    /// <summary>Clicks the line reading <paramref name="label"/> on the current screen.</summary>
    public async Task<bool> ClickAsync(string label, bool exact)
    {
        if (await LookAsync().ConfigureAwait(false) is not var (frame, seen))
            return false;
        var line = GsProScreenReader.FindLine(seen.Lines, label, exact);
        if (line is null)
        {
            Step($"'{label}' not on screen");
            return false;
        }
        session.Click(frame, line);
        Step($"clicked '{line.Text}'");
        return true;
    }

    /// <summary>Gets to the settings pages from play, the menu or (after one Escape) an unknown screen.</summary>
    public async Task<GsProScreen> OpenSettingsAsync()
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (await LookAsync().ConfigureAwait(false) is not var (_, seen))
                return GsProScreen.Unknown;
            switch (seen.State)
            {
                case GsProScreen.Settings:
                    return GsProScreen.Settings;
                case GsProScreen.Menu:
                    await ClickAsync(GsProScreenReader.SettingsLabel, exact: true).ConfigureAwait(false);
                    break;
                case GsProScreen.Play:
                    await ClickAsync(GsProScreenReader.MenuLabel, exact: true).ConfigureAwait(false);
                    break;
                default:
                    session.PressEscape();
                    Step("pressed Escape");
                    break;
            }
        }
        return (await LookAsync().ConfigureAwait(false))?.Seen.State ?? GsProScreen.Unknown;
    }
}
