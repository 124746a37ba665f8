namespace WelmeTor.Services;

/// <summary>
/// The decision about opening the staff controls, in one place: ignore it, show the window
/// already open, ask for a PIN, report that no PIN exists, or open the console directly.
///
/// Pure — the answers are passed in, the answer comes out — so the states are tested directly
/// without a window, a PC, or a PIN store.
/// </summary>
public static class StaffDoorRules
{
    public const string NoPinMessage =
        "No PIN on this bay can open Staff controls. An administrator must create one in the WelmeTor portal.";

    public static StaffDoorVerdict Decide(bool lockStands, bool exiting, bool enrolled, bool anyPin, bool windowOpen)
    {
        if (exiting || lockStands) return StaffDoorVerdict.Ignore;
        if (windowOpen) return StaffDoorVerdict.ShowExisting;
        if (anyPin) return StaffDoorVerdict.PromptForPin;
        return enrolled ? StaffDoorVerdict.NoPin : StaffDoorVerdict.OpenConsoleDirectly;
    }
}
