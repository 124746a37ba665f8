/*
 * Reads optional fields from a JSON object element and turns absent, mistyped or blank values into
 * null, so callers treat missing and invalid input the same way. Each Parse method reads one
 * property, and Flag is the shared boolean reader. WithActionId tags an outgoing context
 * dictionary with an action id.
 */
using System.Text.Json;
using WelmeTor.Models;

namespace WelmeTor.Services;

public static class HeartbeatBlockRules
{
    public const string ModeThisBooking = "this_booking";
    public const string ModeNextBooking = "next_booking";
    public const string ModeThroughBooking = "through_booking";
    public const string ModeSetTime = "set_time";

    /// <summary>
    /// Returns null when actions is missing or not an object, and also when none of the three flags
    /// is a JSON boolean. {"projector":"yes"} yields null, while {"projector":false} yields
    /// Projector false with the others null.
    /// </summary>
    public static RemoteLockActions? ParseLockActions(JsonElement block)
    {
        if (!block.TryGetProperty("actions", out var a) || a.ValueKind != JsonValueKind.Object)
            return null;

        var actions = new RemoteLockActions(
            Flag(a, "projector"),
            Flag(a, "simulator"),
            Flag(a, "launch_monitor"));

        return actions.Projector is null && actions.Simulator is null && actions.LaunchMonitor is null
            ? null
            : actions;
    }

    public static string? ParsePurpose(JsonElement block)
    {
        if (!block.TryGetProperty("purpose", out var p) || p.ValueKind != JsonValueKind.String)
            return null;

        // Whitespace-only strings count as absent, the same as a missing property.
        var s = p.GetString()?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    public static string? ParseId(JsonElement block)
    {
        if (!block.TryGetProperty("id", out var p) || p.ValueKind != JsonValueKind.String)
            return null;

        var s = p.GetString()?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Only the four mode constants are accepted, compared case-sensitively after trimming: "
    /// set_time " maps to set_time, while "Set_Time" or any other value gives null.
    /// </summary>
    public static string? ParseMode(JsonElement block)
    {
        if (!block.TryGetProperty("mode", out var m) || m.ValueKind != JsonValueKind.String)
            return null;

        return m.GetString()?.Trim() switch
        {
            ModeThisBooking => ModeThisBooking,
            ModeNextBooking => ModeNextBooking,
            ModeThroughBooking => ModeThroughBooking,
            ModeSetTime => ModeSetTime,
            _ => null
        };
    }

    public static bool? ParseYieldsToBooking(JsonElement block) =>
        Flag(block, "yields_to_booking");

    /// <summary>
    /// Writes into the caller's dictionary rather than a copy, and creates one only when context is
    /// null. A null or empty actionId returns context untouched, and that context may itself be
    /// null.
    /// </summary>
    public static Dictionary<string, object?>? WithActionId(
        Dictionary<string, object?>? context, string? actionId)
    {
        if (string.IsNullOrEmpty(actionId)) return context;

        context ??= new Dictionary<string, object?>();
        context["action_id"] = actionId;

        return context;
    }

    /// <summary>
    /// Only the JSON literals true and false count; the string "true", the number 1, JSON null and
    /// a missing property all give null.
    /// </summary>
    public static bool? Flag(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) ||
            v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return null;

        return v.ValueKind == JsonValueKind.True;
    }
}
