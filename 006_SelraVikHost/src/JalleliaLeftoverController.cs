namespace SelraVik.Host;

/// <summary>
/// The products' helper processes (e.g. <c>SwingMx</c>, <c>EyeXoCam</c>) that can stay behind once
/// the launcher and VIEW have gone.
/// </summary>
public sealed class JalleliaLeftoverController(IJalleliaProcessProbe? probe = null)
{
    private const string LogSource = "JalleliaLeftovers";
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(15);
    private readonly IJalleliaProcessProbe _probe = probe ?? new JalleliaProcessProbe();

    /// <summary>Every product process name other than the launcher and VIEW themselves.</summary>
    public static readonly IReadOnlyList<string> ProcessNames = JalleliaProduct.All
        .SelectMany(p => p.ProcessNames ?? [])
        .Where(n => n != JalleliaLauncherWindow.ProcessName && n != JalleliaViewWindow.ProcessName)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>The leftover process names running now.</summary>
    public IReadOnlyList<string> Running() => ProcessNames.Where(_probe.IsRunning).ToList();

    /// <summary>Ends every running leftover with its tree; returns the names that were ended.</summary>
    public async Task<IReadOnlyList<string>> StopAsync(CancellationToken ct = default)
    {
        var ended = new List<string>();
        foreach (var name in Running())
            if (await JalleliaProcessTree.KillAndWaitAsync(name, LogSource, _probe, ExitWait, ct).ConfigureAwait(false))
                ended.Add(name);
        return ended;
    }
}
