namespace WelmeTor.Services.Display
{
    /// <summary>The user-facing name of a logical display.
    /// Operator surfaces name the display through <c>Canonical</c> instead of raw
    /// <c>\\.\DISPLAY&lt;n&gt;</c>, which reads as a Windows internal and carries no
    /// physical meaning.</summary>
    public static class DisplayNames
    {
        /// <summary>The name the user sees for a physical display. Model-first — the
        /// number is a subordinate qualifier, e.g. "ASUS VU239H — Display 2", never the
        /// bare "Display 2" or the model alone (two displays of the same model are
        /// otherwise indistinguishable).</summary>
        public static string Canonical(LogicalDisplayInfo display)
            => Canonical(DisplayIdentityService.ComposeFriendlyName(display),
                display.DeviceName, display.Monitors.Count);

        /// <summary>The composed name for any logical display — <paramref name="deviceName"/>
        /// is the real Windows adapter string, whose number is appended when a friendly
        /// name is present. More than one monitor marks the display as mirrored.</summary>
        public static string Canonical(string? friendlyName, string? deviceName, int monitorCount)
        {
            var namePart = !string.IsNullOrWhiteSpace(friendlyName)
                ? friendlyName! : (deviceName ?? "Display");
            var number = ParseDisplayNumber(deviceName);
            var baseName = number != null && !string.IsNullOrWhiteSpace(friendlyName)
                ? namePart + " — Display " + number : namePart;
            return monitorCount > 1
                ? $"{baseName} (mirrored, {monitorCount} screens)"
                : baseName;
        }

        /// <summary>Display number parsed from a Windows device string ("\\.\DISPLAY2" → "2").
        /// Null when the name carries none, and the name part alone is shown instead.</summary>
        public static string? ParseDisplayNumber(string? deviceName)
        {
            if (string.IsNullOrEmpty(deviceName)) return null;
            var tail = new string(deviceName.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            return tail.Length > 0 ? tail : null;
        }
    }
}
