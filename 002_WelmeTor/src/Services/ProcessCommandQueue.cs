using System.Collections.Generic;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>Turns the server's process-commands batch into the commands this
/// client will act on. When no batch was read, the heartbeat's head command is
/// used instead. Commands are de-duplicated by requestId, and those already
/// handled are skipped.</summary>
public static class ProcessCommandQueue
{
    /// <param name="list">The batch's commands array (possibly null).</param>
    /// <param name="head">Extras.processCommand from the heartbeat read.</param>
    /// <param name="alreadyHandled">True when this client already has the
    /// requestId in flight or on the local recent-window list.</param>
    public static IReadOnlyList<PendingProcessCommand> Plan(
        IReadOnlyList<PendingProcessCommand>? list,
        PendingProcessCommand? head,
        Func<string, bool> alreadyHandled)
    {
        IReadOnlyList<PendingProcessCommand> source = new List<PendingProcessCommand>();
        if (list is not null)
            source = list;
        else if (head is not null)
            source = new[] { head };

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<PendingProcessCommand>();
        foreach (var command in source)
        {
            if (string.IsNullOrEmpty(command.RequestId)) continue;
            if (!seen.Add(command.RequestId)) continue; // duplicate within this view
            if (alreadyHandled(command.RequestId)) continue; // already handled/in flight
            result.Add(command);
        }
        return result;
    }

    /// <summary>Server ack statuses the client must not act on.</summary>
    public static bool SkipsAfterAck(string? ackStatus)
        => ackStatus is "superseded" or "canceled"; // rejected-* and acked proceed
}

/// <summary>Target names and the action sets this client supports for each
/// process-command target.</summary>
public static class ProcessCommandTargets
{
    public const string Gspro = "gspro";
    public const string Gspconnect = "gspconnect";
    public const string Jallelia = "jallelia";
    public const string View = "view";

    public static readonly IReadOnlyList<string> GsproActions = new[] { "start", "stop", "restart", "force_update" };
    public static readonly IReadOnlyList<string> GspconnectActions = new[] { "start", "stop", "restart" };
    public static readonly IReadOnlyList<string> JalleliaActions = new[] { "start", "stop", "restart" };
    public static readonly IReadOnlyList<string> ViewActions = new[] { "stop" };

    /// <summary>The supported action names for a target, or null for an
    /// unknown target.</summary>
    public static IReadOnlyList<string>? ActionsFor(string target) => target switch
    {
        Gspro => GsproActions,
        Gspconnect => GspconnectActions,
        Jallelia => JalleliaActions,
        View => ViewActions,
        _ => null,
    };
}
