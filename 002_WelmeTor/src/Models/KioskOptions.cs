namespace WelmeTor.Models;

public class KioskOptions
{
    /// <summary>Taskbar auto-hide state we set for the duration of kiosk mode.
    /// null leaves the user's existing setting untouched. Default null.</summary>
    public bool? TaskbarAutoHide { get; set; }
    /// <summary>Desktop icons visibility we set for the duration of kiosk mode.
    /// null leaves the user's existing setting untouched. Default null.</summary>
    public bool? DesktopOff { get; set; }
}
