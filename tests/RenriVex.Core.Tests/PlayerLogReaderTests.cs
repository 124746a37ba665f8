/*
 * Feeds PlayerLogReader lines of JSON events and checks the round state it derives. Only the last
 * AppStarted and the events after it count, and a resume and the mulligan and unplayable tallies
 * are tracked. A round end or a return to the mode menu clears the loaded round, and a missing or
 * empty log gives null.
 */
using RenriVex.Core.Services;
using RenriVex.Tests;

namespace RenriVex.Core.Tests;

public class PlayerLogReaderTests
{
    /// <summary>
    /// Builds one event as JSON with its name and a params object holding the given raw members.
    /// </summary>
    private static string E(string name, string p = "") => $"{{\"name\":\"{name}\",\"params\":{{{p}}}}}";

    [Fact]
    public void Reads_the_round_state_after_the_last_app_start()
    {
        using var save = new SaveFolder();
        save.Log(
            E("AppStarted"), E("GameStart", "\"courseName\":\"Old\""), E("Mulligan"),
            E("AppStarted"),
            E("GameInitialize", "\"courseName\":\"Pine Hills\",\"gameName\":\"Stroke\""),
            E("GameResumeConfirm"), E("GamePlayHole", "\"holeNumber\":3"),
            E("Mulligan"), E("Mulligan"), E("UnplayableLie"));

        // Everything before the second AppStarted, including its GameStart and Mulligan, is
        // ignored; that AppStarted and the six events after it make the count of 7.
        AppState state = PlayerLogReader.Read(save.Paths.PlayerLog)!;

        Assert.True(state.RoundLoaded);
        Assert.Equal(("Pine Hills", "Stroke", 3), (state.Course, state.Game, state.Hole));
        Assert.Equal((2, 1, true), (state.Mulligans, state.Unplayable, state.Resumed));
        Assert.Equal(7, state.Events);
    }

    [Theory]
    [InlineData("GameEnd", "")]
    [InlineData("AllHolesFinished", "")]
    [InlineData("page_view", "\"page_location\":\"/sim/select_mode\"")]
    public void A_round_end_or_the_mode_menu_unloads_the_round(string name, string p)
    {
        // Parse takes bare event lines, without the prefix that SaveFolder.Log adds.
        AppState state = PlayerLogReader.Parse(E("AppStarted") + "\n" + E("GameStart") + "\n" + E(name, p));

        Assert.False(state.RoundLoaded);
    }

    [Fact]
    public void A_missing_or_empty_log_reads_as_no_state()
    {
        using var save = new SaveFolder();
        // The session folder exists, but no log file has been written yet.
        Assert.Null(PlayerLogReader.Read(save.Paths.PlayerLog));
        File.WriteAllText(save.Paths.PlayerLog, "");
        Assert.Null(PlayerLogReader.Read(save.Paths.PlayerLog));
    }
}
