namespace WelmeTor.Services;

/// A trigger's wire token (What an entry says); scheduleWireContract search:
/// what-an-entry-says.
///
/// This is what the app writes, so `Token` ships with its writer. Never
/// `.ToString()` at the wire — a rename is a compile error, not a silent
/// break. An unknown member throws.
public static class VendorUpdateTriggerWire
{
    public static string Token(VendorUpdateTrigger trigger) => trigger switch
    {
        VendorUpdateTrigger.Policy => "policy",
        VendorUpdateTrigger.Command => "command",
        _ => throw new ArgumentOutOfRangeException(nameof(trigger), trigger, "No wire token for this trigger."),
    };
}
