using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>One observed bay program. A record so a source can build and hand one over without the service caring
/// how the fields were gathered. <paramref name="Installed"/> is "this product is here at all".
/// <paramref name="Managed"/> and <paramref name="Feeds"/> are presence facts from the same observation.
/// <paramref name="Target"/> and <paramref name="Actions"/> say what the product has offered; they are reported
/// only together. <paramref name="StoppedBy"/> names what took the product down, reported only while it is not
/// running.</summary>
public sealed record BaySoftwareProduct(
    string Id,
    string Vendor,
    string Kind,
    string Name,
    bool Installed,
    IReadOnlyList<BaySoftwareProcess> Processes,
    string? Version = null,
    IReadOnlyDictionary<string, string>? Components = null,
    bool Managed = false,
    string? Feeds = null,
    string? Target = null,
    IReadOnlyList<string>? Actions = null,
    string? StoppedBy = null);

/// <summary>The product ids the bay software report names. <c>gspro</c> is also the wire name of
/// <see cref="SimulatorType.GSPro"/>.</summary>
public static class BaySoftwareIds
{
    public const string Gspro = "gspro";
    public const string Gspconnect = "gspconnect";
    public const string JalleliaLauncher = "jallelia_launcher";
    public const string JalleliaView = "jallelia_view";
    public const string ZaltaRia = "zaltaria";

    /// <summary>The product id of a simulator brand, for the set that has one. Throws for any other value,
    /// such as <see cref="SimulatorType.None"/>, which has no product to name.</summary>
    public static string SimulatorProductId(SimulatorType simulator) => simulator switch
    {
        SimulatorType.GSPro => Gspro,
        SimulatorType.ZaltaRia => ZaltaRia,
        SimulatorType.FullSwing => "full_swing",
        _ => throw new ArgumentOutOfRangeException(nameof(simulator), simulator, "No product id for this simulator."),
    };
}

/// <summary>The most recent shot: when it happened and which product it was taken in.</summary>
public sealed record LastShot(DateTime AtUtc, string ProductId);

/// <summary>One "bay activity" message in the making. Only source failures and caps are logged here.</summary>
public sealed class BaySoftwareService
{
    private const string LogSource = "BaySoftware";

    // The products list is bounded the way every other consumer caps what it parses.
    public const int MaxProducts = 20;
    public const int MaxProcessesPerProduct = 10;
    public const int MaxActions = 20;

    private readonly string? _configured;
    private readonly IReadOnlyList<IBaySoftwareSource> _sources;
    private readonly Func<LastShot?> _lastShot;
    private readonly Func<DateTime> _nowUtc;

    public BaySoftwareService(string? configured, IReadOnlyList<IBaySoftwareSource> sources,
        Func<LastShot?> lastShot, Func<DateTime> nowUtc)
    {
        _configured = configured;
        _sources = sources;
        _lastShot = lastShot;
        _nowUtc = nowUtc;
    }

    /// <summary>What to send, and a fingerprint of the whole observation (products AND derived activity) to decide
    /// whether the previous send is still true. Never throws: a source that fails is logged and contributes
    /// nothing; a product with no id, a duplicate or one past the cap is left out.</summary>
    public (Dictionary<string, object?> Block, string FingerprintBasis) BuildBlock()
    {
        var products = new List<Dictionary<string, object?>>();
        var activity = new List<BayActivityInput>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var basis = new List<string> { _configured ?? "" };   // first entry: the configured simulator
        foreach (var source in _sources)
        {
            List<BaySoftwareProduct> batch;
            try { batch = source.GetProducts().ToList(); }
            catch (Exception e) { App.Log(LogSource, $"{source.GetType().Name} failed: {e.Message}"); continue; }
            foreach (var p in batch)
            {
                if (string.IsNullOrWhiteSpace(p.Id)) { App.Log(LogSource, $"{source.GetType().Name} yielded a product with no id; dropped"); continue; }
                if (!seen.Add(p.Id)) { App.Log(LogSource, $"duplicate product {p.Id} from {source.GetType().Name} dropped (first wins)"); continue; }
                if (products.Count >= MaxProducts) { App.Log(LogSource, $"product cap ({MaxProducts}) reached; dropped {p.Id}"); continue; }
                var procs = p.Processes.Take(MaxProcessesPerProduct).ToList();
                if (p.Processes.Count > MaxProcessesPerProduct)
                    App.Log(LogSource, $"process cap ({MaxProcessesPerProduct}) for {p.Id} reached; {p.Processes.Count - MaxProcessesPerProduct} dropped");
                bool running = procs.Count > 0 && procs[0].Running;
                // A running program is installed, whatever the marker says.
                bool installed = p.Installed || running;
                var m = new Dictionary<string, object?>
                {
                    ["id"] = p.Id, ["vendor"] = p.Vendor, ["kind"] = p.Kind, ["name"] = p.Name,
                    ["installed"] = installed, ["running"] = running,
                    ["processes"] = procs.Select(x => new Dictionary<string, object?> { ["process"] = x.Process, ["running"] = x.Running }).ToList(),
                };
                var version = Trimmed(p.Version);
                if (version != null) m["version"] = version;   // omitted when unknown, never ""
                var components = SortedComponents(p.Components);
                if (components.Count > 0) m["components"] = components.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);   // omitted when empty, for the same reason
                if (p.Managed) m["managed"] = true;   // true only: absence means not known
                var feeds = Trimmed(p.Feeds);
                if (feeds != null) m["feeds"] = feeds;
                // Both travel together or not at all: an empty action list is no menu, and a target with no list to
                // choose from is nothing the consumer can act on.
                var target = Trimmed(p.Target);
                var actions = p.Actions?.Select(Trimmed).OfType<string>().Take(MaxActions).ToList();
                if (p.Actions is { Count: > MaxActions })
                    App.Log(LogSource, $"actions cap ({MaxActions}) for {p.Id} reached; the rest dropped");
                if (target != null && actions is { Count: > 0 }) { m["target"] = target; m["actions"] = actions; }
                else { target = null; actions = null; }
                // Only while the product is gone: "stopped by something else" has no meaning while it is here.
                var stoppedBy = running ? null : Trimmed(p.StoppedBy);
                if (stoppedBy != null) m["stopped_by"] = stoppedBy;
                products.Add(m);
                activity.Add(new BayActivityInput(p.Id, p.Kind, running, feeds));
                var fp = $"{p.Id}:{installed}:{running}:{version}:{(p.Managed ? "True" : "")}:{feeds}:{target}:{(actions == null ? "" : string.Join(",", actions))}:{stoppedBy}";
                foreach (var pr in procs) fp += $":{pr.Process}={pr.Running}";
                foreach (var kv in components) fp += $":{kv.Key}={kv.Value}";
                basis.Add(fp);
            }
        }

        // The bay activity block is derived from the same observations (running flags, last shot, the
        // configured setting) and rides the same message. Computed before the reported_at stamp, so
        // reported_at is always the newest instant in the message.
        var lastShot = _lastShot();
        var activityBlock = BayActivityRule.Evaluate(activity, lastShot, _nowUtc(), configured: _configured);
        var act = new Dictionary<string, object?>
        {
            ["simulator"] = activityBlock.Simulator,
            ["basis"] = activityBlock.Basis,
            ["running_simulators"] = activityBlock.RunningSimulators.ToList(),
            ["last_shot_at"] = lastShot is { } last ? WireTime.Iso(last.AtUtc) : null,
            ["last_shot_simulator"] = lastShot?.ProductId,
            ["feeders"] = activityBlock.Feeders,
        };
        // Present only when something is down.
        if (activityBlock.Down != null) act["down"] = activityBlock.Down.ToList();
        basis.Add($"{activityBlock.Simulator}:{activityBlock.Basis}:{activityBlock.Feeders}:{(activityBlock.Down == null ? "" : string.Join(",", activityBlock.Down))}");

        return (new Dictionary<string, object?>
        {
            ["reported_at"] = WireTime.Iso(_nowUtc()),
            ["configured"] = _configured,
            ["products"] = products,
            ["activity"] = act,
        }, string.Join("|", basis));
    }

    /// <summary>Null for absent or blank; trimmed otherwise.</summary>
    private static string? Trimmed(string? value)
    {
        var t = value?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    /// <summary>Non-empty entries only, with values trimmed the way versions are, and sorted by label so two
    /// refreshes in a different map order produce the same message.</summary>
    private static List<KeyValuePair<string, string>> SortedComponents(IReadOnlyDictionary<string, string>? components)
    {
        var list = new List<KeyValuePair<string, string>>();
        if (components == null) return list;
        foreach (var kv in components)
        {
            var value = Trimmed(kv.Value);
            if (!string.IsNullOrEmpty(kv.Key) && value != null) list.Add(new(kv.Key, value));
        }
        list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return list;
    }
}
