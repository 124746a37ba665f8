namespace WelmeTor.Services;

/// <summary>
/// The update trigger's wire form, in one place.
/// </summary>
/// <remarks>
/// The same token names the trigger in log lines and in the <c>source</c> an install
/// report is attributed to.
/// </remarks>
public static class UpdateTriggerWire
{
    /// <returns>The trigger's report/log token; throws for a member the wire has no name for.</returns>
    public static string Token(UpdateTrigger trigger) => trigger switch
    {
        UpdateTrigger.Policy => "policy",
        UpdateTrigger.Floor => "floor",
        UpdateTrigger.Command => "command",
        _ => throw new ArgumentOutOfRangeException(nameof(trigger), trigger, "No wire token for this trigger."),
    };
}
