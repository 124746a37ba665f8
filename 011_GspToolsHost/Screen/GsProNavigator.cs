namespace GspTools.Screen;

public enum NavOutcome
{
    Ok,
    /// <summary>Another program is driving the simulator's menus.</summary>
    Busy,
    /// <summary>The settings pages could not be reached from the screen shown.</summary>
    ScreenUnknown,
    /// <summary>The settings pages showed no PLAYERS tab.</summary>
    NotFound,
}

public sealed record NavResult(NavOutcome Outcome, IReadOnlyList<string> Steps, string Build);

/// <summary>Puts the simulator on a page of its menus, leaving what the page holds as it is.</summary>
public sealed class GsProNavigator
{
    private readonly MenuDrive _drive;

    private GsProNavigator(MenuDrive drive) => _drive = drive;

    public static (GsProNavigator? Navigator, ScreenSession? Session, string? Unusable) TryCreateLive(Action<string>? log = null)
    {
        var (drive, session, unusable) = MenuDrive.TryCreateLive(log);
        return drive is null ? (null, null, unusable) : (new GsProNavigator(drive), session, null);
    }

    /// <summary>Opens Settings, then its PLAYERS tab.</summary>
    public async Task<NavResult> OpenPlayersAsync()
    {
        var outcome = NavOutcome.Busy;
        await MenuDrive.ExclusiveAsync(async () =>
        {
            if (await _drive.OpenSettingsAsync().ConfigureAwait(false) != GsProScreen.Settings)
                outcome = NavOutcome.ScreenUnknown;
            else
                outcome = await _drive.ClickAsync(GsProScreenReader.PlayersLabel, exact: true).ConfigureAwait(false)
                    ? NavOutcome.Ok
                    : NavOutcome.NotFound;
        }).ConfigureAwait(false);
        return new NavResult(outcome, _drive.Steps, _drive.Build);
    }
}
