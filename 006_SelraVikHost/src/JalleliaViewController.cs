namespace SelraVik.Host;

/// <summary>
/// Checks for and stops <c>VIEW.exe</c>.
/// </summary>
public sealed class JalleliaViewController(IJalleliaProcessProbe? probe = null)
{
    private const string LogSource = "JalleliaView";
    private const string ProcessName = "VIEW";
    private readonly IJalleliaProcessProbe _probe = probe ?? new JalleliaProcessProbe();

    public bool IsRunning() => _probe.IsRunning(ProcessName);

    public Task<bool> StopAsync(CancellationToken ct = default) =>
        JalleliaProcessTree.KillAndWaitAsync(ProcessName, LogSource, _probe, ExitWait, ct);

    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(15);
}
