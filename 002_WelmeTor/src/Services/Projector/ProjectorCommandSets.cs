using WelmeTor.Models;

namespace WelmeTor.Services.Projector;

/// <summary>
/// The built-in serial command libraries: BenQ over TCP 8000 and LG over TCP 9761.
/// Overridable per profile in Preferences; <see cref="ByName"/> supplies each library's defaults.
/// </summary>
public static class ProjectorCommandSets
{
    /// <summary>BenQ projectors: <c>*field=value#</c> wrapped in CRs on TCP 8000. Replies end at '#'.</summary>
    public static ProjectorCommandSet Benq() => new()
    {
        DefaultPort = 8000,
        ReplyTerminator = "#",
        PowerOnSeconds = 90,
        PowerOffSeconds = 90,
        Commands = new Dictionary<string, ProjectorCommand>
        {
            ["power_on"] = new() { Send = "\r*pow=on#\r" },
            ["power_off"] = new() { Send = "\r*pow=off#\r" },
            ["power_query"] = new()
            {
                Send = "\r*pow=?#\r",
                Responses = new Dictionary<string, string> { ["*POW=ON#"] = "on", ["*POW=OFF#"] = "off" }
            },
            ["input_hdmi1"] = new() { Send = "\r*sour=hdmi#\r" },
            ["input_hdmi2"] = new() { Send = "\r*sour=hdmi2#\r" },
            ["input_rgb"] = new() { Send = "\r*sour=RGB#\r" },
            ["input_dp"] = new() { Send = "\r*sour=dp#\r" },
            ["input_hdbaset"] = new() { Send = "\r*sour=hdbaset#\r" },
        },
        Info = new Dictionary<string, ProjectorInfoQuery>
        {
            ["lamp_hours"] = new() { Send = "\r*ltim=?#\r" },
            ["source"] = new() { Send = "\r*sour=?#\r" },
            ["picture_mode"] = new() { Send = "\r*appmod=?#\r" },
            ["lamp_mode"] = new() { Send = "\r*lampm=?#\r" },
            ["model_name"] = new() { Send = "\r*modelname=?#\r", OnlyWhenOn = false },
        },
    };

    /// <summary>LG projectors: two-letter command + parameter + CR on TCP 9761.</summary>
    public static ProjectorCommandSet Lg() => new()
    {
        DefaultPort = 9761,
        ReplyTerminator = "x",
        PowerOnSeconds = 120,
        PowerOffSeconds = 60,
        Commands = new Dictionary<string, ProjectorCommand>
        {
            ["power_on"] = new() { Send = "ka 01 01\r" },
            ["power_off"] = new() { Send = "ka 01 00\r" },
            ["restart"] = new() { Send = "ka 01 02\r" },
            ["power_query"] = new()
            {
                Send = "ka 01 FF\r",
                Responses = new Dictionary<string, string> { ["OK01"] = "on", ["OK00"] = "off" }
            },
            ["input_hdmi1"] = new() { Send = "xb 01 90\r" },
            ["input_hdmi2"] = new() { Send = "xb 01 91\r" },
        },
    };

    /// <summary>The library for a protocol name; null for unknown.</summary>
    public static ProjectorCommandSet? ByName(string protocol) => protocol.ToLowerInvariant() switch
    {
        "benq" => Benq(),
        "lg" => Lg(),
        _ => null,
    };
}
