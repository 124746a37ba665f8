/*
 * Turns a JSON reader profile into a checked Profile, then uses it to read values out of one batch
 * JSON reply. Parse rejects the whole profile for fatal faults (no Reader, unknown Transport, no
 * usable Commands) and records dropped pieces in Notes. Apply indexes the reply entries by their
 * cmd. It then runs Extract for each key and device field: plain keys first, then keys with a
 * Times multiplier. Extract takes a raw value from a Const, a Builtin, or a From command plus Path
 * via Resolve, then applies Split, Map, Lower and Bool in that order. The notes and problems lists
 * belong to the caller and are only appended to.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelmeTor.Services.Network;

/// <summary>
/// CameraReaderProfile - a vendor reader, described as data instead of as code.
///
/// A reader is one network conversation: ask the camera for a batch of
/// commands, read typed values out of the ones that came back.
/// A profile names those commands and says how each value is read.
///
/// No network and no device references here, so the file builds as-is and
/// stays testable.
/// </summary>
public static class CameraReaderProfile
{
    /// <summary>
    /// One elementary value in a vendor reply, as data rather than code.
    /// </summary>
    public sealed class Extraction
    {
        /// <summary>
        /// Names the reply entry to read from; Extract refuses it, with a problem, unless it is
        /// also listed in the profile's Commands.
        /// </summary>
        public string From { get; init; }
        /// <summary>
        /// One or more dotted paths (a <c>Path</c> array, as opposed to
        /// a plain <c>Path</c> string); the first that resolves is used.
        /// </summary>
        public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Kept apart from Const because a JSON null Const leaves Const null, and only this flag
        /// tells that case from having no Const at all.
        /// </summary>
        public bool HasConst { get; init; }
        public object Const { get; init; }
        public string Builtin { get; init; }
        /// <summary>
        /// Split and Index work together: Index picks the piece after splitting and defaults to 0,
        /// and Extract ignores Index when Split is null.
        /// </summary>
        public string Split { get; init; }
        public int? Index { get; init; }
        /// <summary>
        /// Built by ParseExtraction with OrdinalIgnoreCase, so a reply value "ON" finds a key "on".
        /// </summary>
        public IReadOnlyDictionary<string, object> Map { get; init; }
        public bool Lower { get; init; }
        public bool Bool { get; init; }
        /// <summary>
        /// Names another entry in Keys whose extracted value multiplies this one once both succeed.
        /// </summary>
        public string Times { get; init; }
    }

    /// <summary>
    /// Produced only by Parse, after its checks. Device holds only names from DeviceFields, while
    /// Keys accepts any name.
    /// </summary>
    public sealed class Profile
    {
        public required string Reader { get; init; }
        public required string Transport { get; init; }
        public required IReadOnlyList<string> Commands { get; init; }
        public IReadOnlyDictionary<string, Extraction> Device { get; init; } = new Dictionary<string, Extraction>();
        public IReadOnlyDictionary<string, Extraction> Keys { get; init; } = new Dictionary<string, Extraction>();
    }

    /// <summary>
    /// Profile is null whenever Error is set. ReaderToken is filled as soon as Reader is known, so
    /// a failure past that point can still say which reader it was. Notes are returned in both
    /// cases.
    /// </summary>
    public sealed record ParseResult(Profile Profile, string ReaderToken, string Error, IReadOnlyList<string> Notes);

    /// <summary>
    /// Currently the only entry in KnownTransports.
    /// </summary>
    public const string ReolinkApi = "reolink_api";

    /// <summary>
    /// A profile may only name read commands: Get followed by letters and digits.
    /// </summary>
    public static readonly Regex GetCommand =
        new(@"^Get[A-Za-z0-9]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Compared ordinally, so the transport must match exactly in case after trimming.
    /// </summary>
    private static readonly HashSet<string> KnownTransports =
        new(StringComparer.Ordinal) { ReolinkApi };

    /// <summary>
    /// The only Builtin name that Extract evaluates.
    /// </summary>
    private static readonly HashSet<string> KnownBuiltins =
        new(StringComparer.Ordinal) { "reolink_clock_offset" };

    /// <summary>
    /// The only names allowed under Device, matching the five fields of the Device record that
    /// Apply builds.
    /// </summary>
    private static readonly string[] DeviceFields =
        { "manufacturer", "model", "firmware", "serial", "mac" };

    /// <summary>
    /// Validate a profile: a Get-command list, typed part extractions, a
    /// transport the host knows.
    /// Unknown fields inside an extraction are not rejections: a build
    /// ignores what it does not know, so a forward-rolling profile
    /// still works
    /// </summary>
    public static ParseResult Parse(string json)
    {
        var notes = new List<string>();
        JsonDocument document;
        try
        {
            // Malformed JSON becomes an Error result rather than an exception reaching the caller.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return new ParseResult(null, null, "reader_profile is not JSON", notes);
        }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new ParseResult(null, null,
                    $"reader_profile is a {root.ValueKind}, not an object", notes);
            // Trimmed and lowercased, so " ONVIF" is still caught by the onvif check below.
            var reader = StringProp(root, "Reader")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(reader))
                return new ParseResult(null, null, "reader_profile has no Reader", notes);
            if (reader == "onvif")
                return new ParseResult(null, reader,
                    "ONVIF is a built-in reader; a profile stands in for a vendor reader only", notes);
            var transport = StringProp(root, "Transport")?.Trim();
            if (string.IsNullOrEmpty(transport))
                return new ParseResult(null, reader, "reader_profile has no Transport", notes);
            if (!KnownTransports.Contains(transport))
                return new ParseResult(null, reader,
                    $"Unknown transport '{transport}'; this build has: {string.Join(", ", KnownTransports)}", notes);
            var commands = new List<string>();
            // A missing or non-array Commands leaves the list empty, which ends in the "no usable
            // Commands" error.
            if (root.TryGetProperty("Commands", out var raw) && raw.ValueKind == JsonValueKind.Array)
                foreach (var item in raw.EnumerateArray())
                {
                    // Non-string items and strings that fail GetCommand each get a note, and
                    // duplicates are dropped silently in first-seen order. Example:
                    // ["GetDevInfo","SetTime","GetDevInfo",3] keeps only GetDevInfo, with notes
                    // for 'SetTime' and Number.
                    var text = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                    if (text is not null && GetCommand.IsMatch(text))
                    {
                        if (!commands.Contains(text)) commands.Add(text);
                    }
                    else
                        notes.Add("command " + (text is not null ? "'" + text + "'" : item.ValueKind.ToString())
                                  + " dropped: not a Get command");
                }
            if (commands.Count == 0)
                return new ParseResult(null, reader, "reader_profile has no usable Commands", notes);
            // Only Device is restricted by name; passing null for Keys accepts any key name.
            var device = ParseExtractions(root, "Device", notes, DeviceFields);
            var keys = ParseExtractions(root, "Keys", notes, null);
            return new ParseResult(
                new Profile { Reader = reader, Transport = transport, Commands = commands, Device = device, Keys = keys },
                reader, null, notes);
        }
    }

    /// <summary>
    /// Bad entries never fail the profile: each one that cannot be parsed adds a note naming
    /// section.key and a reason, and is left out.
    /// </summary>
    private static Dictionary<string, Extraction> ParseExtractions(
        JsonElement root, string section, List<string> notes, string[] allowed)
    {
        var result = new Dictionary<string, Extraction>(StringComparer.Ordinal);
        if (!root.TryGetProperty(section, out var element))
            return result;
        if (element.ValueKind != JsonValueKind.Object)
        {
            notes.Add(section + " is not an object, ignored");
            return result;
        }
        foreach (var entry in element.EnumerateObject())
        {
            // The name check is ordinal and case-sensitive, so "Model" is not accepted for
            // "model".
            if (allowed is not null && !allowed.Contains(entry.Name))
            {
                notes.Add(section + "." + entry.Name + ": not a device field, ignored");
                continue;
            }
            var (extraction, reason) = ParseExtraction(entry.Value);
            if (extraction is not null)
                result[entry.Name] = extraction;
            else
                notes.Add($"{section}.{entry.Name}: {reason}");
        }
        return result;
    }

    /// <summary>
    /// Returns either an extraction with a null reason, or null with a short reason for the note.
    /// </summary>
    private static (Extraction, string) ParseExtraction(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
            return (null, "not an object");
        var from = StringProp(e, "From");
        var paths = new List<string>();
        // Path may be one string or a list of strings. An empty list leaves paths empty, which
        // fails with "From without Path" below.
        if (e.TryGetProperty("Path", out var pathEl))
        {
            if (pathEl.ValueKind == JsonValueKind.String)
                paths.Add(pathEl.GetString());
            else if (pathEl.ValueKind == JsonValueKind.Array)
                foreach (var item in pathEl.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String)
                        return (null, "Path list holds a non-string");
                    paths.Add(item.GetString());
                }
            else
                return (null, "Path is neither a string nor a list");
        }
        var hasConst = e.TryGetProperty("Const", out var constEl);
        var builtin = StringProp(e, "Builtin");
        // Exactly one source is allowed. From plus Const counts 2 and is rejected. A Path with no
        // From is accepted alongside Const or Builtin, but it is never read.
        var kinds = (from is null ? 0 : 1) + (hasConst ? 1 : 0) + (builtin is null ? 0 : 1);
        if (kinds != 1)
            return (null, "needs exactly one of From+Path, Const, Builtin");
        if (from is not null && paths.Count == 0)
            return (null, "From without Path");
        // JSON null counts as a scalar, so "Const": null is a valid constant that yields a null
        // value.
        if (hasConst && !IsScalar(constEl))
            return (null, "Const is not a scalar");
        if (builtin is not null && !KnownBuiltins.Contains(builtin))
            return (null, $"unknown Builtin '{builtin}'");
        Dictionary<string, object> map = null;
        if (e.TryGetProperty("Map", out var mapEl))
        {
            if (mapEl.ValueKind != JsonValueKind.Object)
                return (null, "Map is not an object");
            map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in mapEl.EnumerateObject())
            {
                if (!IsScalar(entry.Value))
                    return (null, $"Map '{entry.Name}' is not a scalar");
                // Names that differ only in case overwrite each other here, so the last one wins.
                map[entry.Name] = Scalar(entry.Value);
            }
        }
        int? index = null;
        if (e.TryGetProperty("Index", out var indexEl))
        {
            // Fractions such as 1.5, values beyond Int32 and negative values are all rejected.
            if (indexEl.ValueKind != JsonValueKind.Number
                || !indexEl.TryGetInt32(out var i) || i < 0)
                return (null, "Index is not a non-negative integer");
            index = i;
        }
        var split = StringProp(e, "Split");
        // StringProp already returns null for a non-string, so this second look is what catches a
        // Split that is present but non-string or empty.
        if (e.TryGetProperty("Split", out var splitEl)
            && (splitEl.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(split)))
            return (null, "Split is not a non-empty string");
        // Three-way result: an absent flag means false, a JSON boolean is taken as is, and any
        // other kind gives null, which marks the flag invalid.
        bool? custom(string name) => e.TryGetProperty(name, out var el)
            ? el.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => (bool?)null,
            }
            : false;
        var lower = custom("Lower");
        var toBool = custom("Bool");
        if (lower is null) return (null, "Lower is not a boolean");
        if (toBool is null) return (null, "Bool is not a boolean");
        // Only the type is checked here. Whether Times names an existing key is settled in Apply.
        if (e.TryGetProperty("Times", out var timesEl) && timesEl.ValueKind != JsonValueKind.String)
            return (null, "Times is not a key name");
        return (new Extraction
        {
            From = from,
            Paths = paths,
            HasConst = hasConst,
            Const = hasConst ? Scalar(constEl) : null,
            Builtin = builtin,
            Split = split,
            Index = index,
            Map = map,
            Lower = lower.Value,
            Bool = toBool.Value,
            Times = StringProp(e, "Times"),
        }, null);
    }

    /// <summary>
    /// The profile's extractions over one reply. Values missing from the reply
    /// are skipped rather than failing the whole read.
    /// </summary>
    public static CameraSettingsRules.Device Apply(
        Profile profile, string batchJson, DateTime nowUtc,
        IDictionary<string, object> into, List<string> notes, List<string> problems)
    {
        // On non-JSON or non-array replies, Apply adds a note and returns null, leaving into
        // untouched.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(batchJson);
        }
        catch (JsonException)
        {
            notes.Add("reply was not JSON");
            return null;
        }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                notes.Add("reply was not an array");
                return null;
            }
            // Keyed by cmd, so a later entry for the same command overwrites an earlier one.
            var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var element in root.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                var cmd = StringProp(element, "cmd");
                if (cmd is null)
                    continue;
                // An entry without an object value is recorded with its code and error.rspCode as
                // raw number text, with "?" for either one that is missing.
                if (element.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Object)
                    values[cmd] = value;
                else
                    notes.Add($"{cmd}: code {NumberText(element, "code") ?? "?"} rspCode {(element.TryGetProperty("error", out var error) ? NumberText(error, "rspCode") : null) ?? "?"}");
            }
            // The prefix check skips commands that already have a note starting with "cmd:"
            // anywhere in the list, so a failed command is not reported twice.
            foreach (var cmd in profile.Commands)
                if (!values.ContainsKey(cmd)
                    && !notes.Any(n => n.StartsWith(cmd + ":", StringComparison.Ordinal)))
                    notes.Add(cmd + ": no entry in the reply");
            // Non-Times entries first, so a Times multiplier can read them
            var extracted = new Dictionary<string, (bool Ok, object Value)>(StringComparer.Ordinal);
            // Plain keys are evaluated first so that a Times entry can look up its multiplier in
            // extracted.
            foreach (var (key, x) in profile.Keys.Where(k => k.Value.Times is null))
                extracted[key] = Extract(x, key, values, nowUtc, profile, problems);
            // If the named multiplier is missing or failed, GetValueOrDefault yields (false,
            // null), and the product fails too.
            foreach (var (key, x) in profile.Keys.Where(k => k.Value.Times is not null))
            {
                var result = Extract(x, key, values, nowUtc, profile, problems);
                if (result.Ok)
                    result = MultiplyBy(result.Value, extracted.GetValueOrDefault(x.Times));
                extracted[key] = result;
            }
            // Only successful keys are written, so a failed key leaves any existing entry in into
            // as it was. A successful null, from a null Const, is written as null.
            foreach (var (key, value) in extracted)
                if (value.Ok)
                    into[key] = value.Value;
            var device = new CameraSettingsRules.Device(
                Cut("manufacturer"), Cut("model"), Cut("firmware"),
                Cut("serial"), Cut("mac"));
            // A Device with all five fields null is reported as null, meaning the reply gave no
            // device information.
            return device is not null && device.Manufacturer is null && device.Model is null
                && device.Firmware is null && device.Serial is null && device.Mac is null
                ? null : device;

            // Device fields go through the same Extract, labelled "device.name" for problems. A
            // successful null value still counts as absent.
            string Cut(string name)
            {
                if (profile.Device.TryGetValue(name, out var x))
                {
                    var (ok, value) = Extract(x, "device." + name, values, nowUtc, profile, problems);
                    if (ok && value is not null)
                        return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                return null;
            }
        }
    }

    // One extraction over the reply; a From outside the profile's Commands
    // is reported as a problem.
    private static (bool Ok, object Value) Extract(
        Extraction x, string key, IReadOnlyDictionary<string, JsonElement> values,
        DateTime nowUtc, Profile profile, List<string> problems)
    {
        object raw;
        if (x.HasConst)
            raw = x.Const;
        else if (x.Builtin == "reolink_clock_offset")
        {
            // Reads the GetTime entry's Time and its optional Dst. This does not require GetTime
            // to be in Commands, unlike a From source.
            if (!values.TryGetValue("GetTime", out var time)
                || !time.TryGetProperty("Time", out var t))
                return (false, null);
            raw = CameraSettingsRules.ReolinkClockOffset(
                t, time.TryGetProperty("Dst", out var dst) ? dst : null, nowUtc);
            // A null offset from the helper is treated as a failed extraction.
            if (raw is null)
                return (false, null);
        }
        else
        {
            // Checked on every Apply, so a From missing from Commands adds one problem per read.
            if (!profile.Commands.Contains(x.From))
            {
                problems.Add(key + ": From '" + x.From + "' is not in Commands");
                return (false, null);
            }
            if (!values.TryGetValue(x.From, out var element))
                return (false, null);
            JsonElement? found = null;
            // The first path that resolves to anything ends the search. If it resolves to an
            // object or array, the extraction fails and later paths are not tried.
            foreach (var path in x.Paths)
            {
                found = Resolve(element, path);
                if (found is not null)
                    break;
            }
            if (found is null || !IsScalar(found.Value))
                return (false, null);
            raw = Scalar(found.Value);
        }
        // Split needs a string, so a numeric reply fails here. Example: "12:34:56" with Split ":"
        // and Index 1 gives "34", parsed to long 34. "a, b" with "," and Index 1 gives the string
        // "b".
        if (x.Split is not null)
        {
            if (raw is not string text)
                return (false, null);
            var parts = text.Split(x.Split);
            var index = x.Index ?? 0;
            if (index >= parts.Length)
                return (false, null);
            var piece = parts[index].Trim();
            raw = long.TryParse(piece, NumberStyles.Integer,
                      CultureInfo.InvariantCulture, out var n)
                ? n : piece;
        }
        // Map before Lower: map keys match case-insensitively, and Lower
        // also applies to a mapped value
        if (x.Map is not null && raw is not null
            && x.Map.TryGetValue(MapKey(raw), out var mapped))
            raw = mapped;
        // Applied after Map, so a mapped string result is also lowercased.
        if (x.Lower && raw is string s)
            raw = s.ToLowerInvariant();
        if (x.Bool)
        {
            // Only bool, long 0 or 1, and the strings "0" or "1" convert. A double such as 1.0 or
            // any other value fails the extraction.
            raw = raw switch
            {
                bool b => b,
                long n when n is 0 or 1 => n == 1,
                string str when str is "0" or "1" => str == "1",
                _ => null,
            };
            if (raw is null)
                return (false, null);
        }
        return (true, raw);
    }

    /// <summary>
    /// Select one element with a dotted path: name segments separated by
    /// dots, each optionally followed by one or more [n] steps
    /// ("value[1].Disk[0].capacity").
    /// </summary>
    public static JsonElement? Resolve(JsonElement root, string path)
    {
        // Each dot-separated segment is an optional property name followed by zero or more [n]
        // steps. An empty path yields root itself, and "[0]" indexes root directly.
        var current = root;
        foreach (var part in path.Split('.'))
        {
            // A segment with brackets anywhere other than trailing [digits] groups, such as
            // "a[x]", fails the whole path.
            var match = Regex.Match(part, @"^([^\[\]]*)((?:\[\d+\])*)$");
            if (!match.Success) return null;
            if (match.Groups[1].Value.Length > 0)
            {
                if (current.ValueKind != JsonValueKind.Object
                    || !current.TryGetProperty(match.Groups[1].Value, out current))
                    return null;
            }
            foreach (Match index in Regex.Matches(match.Groups[2].Value, @"\[(\d+)\]"))
            {
                // An index beyond int range fails TryParse, and an index past the array's end
                // fails the length check; both return null.
                if (current.ValueKind != JsonValueKind.Array
                    || !int.TryParse(index.Groups[1].Value, out var i)
                    || i >= current.GetArrayLength())
                    return null;
                current = current[i];
            }
        }
        return current;
    }

    /// <summary>
    /// Null is included, so a path resolving to JSON null is a successful extraction with a null
    /// value.
    /// </summary>
    private static bool IsScalar(JsonElement e) => e.ValueKind is
        JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
        or JsonValueKind.Null;

    /// <summary>
    /// Integers that fit in a long become long and everything else becomes double, e.g. 3 gives
    /// long 3 and 2.5 gives double 2.5. Split, Bool and MultiplyBy depend on these two types.
    /// </summary>
    private static object Scalar(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var n) ? (object)n : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>
    /// Formats a value the way a Map key would be written: booleans as "true"/"false", numbers in
    /// invariant culture, e.g. long 1 as "1".
    /// </summary>
    private static string MapKey(object value) => value switch
    {
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Two longs stay long, e.g. 512 times 1024 gives 524288. Any double makes the result double,
    /// e.g. 2.5 times 4 gives 10.0. Strings or booleans fail.
    /// </summary>
    private static (bool Ok, object Value) MultiplyBy(object value, (bool Ok, object Value) other)
        => other.Ok ? (value, other.Value) switch
        {
            (long a, long b) => (true, a * b),
            (double or long, double or long) => (true,
                Convert.ToDouble(value, CultureInfo.InvariantCulture)
                * Convert.ToDouble(other.Value, CultureInfo.InvariantCulture)),
            _ => (false, null),
        } : (false, null);

    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-string value, which lets
    /// callers treat all three the same way.
    /// </summary>
    private static string StringProp(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Uses the raw JSON text, so a code such as -9 appears in notes exactly as the camera sent it.
    /// </summary>
    private static string NumberText(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetRawText() : null;
}
