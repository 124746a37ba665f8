using System;
using System.Collections.Generic;

namespace WelmeTor.Models;
public static class SettingsKeyRenames
{
    // Gspro.Run.StartVia — the values this build writes and reads. Any other value is reported by Fold
    // and GSPro is then started through the launcher.
    public const string StartViaLauncher = "Launcher";
    public const string StartViaDirect = "Direct";

    // Jallelia's restart mode as written to the booking options: the tracker is started with GSPro, or not
    // managed at all.
    public const string JalleliaManagedValue = "WithGspro";
    public const string JalleliaNotManagedValue = "None";

    // Maps the old Managed flag and StartVia value onto a single launch mode.
    public static GsproLaunchMode LaunchModeOf(bool managed, string startVia)
    {
        if (!managed)
        {
            return GsproLaunchMode.None;
        }

        return string.Equals(startVia?.Trim(), StartViaDirect, StringComparison.OrdinalIgnoreCase)
            ? GsproLaunchMode.Direct
            : GsproLaunchMode.Launcher;
    }

    /// True when StartVia is one of the values this build knows, or nothing at all.
    public static bool StartViaKnown(string startVia)
        => string.IsNullOrWhiteSpace(startVia)
           || string.Equals(startVia.Trim(), StartViaLauncher, StringComparison.OrdinalIgnoreCase)
           || string.Equals(startVia.Trim(), StartViaDirect, StringComparison.OrdinalIgnoreCase);

    /// Copies the old run and window settings onto their current keys, creating the option sections that
    /// are missing. Returns a message for each value that could not be mapped as written.
    public static IReadOnlyList<string> Fold(AppConfiguration config)
    {
        var unmappedKeepOn = new List<string>();
        if (config == null)
        {
            return unmappedKeepOn;
        }

        var gspro = config.Gspro ??= new GsproOptions();
        var booking = config.Booking ??= new BookingOptions();
        var gsproBooking = booking.Gspro ??= new GsproBookingOptions();
        var jalleliaBooking = booking.Jallelia ??= new JalleliaBookingOptions();

        var gsproRun = gspro.Run;
        var managed = gsproRun?.Managed == true;
        if (managed && !StartViaKnown(gsproRun!.StartVia))
        {
            unmappedKeepOn.Add($"Gspro.Run.StartVia '{gsproRun.StartVia}' is not a value this build knows; GSPro is started through the launcher");
        }
        gsproBooking.LaunchMode = LaunchModeOf(managed, gsproRun?.StartVia);
        gspro.KeepRunning = gsproRun?.KeepOn;
        gspro.OneCopy = gsproRun?.OneCopy;
        gspro.Launch = gspro.Startup;
        gspro.BringToFront = gspro.Windows?.BringToFront;
        gspro.Connect = gspro.Windows?.Connect;

        var jalleliaRun = config.Jallelia?.Run;
        var jalleliaBookingManaged = jalleliaRun?.Managed;
        jalleliaBooking.RestartMode = jalleliaBookingManaged is null
            ? null
            : jalleliaBookingManaged.Value ? JalleliaManagedValue : JalleliaNotManagedValue;
        jalleliaBooking.App = jalleliaRun?.App;
        jalleliaBooking.KeepRunning = jalleliaRun?.KeepOn;
        jalleliaBooking.Windows = config.Jallelia?.Windows;
        return unmappedKeepOn;
    }
}
