using System;
using System.IO;
using System.Text.Json;

namespace WelmeTor.UpdateService.Vendor;

/// <summary>
/// <c>vendor-update-state.json</c>: the durable machine record.
/// Snake-case keys + null omission.
/// </summary>
internal sealed class VendorUpdateStore
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    public VendorUpdateStore(string path) { Path = path; }

    public string Path { get; }

    /// <summary>
    /// Best-effort read. An unreadable or corrupt file restarts from the
    /// defaults.
    /// </summary>
    public VendorStateFile Load()
    {
        try
        {
            if (!File.Exists(Path)) return new VendorStateFile();
            var text = File.ReadAllText(Path);
            return JsonSerializer.Deserialize<VendorStateFile>(text, Json) ?? new VendorStateFile();
        }
        catch (Exception e)
        {
            ServiceLog.Write($"vendor state unreadable ({e.Message}) - starting empty");
            return new VendorStateFile();
        }
    }

    public void Save(VendorStateFile state)
    {
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
        File.Move(tmp, Path, overwrite: true);
    }
}

/// <summary>
/// The vendor half of the session protocol. One adapter per vendor product,
/// one common state machine driving them: a verb against a vendor token can
/// never reach the SRadmin state machine — <see cref="VendorUpdateEngine.Knows"/>
/// is the gate consulted for the state-machine verbs.
/// </summary>
internal static class VendorUpdateVerbs
{
    /// <summary>
    /// Route a verb addressed to a vendor product and return the one
    /// response-grammar line.
    /// </summary>
    public static string Handle(VendorUpdateEngine engine, string verb, string[] parts)
    {
        // The two lock verbs are a later rollout; they are admitted to the
        // parser and answered with "not_supported".
        if (verb == SessionProtocol.VendorVerbLockStatus ||
            verb == SessionProtocol.VendorVerbLockApply)
            return "ERROR not_supported the folder lock is a later rollout";

        if (parts.Length != 2)
            return "ERROR unknown_token exactly one product token is required";

        var token = parts[1];
        if (!engine.Knows(token))
            return $"ERROR unknown_token {token}";

        try
        {
            return verb switch
            {
                SessionProtocol.VendorVerbStatus => engine.Status(token),
                SessionProtocol.VendorVerbCheck => engine.Check(token),
                SessionProtocol.VendorVerbStage => engine.Stage(token),
                SessionProtocol.VendorVerbApply => engine.Apply(token),
                // Any other verb against a vendor token is refused here,
                // never forwarded.
                _ => "ERROR unknown command",
            };
        }
        catch (Exception e)
        {
            ServiceLog.Write($"vendor {verb} {token} failed - {e.Message}");
            return $"ERROR io {e.Message.ReplaceLineEndings(" ")}";
        }
    }
}
