/*
 * Checks the license key helpers. The registration key from HardwareFingerprint must be 32 symbols
 * of the key alphabet and repeatable. KeyFormatter groups, normalizes and validates keys.
 * LicenseValidator refuses serials that are empty, too short, too long, or well formed but not
 * matching the registration key.
 */
using LicenseCore;

namespace LicenseCore.Tests;

public class SerialCheckTests
{
    [Fact]
    public void RegistrationKeyIsThirtyTwoSymbolsOfTheAlphabet()
    {
        var key = HardwareFingerprint.Generate();

        Assert.Equal(32, key.Length);
        Assert.True(KeyFormatter.IsValidFormat(key));
        // A second call on the same machine gives the same key.
        Assert.Equal(key, HardwareFingerprint.Generate());
    }

    [Theory]
    [InlineData("")]
    [InlineData("ABCDE-FGHJK")]
    [InlineData("ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2-34567-89ABC-DEFG0")]
    public void MalformedOrForeignSerialIsRefused(string serial)
    {
        var registration = HardwareFingerprint.Generate();

        Assert.False(LicenseValidator.Validate(registration, serial));
    }

    [Fact]
    public void WellFormedSerialOfTheRightLengthIsStillRefusedUnlessItMatches()
    {
        var registration = HardwareFingerprint.Generate();
        // Twenty arbitrary bytes formatted at length 20 make a well-formed 32-symbol key, so the
        // refusal below comes from the match against the registration key and not from the format.
        var foreign = KeyFormatter.FormatKey(Enumerable.Range(1, 20).Select(i => (byte)(i * 37)).ToArray(), 20);

        Assert.Equal(32, KeyFormatter.NormalizeKey(foreign).Length);
        Assert.True(KeyFormatter.IsValidFormat(foreign));
        Assert.False(LicenseValidator.Validate(registration, foreign));
    }

    [Fact]
    public void FormattingRoundTrips()
    {
        var formatted = KeyFormatter.FormatKey(new byte[] { 0xFF, 0x00, 0xA5, 0x5A, 0x3C }, 5);

        Assert.Equal("96ALL-YT6", formatted);
        // Normalizing trims spaces, drops dashes and upper-cases the text; FormatWithDashes then
        // groups it in fives.
        Assert.Equal("96ALLYT6", KeyFormatter.NormalizeKey(" 96all-yt6 "));
        Assert.Equal(formatted, KeyFormatter.FormatWithDashes("96allyt6"));
        // The final symbol O is not accepted, and a string of dashes alone is not a key.
        Assert.False(KeyFormatter.IsValidFormat("96ALL-YTO"));
        Assert.False(KeyFormatter.IsValidFormat("--"));
    }
}
