/*
 * Holds the latest outcome of hotkey registration and reports it as a block of per-hotkey entries
 * plus a change string. Set replaces the stored list and Clear drops it, both under one lock.
 * BuildBlock copies the current reference under that lock and builds the dictionaries outside it.
 * ComputeChangeHash flattens the same results into comparable text that leaves out the timestamp.
 */
using WelmeTor.Models;

namespace WelmeTor.Services;

public sealed record HotkeyRegistrationResult(
    string Name,
    IReadOnlyList<string> Modifiers,
    string Key,
    bool Registered,
    string? Error,
    HotkeyFallbackResult? Fallback = null);

public sealed record HotkeyFallbackResult(
    IReadOnlyList<string> Modifiers,
    string Key,
    bool Registered);

public sealed class HotkeyStateReport
{
    // Win32 ERROR_HOTKEY_ALREADY_REGISTERED; it gets a stable wire token.
    public const int ErrorHotkeyAlreadyRegistered = 1409;

    public const string InvalidToken = "invalid";

    private readonly object _lock = new();
    /// <summary>
    /// Null means nothing has been set yet or the report was cleared.
    /// </summary>
    private IReadOnlyList<HotkeyRegistrationResult>? _results;

    /// <summary>
    /// 1409 maps to in_use; any other code becomes win32_ followed by the number, so 5 gives
    /// win32_5.
    /// </summary>
    public static string ErrorToken(int win32Error) =>
        win32Error == ErrorHotkeyAlreadyRegistered ? "in_use" : $"win32_{win32Error}";

    public void Set(IReadOnlyList<HotkeyRegistrationResult> results)
    {
        lock (_lock)
            _results = results;
    }

    public void Clear()
    {
        lock (_lock)
            _results = null;
    }

    public (Dictionary<string, object?>? block, string fingerprint) BuildBlock()
    {
        IReadOnlyList<HotkeyRegistrationResult>? results;
        lock (_lock)
            results = _results;

        // With no results there is no block, and the fingerprint is the empty string.
        if (results is null)
            return (null, "");

        var block = new Dictionary<string, object?>
        {
            ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
            ["hotkeys"] = results.Select(r =>
            {
                var entry = new Dictionary<string, object?>
                {
                    ["name"] = r.Name,
                    ["modifiers"] = r.Modifiers.ToList(),
                    ["key"] = r.Key,
                    ["registered"] = r.Registered,
                    ["error"] = r.Error
                };

                // The fallback key is added only when a fallback result exists, so an entry
                // without one has no fallback key rather than a null value.
                if (r.Fallback is { } fb)
                    entry["fallback"] = new Dictionary<string, object?>
                    {
                        ["modifiers"] = fb.Modifiers.ToList(),
                        ["key"] = fb.Key,
                        ["registered"] = fb.Registered
                    };

                return entry;
            }).ToList()
        };

        return (block, ComputeChangeHash(results));
    }

    /// <summary>
    /// Returns a joined string, not a digest. A registered hotkey Show on Ctrl+Alt with F1 and no
    /// error gives Show:Ctrl+Alt+F1:1:-, and a failed fallback appends :fb=Ctrl+Shift+F1:0. Entries
    /// are joined by | in list order, so reordering the list changes the result.
    /// </summary>
    public static string ComputeChangeHash(IEnumerable<HotkeyRegistrationResult> results) =>
        string.Join("|", results.Select(r =>
        {
            var core = $"{r.Name}:{string.Join("+", r.Modifiers)}+{r.Key}:{(r.Registered ? 1 : 0)}:{r.Error ?? "-"}";
            return r.Fallback is { } fb
                ? core + $":fb={string.Join("+", fb.Modifiers)}+{fb.Key}:{(fb.Registered ? 1 : 0)}"
                : core;
        }));
}
