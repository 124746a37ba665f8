/*
 * Bundles the callbacks the guest overlay menu can invoke. Callbacks that take a Screen receive
 * the screen the menu opened on, and the trailing optional ones default to null.
 */
using System.Windows.Forms;

namespace WelmeTor.Services;

public sealed record GuestOverlayActions(
    Action TakeScreenshot,
    Action CaptureVideo,
    Action<Screen> ViewLastShot,
    Action<Screen> ShowScorecard,
    Action IdentifyPlayers,
    Action RestartGspConnect,
    Func<GuestOverlayMenuState> GetMenuState,
    Action? ToggleGspConnectWindow = null,
    Action? ToggleJalleliaWindow = null,
    Action? BringGsproToFront = null,
    Action<Screen>? OpenStaff = null,
    Action<Screen>? SwitchMode = null,
    Action<Screen>? RestartApps = null);
