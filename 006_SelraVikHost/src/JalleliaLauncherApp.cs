namespace SelraVik.Host;

/// <summary>The applications the launcher can start.</summary>
public enum JalleliaLauncherApp
{
    ThirdPartyConnector,
    Launcher,
    View,
    Refine,
    RefinePlus,
    RefineWithView,
    RefinePlusWithView,
    GameDay,
}
