namespace SelraVik.Host;

/// <summary>Process liveness by process name.</summary>
public interface IJalleliaProcessProbe
{
    bool IsRunning(string processName);
}
